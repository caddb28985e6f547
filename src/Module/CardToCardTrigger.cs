/*
 * Presents one of five card-to-card output triggers as a settings object by wrapping a
 * CardToCardTriggerResource created for the chosen logical trigger. Nearly every trigger property
 * and every settings operation is forwarded to that resource; the settings calls go through an
 * ICoreSettings cast. Construction leaves the resource enabled and driving output, whereas the
 * reset methods, after delegating, restore output direction but leave the trigger disabled.
 * Termination and threshold are fixed values whose setters do nothing, and the duration limits are
 * a constant pair held here instead of coming from the resource.
 */
using System;
using Agilent.ModularInstruments.Core.Settings;
using Agilent.ModularInstruments.Trigger;
using Agilent.ModularInstruments.Utility;
using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.Module
{
    public class CardToCardTrigger : SettingsBase, IOutputTrigger, ICoreTrigger, ICoreSettings
    {
        #region Private Fields
        /// <summary>
        /// Owning module. The constructors use it to build the resource and to reach its error log
        /// when the trigger id is not one of the five supported.
        /// </summary>
        private readonly ICoreModule mModule;
        /// <summary>
        /// Wrapped hardware resource that every delegating member reads, so a constructor must set
        /// it before any other member is used.
        /// </summary>
        protected ICoreTrigger mHardwareTrigger;
        private readonly string mName;
        /// <summary>
        /// Constructor argument kept as given; TriggerId below reports the resource's id rather
        /// than this field.
        /// </summary>
        LogicalTrigger TriggerID;
        #endregion

        #region Constructors
        public CardToCardTrigger(LogicalTrigger triggerID, ICoreModule module)
        {
            this.TriggerID = triggerID;
            this.mModule = module;
            // The name comes from the enum value's attribute and is fixed for the life of the
            // object, since Name has no setter.
            this.mName = triggerID.GetAttribute();
            // Each supported id builds a resource for that same id. Ids outside CardToCardTrigger1
            // to CardToCardTrigger5 are passed to the module error log's ThrowException.
            switch (triggerID)
            {
                case LogicalTrigger.CardToCardTrigger1:
                    this.HardwareTrigger = new CardToCardTriggerResource(LogicalTrigger.CardToCardTrigger1, module);
                    break;
                case LogicalTrigger.CardToCardTrigger2:
                    this.HardwareTrigger = new CardToCardTriggerResource(LogicalTrigger.CardToCardTrigger2, module);
                    break;
                case LogicalTrigger.CardToCardTrigger3:
                    this.HardwareTrigger = new CardToCardTriggerResource(LogicalTrigger.CardToCardTrigger3, module);
                    break;
                case LogicalTrigger.CardToCardTrigger4:
                    this.HardwareTrigger = new CardToCardTriggerResource(LogicalTrigger.CardToCardTrigger4, module);
                    break;
                case LogicalTrigger.CardToCardTrigger5:
                    this.HardwareTrigger = new CardToCardTriggerResource(LogicalTrigger.CardToCardTrigger5, module);
                    break;
                default:
                    this.mModule.ErrorLog.ThrowException(new InternalApplicationException("We don't have that trigger.  Sorry"));
                    break;
            }
            // Applied after the switch, so every new trigger starts as an enabled output whichever
            // id was chosen.
            this.HardwareTrigger.Direction = TriggerDirection.Output;
            this.HardwareTrigger.Enabled = true;
        }

        public CardToCardTrigger(LogicalTrigger triggerID, ICoreModule module, TriggerSource[] supportedSources, CommonCoreTrigger.MapTriggerSourceToSelect mapTriggerSourceDelegate)
        {
            this.TriggerID = triggerID;
            this.mModule = module;
            this.mName = triggerID.GetAttribute();
            // Same mapping as the two-argument constructor, but each resource also receives the
            // supported output sources and the delegate that maps a trigger source to a select
            // value.
            switch (triggerID)
            {
                case LogicalTrigger.CardToCardTrigger1:
                    this.HardwareTrigger = new CardToCardTriggerResource(LogicalTrigger.CardToCardTrigger1, module, supportedSources, mapTriggerSourceDelegate);
                    break;
                case LogicalTrigger.CardToCardTrigger2:
                    this.HardwareTrigger = new CardToCardTriggerResource(LogicalTrigger.CardToCardTrigger2, module, supportedSources, mapTriggerSourceDelegate);
                    break;
                case LogicalTrigger.CardToCardTrigger3:
                    this.HardwareTrigger = new CardToCardTriggerResource(LogicalTrigger.CardToCardTrigger3, module, supportedSources, mapTriggerSourceDelegate);
                    break;
                case LogicalTrigger.CardToCardTrigger4:
                    this.HardwareTrigger = new CardToCardTriggerResource(LogicalTrigger.CardToCardTrigger4, module, supportedSources, mapTriggerSourceDelegate);
                    break;
                case LogicalTrigger.CardToCardTrigger5:
                    this.HardwareTrigger = new CardToCardTriggerResource(LogicalTrigger.CardToCardTrigger5, module, supportedSources, mapTriggerSourceDelegate);
                    break;
                default:
                    this.mModule.ErrorLog.ThrowException(new InternalApplicationException("We don't have that trigger.  Sorry"));
                    break;
            }
            this.HardwareTrigger.Direction = TriggerDirection.Output;
            this.HardwareTrigger.Enabled = true;
            // Unlike the other constructor, this one also clears User to an empty string.
            this.HardwareTrigger.User = string.Empty;
        }
        #endregion

        #region Public accessors
        public ICoreTrigger HardwareTrigger
        {
            get { return this.mHardwareTrigger; }
            // Only the constructors assign the resource through this private setter; subclasses
            // can still reach it through the protected field.
            private set { this.mHardwareTrigger = value; }
        }

        public bool Enabled
        {
            get { return HardwareTrigger.Enabled; }
            set { HardwareTrigger.Enabled = value; }
        }

        public PxiTrigger PxiTriggerSelect
        {
            get { return HardwareTrigger.PxiTriggerSelect; }
            set { HardwareTrigger.PxiTriggerSelect = value; }
        }

        public string Name { get { return this.mName; } }

        #endregion

        #region ISettings implementation
        public void Reset()
        {
            Reset( false );
        }

        /// <summary>
        /// Resets the resource's settings first, then forces output direction and the disabled
        /// state, so these two values override whatever the resource reset chose.
        /// </summary>
        public void Reset(bool SetDefaultRegValues)
        {
            (mHardwareTrigger as ICoreSettings).Reset();
            mHardwareTrigger.Direction = TriggerDirection.Output;
            mHardwareTrigger.Enabled = false;
        }

        /// <summary>
        /// Same order as Reset: the resource restores its defaults first, then direction is set to
        /// output and the trigger is disabled.
        /// </summary>
        public override void ResetProperties()
        {
            (mHardwareTrigger as ICoreSettings).ResetProperties();
            mHardwareTrigger.Direction = TriggerDirection.Output;
            mHardwareTrigger.Enabled = false;
        }

        public void ResetDefaultRegValues()
        {
            (mHardwareTrigger as ICoreSettings).ResetDefaultRegValues();
        }

        /// <summary>
        /// Validation, the dirty-state queries, the register updates and Apply are all forwarded
        /// unchanged to the resource's ICoreSettings implementation; this wrapper adds no settings
        /// state of its own.
        /// </summary>
        public override void Validate()
        {
            (HardwareTrigger as ICoreSettings).Validate();
        }

        public bool AnyPropertyChangePending
        {
            get { return (mHardwareTrigger as ICoreSettings).AnyPropertyChangePending;}
        }

        public bool AnyRegSettingsDirty
        {
            get { return (mHardwareTrigger as ICoreSettings).AnyRegSettingsDirty;}
        }

        public void ClearDirtyRegSettings()
        {
            (mHardwareTrigger as ICoreSettings).ClearDirtyRegSettings();
        }

        public override void UpdateRegValues(bool ForceApply)
        {
            (mHardwareTrigger as ICoreSettings).UpdateRegValues(ForceApply);
        }

        public override void ApplyRegValuesToHw(bool ForceApply)
        {
            (mHardwareTrigger as ICoreSettings).ApplyRegValuesToHw(ForceApply);
        }

        public void Apply(bool ForceApply)
        {
            (HardwareTrigger as ICoreSettings).Apply(ForceApply);
        }

        public void Apply()
        {
            (mHardwareTrigger as ICoreSettings).Apply();
        }
        #endregion

        #region ICoreTrigger implementation (Delegated to the Hardware Trigger)
        public LogicalTrigger TriggerId
        { 
            get { return HardwareTrigger.TriggerId; }
        }

        /// <summary>
        /// Fixed type label, the same for all five triggers this class can wrap.
        /// </summary>
        public string TriggerType
        {
            get { return "CardToCardTrigger"; }
        }

        public double Duration
        {
            get { return HardwareTrigger.Duration; }
            set { HardwareTrigger.Duration = value; }
        }

        public double[] DurationLimits
        {
            get
            {
                // Constant bounds, lower first, built as a new array on each read so a caller's
                // changes do not carry over. They are not obtained from the resource.
                return new double[] { 16E-9, 541 };
            }
        }

        public bool Invert
        {
            get { return HardwareTrigger.Invert; }
            set { HardwareTrigger.Invert = value; }
        }

        public TriggerMode Mode
        {
            get { return HardwareTrigger.Mode; }
            set { HardwareTrigger.Mode = value; }
        }

        public TriggerDirection Direction
        {
            get { return HardwareTrigger.Direction; }
            set { HardwareTrigger.Direction = value; }
        }

        public TriggerPolarity Polarity
        {
            get { return HardwareTrigger.Polarity; }
            set { HardwareTrigger.Polarity = value; }
        }

        public TriggerTermination InputTermination
        {
            // Fixed value; the setter accepts and discards any assignment.
            get { return TriggerTermination.TerminationOff;; }
            set { ; }
        }

        public double Threshold
        {
            // Always reports 5 and ignores writes, following the same pattern as InputTermination.
            get { return 5; }
            set { ; }
        }

        public double[] ThresholdLimits
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public bool OutputDriveEnabled
        {
            get { return HardwareTrigger.OutputDriveEnabled; }
            set { HardwareTrigger.OutputDriveEnabled = value; }
        }

        public TriggerSource OutputPortSource
        {
            get { return HardwareTrigger.OutputPortSource; }
            set { HardwareTrigger.OutputPortSource = value; }
        }

        public TriggerSource[] SupportedOutputPortSource
        {
            get { return HardwareTrigger.SupportedOutputPortSource; }
        }

        public TriggerTimeoutMode TimeoutMode
        {
            get { return HardwareTrigger.TimeoutMode; }
            set { HardwareTrigger.TimeoutMode = value; }
        }

        public int Timeout
        {
            get { return HardwareTrigger.Timeout;; }
            set { HardwareTrigger.Timeout = value; }
        }

        public string User
        {
            get { return HardwareTrigger.User; }
            set { HardwareTrigger.User = value; }
        }
        /// <summary>
        /// Forwarded directly; no enable or direction check is made here.
        /// </summary>
        public void GenerateTrigger()
        {
            HardwareTrigger.GenerateTrigger();
        }
        #endregion

    }
}
