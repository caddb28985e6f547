// Stand-in for a VISA session to a PXI module (outside library Agilent.ModularInstruments.Common.IO).
// It keeps register memory and buffer windows in dictionaries and does the memory work for
// real; it is no device model: a write is stored, then handed to WriteNotify, where the
// library's HardwareSimulation plays the hardware.
using System;
using System.Collections.Generic;

namespace Agilent.ModularInstruments.Common.IO
{
    public class MockSession : ISession
    {
        public delegate void WriteNotifyDelegate(MockSession session, short bar, int offset, object arg);

        /// <summary>
        /// The value GetSessionAttribute gives for each BAR's size attribute (0x3FFF0231 + bar).
        /// </summary>
        private const int BarSize = 0x100000;

        private const int AttributeBarSize = 0x3FFF0231;
        private static readonly IntPtr MappedBase = new IntPtr(0x10000000);
        private static int mNextSessionID = 1;

        private readonly List<AgVisa32.viEventHandler> mHandlers = new List<AgVisa32.viEventHandler>();
        private readonly Dictionary<int, int> mAttributes = new Dictionary<int, int>();
        private bool mEventsEnabled;
        private short mMappedSpace;

        public MockSession(short modelCode, int slotNumber)
        {
            ModelCode = modelCode;
            SlotNumber = slotNumber;
            SessionID = mNextSessionID++;
            Memory = new Dictionary<int, int>();
            Buffer32 = new Dictionary<int, int[]>();
        }

        /// <summary>
        /// Register memory by offset; the BAR is not part of the key.
        /// </summary>
        public IDictionary<int, int> Memory { get; private set; }

        /// <summary>
        /// Buffer windows by base offset; block moves inside a window go to its array.
        /// </summary>
        public IDictionary<int, int[]> Buffer32 { get; private set; }

        public WriteNotifyDelegate WriteNotify { get; set; }

        public int SlotNumber { get; private set; }
        public short ModelCode { get; private set; }
        public bool IsSimulated { get { return true; } }
        public int SessionID { get; private set; }

        public bool DmaEnabled { get; set; }
        public int DmaReadThreshold { get; set; }
        public int DmaWriteThreshold { get; set; }
        public int DmaSourceIncrement { get; set; }
        public int DmaDestinationIncrement { get; set; }

        /// <summary>
        /// Calls the installed handlers while events are enabled. The session lock is not held,
        /// so a handler may read and write registers.
        /// </summary>
        public void FireEventHandler(int context)
        {
            AgVisa32.viEventHandler[] handlers;
            lock (this)
            {
                if (!mEventsEnabled)
                    return;
                handlers = mHandlers.ToArray();
            }
            foreach (AgVisa32.viEventHandler handler in handlers)
            {
                handler(SessionID, (int)AgVisa32.VisaEvents.MxsServiceRequest, context, 0);
            }
        }

        public int GetSessionAttribute(int attribute)
        {
            lock (this)
            {
                int value;
                if (mAttributes.TryGetValue(attribute, out value))
                    return value;
            }
            return attribute >= AttributeBarSize && attribute < AttributeBarSize + 4 ? BarSize : 0;
        }

        public void SetSessionAttribute(int attribute, int value)
        {
            lock (this)
            {
                mAttributes[attribute] = value;
            }
        }

        public void Reset()
        {
        }

        public void InstallHandler(AgVisa32.VisaEvents eventType, AgVisa32.viEventHandler handler, int userHandle)
        {
            lock (this)
            {
                mHandlers.Add(handler);
            }
        }

        public void UninstallHandler(AgVisa32.VisaEvents eventType, AgVisa32.viEventHandler handler, int userHandle)
        {
            lock (this)
            {
                mHandlers.Remove(handler);
            }
        }

        public void EnableEvent(AgVisa32.VisaEvents eventType, AgVisa32.EventMechanism mechanism)
        {
            lock (this)
            {
                mEventsEnabled = true;
            }
        }

        public void DisableEvent(AgVisa32.VisaEvents eventType, AgVisa32.EventMechanism mechanism)
        {
            lock (this)
            {
                mEventsEnabled = false;
            }
        }

        public int In32(short space, int offset)
        {
            lock (this)
            {
                int value;
                return Memory.TryGetValue(offset, out value) ? value : 0;
            }
        }

        public long In64(short space, int offset)
        {
            return (uint)In32(space, offset) | ((long)In32(space, offset + 4) << 32);
        }

        /// <summary>
        /// Stores the value first, then hands the write on to WriteNotify.
        /// </summary>
        public void Out32(short space, int offset, int value)
        {
            lock (this)
            {
                Memory[offset] = value;
                if (WriteNotify != null)
                    WriteNotify(this, space, offset, value);
            }
        }

        public void Out64(short space, int offset, long value)
        {
            lock (this)
            {
                Memory[offset] = (int)value;
                Memory[offset + 4] = (int)(value >> 32);
                if (WriteNotify != null)
                    WriteNotify(this, space, offset, value);
            }
        }

        public int[] MoveIn32(short space, int offset, int count)
        {
            int[] result = new int[count];
            lock (this)
            {
                int[] window;
                int start = FindWindow(offset, out window);
                for (int i = 0; i < count; i++)
                {
                    if (window != null)
                    {
                        int index = start + i;
                        result[i] = index < window.Length ? window[index] : 0;
                    }
                    else
                    {
                        int value;
                        Memory.TryGetValue(offset + 4 * i, out value);
                        result[i] = value;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the data into the window that holds offset, growing it as needed, or into a new
        /// window based at offset.
        /// </summary>
        public void MoveOut32(short space, int offset, int count, int[] data)
        {
            lock (this)
            {
                int[] window;
                int start = FindWindow(offset, out window);
                int baseOffset = offset - 4 * start;
                if (window == null || window.Length < start + count)
                {
                    int[] grown = new int[start + count];
                    if (window != null)
                        Array.Copy(window, grown, window.Length);
                    window = grown;
                }
                Array.Copy(data, 0, window, start, count);
                Buffer32[baseOffset] = window;
            }
        }

        /// <summary>
        /// A page-aligned block write goes to the module's control-stream FIFO, which plays the
        /// register writes it holds: a header word (count - 1 in bits 18 to 30, word address in
        /// bits 0 to 16) followed by that many data words written to consecutive registers, each
        /// header at an even position.
        /// </summary>
        public void MoveOut32PageAligned(short space, int offset, int count, int[] data, int dataOffset)
        {
            int i = 0;
            while (i < count)
            {
                int header = data[dataOffset + i];
                int words = ((header >> 18) & 0x1FFF) + 1;
                int address = (header & 0x1FFFF) << 2;
                for (int k = 0; k < words && i + 1 + k < count; k++)
                {
                    Out32(space, address + 4 * k, data[dataOffset + i + 1 + k]);
                }
                i += 1 + words;
                i += i & 1;
            }
        }

        /// <summary>
        /// No DMA FIFO is modelled: page-aligned reads give zeros.
        /// </summary>
        public void MoveIn32PageAligned(short space, int offset, int count, int[] data, int dataOffset)
        {
            Array.Clear(data, dataOffset, count);
        }

        public void MoveIn8PageAligned(short space, int offset, int count, byte[] data, int dataOffset)
        {
            Array.Clear(data, dataOffset, count);
        }

        public void MapAddress(short space, long offset, int size, int access, IntPtr suggested, out IntPtr address)
        {
            mMappedSpace = space;
            address = new IntPtr(MappedBase.ToInt64() + offset);
        }

        public void UnmapAddress()
        {
        }

        public int Peek32(IntPtr address)
        {
            return In32(mMappedSpace, MappedOffset(address));
        }

        public long Peek64(IntPtr address)
        {
            return In64(mMappedSpace, MappedOffset(address));
        }

        public void Poke32(IntPtr address, int value)
        {
            Out32(mMappedSpace, MappedOffset(address), value);
        }

        public void Poke64(IntPtr address, long value)
        {
            Out64(mMappedSpace, MappedOffset(address), value);
        }

        public void Dispose()
        {
            lock (this)
            {
                mHandlers.Clear();
                mEventsEnabled = false;
            }
        }

        private static int MappedOffset(IntPtr address)
        {
            return (int)(address.ToInt64() - MappedBase.ToInt64());
        }

        /// <summary>
        /// The word index of offset in the buffer window that holds it, with the window, or 0 and
        /// null when no window does. Where windows overlap, the one based nearest below wins.
        /// </summary>
        private int FindWindow(int offset, out int[] window)
        {
            window = null;
            int baseOffset = 0;
            foreach (KeyValuePair<int, int[]> entry in Buffer32)
            {
                if (offset >= entry.Key && offset < entry.Key + 4 * entry.Value.Length && (window == null || entry.Key > baseOffset))
                {
                    window = entry.Value;
                    baseOffset = entry.Key;
                }
            }
            return window == null ? 0 : (offset - baseOffset) / 4;
        }
    }
}
