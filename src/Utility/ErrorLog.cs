/*
 * An error queue: items are added as errors or warnings, and GetFirstItem takes out the oldest
 * item at or above a priority, looking in this log first and then in its children.
 */
using System;
using System.Collections.Generic;

namespace Agilent.ModularInstruments.Core.Utility
{
    public class ErrorLog : IErrorLog
    {
        private readonly List<ErrorLogItem> mItems = new List<ErrorLogItem>();
        private readonly List<IErrorLog> mChildren = new List<IErrorLog>();

        public ErrorLog(string description)
        {
            Description = description;
        }

        public event EventHandler<ErrorLogItemAddedArgs> ErrorLogItemAdded;

        public string Description { get; private set; }

        public bool FpgaVersionMismatch { get; set; }

        public bool IsEmpty
        {
            get
            {
                lock (mItems)
                {
                    return mItems.Count == 0 && mChildren.TrueForAll(c => c.IsEmpty);
                }
            }
        }

        public void AddError(Exception e)
        {
            Add(ErrorPriorities.Error, e);
        }

        /// <summary>
        /// The text is kept inside an exception, since an item's Message reads its exception.
        /// </summary>
        public void AddError(string message)
        {
            Add(ErrorPriorities.Error, new InternalApplicationException(message));
        }

        public void AddWarning(string message)
        {
            Add(ErrorPriorities.Warning, new WarningException(message));
        }

        public void AddChild(IErrorLog child)
        {
            lock (mItems)
            {
                mChildren.Add(child);
            }
        }

        /// <summary>
        /// Logs the exception as an error, then throws it.
        /// </summary>
        public void ThrowException(Exception e)
        {
            AddError(e);
            throw e;
        }

        public ErrorLogItem GetFirstItem(ErrorPriorities priority)
        {
            lock (mItems)
            {
                ErrorLogItem item = mItems.Find(i => i.Priority >= priority);
                if (item != null)
                {
                    mItems.Remove(item);
                    return item;
                }
                foreach (IErrorLog child in mChildren)
                {
                    item = child.GetFirstItem(priority);
                    if (item != null)
                        return item;
                }
                return null;
            }
        }

        private void Add(ErrorPriorities priority, Exception e)
        {
            ErrorLogItem item = new ErrorLogItem { Priority = priority, Exception = e, Source = Description };
            lock (mItems)
            {
                mItems.Add(item);
            }
            EventHandler<ErrorLogItemAddedArgs> handler = ErrorLogItemAdded;
            if (handler != null)
                handler(this, new ErrorLogItemAddedArgs(item));
        }
    }
}
