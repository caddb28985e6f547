/*
 * Extends the logging event with an operation kind, so register, bitfield and buffer reads and
 * writes can be tagged in the log. RegLayout prints the operation's description between the time
 * columns and the renderer output.
 */
using System;
using Agilent.ModularInstruments.Utility;

namespace Agilent.ModularInstruments.Core.Utility.Log
{
    /// <summary>
    /// This Message type is use in register writes to track as a general part of logging
    /// any register, bitfield or buffer read and write operations.
    /// </summary>
    public sealed class CommonCarrierLoggingEvent : LoggingEvent
    {
        /// <summary>
        /// Each description except Undefined is padded to 17 characters, so the rendered text that
        /// follows it lines up in one column whatever the operation.
        /// </summary>
        public enum OperationType
        {
            [Description("Undefined")] Undefined = 0,
            [Description("READ Reg:        ")] RegRd,
            [Description("WRITE Reg:       ")] RegWr,
            [Description("WRITE(CS) Reg:   ")] RegWrCS,
            [Description("GET Bitfield:    ")] BFGetVal,
            [Description("SET Bitfield:    ")] BFSetVal,
            [Description("WRITE Buffer:    ")] BufWr32s,
            [Description("WRITE(CS) Buffer:")] BufWr32sCS,
            [Description("READ Buffer(32+):")] BufRd32s_beg,
            [Description("READ Buffer(32-):")] BufRd32s_end,
            [Description("WRITE Buffer:    ")] BufWr8s,
            [Description("WRITE(CS) buffer:")] BufWr8sCS,
            [Description("READ Buffer(8+): ")] BufRd8s_beg,
            [Description("READ Buffer(8-): ")] BufRd8s_end
        }

        /// <summary>
        /// Stays at Undefined (0) unless the caller sets it after construction, because no
        /// constructor takes it.
        /// </summary>
        public OperationType Operation { get; set; }

        public CommonCarrierLoggingEvent(LogLevel level, object message, Exception e) : base(level, message, e)
        {
        }

        public CommonCarrierLoggingEvent(LogLevel level, object message) : base(level, message)
        {
        }

        public CommonCarrierLoggingEvent(LogLevel level, object message, object tag) : base(level, message, tag)
        {
        }
    }
}
