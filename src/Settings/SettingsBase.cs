/*
 * Change-tracked settings: a property setter marks its bit pending, UpdateRegValues turns the
 * pending properties into register values, and ApplyRegValuesToHw writes the dirty registers.
 * Apply runs Validate, UpdateRegValues and ApplyRegValuesToHw in that order.
 */
using System.Collections.Generic;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Utility.Log;

namespace Agilent.ModularInstruments.Core.Settings
{
    public abstract class SettingsBase : ICoreSettings
    {
        protected ILogger mLogger = LogManager.RootLogger;
        private CorePropertyChanged mPending;
        private bool mRegSettingsDirty;

        public IErrorLog ErrorLog { get; set; }

        public virtual void Reset()
        {
            Reset(true);
        }

        /// <summary>
        /// Puts the properties back to their defaults and, when asked, the register values too.
        /// </summary>
        public virtual void Reset(bool SetDefaultRegValues)
        {
            ResetProperties();
            if (SetDefaultRegValues)
                ResetDefaultRegValues();
        }

        public virtual void ResetProperties()
        {
        }

        public virtual void ResetDefaultRegValues()
        {
        }

        public virtual void Validate()
        {
        }

        public virtual bool AnyPropertyChangePending
        {
            get { return mPending != 0; }
        }

        public virtual bool AnyRegSettingsDirty
        {
            get { return mRegSettingsDirty; }
            set { mRegSettingsDirty = value; }
        }

        public virtual void ClearDirtyRegSettings()
        {
            mRegSettingsDirty = false;
        }

        public virtual void UpdateRegValues(bool ForceApply)
        {
        }

        public virtual void ApplyRegValuesToHw(bool ForceApply)
        {
        }

        public void Apply(bool ForceApply)
        {
            Validate();
            UpdateRegValues(ForceApply);
            ApplyRegValuesToHw(ForceApply);
        }

        public void Apply()
        {
            Apply(false);
        }

        public bool NeedValidate
        {
            get { return AnyPropertyChangePending; }
        }

        /// <summary>
        /// Stores newValue and marks bit pending when it differs from the member; true when it did.
        /// </summary>
        protected bool SetIfPropertyChanged<T>(ref T memberVar, T newValue, CorePropertyChanged bit)
        {
            if (EqualityComparer<T>.Default.Equals(memberVar, newValue))
                return false;
            memberVar = newValue;
            SetPropertyChangePending(bit);
            return true;
        }

        protected void SetPropertyChangePending(CorePropertyChanged bit)
        {
            mPending |= bit;
        }

        protected void ClearPropertyChangePending(CorePropertyChanged bit)
        {
            mPending &= ~bit;
        }

        protected bool PropertyChangePending(CorePropertyChanged bit)
        {
            return (mPending & bit) != 0;
        }
    }
}
