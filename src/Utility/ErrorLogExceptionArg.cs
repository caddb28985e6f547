/*
 * Event data carrying one exception, fixed when the arguments are created.
 */
using System;

namespace Agilent.ModularInstruments.Core.Utility
{
	public class ErrorLogExceptionArg : EventArgs
	{
		public Exception Exception { get; private set; }

		public ErrorLogExceptionArg(Exception ex)
		{
			Exception = ex;
		}
	}
}
