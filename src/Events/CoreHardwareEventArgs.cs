/*
 * Holds a hardware event's type tag, message and optional argument object; all three are set only
 * by a constructor, and the two-argument constructor leaves Arguments null.
 */
using System;

namespace Agilent.ModularInstruments.Core.Events
{
    public class CoreHardwareEventArgs : IHardwareEventArgs
    {
        public CoreHardwareEventArgs(object type, string message)
        {
            Type = type;
            Message = message;
            Arguments = null;
        }

        public CoreHardwareEventArgs(object type, string message, object args)
        {
            Type = type;
            Message = message;
            Arguments = args;
        }

        #region IHardwareEventArgs Members

        public string Message { get; private set; }

        public object Type { get; private set; }

        public object Arguments { get; private set; }

        #endregion IHardwareEventArgs Members
    }
}
