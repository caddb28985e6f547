using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.Recording
{
	/// <summary>
	/// Stores a list of register values and addresses written by register writes.
	/// </summary>
	/// <remarks>
	/// <para>Register writes communicate with the instrument hardware soley through a memory mapped space.  The register values and addresses
	/// of these writes are modeled here.  When a <see cref="RecordingBuffer"/> is "closed" <see cref="CloseRecording"/> it can then be used to upload a register write sequence 
	/// to the module's control stream FIFO, or as an embedded arb header.
	/// </para>
	/// <para>The format of the recording buffer is specific to the control stream downloader FPGA IP.  To enable peer forwarding, <see cref="EnablePeerForwarding"/> is called
	/// with the appropriate arguments.  Likewise <see cref="DisablePeerForwarding"/> disables it.  All register writes added with various AddData and AddAddress methods will have appended peer 
	/// forwarding address won and won't consume a 32 bit word to send the peer forwarding address.  Arrays are handled as follows.  If peer forwarding is enabled,
	/// all arrays written will be peer forwarded to the last address the peer forwarding address was written to with an <see cref="EnablePeerForwarding"/> call.</para>
	/// </remarks>
	/// 
	///Format of the recording buffer: \n
	///Displayed in orientation of rows are 32 bit words with word 0 as the MSB and word 31 as the LSB
	///word / bit    0                          1       2   3   4   5   6 7                    8 7           6 5 4 3 2 1 0 
	///      0       Peer 1 / LBus Mast. Enable |       |   |   |   |   |                      |             |             |7 .... 0|
	///      0       Peer 0 / Stall             |               Count = Number of data words -1|    Initial Upper 14 bit Addr    | (32/64 bit writes)
	///      1                               31 ---                               Data                   --- 0                      |
	///      2                               31 ---                               Data                   --- 0                      |
	///       
	///  More Data sections.  Note that the 64 bit writes are only supported by some PCIe modules.  
	/// 
	/// Note:  This diagram is from the standalone FPGA module control stream documentation 
	/// and is dependent on the FPGA IP.  Software will adjust addresses by checking the peer bit, but depending on the FPGA IP, but the stall and LBUS source bits may be reversed.
	/// 
	public class RecordingBuffer : IRecordingBuffer, ICloneable
	{
		/// <summary>
		/// Identifies (within a <see cref=" RecordingBuffer"/>) is the initial address written is a peer forwarded or not.
		/// </summary>
		public const int PEER_BIT  = 0x0002_0000;    

		/// <summary>
		/// Indicates (within a <see cref=" RecordingBuffer"/>) that something has stalled.  Also used as the control_bit indication that no register writes are occurring.
		/// </summary>
		public const int STALL_BIT = unchecked((int) 0x8000_0000);    

		private int[] mBuffer;
		private int mBufferLength;
		private int mBufferIndex = 0;
		private int mFirstControlIndex;
		private int mLastControlIndex;

		private readonly int mRegControlStreamStatusAddr;
		private readonly int mRegControlStreamPeerFowardingAddr;
		private readonly int mRegArbEmbeddedControlForwardAddr;
		bool mClosed = false;
		int mLastPeerFowardingAddressWritten  = 0;
		private int mMainSectionIndex;
		private int mLoopbackSectionIndex;
		private int mEndSectionIndex;
		private static int mGlobalCount;
		private int mPeerForwarding;
		public const int DEFAULT_OFFSET_SHIFT = 2;
		private int mOffsetShift = DEFAULT_OFFSET_SHIFT;
		private readonly Dictionary<int, int> mOffsetShiftMap = new Dictionary<int, int>();

		/// <summary>
		/// Initialize a register recording.
		/// </summary>
		/// <param name="size">The initial buffer size in 32 bit words.</param>
		/// <param name="controlStreamStatusRegAddr">The address of the control stream status register.</param>
		/// <param name="controlStreamPeerForwardingAddr">The address of the control stream peer forwarding address register.</param>
		/// <param name="embeddedPeerForwardingAddr">The address of the arb embedded control peer forwarding address register.</param>
		public RecordingBuffer(int size, int controlStreamStatusRegAddr, int controlStreamPeerForwardingAddr, int embeddedPeerForwardingAddr)
		{
			// The size is only a starting capacity; appends double it when full, so a positive
			// value is needed for growth to make progress.
			mBufferLength = size;
			mBuffer = new int[mBufferLength];
			mBufferIndex = 0;
			mMainSectionIndex = 0;
			mLoopbackSectionIndex = 0;
			mEndSectionIndex = 0;

			mRegControlStreamStatusAddr = controlStreamStatusRegAddr;
			mRegControlStreamPeerFowardingAddr = controlStreamPeerForwardingAddr;
			mRegArbEmbeddedControlForwardAddr = embeddedPeerForwardingAddr;
			// Starts every recording with a status write of zero, so the first control pair begins
			// at index 2.
			InitializeRecording();
		}
       
		#region partial copy and CloneableRecordingBuffer back-compat
		// for back-compat CloneableRecordingBuffer
		public Object Clone()
		{		
			// Shallow copy: the clone shares mBuffer and the offset-shift map until the caller
			// swaps in its own array, as GetCopy does.
			return  MemberwiseClone();			
		}
		#endregion

		#region Properties
		/// <summary>
		/// Get the underlying data buffer.
		/// </summary>
		public int[] Buffer { get { return mBuffer; }}
		/// <summary>
		/// Get the length of the data buffer
		/// </summary>
		public int BufferLength { get { return mBufferLength;}}

		/// <summary>
		/// Get the index into the buffer where the next register write will be placed.
		/// </summary>
		public int BufferIndex { get { return mBufferIndex;}}
		/// <summary>
		/// When the buffer is closed, this is the index of the beginning of the main control section.
		/// </summary>
		public int MainSectionIndex { get { return mMainSectionIndex;}}
		/// <summary>
		/// When the buffer is closed, this is the index of the beginning of the loopback control section.
		/// </summary>
		public int LoopbackSectionIndex { get { return mLoopbackSectionIndex;}}
		/// <summary>
		/// When the buffer is closed, this is the index of the end of the main sections.
		/// </summary>
		public int EndSectionIndex { get { return mEndSectionIndex;}}
		/// <summary>
		/// When the buffer has been closed with a call to  <see cref="CloseRecording"/>, the length of the commands stored in the buffer.
		/// </summary>
		public int CmdLength
		{ 
			get 
			{
				// Commands are address/data pairs, so the count is the number of words in the
				// control range divided by two.
				int lastIndex;
				// Once closed, the trailing status write added by CloseRecording is excluded from
				// the count.
				if (mClosed) { lastIndex = mLastControlIndex; }
				else { lastIndex = mBufferIndex - 1; }
				// Example: first index 2, last index 7 gives (7 - 2 + 1) / 2 = 3 commands.
				return (lastIndex - mFirstControlIndex + 1) /2; 
			}
		}
		#endregion
		// print to a file, appending the time to fileName, appending .txt

		/// <summary>
		/// Print the recording buffer to a file.
		/// </summary>
		/// <param name="fileName">When printed, the system time will append to this string + ".txt</param>
		/// <remarks> </remarks>
        public void Print(string fileName)
        {
            DateTime dt = DateTime.Now;
            string dtstring = dt.ToString();
            // Slashes and colons from the local date format are replaced so the timestamp can form
            // part of a file name.
            dtstring = dtstring.Replace('/', '_');
            dtstring = dtstring.Replace(':', '_');
            fileName = fileName + dtstring + ".txt";
            Print(new StreamWriter(fileName));
        }

		/// <summary>
		/// Print the recording buffer to a text file using the given writer.
		/// </summary>
		/// <param name="writer">The text file stream writer.</param>
		/// <remarks> </remarks>
		public void Print(StreamWriter writer)
		{
			// The offset shift starts at 2 and is updated by AddressDataString whenever a peer
			// forwarding address write is met, so later addresses print with that module's shift.
			int dataCount = 1, offsetShift = 2; int index = 0;
			while (index < mBufferIndex)
			{
				writer.WriteLine(AddressDataString(index, ref dataCount, ref offsetShift));
				if (dataCount > 1)
				{
					int i;
					// Data words for an array follow its header word at index + 1 through index +
					// dataCount.
					for (i = 1; i <= dataCount; ++i)
					{
						writer.WriteLine(DataOnly(index, i, mBuffer[index + i]));
					}
					// advance to next 32 bit address boundary
					if (((index + i) & 1) == 1)
					{
						++dataCount;
					}
				}
				// Steps over the header word and its data words to reach the next header.
				index += 1 + dataCount;
			}
			writer.Flush();
			writer.Close();
		}

		/// <summary>
		/// Create a copy and close the new copy.
		/// </summary>
		/// <returns>An copy of the buffer.</returns>
		public IRecordingBuffer GetCopy()
		{
			// Two spare words hold the status address/data pair that CloseRecording appends to the
			// copy.
			int newBufLen = mBufferIndex + 2;
			int[] newBuf = new int[newBufLen];

			// BlockCopy counts bytes, so the word count is multiplied by 4.
			System.Buffer.BlockCopy(mBuffer, 0, newBuf, 0, mBufferIndex * 4);
			// The clone keeps this object's indices and settings; only the buffer and its length
			// are replaced before closing the copy.
			var retVal = (RecordingBuffer)Clone();
			retVal.mBuffer = newBuf;
			retVal.mBufferLength = newBufLen;
			// Closing the copy leaves this recording open and unchanged apart from the shared
			// global completion counter.
			retVal.CloseRecording();
			return retVal;
		}

		/// <summary>
		/// Clear the recording buffer.
		/// </summary>
		public void Clear()
		{
			InitializeRecording();
		}
		/// <summary>
		/// Mark the current buffer index as the beginning of the main section.
		/// </summary>
		public void SetMainSectionIndex() { mMainSectionIndex = mBufferIndex; }
		/// <summary>
		/// Mark the current buffer index as the beginning of the loopback/rearm section.
		/// </summary>
		public void SetLoopbackSectionIndex() { mLoopbackSectionIndex = mBufferIndex; }
		/// <summary>
		/// Mark the current buffer index as the end section.
		/// </summary>
		public void SetEndSectionIndex() { mEndSectionIndex = mBufferIndex; }

		/// <summary>
		/// Save the internal state of this register recording so it may be saved to disk or other permanent media.
		/// </summary>
		/// <param name="writeStream">The binary writer.</param>
		public void Save(BinaryWriter writeStream)
		{
			// Saves the allocated length as well as the used length so Load can rebuild a buffer
			// of the same capacity.
			writeStream.Write(mBufferLength);
			writeStream.Write(mBufferIndex);
			// Only the used words are written; unused capacity is not saved.
			for (int i = 0; i < mBufferIndex; i++)
			{
				writeStream.Write(mBuffer[i]);
			}
			// The sections, the control range and the completion value, so a loaded recording
			// plays as the saved one.
			writeStream.Write(mMainSectionIndex);
			writeStream.Write(mLoopbackSectionIndex);
			writeStream.Write(mEndSectionIndex);
			writeStream.Write(mFirstControlIndex);
			writeStream.Write(mLastControlIndex);
			writeStream.Write(StreamCompleteValue);
			writeStream.Write(mClosed);
		}

		/// <summary>
		/// Load the recording from a file created with <see cref="Save"></see>. 
		/// </summary>
		/// <param name="readStream">The binary reader.</param>
		/// <param name="visaAddressMap">Map from the address written during recording to the VISA address of the module. </param>
		/// <exception cref="InvalidParameterException"> If the address written can not be found in the map provided.</exception>
		public void Load(BinaryReader readStream, Dictionary<int, int> visaAddressMap)
		{
			// Reads fields in the same order Save writes them: capacity, used length, the words,
			// then the sections, the control range and the completion value.
			int newBufferLength = readStream.ReadInt32();
			int newBufferIndex = readStream.ReadInt32();
			int dataCountrem = 0;
			bool bSettingPeerForward = false;
			// The new buffer is only assigned after every word has been read and mapped, so a
			// missing map entry leaves this recording as it was.
			int[] newBuffer = new int[newBufferLength];
			for (int i = 0; i < newBufferIndex; i++)
			{
				int data = readStream.ReadInt32();
				// An array whose words end on an odd index is padded to the next 64-bit boundary,
				// so a header always starts at an even index and an odd one here is the pad.
				if (dataCountrem <= 0 && (i & 1) == 1)
				{
					newBuffer[i] = data;
					continue;
				}
				// When no data words remain for the current header, this word is treated as a new
				// address header.
				if (dataCountrem-- <= 0)
				{ // New address
					ParseAddress(data, 0, out dataCountrem, out bool tmp, out bool tmpb, out int _, out bSettingPeerForward);
				}
				else if (bSettingPeerForward)
				{ // Address replace.
					// Data written to the peer forwarding address register is a module address,
					// which is translated through the map to the module present now.
					if (!visaAddressMap.ContainsKey(data))
					{
						throw new InvalidParameterException("Current module configuration does not contain the same modules as when the recording was saved.");
					}
					data = visaAddressMap[data];
				}
				newBuffer[i] = data;
			}
			mBufferLength = newBufferLength;
			mBufferIndex = newBufferIndex;
			mBuffer = newBuffer;
			mMainSectionIndex = readStream.ReadInt32();
			mLoopbackSectionIndex = readStream.ReadInt32();
			mEndSectionIndex = readStream.ReadInt32();
			mFirstControlIndex = readStream.ReadInt32();
			mLastControlIndex = readStream.ReadInt32();
			StreamCompleteValue = readStream.ReadInt32();
			mClosed = readStream.ReadBoolean();
		}

		/// <summary>
		/// Convert the current recording buffer to a array containing a valid header for an Embedded Arb Control BAR transactions.
		/// </summary>
		/// <remarks>
		/// This method converts this recording buffer to a header that contains valid instructions for the ARB control page.
		/// In addition the first instruction is stalled (arb do not start until resumed by an active trigger).</remarks>
		/// <returns>The header.</returns>
		public int[] ConvertToArbEmbeddedControlStream()
		{
			// Closing sets mLastControlIndex; without it the control range used below is not
			// defined.
			if (!mClosed) { throw new RecordingBufferException("You must first save a RecordingBuffer before it can be used for arb embedded control."); }
			// The header has the same word count as the control range between the initial and
			// final status writes.
			int[] newBuf = new int[RecordingSize];
			int destIndex = 0;
			for (int i = mFirstControlIndex; i <= mLastControlIndex; i += 2)
			{
				ParseAddress(mBuffer[i], 2, out int numDataWords, out bool tmp, out bool tmpb, out int addr, out bool wasPeerForwardedAddress);
				// The embedded header holds only single address/data pairs, so any array write is
				// rejected.
				if (numDataWords != 1)
				{
					throw new RecordingBufferException(string.Format(
						"Arb embedded control can not accept RecordingBuffer array writes.\n\rEncountered an array write to address: 0x{0:x} of size {1}.", addr, numDataWords));
				}

				// stall the first section
				if (destIndex == 0)
				{
					// Only the first command gets the stall bit, so the arb waits at its first
					// instruction until it is resumed by a trigger.
					newBuf[destIndex] = STALL_BIT;
				}
				newBuf[destIndex] |= mBuffer[i];
				newBuf[destIndex + 1] = mBuffer[i + 1];
				// Peer forwarded writes are redirected to the arb embedded control forwarding
				// register.
				if (wasPeerForwardedAddress)
				{
					SwapPeerForwardingAddressToAec(ref newBuf[destIndex]);
				}
				destIndex += 2;
			}
			return newBuf;
		}

		/// <summary>
		/// Peer forwarding is a mechanism to efficiently write 32 bit register writes to downstream modules.  When enabled, register write address will be offset based on the peer forwarding address.
		/// This device writing the register addresses will not need to include the address offset, and in addition, only one peer forwarding address write transaction will be required per device, compared
		/// to per register write.reg
		/// </summary>
		/// <param name="bar">The module BAR to forward.  Often times choice of the BAR to forward to is determined by a higher level caller.</param>
		public void EnablePeerForwarding(int bar)
		{
			// Uses the default shift of 2, which treats BAR offsets as byte addresses of 32 bit
			// registers.
			EnablePeerForwarding(bar, DEFAULT_OFFSET_SHIFT);
		}

		/// <summary>
		/// Peer forwarding is a mechanism to efficiently write 32 bit register writes to downstream modules.  When enabled, register write address will be offset based on the peer forwarding address.
		/// This device writing the register addresses will not need to include the address offset, and in addition, only one peer forwarding address write transaction will be required per device, compared
		/// to per register write.reg
		/// </summary>
		/// <param name="bar">The module BAR to forward.  Often times choice of the BAR to forward to is determined by a higher level caller.</param>
		/// <param name="offsetShift">Account for legacy BSP.  Set to either 1 or 2 depending on how registers are addressed within a BAR page.</param>
		public void EnablePeerForwarding(int bar, int offsetShift)
		{
			// A forwarding address write is recorded only when the BAR changes, so consecutive
			// writes to one module share a single write.
			if (mLastPeerFowardingAddressWritten != bar)
			{
				// Forwarding is switched off first so the forwarding register write itself is
				// recorded with a normal, unforwarded address.
				mPeerForwarding = 0;
				mOffsetShift = DEFAULT_OFFSET_SHIFT;
				mLastPeerFowardingAddressWritten = bar;
				AppendAddressAndData(mRegControlStreamPeerFowardingAddr, bar);
			}
			// The shift is set even when no new forwarding write was needed, so a repeated call
			// can change it.
			mOffsetShift = offsetShift;
			mPeerForwarding = PEER_BIT;
			// Remembers the shift per BAR so Print and Trace can decode this module's addresses
			// later.
			mOffsetShiftMap[bar] = offsetShift;
		}

		/// <summary>
		/// Disable peer forwarding such thatd subsequent register writes will no longer be peer forwarded.
		/// </summary>
		public void DisablePeerForwarding()
		{
			// Restores the default shift so writes that follow use ordinary byte-to-word address
			// conversion.
			mOffsetShift = DEFAULT_OFFSET_SHIFT;
			mPeerForwarding = 0;
		}

		/// <summary>
		/// Append a 32 bit value to the buffer at the current buffer index.
		/// </summary>
		/// <param name="data"></param>
		public void AppendData(int data)
		{
			// Capacity doubles when full; example: a 0x4000-word buffer grows to 0x8000 on the
			// next append.
			if (mBufferIndex == mBufferLength)
			{
				mBufferLength *= 2;
				Array.Resize(ref mBuffer, mBufferLength);
			}
			mBuffer[mBufferIndex++] = data;
		}

		//
		// Appends an address in the character FIFO offset format.
		// Appends memory mapped as required for bashing, peer forwarding, etc since this address is always
		// within the BAR provided.
		//
		public void AppendAddress(int stallBit, int barOffset)
		{
			// The 17-bit address field holds the offset shifted right; example: offset 0x224 with
			// a shift of 2 becomes 0x89. The peer bit comes from the current forwarding state.
			int address = stallBit | mPeerForwarding | ((barOffset >> mOffsetShift) & 0x1FFFF);
			AppendData(address);
		}

		/// <summary>
		/// Always records without the stall bit.
		/// </summary>
		public void AppendAddressAndData(int barOffset, int Data)
		{
			AppendAddress(0, barOffset);
			AppendData(Data);
		}

		/// <summary>
		/// The stall bit is ORed into the address word so the hardware stalls before this write.
		/// </summary>
		public void AppendAddressAndWriteData(int stallBit, int barOffset, int Data)
		{
			AppendAddress(stallBit, barOffset);
			AppendData(Data);
		}

		/// <summary>
		/// A 64 bit value is recorded as two 32 bit writes: the low word at barOffset, then the
		/// high word at barOffset + 4.
		/// </summary>
		public void AppendAddressAndWriteData(int stallBit, int barOffset, long Data)
		{
			AppendAddressAndWriteData(stallBit, barOffset, (int)Data);
			// Only the first of the two writes carries the stall bit.
			AppendAddressAndData(barOffset + 4, (int)(Data >> 32));
		}

		/// <summary>
		/// Append a number of 32 bit values in an array.
		/// </summary>
		/// <param name="data">The source array.</param>
		/// <param name="offset">The index of the first value in the source array.</param>
		/// <param name="len">The number of values to append.</param>
		public void Append(int[] data, int offset, int len)
		{
			// Growth uses >= so there is always at least one free word after the copy.
			if (mBufferIndex + len >= mBufferLength)
			{
				// Doubling repeats until the data fits; example: 0x4000 words with 0x5000 to
				// append grows to 0x10000 when the index is nonzero.
				while (mBufferIndex + len >= mBufferLength)
				{
					mBufferLength *= 2;
				}
				Array.Resize(ref mBuffer, mBufferLength);
			}

			// BlockCopy offsets and lengths are in bytes, so word counts are multiplied by 4.
			System.Buffer.BlockCopy(data, offset * 4,
					mBuffer, mBufferIndex * 4, len * 4);
			mBufferIndex += len;
		}

        // Data completion value
        /// <summary>
        /// The value written to the control stream status register when the recording completes.
        /// </summary>
        public int StreamCompleteValue {get; private set;}

		//
		// return a string identifying the address, data, and any other settings
		//
		// The offsetShift is in and out, and is set based on peer forwarding
		private string AddressDataString(int i, ref int dataCount, ref int offsetShift)
		{
			string s = string.Format("{0:x4}   ", i);
			// ParseAddress sets dataCount from the header, and the caller uses it to step to the
			// next header.
			s += AddressAsString(mBuffer[i], offsetShift, out dataCount, out string notes, out bool bSettingPeerForwardAddress);

            // A peer forwarding address write changes the shift used to decode the addresses that
            // follow.
            if (bSettingPeerForwardAddress)
            {
				// The data word of this write is the BAR, which is the key EnablePeerForwarding
				// stored the shift under.
				if(mOffsetShiftMap.ContainsKey(mBuffer[i+1]))
                {
                    offsetShift = mOffsetShiftMap[mBuffer[i + 1]];
                }
                else
                {
                    offsetShift = DEFAULT_OFFSET_SHIFT;
                }
            }

			// A single write prints its data on the same line; arrays print their data on later
			// lines.
			if (dataCount == 1)
			{
				s += DataAsString(mBuffer[i + 1]) + " " + notes;
			}
			else
			{
				s += "                   " + notes;
			}
			return s;
		}
		private static string DataAsString(int data)
		{
			return string.Format("  Data: 0x{0:x8}", data);
		}
		private static string DataOnly(int i, int j, int data)
		{
			// Prints the buffer index and the zero-based position within the array.
			return string.Format("{0:x4} / {1}   ", i+j, j-1)
				+ "    " + DataAsString(data); 		   				  
		}

		private void ParseAddress(int addrWord, int offsetShift, out int numDataWords, out bool isPeerForwarded, out bool isAstall, out int address, out bool settingPeerForwardAddress)
		{
			// Bits 18 to 30 hold the count minus one, so a header with count field 0 means one
			// data word.
			numDataWords = ((addrWord >> 18) & 0x1FFF) + 1;
			isPeerForwarded = (addrWord & PEER_BIT) == PEER_BIT;
			// Non-forwarded addresses always use a shift of 2; only peer forwarded addresses use
			// the supplied shift.
			int shiftLeft = (isPeerForwarded) ? offsetShift : 2;
			// Example: field 0x89 with a shift of 2 gives address 0x224.
			address = (addrWord & 0x1FFFF) << shiftLeft;
			isAstall = (addrWord & STALL_BIT) == STALL_BIT;
			// Detects writes to the forwarding address register, whose data word is a module
			// address rather than register data.
			settingPeerForwardAddress = address == mRegControlStreamPeerFowardingAddr;
		}

		private void SwapPeerForwardingAddressToAec(ref int addrWord)
		{
			if (addrWord == unchecked((int)0xFFFFFFFF))
			{
				throw new RecordingBufferException("Arb embedded control not supported.");
			}
			// zero the addr offset
			addrWord = addrWord & unchecked((int)0xFFFE0000);

			// Put in the AEC + addr offset
			addrWord = addrWord | ((mRegArbEmbeddedControlForwardAddr >> mOffsetShift) & 0x1FFFF);
		}

		private string AddressAsString(int addr, int offsetShift, out int dataCount, out string notes,
			out bool bSettingPeerForwardAddress)
		{
			ParseAddress(addr, offsetShift, out dataCount, out bool bPeerForward, out bool bAstall, out int offset, out bSettingPeerForwardAddress);

			notes = String.Empty;
			if (bPeerForward) { notes += "PF Write"; }
			if (bAstall) { notes += "Stall"; }
			if (dataCount > 1)
			{
				notes += " Data Array:" + dataCount;
			}

			string addrString = string.Format("Addr: 0x{0:x5} ", offset);
			// Register names are added only when no forwarding, stall or array note applies.
			if (notes == String.Empty)
			{
				notes = GetNotes(offset);
			}

			return addrString;
		}

		private int RecordingSize
		{
			// Word count of the control range, including both words of each pair.
			get { return mLastControlIndex - mFirstControlIndex + 1; }
		}
		/// <summary>
		/// Close the recording buffer.
		/// </summary>
		/// <remarks> After the buffer is closed, no additional register writes written to this buffer.  The buffer can then
		/// be uploaded to the instrument FPGA to have its recording replayed (with no PC interaction.)  Closing and then 
		/// downloading and replaying a register buffer will be much faster than performing register writes directly from 
		/// a software/PC application.
		///
		/// The buffer is formatted with no peer forwarding, and a completion count written into the control stream status register.</remarks>
		public void CloseRecording()
		{
			// The lock is static because mGlobalCount is shared by every buffer, so each close
			// gets a distinct completion value.
			lock (mLock)
			{
				StreamCompleteValue = ++mGlobalCount;
				// no peer forwarding
				DisablePeerForwarding();
				// The last control index is taken before the status write, so that write stays
				// outside the control range.
				mLastControlIndex = mBufferIndex - 1;
				// Writing the completion value last lets software see from the status register
				// that all commands before it ran.
				AppendAddressAndData(mRegControlStreamStatusAddr, StreamCompleteValue);
				mClosed = true;
			}
		}

		private void InitializeRecording()
		{
			// Existing contents are not erased; later appends overwrite them from index 0.
			mBufferIndex = 0;
			// no peer forwarding
			DisablePeerForwarding();
			// The initial status write of zero separates this run from the completion value of an
			// earlier one.
			AppendAddressAndData(mRegControlStreamStatusAddr, 0);
			mFirstControlIndex = mBufferIndex;

			// tag the default section indices
			mMainSectionIndex = mBufferIndex;
			mLoopbackSectionIndex = mBufferIndex;
			mEndSectionIndex = mBufferIndex;

			// Resetting this forces the next EnablePeerForwarding to record a new forwarding
			// address write, except for a BAR of 0.
			mLastPeerFowardingAddressWritten = 0;
			mClosed = false;
		}
		/// <summary>
		/// Write the contents of the register recording buffer to the debug trace interface.
		/// </summary>
		/// <param name="level">When greater than zero, the data words of array writes are also written to the trace.</param>
		public void Trace(int level)
		{
			// Walks the buffer the same way as Print, but to the trace output.
			int dataCount = 1, offsetShift = DEFAULT_OFFSET_SHIFT;
			int index = 0;
			while (index < mBufferIndex)
			{
				string s = AddressDataString(index, ref dataCount, ref offsetShift);
				System.Diagnostics.Trace.WriteLine(s);
				if (dataCount > 1)
				{
					int i;
					for (i = 1; i <= dataCount; ++i)
					{
						s = DataOnly(index, i, mBuffer[index + i]);
						// Array data words are traced only when level is above zero; the header
						// lines are always traced.
						System.Diagnostics.Trace.WriteLineIf(level > 0, s);
					}
					// advance to next 32 bit address boundary
					if (((index + i) & 1) == 1)
					{
						++dataCount;
					}
				}

				index += 1 + dataCount;
			}
		}

		private string GetNotes(int address)
		{
			string notes;
			// Labels used only for display; an unknown address gives an empty note.
			switch (address)
			{
				case 0x224: notes = "Set PF address";
					break;
				case 0x3EC: notes = "Write Done Count";
					break;
				case 0x460: notes = "Event Reg";
					break;
				case 0x54: notes = "Timer Reg";
					break;
				case 0x04: notes = "Control Reg";
					break;
				case 0x1C: notes = "Resume Reg";
					break;
				default: notes = ""; break;
			}
			return notes;
		}
		static  readonly object mLock= new object();
	}

}
