/*
 * Base for an instrument built from several hardware modules. The constructor keeps the non-null
 * modules sorted by model number and then unique id, and links each core module's error log under
 * the instrument's log. The identity properties then join per-module values with commas in that
 * order. GetModule and GetModuleService look modules up by name, ErrorQuery reports the first
 * logged item, and Close closes each module and empties the list. Derived classes supply model,
 * capability, initialization, reset, apply, self-test and validation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Status;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Events;

namespace Agilent.ModularInstruments.Core.Instrument
{
    /// <summary>
    ///     Abstract base class for multiple module based instruments.
    /// </summary>
    public abstract class AbstractMultiModuleInstrument : IInstrument, IInstrumentService
    {
        /// <summary>
        ///     Contains the instrument options.
        /// </summary>
        protected readonly Dictionary<string, string> mOptions;

        /// <summary>
        ///     Contains a collection of all hardware controlled by this instrument driver.
        /// </summary>
        protected readonly List<IModule> mModules = new List<IModule>();

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <remarks>
        ///     Uses the default constructor for the API session
        /// </remarks>
        /// <param name="simulated">
        ///     The value indicates whether it is a simulated instance.
        /// </param>
        /// <param name="options">
        ///     The value indicates the instrument options.
        /// </param>
        /// <param name="modules">Hardware module list.</param>
        protected AbstractMultiModuleInstrument(bool simulated,
                                                Dictionary<string, string> options, IEnumerable<IModule> modules)
            : this(simulated, new CoreApiSession(), options, modules)
        {
        }

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <remarks>
        ///     Use this constructor to specify a specific type of API Agent
        /// </remarks>
        /// <param name="simulated">
        ///     The value indicates whether it is a simulated instance.
        /// </param>
        /// <param name="apiSession">
        ///     An API instance class to be used.
        /// </param>
        /// <param name="options">
        ///     The value indicates the instrument options.
        /// </param>
        /// <param name="modules">Hardware module list.</param>
        protected AbstractMultiModuleInstrument(bool simulated,
            IApiSession apiSession, Dictionary<string, string> options, IEnumerable<IModule> modules)
        {
            IsSimulated = simulated;

            mOptions = options ?? new Dictionary<string, string>();

            // apiSession must not be null, since its ErrorLog is read here; when that log is null,
            // a new log named "Instrument" is used. The shorter constructor supplies a new
            // CoreApiSession.
            ErrorLog = apiSession.ErrorLog ?? new ErrorLog("Instrument");
            InstrumentService = this;
            // A derived override of CreateStatusEvents runs here, before the derived constructor's
            // own body, so it cannot rely on state that body sets.
            StatusEvents = CreateStatusEvents();

            // Null entries are skipped; a null sequence throws.
            foreach (var module in modules)
            {
                if (module != null)
                {
                    mModules.Add(module);
                }
            }
            // The sort by model number and then unique id fixes the order of every comma-joined
            // property and decides which module a lookup finds first.
            mModules.Sort(CompareModuleModelNumber);

            // Only modules implementing ICoreModule have their error logs added as children of the
            // instrument log.
            foreach (var module in mModules)
            {
                if (module is ICoreModule)
                {
                    ErrorLog.AddChild((module as ICoreModule).ErrorLog);
                }
            }
            ApiSession = apiSession;
        }
        #region IInstrument Members

        public virtual bool IsSimulated
        {
            get;
            set;
        }

        /// <summary>
        /// Joins each module's serial number with commas in sorted order, e.g. "A,B"; with no
        /// modules the result is empty.
        /// </summary>
        public virtual string SerialNumber
        {
            get
            {
                var serialNo = new StringBuilder();
                foreach (var module in mModules)
                {
                    serialNo.Append(module.SerialNumber).Append(',');
                }
                // Drops the trailing comma left by the loop.
                if (serialNo.Length > 0)
                {
                    serialNo.Length -= 1;
                }
                return serialNo.ToString();
            }
        }

        public virtual string Options
        {
            get
            {
                var option = new StringBuilder();
                foreach (var module in mModules)
                {
                    option.Append(module.Options).Append(',');
                }
                if (option.Length > 0)
                {
                    option.Length -= 1;
                }
                return option.ToString();
            }
        }

        public virtual string FirmwareRevision
        {
            get
            {
                var firmwareVersion = new StringBuilder();
                foreach (var module in mModules)
                {
                    firmwareVersion.Append(module.FirmwareRevision).Append(',');
                }
                if (firmwareVersion.Length > 0)
                {
                    firmwareVersion.Length -= 1;
                }
                return firmwareVersion.ToString();
            }
        }

        public virtual string IdentificationInformation
        {
            get
            {
                // Each module adds a line "model in slot n:" followed by its identification text,
                // each ended by a CRLF pair.
                var identification = new StringBuilder();
                foreach (var module in mModules)
                {
                    identification.Append(string.Format("{0} in slot {1}:", module.ModelNumber, module.Slot)).Append("\r\n");
                    identification.Append(module.IdentificationInformation).Append("\r\n");
                }
                // The final "\r\n" is removed.
                if (identification.Length > 0)
                {
                    identification.Length -= 2;
                }
                return identification.ToString();
            }
        }

        /// <summary>
        /// A module that throws while closing has its exception logged and the loop goes on, so
        /// every other module is still closed. The list is then emptied, after which the joined
        /// properties return empty strings and lookups return null.
        /// </summary>
        public virtual void Close()
        {
            foreach (var module in mModules)
            {
                try
                {
                    if (module != null)
                    {
                        module.Close();
                    }
                }
                catch (Exception ex)
                {
                    if (ErrorLog != null)
                    {
                        ErrorLog.AddError(ex);
                    }
                }
            }
            mModules.Clear();
        }

        public abstract string ModelNumber { get; }

        public abstract string InstrumentCapability { get; }
        
        public abstract void Initialize();

        public abstract void Reset();

        public abstract void RestoreDefaultProperties();

        public abstract void Apply();

        public abstract void SelfTest(out int code, out string message);

        public abstract string SelfTestLog { get; }

        public abstract void Validate();

        public abstract bool NeedValidate { get; }

        /// <summary>
        /// A simulated module is listed only when the instrument itself is simulated, so a real
        /// instrument leaves simulated modules out.
        /// </summary>
        public virtual string GetModules()
        {
            var modules = new StringBuilder();
            foreach (var module in mModules)
            {
                if (this.IsSimulated || !module.IsSimulated)
                {
                    modules.Append(module.ModelNumber).Append(',');
                }
            }
            if ((modules.Length > 0) && (modules[modules.Length - 1] == ','))
            {
                modules.Length -= 1;
            }
            return modules.ToString();
        }

        /// <summary>
        /// Matches a model number ignoring case, or a capability string containing
        /// &lt;Interface&gt;name&lt;/Interface&gt; in any case. Returns the first match in sorted
        /// order, or null when none matches.
        /// </summary>
        public virtual IModule GetModule(string name)
        {
            var interfaceName = "<Interface>" + name + "</Interface>";
            foreach (var module in mModules)
            {
                if (name.Equals(module.ModelNumber, StringComparison.InvariantCultureIgnoreCase) ||
                    (module.InstrumentCapability.IndexOf(interfaceName, StringComparison.InvariantCultureIgnoreCase) >= 0))
                {
                    return module;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike GetModule, this matches model numbers only, and returns that module's Service or
        /// null.
        /// </summary>
        public virtual IModuleService GetModuleService(string name)
        {
            foreach (var module in mModules)
            {
                if (name.Equals(module.ModelNumber, StringComparison.InvariantCultureIgnoreCase))
                {
                    return module.Service;
                }
            }
            return null;
        }

        public virtual IInstrumentService InstrumentService
        {
            get;
            protected set;
        }

        /// <summary>
        /// Reports the first item the error log gives for ErrorPriorities.Info, or code 0 and "No
        /// error." when it gives none.
        /// </summary>
        public virtual void ErrorQuery(out int code, out string message)
        {
            var item = this.ErrorLog.GetFirstItem(ErrorPriorities.Info);
            if (item != null)
            {
                code = item.ErrorCode;
                message = item.Message;
                // When there is a "StackTrace" option that Support.ParseBoolean reads as true, the
                // stack trace of the innermost exception in the chain is appended on a new line,
                // if it has one.
                if (mOptions.ContainsKey("StackTrace") && Support.ParseBoolean(mOptions["StackTrace"]))
                {
                    if (item.Exception != null)
                    {
                        var exc = item.Exception;
                        while (exc.InnerException != null)
                        {
                            exc = exc.InnerException;
                        }
                        if (exc.StackTrace != null)
                        {
                            message = string.Format("{0}\n{1}", message, exc.StackTrace);
                        }
                    }
                }
            }
            else
            {
                code = 0;
                message = "No error.";
            }
        }

        public virtual IStatusEvents StatusEvents
        {
            get;
            private set;
        }

        public IApiSession ApiSession
        {
            get;
            protected set;
        }

        public IErrorLog ErrorLog
        {
            get;
            protected set;
        }

        #endregion IInstrument Members

        #region IInstrumentObservable Members

        /// <summary>
        /// Orders by model number ignoring case, then by UniqueId; if any of this throws, the pair
        /// compares as equal.
        /// </summary>
        protected static int CompareModuleModelNumber(IModule one, IModule two)
        {
            int result;
            try
            {
                var ret = string.Compare(one.ModelNumber, two.ModelNumber, StringComparison.OrdinalIgnoreCase);
                result = ret != 0 ? ret : one.UniqueId.CompareTo(two.UniqueId);
            }
            catch
            {
                result = 0;
            }
            return result;
        }

        #endregion IInstrumentObservable Members

        #region IInstrumentService Members

        /// <summary>
        /// Called once from the constructor; override it to supply other status events.
        /// </summary>
        public virtual IStatusEvents CreateStatusEvents()
        {
            return new CoreStatusEvents();
        }

        #endregion IInstrumentService Members

        #region IHardwareEvent Members

        public event HardwareEventHandler HardwareEvent;

        /// <summary>
        /// Does nothing here; derived classes can override it.
        /// </summary>
        public virtual void HardwareEventHandler(IModule module, IHardwareEventArgs args)
        {
        }

        #endregion IHardwareEvent Members

        /// <summary>
        /// Raises HardwareEvent only when it has subscribers.
        /// </summary>
        protected virtual void OnHardwareEvent(IModule module, IHardwareEventArgs args)
        {
            if (HardwareEvent != null)
            {
                HardwareEvent(module, args);
            }
        }
    }
}
