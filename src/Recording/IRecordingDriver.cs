/*
 * Extends a register driver with recording. It holds a RecordingBuffer, may act as the master, and
 * forwards to peers when that is enabled. It adds wait and synchronize steps, and it sends a
 * control buffer within a timeout.
 */
using System;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Events;
namespace Agilent.ModularInstruments.Core.Recording
{
    public interface IRecordingDriver : IRegDriver
    {
        bool IsMaster { get; }
        bool Record { get; }
        IRecordingBuffer RecordingBuffer { get; set; }

        void EnablePeerForwarding();
        void DisablePeerForwarding();

        void Wait(double Delay);
        void WaitForEvent(ICoreWaitObject WaitForEventObject, int Timeout);
        void WaitForRead(int Offset, int AnyMask, int MatchMask, int MatchValue);
        void Synchronize();

        void SendControlBuffer(IRecordingBuffer Buffer, int Timeout);
    }
}
