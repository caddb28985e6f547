/*
 * Defines the contract of an error queue: errors and warnings are added, taken out oldest first
 * at or above a priority, and gathered from child logs.
 */
using System;

namespace Agilent.ModularInstruments.Core.Utility
{
    public interface IErrorLog
    {
        event EventHandler<ErrorLogItemAddedArgs> ErrorLogItemAdded;

        bool IsEmpty { get; }

        bool FpgaVersionMismatch { get; set; }

        void AddError(Exception e);

        void AddError(string message);

        void AddWarning(string message);

        void AddChild(IErrorLog child);

        void ThrowException(Exception e);

        ErrorLogItem GetFirstItem(ErrorPriorities priority);
    }
}
