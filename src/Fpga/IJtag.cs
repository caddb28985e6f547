/*
 * Defines a bit-level JTAG port. Each line is driven or read one bit at a time as a JtagPortState,
 * the clock is toggled through SetTck or PulseClock, and WaitTime supplies microsecond pauses.
 * Open and Close bracket all use of the hardware-specific port.
 */
namespace Agilent.ModularInstruments.Core.Fpga
{
    /// <summary>
    /// Logic level of a Jtag port line.
    /// </summary>
    public enum JtagPortState
    {
        /// <summary>
        /// Zero and One equal 0 and 1, so a bit held as an int casts straight to a state and back.
        /// Any other int has no named state.
        /// </summary>
        Zero = 0,
        One = 1
    }

    /// <summary>
    /// Jtag Port information used by the XsvfPlayer. A hardware-specific JtagXsvfPort
    /// will provide an implementation of this address via <see cref="Fpga.IJtagXsvfPort.Open"/>.
    /// </summary>
    public interface IJtagXsvfPort
    {
        /// <summary>
        /// Opens the Jtag Port with a hardware specific write-driver
        /// </summary>
        void Open();

        /// <summary>
        /// Closes the Jtag Port
        /// </summary>
        void Close();

        /// <summary>
        /// Sets the TCK port value with the specified data.
        /// </summary>
        void SetTck(JtagPortState PortState);

        /// <summary>
        /// Sets the TMS port value with the specified data, confirming reading after writing to verify state.
        /// </summary>
        void SetTms(JtagPortState PortState);

        /// <summary>
        /// Sets the TDI port value with the specified data, confirming reading after writing to verify state.
        /// </summary>
        void SetTdi(JtagPortState PortState);

        /// <summary>
        /// Pulses the TCK clock laterally using setTck low, high, low.
        /// </summary>
        void PulseClock();

        /// <summary>
        /// Reads the TDO bit value.
        /// </summary>
        JtagPortState ReadTdoBit();

        /// <summary>
        /// Blocks for a specified number of microseconds.
        /// </summary>
        /// <param name="Microseconds">The microseconds.</param>
        void WaitTime(int Microseconds); 
    }
}
