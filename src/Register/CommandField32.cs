/*
 * Builds a command value for a 32-bit register field, logging at Fine level, by placing the given
 * bits at the field's position.
 */
namespace Agilent.ModularInstruments.Core.Register
{
    using Agilent.ModularInstruments.Core.Utility.Log;

    public class CommandField32 : RegField32
    {
        
        public CommandField32(string bitFieldName, int startBit, int sizeInBits, IRegister reg)
            : base(bitFieldName, startBit, sizeInBits, reg)
        {
        }

        protected override int UpdateRegField(int bitsToSet)
        {
            if (mLogger.IsLoggingEnabledFor(LogLevel.Fine))
            {
                mLogger.LogAppend(new CommonCarrierLoggingEvent(LogLevel.Fine, bitsToSet, this)
                {
                    Operation = CommonCarrierLoggingEvent.OperationType.BFSetVal
                });
            }

            // Shift binds tighter than &, so the value is shifted first and then masked. With
            // mStartBit 4, 0x3 becomes 0x30; bits outside mMask are dropped.
            return bitsToSet << mStartBit & mMask;
        }

        /// <summary>
        /// Writes the command value alone: the bits of earlier commands are not sent again.
        /// </summary>
        public override void Write(IRegDriver driver, int value)
        {
            mReg.Write32(driver, UpdateRegField(value));
        }
    }
}
