/*
 * Sets up the common-carrier node table for a plug-in slug. The constructor routes slug readings
 * through the carrier's SlugABus node with a 10.0 full-scale ADC input and builds the carrier node
 * info array. It then overrides units, scaling factors and one conversion routine for selected
 * carrier nodes. Entries not touched here keep the defaults the array initializer gives them. The
 * constructor is protected, so only a derived type that fixes the slug enum Ts can create an
 * instance.
 */
using System;

using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.ABus
{
    /// <summary>
    /// ABus access for a slug connected on a "Common Carrier" ABus
    /// </summary>
    public class ABusSlugOnComCarrierT<Ts> : ABusSlugT<Ts,ABusNode_CommonCarrier>
        where Ts : struct
    {
        /// <summary>
        /// Initialize the ABus 
        /// </summary>
        /// <param name="modulebase"></param>
        /// <param name="RfAbusSelectBF"></param>
        /// <param name="RfAbusSelectReg"></param>
        /// <exception cref="ABusBase.ArraySizeMismatchException">Mismatch between register enum type size and the ABus array size </exception>
        protected ABusSlugOnComCarrierT(ICoreModule modulebase, IBitField RfAbusSelectBF, IRegister RfAbusSelectReg)
            : base(modulebase, RfAbusSelectBF, RfAbusSelectReg, ABusNode_CommonCarrier.SlugABus, 10.0)
        {

			// This must run before the assignments below, which index the array by each
			// ABusNode_CommonCarrier member's integer position.
			CreateAndInitializeNodeInfoArray(typeof(ABusNode_CommonCarrier), out mNodeInfoArrayCarrier);

            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.SmpFromSlugToPXIStar].Units = "dBm";
            // This node is reported in dBm through a conversion delegate rather than through a
            // plain scaling factor.
            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.SmpFromSlugToPXIStar].Convert = ConversionRoutine_10MhzRefLevelFromSlug;

            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.Backplane_12V].Scaling = 0.5f;

            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.Backplane_12A].Units = "A";
            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.Backplane_3_3A].Units = "A";

            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.SlugConnector_28V].Scaling = 0.25f;
            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.SlugConnector_15V].Scaling = 0.5f;
            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.SlugConnector_8V].Scaling = 0.5f;
            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.SlugConnector_n15V].Scaling = 0.5f;

            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.TempCarrier].Units = "C";
            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.TempCarrier].Scaling = 0.01f;

            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.Analog_29V].Scaling = 0.25f;
            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.Analog_16V].Scaling = 0.5f;
            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.Analog_9V].Scaling = 0.5f;
            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.Analog_n16V].Scaling = 0.5f;

            // Units for these two current nodes were set above; this completes their entries with
            // a 0.5 factor.
            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.Backplane_12A].Scaling = 0.5f;
            mNodeInfoArrayCarrier[(int)ABusNode_CommonCarrier.Backplane_3_3A].Scaling = 0.5f;
        }

        /// <summary>
        /// 21.0 * LOG10((NODE_VOLT - 0.26) / 0.43)
        /// </summary>
        /// <param name="abusReading">node voltage</param>
        /// <returns>value in dBm</returns>
        private static double ConversionRoutine_10MhzRefLevelFromSlug(double abusReading)
        {
            // For example, 0.69 V gives (0.69 - 0.26) / 0.43 = 1.0 and 21 * log10(1.0) = 0 dBm,
            // while 1.12 V gives 2.0 and about 6.3 dBm.
            abusReading -= 0.26f;
            abusReading /= 0.43f;
            // A reading at or below 0.26 V leaves a non-positive ratio, so NaN is returned instead
            // of Log10 producing negative infinity or NaN.
            if (abusReading <= 0) return double.NaN;
            return 21.0 * Math.Log10(abusReading);
        }
    }
}
