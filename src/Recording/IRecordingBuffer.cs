/*
 * Defines a buffer of int words that records commands. Entries are appended as addresses, data, or
 * address-and-data pairs, BufferIndex marks the end of what has been written, and three section
 * marks divide the buffer into main, loopback and end parts. A buffer can be cloned or copied,
 * saved to and loaded from binary streams, printed or traced, and converted into an int array for
 * an embedded control stream.
 */
using System;

namespace Agilent.ModularInstruments.Core.Recording
{
    public interface IRecordingBuffer : System.ICloneable
    {
        int[] Buffer { get; }
        int BufferLength { get; } // limit (ie max length) of Buffer buffer
        int BufferIndex { get; }  // position of end-of-buffer within Buffer buffer
        int CmdLength { get; }

        void SetMainSectionIndex();
        void SetLoopbackSectionIndex();
        void SetEndSectionIndex();

        int MainSectionIndex { get; }
        int LoopbackSectionIndex { get; }
        int EndSectionIndex { get; }

        void Print(String fileName);
        void Print(System.IO.StreamWriter Writer);
        void Trace(int level);
        IRecordingBuffer GetCopy();
        void Clear();
        void Save(System.IO.BinaryWriter WriteStream);
        /// <summary>
        /// Load takes an int-to-int address map alongside the reader, which Save has no counterpart
        /// for.
        /// </summary>
        void Load(System.IO.BinaryReader ReadStream, System.Collections.Generic.Dictionary<int, int> VisaAddressMap);
        int[] ConvertToArbEmbeddedControlStream();

        void EnablePeerForwarding(int BAR);
        void EnablePeerForwarding(int BAR, int OffsetShift);
        void DisablePeerForwarding();

        void AppendData(int data);
        void AppendAddress(int stallBit, int BARoffset);
        void AppendAddressAndData(int BARoffset, int Data);
        void AppendAddressAndWriteData(int stallBit, int BARoffset, int Data);
        void AppendAddressAndWriteData(int stallBit, int BARoffset, long Data);
        void Append(int[] data, int offset, int len);

        int StreamCompleteValue { get; }
    }
}
