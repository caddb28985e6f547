/*
 * Streams bytes to a device FIFO in 4-byte words. It writes 1 to the buffer's base address, then
 * sends each word to base plus 4. After each word it polls bit 0 of a status register until the
 * bit clears or 10 ms pass.
 */
using System;
using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.Utility.Log;

namespace Agilent.ModularInstruments.Core.Register
{
    public class EigerBuffer32 : Buffer32
    {
        public EigerBuffer32(String name, AddressSpace BAR, int barOffset, int sizeInBytes, IRegDriver driver)
            : base(name, BAR, barOffset, sizeInBytes, driver)
        {

        }

        public EigerBuffer32(String name, int barOffset, int sizeInBytes, IRegDriver driver)
            : base(name, barOffset, sizeInBytes, driver)
        {

        }

        
        public bool Write(byte[] data, int startIndex, int length, Reg32 statusRegister)
        {
            // The length is checked against the buffer size even though every word goes to the
            // same FIFO address.
            if (length > mBufSizeInBytes)
            {
                throw new ApplicationException(REQUESTED_SIZE_TOO_LARGE);
            }

            LogOperation(CommonCarrierLoggingEvent.OperationType.BufWr8s, length);

            int addressStart = mAddr;
            int addressFifo = mAddr + 4;

            mDriver.ArrayWrite(addressStart, new byte[] { 1 });

            // Rounds the length down to whole words: length 10 sends 8 bytes and the last 2 are
            // not written.
            int writeEnd = startIndex + length / 4 * 4;

            while (startIndex < writeEnd)
            {
                mDriver.ArrayWrite(addressFifo, data, startIndex, 4);
                startIndex += 4;

                if (!Poll(statusRegister))
                {
                    // Words already sent stay written; the caller only learns that this word's
                    // wait ran out.
                    return false; // timed out
                }
            }
            return true;
        }

        /// <summary>
        /// Busy-waits on wall-clock time without sleeping, so each word can take up to about 10 ms
        /// of CPU.
        /// </summary>
        private static bool Poll(Reg32 statusRegister)
        {
            DateTime startTime = System.DateTime.Now;

            // While bit 0 is set, the loop keeps waiting for the device before the next word is
            // written.
            while ((statusRegister.Read() & 0x1) == 0x1)
            {
                if ((DateTime.Now - startTime).TotalMilliseconds > 10.0)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
