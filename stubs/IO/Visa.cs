// Stand-in for the outside VISA I/O library Agilent.ModularInstruments.Common.IO: the session
// interface, address spaces, event types and exception that the drivers use. No device is
// here; MockSession (beside this file) is the session the library runs on.
using System;

namespace Agilent.ModularInstruments.Common.IO
{
    /// <summary>
    /// VISA address spaces, cast to short as the space code. The PXI BARs start at 11 (0xB), and
    /// a driver indexes its four sessions by the distance from PropBar0.
    /// </summary>
    public enum AddressSpace : short
    {
        BAR0 = 11,
        BAR1 = 12,
        BAR3 = 14,
        PropBar0 = BAR0,
        PxiBar0 = BAR0,
        CarrierRegisters = BAR1
    }

    public static class AgVisa32
    {
        public delegate int viEventHandler(int VisaSession, int EventType, int Context, int UserHandle);

        public enum VisaEvents
        {
            MxsServiceRequest = 0x3FFF2025
        }

        public enum EventMechanism
        {
            Handler = 2
        }
    }

    public class VisaException : Exception
    {
        public VisaException(string message) : base(message)
        {
        }

        public int ErrorCode { get; private set; }
    }

    public interface ISession : IDisposable
    {
        int SlotNumber { get; }
        short ModelCode { get; }
        bool IsSimulated { get; }
        int SessionID { get; }

        bool DmaEnabled { get; set; }
        int DmaReadThreshold { get; set; }
        int DmaWriteThreshold { get; set; }
        int DmaSourceIncrement { get; set; }
        int DmaDestinationIncrement { get; set; }

        int GetSessionAttribute(int attribute);
        void SetSessionAttribute(int attribute, int value);
        void Reset();

        void InstallHandler(AgVisa32.VisaEvents eventType, AgVisa32.viEventHandler handler, int userHandle);
        void UninstallHandler(AgVisa32.VisaEvents eventType, AgVisa32.viEventHandler handler, int userHandle);
        void EnableEvent(AgVisa32.VisaEvents eventType, AgVisa32.EventMechanism mechanism);
        void DisableEvent(AgVisa32.VisaEvents eventType, AgVisa32.EventMechanism mechanism);

        int In32(short space, int offset);
        long In64(short space, int offset);
        void Out32(short space, int offset, int value);
        void Out64(short space, int offset, long value);

        int[] MoveIn32(short space, int offset, int count);
        void MoveOut32(short space, int offset, int count, int[] data);
        void MoveOut32PageAligned(short space, int offset, int count, int[] data, int dataOffset);
        void MoveIn32PageAligned(short space, int offset, int count, int[] data, int dataOffset);
        void MoveIn8PageAligned(short space, int offset, int count, byte[] data, int dataOffset);

        void MapAddress(short space, long offset, int size, int access, IntPtr suggested, out IntPtr address);
        void UnmapAddress();
        int Peek32(IntPtr address);
        long Peek64(IntPtr address);
        void Poke32(IntPtr address, int value);
        void Poke64(IntPtr address, long value);
    }
}
