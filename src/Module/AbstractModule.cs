/*
 * Provides the common base for module drivers. Subclasses must supply the identity, hardware,
 * validation and service members, while the shared IModule and IInstrument behaviour gets defaults
 * here. Reset and Apply do nothing, SelfTest and ErrorQuery report code 0 with a fixed message,
 * and SecureSettings is built on first access. Hardware notifications reach subscribers through
 * the HardwareEvent event, which only OnHardwareEvent raises. The module-event members report no
 * supported events, and the per-event operations, like Initialize, throw NotImplementedException
 * unless a subclass overrides them.
 */
using System;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Utility.Log;
using ILogger = Agilent.ModularInstruments.Core.Utility.Log.ILogger;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Secure;
using Agilent.ModularInstruments.Core.License;

namespace Agilent.ModularInstruments.Core.Module
{
    public abstract class AbstractModule : IModule, IInstrument
    {
        /// <summary>
        /// Backing field for SecureSettings; it stays null until the getter first runs.
        /// </summary>
        private ISecureSettings mSecureSettings;

        public abstract void RestoreDefaultProperties();
        public abstract string InstrumentCapability { get;}
        public abstract string IdentificationInformation { get;}
        public abstract void Close();

        public abstract string GetModules();
        public abstract IModule GetModule(string Name);
        public abstract IModuleService GetModuleService(string Name);

        public abstract IInstrumentService InstrumentService { get;}
        public abstract Object HardwareResources {get;}
        public abstract int UniqueId { get;}
        public abstract void InitializeHardware();
        public abstract bool IsSimulated { get; set; }
        public abstract string SerialNumber { get; }
        public abstract string Options { get; }
        public abstract string ModelNumber { get; }
        public abstract string FirmwareRevision { get; }
        public abstract int Slot { get; }
        public abstract string SelfTestLog { get; }

        public abstract IStatusEvents StatusEvents { get; }
        public abstract void Validate();
        public abstract bool NeedValidate { get; }
        public abstract IModuleService Service { get; }

        #region IModule Members
        public virtual void Reset()
        {
        }

        public virtual void Initialize()
        {
            throw new NotImplementedException("Initialize not implemented");
        }

        /// <summary>
        /// The default report is code 0 with a pass message, so a module without its own self test
        /// always reports success.
        /// </summary>
        public virtual void SelfTest(out int code, out string message)
        {
            code = 0;
            message = "Selftest passed";
        }

        public virtual void ErrorQuery(out int code, out string message)
        {
            code = 0;
            message = "No error.";
        }

        public virtual void Apply()
        {
        }

        public virtual ISecureSettings SecureSettings
        {
            get
            {
                // The first read builds the settings with fixed arguments, and every later read
                // returns that same object. A subclass that overrides this property does not use
                // the field.
                if (this.mSecureSettings == null)
                {
                    this.mSecureSettings = new SecureSettings("MY00000000", "UNKNOWN", null);
                }
                return this.mSecureSettings;
            }
        }

        #endregion

        #region IInstrument implementation

        #region Event handling
        public event HardwareEventHandler HardwareEvent;
        /// <summary>
        /// Virtual no-op with the event-handler signature. Overriding it does not by itself raise
        /// HardwareEvent; only OnHardwareEvent does that.
        /// </summary>
        public virtual void HardwareEventHandler(IModule module, IHardwareEventArgs args)
        {

        }

        protected virtual void OnHardwareEvent(IModule module, IHardwareEventArgs args)
        {
            // The null check covers the case with no subscribers, where the event field is null
            // and invoking it would throw NullReferenceException.
            if (HardwareEvent != null)
            {
                HardwareEvent(module, args);
            }
        }
        #endregion

        public virtual Type ModuleEventType
        {
            get
            {
                return typeof(Trigger.ModuleEvent);
            }
        }
        public virtual Trigger.ModuleEvent[] SupportedEvents
        {
            get
            {
                // A new empty array is returned on each call, so the base module advertises no
                // events and a caller that changes the result affects nothing here.
                return new Trigger.ModuleEvent[] { };
            }
        }

        public virtual void GenerateEvent(Trigger.ModuleEvent which, double delay)
        {
            throw new NotImplementedException();
        }
        public virtual bool GetEventMaskEnabled(Trigger.ModuleEvent which)
        {
            throw new NotImplementedException();
        }
        public virtual void SetEventMaskEnabled(Trigger.ModuleEvent which, bool enabled)
        {
            throw new NotImplementedException();
        }
        public virtual void ClearEvent(Trigger.ModuleEvent which)
        {
            throw new NotImplementedException();
        }
        public virtual bool WaitForEvent(Trigger.ModuleEvent which, int timeoutMillis)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
