using System;

namespace Agilent.ModularInstruments.Core.Utility
{
	public class ErrorLogItemAddedArgs : EventArgs
	{
		public ErrorLogItem Item { get; private set; }

		public ErrorLogItemAddedArgs(ErrorLogItem item)
		{
			Item = item;
		}
	}
}
