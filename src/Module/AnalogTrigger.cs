/*
 * Models one of a module's two analog trigger inputs and adds a voltage threshold and an input
 * termination to the common trigger behaviour. The property setters only store values and mark
 * them pending. UpdateRegValues later turns pending values into bit-field values.
 * ApplyRegValuesToHw then writes the threshold register and the termination field through the
 * module's active driver. A caller therefore sets properties, calls UpdateRegValues, and then
 * calls ApplyRegValuesToHw.
 */
using System;
using System.Linq;
using Agilent.ModularInstruments.Trigger;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.Module
{
    public class AnalogTrigger : CommonCoreTrigger
    {
        /// <summary>
        /// Accepted threshold range in volts; the Threshold setter checks against it and
        /// ThresholdLimits reports it.
        /// </summary>
        private readonly PropertyLimits<double> mThresholdLimitsVolts =
            new PropertyLimits<double>(-3.5, 3.5, Units.Volts);

        protected TriggerTermination mInputTermination;
        protected double mThreshold;

        private readonly Reg32T<TrigThreshldBF> mRegTrigThreshold;
        private readonly IBitField mBitFieldTrigThreshold;
        private readonly IBitField mBitFieldInputTermination;

        // constructor
        public AnalogTrigger(LogicalTrigger whichTrig, ICoreModule moduleBase)
            : this(whichTrig, 4e-09, moduleBase, CommonCoreTrigger.CommonTriggerSupportedSources(whichTrig), CommonCoreTrigger.CommonTriggerSourceToSelect) { }

        public AnalogTrigger(LogicalTrigger whichTrig, ICoreModule moduleBase, TriggerSource[] supportedSources, MapTriggerSourceToSelect mapTriggerSourceDelegate)
            : this(whichTrig, 4e-09, moduleBase, supportedSources, mapTriggerSourceDelegate) { }

        /// <summary>
        /// Both shorter constructors forward here with a fixed resolution of 4e-09.
        /// </summary>
        public AnalogTrigger(LogicalTrigger whichTrig, double resolution, ICoreModule moduleBase, TriggerSource[] supportedSources, MapTriggerSourceToSelect mapTriggerSourceDelegate)
            : base(whichTrig, resolution, moduleBase, supportedSources, mapTriggerSourceDelegate)
        {
			// Binds this instance to its own threshold register and to its own bit field in
			// TrigDirectionTerm, a register that both triggers share; any trigger other than Trig1
			// or Trig2 throws.
			switch (whichTrig)
			{
				case LogicalTrigger.Trig1:
					mRegTrigThreshold = moduleBase.CommonReg.TrigThreshld1;
					mBitFieldTrigThreshold = mRegTrigThreshold.Field(TrigThreshldBF.N);
					mBitFieldInputTermination = moduleBase.CommonReg.TrigDirectionTerm.Field(TrigDirectionTermBF.Trig1TermIn50Ohms);
					break;
				case LogicalTrigger.Trig2:
					mRegTrigThreshold = moduleBase.CommonReg.TrigThreshld2;
					mBitFieldTrigThreshold = mRegTrigThreshold.Field(TrigThreshldBF.N);
					mBitFieldInputTermination = moduleBase.CommonReg.TrigDirectionTerm.Field(TrigDirectionTermBF.Trig2TermIn50Ohms);
					break;
				default:
					throw new Exception($"Can't create {Enum.GetName(typeof(Trigger.LogicalTrigger), whichTrig)}.  Can only create Trig1 or Trig2.");
			}

        }
		// IModuleCoreTrigger members
		public override string TriggerType { get { return "AnalogTrigger"; } }

        public override double Threshold
        {
            set
            {
                // The range check runs before the value is stored; SetIfPropertyChanged then marks
                // Threshold pending so the next UpdateRegValues converts it.
                mThresholdLimitsVolts.CheckValidity(value, "Threshold", ErrorLog);
                SetIfPropertyChanged(ref mThreshold, value,
                    TriggerPropertyChanged.Threshold);
            }
            get { return mThreshold; }
        }

        public override double[] ThresholdLimits
        {
			// Builds a new two-element array, minimum then maximum, on every read.
			get { return new double[] { mThresholdLimitsVolts.Minimum, mThresholdLimitsVolts.Maximum }; }
		}


        public override TriggerTermination InputTermination
        {
            get { return mInputTermination; }
            set
            {
                SetIfPropertyChanged(ref mInputTermination, value,
                    TriggerPropertyChanged.InputTermination);
            }
        }

        public override void ResetProperties()
        {
            base.ResetProperties();
            // The defaults are assigned through the setters after the base reset, so they pass the
            // same checks and pending marking as caller values.
            this.Threshold = 1.4;
            this.InputTermination = Trigger.TriggerTermination.OpenCircuit;
        }

        public override void ApplyRegValuesToHw(bool ForceApply)
        {
            base.ApplyRegValuesToHw(ForceApply);

            mRegTrigThreshold.Apply(mModuleBase.ActiveDriver, ForceApply);
            mBitFieldInputTermination.Apply(mModuleBase.ActiveDriver, ForceApply);
            // The dirty flag is cleared only after the base apply and both of this class's writes
            // have run.
            AnyRegSettingsDirty = false;
        }

        public override void UpdateRegValues(bool ForceApply)
        {
            // A forced update marks every property pending, so all fields are recomputed even when
            // unchanged.
            if (ForceApply)
                SetPropertyChangePending(TriggerPropertyChanged.All);

            if (PropertyChangePending(TriggerPropertyChanged.Threshold))
            {
                // Converts volts to a register code: add 5, scale by 409, then round half up
                // through floor of value plus 0.5. Example: the default 1.4 V gives 6.4*409 =
                // 2617.6, plus 0.5 is 2618.1, floored to 2618; the limits -3.5 V and 3.5 V give
                // 614 and 3477.
                int regVal = (int)Math.Floor((mThreshold + 5) * 409 + 0.5);
                mBitFieldTrigThreshold.Value = regVal;
            }

            if (PropertyChangePending(TriggerPropertyChanged.InputTermination))
                mBitFieldInputTermination.Value = (int)mInputTermination;

            // call base method
            base.UpdateRegValues(ForceApply);
        }
    }
}
