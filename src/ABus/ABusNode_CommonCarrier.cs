/*
 * Names the 32 nodes of the common carrier ABus in order. Each member's integer position, 0 to 31,
 * indexes the carrier node info array, so inserting or reordering members shifts every entry
 * configured by integer value.
 */
using System.Reflection;

namespace Agilent.ModularInstruments.Core.ABus
{
    /// <summary>
    /// The node assignments on the "common" carrier.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public enum ABusNode_CommonCarrier
    {
        ACOM0,
        SampledPXIStarIn,
        RefVolt_5V,
        SmpFromSlugToPXIStar,
        Backplane_12V,
        Backplane_12A,
        Backplane_3_3V,
        Backplane_3_3A,
        ACOM8,
        /// <summary>
        /// ABusSlugOnComCarrierT passes this member as the carrier node through which slug nodes
        /// are read.
        /// </summary>
        SlugABus,
        SlugConnector_28V,
        SlugConnector_15V,
        SlugConnector_8V,
        SlugConnector_5_4V,
        SlugConnector_n7V,
        SlugConnector_n15V,
        SyncInput,
        TempCarrier,
        Analog_29V,
        Analog_16V,
        Analog_9V,
        Analog_6_2V,
        Analog_n8V,
        Analog_n16V,
        Trig1Threshold,
        Trig2Threshold,
        Trig1Input,
        Trig2Input,
        Digital_2_5V,
        Digital_1_8V,
        Digital_1_2V,
        DigitalGTP_1_2V
    }
}
