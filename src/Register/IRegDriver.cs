/*
 * Contract for register and block I/O on a module's BARs through its VISA sessions. Most
 * operations come in two forms, one naming an AddressSpace and one without it. Single registers
 * move as 32- or 64-bit values, blocks as byte or Int32 arrays, and FIFOs through one address.
 * Resource exposes a Mutex, and BeginBuffering and EndBuffering are a pair of calls.
 */
using System;
using Agilent.ModularInstruments.Common.IO;

namespace Agilent.ModularInstruments.Core.Register
{
    /// <summary>
    /// Register and block I/O on a module's BARs through its VISA sessions.
    /// </summary>
    public interface IRegDriver
    {
        ISession[] Sessions { get; set; }
        ISession Session(AddressSpace bar);
        ISession ActiveSession { get; }
        AddressSpace AddressSpace { get; set; }
        /// <summary>
        /// This is an int rather than an AddressSpace; MockModule uses it as both the key and the
        /// value of its RecordingControl map.
        /// </summary>
        int InternalBAR { get; }
        System.Threading.Mutex Resource { get; }

        void BeginBuffering();
        void EndBuffering();

        void RegWrite(int barOffset, int value);
        void RegWrite(int barOffset, long value);
        void RegWrite(AddressSpace space, int barOffset, int value);
        void RegWrite(AddressSpace space, int barOffset, long value);
        int RegRead(int barOffset);
        Int64 RegRead64(int barOffset);
        int RegRead(AddressSpace space, int barOffset);
        Int64 RegRead64(AddressSpace space, int barOffset);

        void ArrayWrite(int barOffset, byte[] data8);
        void ArrayWrite(int barOffset, Int32[] data32);
        /// <summary>
        /// The byte form takes a start index and a byte count. Buffer32.Write calls it at mAddr +
        /// mWriteOffset.
        /// </summary>
        void ArrayWrite(AddressSpace bar, int barOffset, byte[] data8, int startIndex, int numBytes);
        void ArrayWrite(AddressSpace bar, int barOffset, Int32[] data32, int length);
        void ArrayWrite(AddressSpace bar, int barOffset, int[] data32, int length, int offset);
        void ArrayWrite(int barOffset, Int32[] data32, int length);
        void ArrayWrite(int barOffset, int[] data32, int length, int offset);
        void ArrayWrite(int barOffset, byte[] data8, int startIndex, int numBytes);

        /// <summary>
        /// FIFO writes take a BAR but no offset, and an optional length and offset into data32.
        /// </summary>
        void FifoWrite(AddressSpace PxiBar, int[] data32);
        void FifoWrite(AddressSpace PxiBar, int[] data32, int length);
        void FifoWrite(AddressSpace PxiBar, int[] data32, int length, int offset);

        /// <summary>
        /// Each timeout member has a form for a single BAR and a form without one; the timeout is
        /// given in milliseconds.
        /// </summary>
        void VisaTimeOutDefault();
        void VisaTimeOut(int msTimeout);
        void VisaTimeOutDefault(AddressSpace bar);
        void VisaTimeOut(AddressSpace bar, int msTimeout);

        /// <summary>
        /// These forms fill a caller's array passed by ref. ArrayRead8 and ArrayRead32 return a new
        /// array instead, and those are the forms Buffer32 uses.
        /// </summary>
        void ArrayRead(int barOffset, ref byte[] data8, int startIndex, int numBytes);
        void ArrayRead(int barOffset, ref Int32[] data32, int startIndex, int numWords);
        void ArrayRead(AddressSpace bar, int barOffset, ref byte[] data8, int startIndex, int numBytes);
        Byte[] ArrayRead8(int barOffset, int numBytes);
        Byte[] ArrayRead8(AddressSpace bar, int barOffset, int numBytes);
        Int32[] ArrayRead32(int barOffset, int num32BitWords);
        Int32[] ArrayRead32(AddressSpace bar, int barOffset, int num32BitWords);

        void ReadFifo(AddressSpace bar, int barOffset, int length, Int32[] data);
        void ReadFifo(AddressSpace bar, int barOffset, int length, Int32[] data, int offset);
        /// <summary>
        /// In Buffer32.ReadFifo, length is passed as a byte count with a byte array.
        /// </summary>
        void ReadFifo(AddressSpace bar, int barOffset, int length, Byte[] data);
        void ReadFifo(AddressSpace bar, int barOffset, int length, byte[] data, int offset);

        /// <summary>
        /// A refresh covers either the whole register array or the part from firstIndex to
        /// lastIndex.
        /// </summary>
        void RegRefresh(IRegister[] regArray);
        void RegRefresh(IRegister[] regArray, int firstIndex, int lastIndex);
    }
}
