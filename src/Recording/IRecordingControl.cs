/*
 * Defines control over a recording session. Record turns recording on, and the buffer's section
 * marks are set through this interface. Start runs the recording, optionally for a number of
 * Iterations, from a copy, or from a supplied IRecordingBuffer, always within a Timeout.
 * WaitUntilStarted and WaitUntilFinished return a RecordingStatus, the latter also giving the
 * current iteration and status through out parameters. Abort stops a run, and Save and Load work
 * on a Stream.
 */
using System.IO;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Events;      // For ICoreWaitObject
using Agilent.ModularInstruments.Core.Module;
using System;
using System.Threading;

namespace Agilent.ModularInstruments.Core.Recording
{
    public interface IRecordingControl
    {
        bool Record { get; set; } // controls both record time and play-back time
        RecordingStatus Status { get; }

        void Clear();
        void SetMainSectionIndex();
        void SetLoopbackSectionIndex();
        void SetEndSectionIndex();
        IRecordingBuffer Copy();
        void Save(Stream WriteStream);
        void Load(Stream ReadStream);
        void Start(int Timeout);
        void Start(int Timeout, bool UseCopy);
        void Start(int Iterations, int Timeout);
        void Start(int Iterations, int Timeout, bool UseCopy);
        void Start(IRecordingBuffer Buffer, int Iterations, int Timeout);
        RecordingStatus WaitUntilStarted(int TimeoutMillisecs, int ExpectedStatusValue);
        RecordingStatus WaitUntilFinished(int Timeout, out int CurrentIteration, out int CurrentStatus);
        void Abort();

        void WaitForEvent(ICoreWaitObject WaitForEventObject, int Timeout);
        void ClearEvent(ICoreWaitObject WaitForEventObject);
        void Wait(double Delay); // waits for some number of seconds (could be fraction of seconds)
        void WaitForRead(IRecordingDriver Driver, int Offset, int AnyMask, int MatchMask, int MatchValue);
        void Synchronize();
    }
}
