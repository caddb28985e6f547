using System;

using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.Events;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Interfaces.Core;

namespace Agilent.ModularInstruments.Core.Recording
{
    /// <summary>
    /// A register and data driver that communicates with an instrument FPGA though a register
    /// recording buffer.
    /// </summary>
    public abstract class RecordingDriver : PCIeRegDriver, IRecordingDriver, IRegDriver
    {
        /// <summary>
        /// The stall tag that when appended, causes the FPGA to stall until an event is cleaared.
        /// </summary>
        protected int mStall = 0;

        /// The master module containing the control downloader.
        protected readonly IRecordingDriver mMasterDriver;

        /// The PXI BAR containing the peer forwarded registers.
        protected readonly int mPeerForwardedModulesBAR;


        /// <summary>
        /// When set, register writes are recorded instead of sent to the an instrument.
        /// </summary>
        public abstract bool Record { get; set; }

        /// <summary>
        /// Enables peer forwarding on all register recording writes.
        /// </summary>
        /// <remarks>Peer forwarding is a mechanism to efficiently write 32 bit register writes to downstream modules.  When enabled, register write address will be offset based on the peer forwarding address.
        /// This device writing the register addresses will not need to include the address offset, and in addition, only one peer forwarding address write transaction will be required per device, compared
        /// to per register write. </remarks>
        public abstract void EnablePeerForwarding();

        /// <summary>
        /// Adds a wait for an absolute amount of secs to occur before the next write transaction in the
        /// register recording buffer.
        /// </summary>
        /// <param name="secs">The time to wait in seconds.</param>
        /// <remarks>  In hardware 100 nanosecond resolution of the instrument is easier (just a tick count).
        /// The unit of seconds is used to be consistent with other delay methods elsewhere in the Core library.
        /// The hardware attempts to be accurate regarding the timer, but the data bus rate throttling/throughput, 
        /// and masking of interrupts in the accessing this timer could cause the accuracy to be as low as .1ms.
        /// </remarks>
        public abstract void Wait(double secs);

        /// <summary>
        /// Waits for an event.
        /// </summary>
        /// <param name="waitForEventObject">The event to wait for, EXT_TRIG_1, TIMER_2_EXPIRED.</param>
        /// <param name="timeout"> The timeout.</param>
        public abstract void WaitForEvent(ICoreWaitObject waitForEventObject, int timeout);

        /// <summary>
        /// Waits for the recording buffer to resume.
        /// </summary>/// <remarks>
        /// This method forces the recording to resume/continue and then occur without
        /// any PC instructions and then holds the CPU in a loop until the recording has completed.</remarks>
        public abstract void Synchronize();

        /// <summary>
        /// Downloads a recording to a BAR and then starts the instrument recording execution.
        /// </summary>
        /// <param name="csb">The buffer to download.</param>
        /// <param name="timeout">The timeout allowed downloading this buffer.</param>
        public abstract void SendControlBuffer(IRecordingBuffer csb, int timeout);

        /// <summary>
        /// Download a portion of a buffer to the instrument in preparation of the recording to occur, but
        /// do not start the execution.
        /// </summary>
        /// <param name="csb">The buffer to download.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="startIndex">The buffer starting index.</param>
        /// <param name="length">The number of 32 bit words to download.</param>
        public abstract void SendControlBufferPartial(IRecordingBuffer csb, int timeout, int startIndex, int length);

        /// <summary>
        /// Initialize a new register recording driver that is associated with the master carrier/module of the module register BAR.
        /// </summary>
        /// <param name="sessionArray">An array of 4 sessions.</param>
        protected RecordingDriver(ISession[] sessionArray)
            : base(sessionArray)
        {
            // A master has no forwarded BAR or master driver; those fields stay at their default
            // values.
            IsMaster = true;
        }

        /// <summary>
        /// Initialize a new register recording driver that is associated with a slave module.
        /// </summary>
        /// <param name="sessionArray">An array of 4 sessions.</param>
        /// <param name="addressSpace">The PCIe address space to be associated with this driver. This is typically used to
        /// drive a secondary carrier.</param>
        /// <param name="internalBAR">The internal module BAR to write.</param>
        /// <param name="masterModuleRegDriver">The master register recording driver.</param>
        protected RecordingDriver(ISession[] sessionArray, AddressSpace addressSpace, int internalBAR, IRecordingDriver masterModuleRegDriver)
            : base(sessionArray, addressSpace)
        {
            IsMaster = false;
            mPeerForwardedModulesBAR = internalBAR;
            mMasterDriver = masterModuleRegDriver;
            // Slaves append to the master's buffer, so all writes end up in one recording in call
            // order.
            RecordingBuffer = masterModuleRegDriver.RecordingBuffer;
        }

        /// <summary>
        /// Identify is this device is a master recording driver (and thus holds the buffer to downloader a control stream to).
        /// </summary>
        public bool IsMaster { get; private set; }

        /// <summary>
        /// In any derived class, the recording buffer holds all the register addresses written.
        /// </summary>
        public IRecordingBuffer RecordingBuffer { get; set; }

        /// <summary>
        /// Disable the appension of peer forwarding addresses in the recording buffer.
        /// </summary>
        public void DisablePeerForwarding()
        {
            RecordingBuffer.DisablePeerForwarding();
        }

        /// <summary>
        /// Unimplemented. The recording buffer cannot read calls back.
        /// </summary>
        /// <exception cref="NotImplementedException">Unimplemented. The recording buffer cannot read calls back.</exception>
        public void WaitForRead(int offset, int anyMask, int matchMask, int matchValue)
        {
            // A recording cannot read values back, so polling cannot be recorded.
            throw new NotImplementedException("WaitForRead is not supported.");
        }

        /// <summary>
        /// Called before each write so the buffer's forwarding state matches the driver making the
        /// write, since masters and slaves share one buffer.
        /// </summary>
        private void InitializeWrite()
        {
            if (IsMaster)
            {
                // Master writes go to the master's own BAR without forwarding.
                DisablePeerForwarding();
            }
            else
            {
                // Slave writes are forwarded to this slave's BAR; a forwarding address write is
                // added only when the target module changes.
                EnablePeerForwarding();
            }
        }

        /// <summary>
        /// Writes to a register in a BAR0 space.
        /// </summary>
        /// <param name="barOffset">The address to write to relative to the BAR.[4 byte aligned]</param>
        /// <param name="value">The contents to write to the address.</param>
        public override void RegWrite(int barOffset, long value)
        {
            InitializeWrite();
            // Use the base register space.   
            RecordingBuffer.AppendAddressAndWriteData(mStall, barOffset, value);
            // The stall applies to one write only.
            mStall = 0; // Clear once used
        }

        /// <summary>
        /// Writes to a register in the BAR0 space.
        /// </summary>
        /// <param name="barOffset">The address to write to relative to the BAR.[4 byte aligned]</param>
        /// <param name="value">The contents to write to the address.</param>
        public override void RegWrite(int barOffset, int value)
        {
            InitializeWrite();
            RecordingBuffer.AppendAddressAndWriteData(mStall, barOffset, value);
            mStall = 0; // Clear once used
        }

        /// <summary>
        /// Writes to a register in a BAR.
        /// </summary>
        /// <param name="space">The address space to write to.  <see cref="AddressSpace.PxiBar0"/> base resource register, <see cref="AddressSpace.PxiBar1"/> = channel 1, and <see cref="AddressSpace.PxiBar2"/> = channel 2.</param>
        /// <param name="barOffset">The address to write to relative to the BAR.[4 byte aligned]</param>
        /// <param name="value">The contents to write to the address.</param>
        public override void RegWrite(AddressSpace space, int barOffset, int value)
        {
            // Only PxiBar0 is supported; other spaces are rejected.
            if (space != AddressSpace.PxiBar0)
            {
                throw new InternalApplicationException("System error. Register recording attempting to write a BAR space other than PxiBar0.");
            }
            else
            {
                RegWrite(barOffset, value);
            }
        }

        /// <summary>
        /// Writes to a register in a BAR.
        /// </summary>
        /// <param name="space">The address space to write to.  <see cref="AddressSpace.PxiBar0"/> base resource register, <see cref="AddressSpace.PxiBar1"/> = channel 1, and <see cref="AddressSpace.PxiBar2"/> = channel 2.</param>
        /// <param name="barOffset">The address to write to relative to the BAR.[4 byte aligned]</param>
        /// <param name="value">The contents to write to the address.</param>
        public override void RegWrite(AddressSpace space, int barOffset, long value)
        {
            if (space != AddressSpace.PxiBar0)
            {
                throw new InternalApplicationException("System error. Register recording attempting to write a BAR space other than PxiBar0.");
            }
            else
            {
                RegWrite(barOffset, value);
            }
        }

        /// <summary>
        /// Writes a array/buffers contents to a register address using a FIFO (auto incrementing address) within a BAR.
        /// </summary>
        /// <param name="bar">The address space to write to.  <see cref="AddressSpace.PxiBar0"/> base resource register, <see cref="AddressSpace.PxiBar1"/> = channel 1, and <see cref="AddressSpace.PxiBar2"/> = channel 2.</param>
        /// <param name="barOffset">The start address to write to relative to the BAR.[4 byte aligned]</param>
        /// <param name="data32"> A 32 bit buffer containing the data to write.</param>
        /// <param name="length"> The length in 32 bit words to write.</param>
        public override void ArrayWrite(AddressSpace bar, int barOffset, int[] data32, int length)
        {
            if (bar != AddressSpace.PxiBar0)
            {
                throw new InternalApplicationException("System error. Register recording attempting to write a BAR space other than PxiBar0.");
            }
            else
            {
                ArrayWrite(barOffset, data32, length);
            }
        }


        /// <summary>
        /// Writes a array/buffers contents to a register address using a FIFO (auto incrementing address) within a BAR.
        /// </summary>
        /// <param name="bar">The address space to write to.  <see cref="AddressSpace.PxiBar0"/> base resource register, <see cref="AddressSpace.PxiBar1"/> = channel 1, and <see cref="AddressSpace.PxiBar2"/> = channel 2.</param>
        /// <param name="barOffset">The start address to write to relative to the BAR.[4 byte aligned]</param>
        /// <param name="data32"> A 32 bit buffer containing the data to write.</param>
        /// <param name="length"> The length in 32 bit words to write.</param>
        /// <param name="offset"> The offset in the provided buffer at which the data starts.  4 byte aligned.</param> 
        public override void ArrayWrite(AddressSpace bar, int barOffset, int[] data32, int length, int offset)
        {
            if (bar != AddressSpace.PxiBar0)
            {
                throw new InternalApplicationException("System error. Register recording attempting to write a BAR space other than PxiBar0.");
            }
            else
            {
                ArrayWrite(barOffset, data32, length, offset);
            }
        }

        /// <summary>
        /// Writes a array/buffers contents to a register address using a FIFO (auto incrementing address) within the BAR0 base resource register space.
        /// </summary>
        /// <param name="barOffset">The start address to write to relative to the base resource register.[4 byte aligned]</param>
        /// <param name="data32"> A 32 bit buffer containing the data to write. The entire buffer is sent. For % 8192 lengths the last 32 entries must be 0.</param>
        public override void ArrayWrite(int barOffset, int[] data32)
        {
            // Sends the whole array.
            ArrayWrite(barOffset, data32, data32.Length);
        }

        /// <summary>
        /// Writes a array/buffers contents to a register address using a FIFO (auto incrementing address) within the BAR0 base resource register space.
        /// </summary>
        /// <param name="barOffset">The start address to write to relative to the base resource register.[4 byte aligned]</param>
        /// <param name="data32"> A 32 bit buffer containing the data to write.</param>
        /// <param name="length"> The length in 32 bit words to write.</param>
        /// <param name="offset"> The offset in the provided buffer at which the data starts.  4 byte aligned.</param> 
        public override void ArrayWrite(int barOffset, int[] data32, int length, int offset)
        {
            // A zero offset passes the caller's array through without copying.
            if (offset == 0)
            {
                ArrayWrite(barOffset, data32, length);
            }
            else
            {
                var data = new int[length];
                Array.Copy(data32, offset, data, 0, length);
                ArrayWrite(barOffset, data, length);
            }
        }

        /// <summary>
        /// Writes a array/buffers contents to a register address using a FIFO (auto incrementing address) within the BAR0 base resource register space.
        /// </summary>
        /// <param name="barOffset">The start address to write to relative to the base resource register.[4 byte aligned]</param>
        /// <param name="data32"> A 32 bit buffer containing the data to write.</param>
        /// <param name="length"> The length in 32 bit words to write.</param>
        public override void ArrayWrite(int barOffset, int[] data32, int length)
        {
            // The mutex keeps the header, data and padding of one array contiguous when other
            // threads also write.
            Resource.WaitOne();
            try //to release Mutex
            {
                int size32 = length;
                // Example: byte offset 0x1000 becomes word address 0x400 in the 17-bit field.
                int offset = (barOffset >> 2) & 0x1FFFF;  // divide by 4 to get the 32-bit address. Mask to 17 bits
                int srcOfs = 0; // start at index zero in the source buffer.
                // The header is built here with a fixed shift of 2, while single writes use the
                // buffer's shift.
                InitializeWrite();
                while (size32 > 0) // loop any segment > 8 KB on a 32 bit boundary
                {
                    // BAR addresses that are a multiple of 8KB can introduce a timeout since 8KB would be 1M transactions!
                    // Logic on the FPGA is disabling the BAR transactions in this case.
                    int currSize32 = Math.Min(size32, 8192);
                    // Header word: stall bit, count minus one in bits 18 and up, then the word
                    // address; example: 8192 words gives (8191 << 18) | offset. The peer bit is
                    // not set here.
                    RecordingBuffer.AppendData(mStall | (currSize32 - 1 << 18) | offset);  // Director to next address
                    // Only the first segment carries the stall.
                    mStall = 0;   // Clear the stall when done.
                    RecordingBuffer.Append(data32, srcOfs, currSize32);
                    // Align to 64 bit address boundary
                    if (((currSize32 & 1) == 0))
                    {
                        RecordingBuffer.AppendData(0);
                    }
                    size32 -= currSize32;
                    // The next segment starts right after the words just sent, in 32 bit word
                    // units.
                    offset += currSize32;
                    srcOfs += currSize32;
                }
            }
            finally { Resource.ReleaseMutex(); }
        }
        /// <summary>
        /// Unimplemented. The recording buffer cannot perform reads.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="length"></param>
        /// <param name="data"></param>
        /// <exception cref="InternalApplicationException">Attempt to call read on the RecordingBuffer.</exception>
        public void Read(uint target, int length, int[] data)
        {
            // A recording stores writes only, so reads are rejected.
            throw new InternalApplicationException("RecordingDriver: Invalid call to Read.");
        }
        /// <summary>
        /// Unimplemented. The recording buffer cannot perform reads.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="length"></param>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <exception cref="InternalApplicationException">Attempt to call read on the RecordingBuffer.</exception>
        public void Read(uint target, int length, int[] data, int offset)
        {
            throw new InternalApplicationException("RecordingDriver: Invalid call to Read.");
        }
        /// <summary>
        /// Unimplemented. The recording buffer cannot perform reads.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="length"></param>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <exception cref="InternalApplicationException">Attempt to call read on the RecordingBuffer.</exception>
        public void ReadFifo(uint target, int length, int[] data, int offset)
        {
            throw new InternalApplicationException("RecordingDriver: Invalid call to Read.");
        }
        /// <summary>
        /// Unimplemented. The recording buffer cannot perform reads.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="length"></param>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="msTimeout"></param>
        /// <param name="abortEvent"></param>
        /// <exception cref="InternalApplicationException">Attempt to call read on the RecordingBuffer.</exception>
        public void ReadFifo(uint target, int length, int[] data, int offset, Int32 msTimeout, System.Threading.WaitHandle abortEvent)
        {
            throw new InternalApplicationException("RecordingDriver: Invalid call to ReadFifo.");
        }
        /// <summary>
        /// Writes to the buffer.
        /// </summary>
        /// <param name="target">Not used.</param>
        /// <param name="length">Not used.</param>
        /// <param name="data">Not used.</param>
        /// <param name="offset">Not used.</param>
        /// <param name="msTimeout">Not used.</param>
        /// <param name="abortEvent">Not used.</param>
        /// <exception cref="InternalApplicationException">Can not perform a fifo write to a recording buffer.  Please use a register and address interface.</exception>
        public void WriteFifo(uint target, int length, int[] data, int offset, Int32 msTimeout, System.Threading.WaitHandle abortEvent)
        {
            throw new InternalApplicationException("RecordingDriver: Invalid call to WriteFifo.");
        }

        /// <summary>
        /// Unsupported.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="length"></param>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        public void WriteFifo(uint target, int length, int[] data, int offset)
        {
            // A timeout of -1 and no abort event; both overloads always throw.
            WriteFifo(target, length, data, offset, -1, null);
        }

        public override void ArrayRead(int barOffset, ref byte[] data8, int startIndex, int numBytes)
        {
            throw new NotImplementedException("Can't read from RecordingDriver");
        }

        public override void ArrayRead(AddressSpace bar, int barOffset, ref byte[] data8, int startIndex, int numBytes)
        {
            throw new NotImplementedException();
        }

        public override void ArrayRead(int barOffset, ref int[] data32, int startIndex, int num32BitWords)
        {
            throw new NotImplementedException("Can't read from RecordingDriver");
        }
        public override int[] ArrayRead32(int barOffset, int num32BitWords)
        {
            throw new NotImplementedException("Can't read from RecordingDriver");
        }

        public override int[] ArrayRead32(AddressSpace bar, int barOffset, int num32BitWords)
        {
            throw new NotImplementedException();
        }

        public override byte[] ArrayRead8(int barOffset, int numBytes)
        {
            throw new NotImplementedException("Can't read from RecordingDriver");
        }

        public override byte[] ArrayRead8(AddressSpace bar, int barOffset, int numBytes)
        {
            throw new NotImplementedException();
        }

        public override void ReadFifo(AddressSpace bar, int barOffset, int length, int[] data)
        {
            throw new NotImplementedException("Can't read from RecordingDriver");
        }

        public override void ReadFifo(AddressSpace bar, int barOffset, int length, int[] data, int offset)
        {
            throw new NotImplementedException("Can't read from RecordingDriver");
        }


        public override int RegRead(int barOffset)
        {
            throw new NotImplementedException("Can't read from RecordingDriver");
        }

        public override long RegRead64(int barOffset)
        {
            throw new NotImplementedException("Can't read from RecordingDriver");
        }

        public override int RegRead(AddressSpace space, int barOffset)
        {
            throw new NotImplementedException("Can't read from RecordingDriver");
        }

        public override long RegRead64(AddressSpace space, int barOffset)
        {
            throw new NotImplementedException("Can't read from RecordingDriver");
        }

        public override void ReadFifo(AddressSpace bar, int barOffset, int length, byte[] data, int offset)
        {
            throw new NotImplementedException();
        }

        public override void RegRefresh(IRegister[] regArray)
        {
            throw new NotImplementedException("Can't read from RecordingDriver");
        }

        public override void RegRefresh(IRegister[] regArray, int startIndex, int endIndex)
        {
            throw new NotImplementedException("Can't read from RecordingDriver");
        }

        /// <summary>
        /// Unimplemented. The recording buffer cannot perform byte writes.
        /// </summary>
        /// <exception cref="NotImplementedException">Unimplemented and should never been called.</exception>
        public override void ArrayWrite(int barOffset, byte[] data8)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Unimplemented. The recording buffer cannot perform byte writes.
        /// </summary>
        /// <exception cref="NotImplementedException">Unimplemented and should never been called.</exception>
        public override void ArrayWrite(int barOffset, byte[] data8, int startByte, int numBytes)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Unimplemented. The recording buffer cannot perform byte writes.
        /// </summary>
        /// <exception cref="NotImplementedException">Unimplemented and should never been called.</exception>
        public override void ArrayWrite(AddressSpace bar, int barOffset, byte[] data8, int startByte, int numBytes)
        {
            throw new NotImplementedException();
        }
    }
}
