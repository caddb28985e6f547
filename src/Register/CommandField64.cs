/*
 * Builds a command value for a 64-bit register field. It shifts the value into the field's
 * position and masks it, logging at Fine level first.
 */
namespace Agilent.ModularInstruments.Core.Register
{
    using Agilent.ModularInstruments.Core.Utility.Log;

    public class CommandField64 : RegField64
    {
        #region PublicMethods

        public CommandField64(string bitFieldName, int startBit, int sizeInBits, IRegister reg)
            : base(bitFieldName, startBit, sizeInBits, reg)
        {
        }

        protected override long UpdateRegField(long bits)
        {
            if (mLogger.IsLoggingEnabledFor(LogLevel.Fine))
            {
                mLogger.LogAppend(new CommonCarrierLoggingEvent(LogLevel.Fine, bits, this)
                {
                    Operation = CommonCarrierLoggingEvent.OperationType.BFSetVal
                });
            }

            // The value is shifted before masking. For example, 0x5 at mStartBit 8 gives 0x500,
            // and all bits outside the field are zero.
            return bits << mStartBit & mMask;
        }

        /// <summary>
        /// Writes the command value alone: the bits of earlier commands are not sent again.
        /// </summary>
        public override void Write(IRegDriver driver, int value)
        {
            mReg.Write64(driver, UpdateRegField(value));
        }

        #endregion PubicMethods
    }
}
