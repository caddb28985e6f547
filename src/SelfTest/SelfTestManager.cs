/*
 * Collects self-test records under sequential integer keys and turns them into one overall result:
 * a return code, a combined message and a comma-separated log that can be saved to a file. GetCode
 * picks the first failing record that is not informational and remembers its key. GetMessage calls
 * GetCode first and uses that key to put the main failure at the top.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace Agilent.ModularInstruments.Core.SelfTest
{
    public class SelfTestManager : ISelfTestManager
    {
        /// <summary>
        /// Key of the record whose code GetCode last returned, or INVALID_INDEX when it found no
        /// failure.
        /// </summary>
        private int mIndexErrorCodeReturned;
        /// <summary>
        /// Highest key handed out so far; Add pre-increments it, so keys start at 0.
        /// </summary>
        private int mIndexCurrentMax;
        private const int INVALID_INDEX = -1;
        private const string DEFAULT_LOG_FORMAT = "{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}";
        private const string DEFAULT_LOG_HEADER = "Code,IsInformational,Id,Slot,ParameterName,IsInclusiveLimits,LowerLimit,UpperLimit,MeasuredValue,MeasuredTemperature";
        private const string LOG_NAME_FORMAT = "{0}_SelfTestLog.txt";
        private readonly object mLock;
        
        private Dictionary<int , ISelfTestRecord> Table { get; set;}

        public string LogFormatter { get; set;}
        public string LogHeader { get; set;}

        public SelfTestManager()
        {
            mIndexErrorCodeReturned = INVALID_INDEX;
            mIndexCurrentMax = INVALID_INDEX;
            Table = new Dictionary<int, ISelfTestRecord>();
            LogFormatter = DEFAULT_LOG_FORMAT;
            LogHeader = DEFAULT_LOG_HEADER;
            mLock = new object();
        }

        public int GetCode()
        {
            foreach (KeyValuePair<int , ISelfTestRecord> entry in Table)
            {
                ISelfTestRecord record = entry.Value;

                // Informational records never decide the overall code, even when they fail; the
                // first other non-zero code wins, in the dictionary's enumeration order.
                if ((record.Code != 0) && !record.IsInformational)
                {
                    mIndexErrorCodeReturned = entry.Key;
                    return record.Code;
                }
            }
            mIndexErrorCodeReturned = INVALID_INDEX;
            return SelfTestConstants.SELFTEST_PASSED_CODE;
        }

        public string GetMessage()
        {
            string message = "";
            
            if (GetCode() == SelfTestConstants.SELFTEST_PASSED_CODE)
            {
                // A failing record found by GetCode replaces this text with its own message.
                message = SelfTestConstants.SELFTEST_PASSED;
            }

            // First, write failure messages listing modules errors                
            if (Table.ContainsKey(mIndexErrorCodeReturned))
            {
                message = Table[mIndexErrorCodeReturned].Message;
            }
                
            // Report warnings
            foreach (KeyValuePair<int, ISelfTestRecord> entry in Table)
            {
                // Every other record's message is added on its own line, and passing records add
                // nothing because their messages are empty. For example, record 0 passing, record
                // 1 failing and record 2 failing as informational give record 1's message, then a
                // newline and record 2's message.
                if (entry.Key != mIndexErrorCodeReturned)
                {
                    ISelfTestRecord record = entry.Value;
                    if (!string.IsNullOrEmpty(record.Message))
                    {
                        message += Environment.NewLine + record.Message;
                    }
                }
            }

            return message;
        }

        public string GetLog()
        {
            string message = "";
            // An empty table gives an empty log, without the header.
            if (Table.Count > 0)
            {
                message = LogHeader;

                foreach (KeyValuePair<int, ISelfTestRecord> entry in Table)
                {
                    SelfTestRecord record = entry.Value as SelfTestRecord;

                    // Failing codes are written in hexadecimal, and a negative int prints as its
                    // 32-bit two's complement, so -1 would become 0xFFFFFFFF.
                    string code = record.Code == 0 ? record.Code.ToString(CultureInfo.InvariantCulture) : string.Format(CultureInfo.InvariantCulture, "0x{0:X}", record.Code);         
 
                   // Numeric records log their limits and value as doubles; string-mode records
                   // put ValidRangeString in both limit columns and the measured text in the value
                   // column.
                   if (record.MeasuredValueString == "")
                    {
                        // Loged values are doubles
                        message += Environment.NewLine + string.Format(
                                                            CultureInfo.InvariantCulture,
                                                                                        LogFormatter,
                                                                                        code,
                                                                                        record.IsInformational ? "Y" : "N",
                                                                                        record.Id,
                                                                                        record.Slots,
                                                                                        record.Parameter,
                                                                                        record.IsInclusiveLimits ? "Y" : "N",
                                                                                        record.LowerLimit,
                                                                                        record.UpperLimit,
                                                                                        record.MeasuredValue, 
                                                                                        record.MeasuredTemperature);
                    }
                    else
                    {
                        // Loged values are strings
                        message += Environment.NewLine + string.Format(
                                                            CultureInfo.InvariantCulture,
                                                                                        LogFormatter,
                                                                                        code,
                                                                                        record.IsInformational ? "Y" : "N",
                                                                                        record.Id,
                                                                                        record.Slots,
                                                                                        record.Parameter,
                                                                                        record.IsInclusiveLimits ? "Y" : "N",
                                                                                        record.ValidRangeString,
                                                                                        record.ValidRangeString,
                                                                                        record.MeasuredValueString,
                                                                                        record.MeasuredTemperature);
                    }
                }
            }
            return message;
        }
            
        public void SaveLog(string logSubDirectory, string logPrefix)
        {
            // Any exception while building the path or writing the file is caught and discarded,
            // so SaveLog never throws to its caller.
            try
            {
                string log = GetLog();
                // With prefix P the file is named P_SelfTestLog.txt.
                string logName = string.Format(CultureInfo.InvariantCulture, LOG_NAME_FORMAT, logPrefix);
                // The path comes from Support.CreateDirectory using the sub-directory, the file
                // name and RootFolder; false makes the writer overwrite any earlier log.
                using (StreamWriter sw = new StreamWriter(Agilent.ModularInstruments.Core.Utility.Support.CreateDirectory(true, logSubDirectory, logName, RootFolder), false))
                {
                    sw.WriteLine(log);
                }
            }
            catch (Exception)
            {
            }
        }

        public int Add(ISelfTestRecord record)
        {
            int key = 0;
            lock (mLock)
            {
                // Dictionary.Add cannot meet a duplicate here because keys only grow under the
                // lock. Clear does not reset the counter, so after adding keys 0 to 2 and
                // clearing, the next key is 3.
                Table.Add(++mIndexCurrentMax, record);
                key = mIndexCurrentMax;
            }
            return key;
        }

        public ISelfTestRecord this[int index]
        {
            get
            {
                // An unknown key returns null rather than throwing KeyNotFoundException.
                if (Table.ContainsKey(index))
                {
                    return Table[index];
                }
                else
                {
                    return null;
                }
            }
        }
        public void Clear()
        {
            lock (mLock)
            {
                Table.Clear();
            }
        }

        public string RootFolder
        {
            get
            {
                return mRootFolder;
            }
            set
            {
                mRootFolder = value;
            }
        }
        /// <summary>
        /// Default root folder name that SaveLog hands to Support.CreateDirectory.
        /// </summary>
        private string mRootFolder = "Agilent";
    }
}
