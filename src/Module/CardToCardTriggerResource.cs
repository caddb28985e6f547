/*
 * Models a trigger resource that can drive an output and select a PXI backplane trigger line, on
 * top of the common trigger behaviour. The OutputDriveEnabled and PxiTriggerSelect setters only
 * store values and mark them pending. UpdateRegValues copies pending values into fields of the
 * common trigger register and then hands over to the base class. A separate static map translates
 * trigger sources into select codes for the source multiplexer.
 */
using System;
using System.Linq;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Trigger;
using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.Module
{
    public class CardToCardTriggerResource : CommonCoreTrigger
    {
        protected bool mOutputDriveEnabled;
        protected PxiTrigger mPxiTriggerSelect;

        protected ICoreTrigger mBackplaneTriggerBinding;

        // constructor
        public CardToCardTriggerResource(LogicalTrigger whichTrig, ICoreModule moduleBase)
            : this(whichTrig, 4e-09, moduleBase, CommonCoreTrigger.CommonTriggerSupportedSources(whichTrig), CommonTriggerSourceToSelect) { }

        /// <summary>
        /// Goes straight to the base constructor with the fixed 4e-09 resolution; the other short
        /// constructor instead chains through the full one.
        /// </summary>
        public CardToCardTriggerResource(LogicalTrigger whichTrig, ICoreModule moduleBase, TriggerSource[] supportedSources, MapTriggerSourceToSelect mapTriggerSourceDelegate)
            : base(whichTrig, 4e-09, moduleBase, supportedSources, mapTriggerSourceDelegate) { }

        /// <summary>
        /// Select codes for this trigger's source multiplexer: Software maps to 0 and CardToCard0-3
        /// map to 24-27; Off selects no source. Any other source throws, so supported source lists
        /// passed with this map may hold only these five.
        /// </summary>
        protected static int WDIFTriggerSourceToSelect(TriggerSource source)
        {
            switch (source)
            {
                case TriggerSource.Off:
                    return SELECT_NO_SOURCE;
                case TriggerSource.Software:
                    return 0;

                case TriggerSource.CardToCard0:
                    return 24;
                case TriggerSource.CardToCard1:
                    return 25;
                case TriggerSource.CardToCard2:
                    return 26;
                case TriggerSource.CardToCard3:
                    return 27;

                default:
                    throw new InternalApplicationException(
                        String.Format("Unsupported TriggerSource ({0}), should have been detected in Validate()", source));
            }
        }


        public CardToCardTriggerResource(LogicalTrigger whichTrig, double resolution, ICoreModule moduleBase, TriggerSource[] supportedSources, MapTriggerSourceToSelect mapTriggerSourceDelegate)
            : base(whichTrig, resolution, moduleBase, supportedSources, mapTriggerSourceDelegate)
        {
            // Runs after the base constructor has finished, so the base state that ResetProperties
            // uses through base.ResetProperties already exists.
            this.ResetProperties();
        }

        // IModuleCoreTrigger members
        public override string TriggerType { get { return "CardToCardTriggerResource"; } }

        public override bool OutputDriveEnabled
        {
            set
            {
                // Marks OutputDriveEnable pending; the register field changes only on the next
                // UpdateRegValues.
                SetIfPropertyChanged(ref mOutputDriveEnabled, value,
                    TriggerPropertyChanged.OutputDriveEnable);
            }
            get { return mOutputDriveEnabled; }
        }

        public override PxiTrigger PxiTriggerSelect
        {
            set
            {
                // Marks PxiTrigSelect pending in the same deferred way as the drive setting.
                SetIfPropertyChanged(ref mPxiTriggerSelect, value,
                    TriggerPropertyChanged.PxiTrigSelect);
            }

            get { return mPxiTriggerSelect; }
        }

        public ICoreTrigger PxiBackplaneBinding
        { get; set; }

        public override void ResetProperties()
        {
            this.OutputDriveEnabled = false;
            base.ResetProperties();
        }

        public override void UpdateRegValues(bool ForceApply)
        {
            // A forced update marks every property pending, so both fields below are rewritten
            // even when their values did not change.
            if (ForceApply)
                SetPropertyChangePending(TriggerPropertyChanged.All);

            if (PropertyChangePending(TriggerPropertyChanged.OutputDriveEnable))
                mTrigRegCommonBFs.Field(TrigBF.OutputDriveEnabled).Value = (mOutputDriveEnabled ? 1 : 0);

            if (PropertyChangePending(TriggerPropertyChanged.PxiTrigSelect))
                mTrigRegCommonBFs.Field(TrigBF.PxiTrigSelect).Value = (int)mPxiTriggerSelect;

            // call base method
            base.UpdateRegValues(ForceApply);
        }
    }
}
