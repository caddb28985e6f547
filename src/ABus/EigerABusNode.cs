/*
 * Identifies the 22 monitor inputs, numbered 0 to 21; inputs ending in _0 and _1 share one
 * hardware channel.
 */
namespace Agilent.ModularInstruments.Core.ABus
{
    public enum EigerABusNode
    {
        Ain0 = 0,
        Ain1 = 1,
        Ain2 = 2,
        Ain3 = 3,
        Ain4 = 4,
        Ain5 = 5,
        Ain6 = 6,
        Ain7_0 = 7,
        Ain7_1 = 8,
        /// <summary>
        /// This member has enum value 9, yet EigerABus selects channel 8 for it.
        /// </summary>
        Ain8 = 9,
        Ain9_0 = 10,
        Ain9_1 = 11,
        AinA_0 = 12,
        AinA_1 = 13,
        AinB = 14,
        AinC = 15,
        AinD_0 = 16,
        AinD_1 = 17,
        AinE_0 = 18,
        AinE_1 = 19,
        AinF_0 = 20,
        AinF_1 = 21
    }
}
