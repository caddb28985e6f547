/*
 * Reads and writes device registers and memory blocks through one VISA-style session per PCIe BAR.
 * The AddressSpace setter chooses the active session from Sessions and reads that BAR's base, type
 * and size attributes. Calls without an AddressSpace argument use the active session and its
 * stored space code. The array, FIFO and timeout calls that take an AddressSpace pick the matching
 * session via Session(bar). Byte data is widened to or narrowed from whole 32-bit words.
 * RegRefresh merges registers with back-to-back offsets into single block reads. The write delay
 * is static, so it applies to every instance.
 */
using System;
using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Utility.Log;

namespace Agilent.ModularInstruments.Core.Module
{
	public class PCIeRegDriver : IRegDriver
	{
		// VISA session attributes
		//
		private const int VI_ATTR_PXI_MEM_TYPE_BAR_0	= 0x3FFF0211;
		private const int VI_ATTR_PXI_MEM_BASE_BAR_0	= 0x3FFF0221;
		private const int VI_ATTR_PXI_MEM_SIZE_BAR_0	= 0x3FFF0231;
		private const int VI_ATTR_TMO_VALUE				= 0x3FFF001A;

		// Static Members:
		//
		static private bool mUseWriteDelay;
		/// <summary>
		/// Static, so setting WriteDelay changes the pacing of RegWrite on every driver instance.
		/// </summary>
		static private double mWriteDelay;

		/// <summary>
		/// Start offset of the block that RegRefresh is accumulating; it is kept between loop
		/// iterations and read when the block is flushed.
		/// </summary>
		int mBarOffsetBlockReadStart;
		readonly ILogger mLogger = LogManager.RootLogger;

		/// <summary>
		/// Kept as a short because every session In/Out/Move call takes the space code in that
		/// form.
		/// </summary>
		private short mAddressSpace;

		private ISession mActiveSession;

		//
		// Constructors
		//

		public PCIeRegDriver(ISession[] sessionArray)
			: this(sessionArray, AddressSpace.PropBar0)
		{

		}

		public PCIeRegDriver(ISession[] sessionArray, AddressSpace space)
		{
			Resource	= new System.Threading.Mutex();
			// Sessions must be assigned before AddressSpace, because the AddressSpace setter
			// indexes this array immediately.
			Sessions	= sessionArray;
			AddressSpace		= space;
		}

		//
		// Public Instance Members
		//
	
		public System.Threading.Mutex	Resource
		{
			get;
			private set;
		}

		public ISession[]					Sessions
		{
			get;
			set;
		}

		public ISession						Session(AddressSpace bar)
		{
			// Sessions[0] belongs to PropBar0 and later BARs follow in enum order; a value below
			// PropBar0 or past the array end throws IndexOutOfRangeException.
			return Sessions[(int) bar - (int) AddressSpace.PropBar0];
		}

		public      ISession				ActiveSession
		{
			get { return mActiveSession; }
		}

		public   AddressSpace				AddressSpace
		{
			get { return (AddressSpace) mAddressSpace; }

			set
			{
				// Zero-based BAR index; it selects both the session and the per-BAR attribute IDs.
				int index		= (int) value - (int)AddressSpace.PropBar0;

				mAddressSpace	= (short) value;
				mActiveSession	= Sessions[index];
				// InternalBAR keeps the BAR base address reported by the session; the type and
				// size below are only logged.
				InternalBAR		= (int) mActiveSession.GetSessionAttribute(VI_ATTR_PXI_MEM_BASE_BAR_0 + index);

				int barType		= (int) mActiveSession.GetSessionAttribute(VI_ATTR_PXI_MEM_TYPE_BAR_0    + index);
				int barSize		= (int) mActiveSession.GetSessionAttribute(VI_ATTR_PXI_MEM_SIZE_BAR_0    + index);

				mLogger.LogAppend(new LoggingEvent(LogLevel.Info, $"AddressSpace: {value}, base: 0x{(uint)InternalBAR:x8}, type: {barType}, size: {barSize}"));
			}
		}

		public int							InternalBAR
		{
			get;
			protected set;
		}

		public virtual void					BeginBuffering()
		{
			// not implemented (do nothing)
		}

		public virtual void					EndBuffering()
		{
			// not implemented (do nothing)
		}

		//
		// Options
		//

		public static double				WriteDelay
		{
			get { return mWriteDelay; }
			set
			{
				mWriteDelay = value;
				// Any value of zero or less turns the delay off, so RegWrite skips SpinDelay
				// entirely.
				mUseWriteDelay = value > 0;
			}
		}


		////////////////////////////////////////////////////////

		public virtual void					RegWrite(int barOffset, int	value)
		{
			// The spin wait happens before each single-register write, so back-to-back writes are
			// spaced at least WriteDelay apart.
			if (mUseWriteDelay)
			{
				Timer.SpinDelay(mWriteDelay);
			}

			mActiveSession.Out32(mAddressSpace, barOffset, value);
		}

		public virtual void					RegWrite(int barOffset, long value)
		{
			if (mUseWriteDelay)
			{
				Timer.SpinDelay(mWriteDelay);
			}

			mActiveSession.Out64(mAddressSpace, barOffset, value);
		}

		/// <summary>
		/// The explicit space goes only to Out32; the session is still the active one, not
		/// Session(space).
		/// </summary>
		public virtual void					RegWrite(AddressSpace	space, int barOffset, int  value)
		{
			if (mUseWriteDelay)
			{
				Timer.SpinDelay(mWriteDelay);
			}

			mActiveSession.Out32((short)space, barOffset, value);
		}

		public virtual void					RegWrite(AddressSpace space, int barOffset, long value)
		{
			if (mUseWriteDelay)
			{
				Timer.SpinDelay(mWriteDelay);
			}

			mActiveSession.Out64((short)space, barOffset, value);
		}

		////////////////////////////////////////////////////////

		public virtual int					RegRead(int barOffset)
		{
			return mActiveSession.In32(mAddressSpace, barOffset);
		}

		public virtual Int64				RegRead64(int barOffset)
		{
			return mActiveSession.In64(mAddressSpace, barOffset);
		}

		public virtual int					RegRead(AddressSpace	space, int barOffset)
		{
			return mActiveSession.In32((short)space, barOffset);
		}

		public virtual Int64				RegRead64(AddressSpace	space, int barOffset)
		{
			return mActiveSession.In64((short)space, barOffset);
		}
	
		////////////////////////////////////////////////////////

		public virtual void					ArrayWrite(int				barOffset,
														byte[]			data8)
		{
			ArrayWrite(barOffset, data8, 0, data8.Length);
		}

		public virtual void					ArrayWrite(int				barOffset,
														Int32[]			data32)			
		{
			mActiveSession.MoveOut32(mAddressSpace, barOffset, data32.Length, data32);
		}

		//-----------------------------

		public virtual void					ArrayWrite(AddressSpace		bar,
														int				barOffset,
														byte[]			data8,
														int				startIndex,
														int				numBytes)
		{
			int					num32BitWords;

			// The word count is rounded up and the array starts zeroed, e.g. 6 bytes give 2 words
			// whose last 2 bytes stay 0, so only whole words are sent.
			Int32[] data32 = Get32BitArray(numBytes, out num32BitWords);

			Buffer.BlockCopy(data8, startIndex, data32, 0, numBytes);

			Session(bar).MoveOut32((short)bar, barOffset, num32BitWords, data32);
		}


		public virtual void					ArrayWrite(AddressSpace		bar,
														int				barOffset,
														Int32[]			data32,
														int				length)
		{
			Session(bar).MoveOut32((short)bar, barOffset, length, data32);
		}

		public virtual void ArrayWrite(AddressSpace bar, int barOffset, int[] data32, int length, int offset)
		{
			// With offset 0 the caller's array is passed as is; otherwise the slice is copied
			// first.
			if (offset == 0)
			{
				// Only PropBar0 uses a plain MoveOut32; every other BAR goes through the
				// page-aligned transfer.
				if (bar != AddressSpace.PropBar0)
				{
					Session(bar).MoveOut32PageAligned((short)bar, barOffset, length, data32, 0);
				}
				else
				{
					Session(bar).MoveOut32((short)bar, barOffset, length, data32);
				}
			}
			else
			{
				Int32[] copyData32 = new Int32[length];

				// offset and length count 32-bit words, so they are scaled by 4 for BlockCopy,
				// e.g. offset 3 and length 10 copy bytes 12 through 51.
				Buffer.BlockCopy(data32, offset * 4, copyData32, 0, length * 4);

				if (bar != AddressSpace.PropBar0)
				{
					Session(bar).MoveOut32PageAligned((short)bar, barOffset, length, copyData32, 0);
				}
				else
				{
					Session(bar).MoveOut32((short)bar, barOffset, length, copyData32);
				}
			}
		}

		//-----  FIFO Write


		public virtual void					FifoWrite(AddressSpace PxiBar,
														int[] data32)
		{
			FifoWrite(PxiBar, data32, data32.Length);
		}

		
		public virtual void					FifoWrite(AddressSpace PxiBar,
														int[] data32,
														int length)
		{
			// FIFO writes always target offset 0 of the BAR, so every word goes to the same FIFO
			// address.
			Session(PxiBar).MoveOut32PageAligned((short)PxiBar, 0, length, data32, 0);
		}

		public virtual void					FifoWrite(AddressSpace PxiBar, int[] data32, int length, int offset)
		{
			Session(PxiBar).MoveOut32PageAligned((short)PxiBar, 0, length, data32, offset);
		}

		// --------------------------------------

		public virtual void					ArrayWrite(int				barOffset,
														Int32[]			data32,
														int				length)
		{
			mActiveSession.MoveOut32(mAddressSpace, barOffset, length, data32);		
		}

		public void VisaTimeOutDefault()
		{
			// Default VISA timeout of 2000 milliseconds.
			int timeOut2sec = 2000;

			VisaTimeOut(timeOut2sec);
		}

		public void VisaTimeOut(int msTimeout)
		{
			// Changes only the active session; the AddressSpace overload below sets the timeout on
			// another BAR's session.
			mActiveSession.SetSessionAttribute(VI_ATTR_TMO_VALUE,    msTimeout);
		}

		public void VisaTimeOutDefault(AddressSpace bar)
		{
			int timeOut2sec = 2000;

			VisaTimeOut(bar, timeOut2sec);
		}

		public void VisaTimeOut(AddressSpace bar, int msTimeout)
		{
			Session(bar).SetSessionAttribute(VI_ATTR_TMO_VALUE, msTimeout);
		}

        public virtual void					ArrayWrite(int barOffset, int[] data32, int length, int offset)
        {
            if (offset == 0) 
            {
                mActiveSession.MoveOut32(mAddressSpace, barOffset, length, data32);
            }
            else 
            {
                Int32[] copyData32 = new Int32[length];

                Buffer.BlockCopy(data32, offset * 4, copyData32, 0, length * 4);

                mActiveSession.MoveOut32(mAddressSpace, barOffset, length, copyData32);
            }
        }

        public virtual void ArrayWrite(int barOffset, byte[] data8, int startIndex, int numBytes)
		{
			int				num32BitWords;

			Int32[] data32 = Get32BitArray(numBytes, out num32BitWords);

			Buffer.BlockCopy(data8, startIndex, data32, 0, numBytes);

			mActiveSession.MoveOut32(mAddressSpace, barOffset, num32BitWords, data32);
		}


		/////
		/////


		public virtual void					ArrayRead(int				barOffset,
													  ref byte[]		data8,
													  int				startIndex,
													  int				numBytes)
		{
			// Whole words are read and only numBytes are copied, e.g. 5 bytes read 2 words (8
			// bytes) and keep the first 5 at data8[startIndex].
			int num32BitWords = BytesTo32BitWords(numBytes);

			Buffer.BlockCopy(mActiveSession.MoveIn32(mAddressSpace,  barOffset, num32BitWords), 0, data8, startIndex, numBytes);
		}


		public virtual void					ArrayRead(int				barOffset,
													  ref Int32[]		data32,
													  int				startIndex,
													  int				numWords)
		{
			// The caller's reference is replaced by the array that MoveIn32 returns, which holds
			// numWords elements.
			data32	= mActiveSession.MoveIn32(mAddressSpace, barOffset, numWords);
		}


		public virtual void					ArrayRead(AddressSpace		bar,
													  int				barOffset, 
													  ref byte[]		data8,
													  int				startIndex,
													  int				numBytes)
		{
			int num32BitWords = BytesTo32BitWords(numBytes);

			Buffer.BlockCopy(Session(bar).MoveIn32((short)bar, barOffset, num32BitWords), 0, data8, startIndex, numBytes);
		}

		// ---------------------------------

		//
		// Alternatives to ArrayRead without reference output argument
		// 

		public virtual Byte[]				ArrayRead8(int barOffset, int numBytes)
		{
			int		num32BitWords = BytesTo32BitWords(numBytes);

			// Rounds up to whole words as in ArrayRead, then returns a new array trimmed to
			// exactly numBytes.
			Int32[] Rd32 = mActiveSession.MoveIn32(mAddressSpace, barOffset, num32BitWords);

			Byte[] resultArrayRead8 = new Byte[numBytes];

			Buffer.BlockCopy(Rd32, 0, resultArrayRead8, 0, numBytes);

			return resultArrayRead8;
		}


		public virtual Byte[]					ArrayRead8(AddressSpace	bar, int barOffset, int numBytes)
		{
			int num32BitWords = BytesTo32BitWords(numBytes);

			Int32[] Rd32	  = Session(bar).MoveIn32((short)bar, barOffset, num32BitWords);
			Byte[]  Rd8		  = new Byte[numBytes];

			Buffer.BlockCopy(Rd32, 0, Rd8, 0, numBytes);

			return Rd8;
		}

		public virtual Int32[]					ArrayRead32(int barOffset, int num32BitWords)
		{
			return mActiveSession.MoveIn32(mAddressSpace, barOffset, num32BitWords);
		}

		public virtual Int32[]					ArrayRead32(AddressSpace	bar,
																	int barOffset,
																	int num32BitWords)
		{
			return Session(bar).MoveIn32((short)bar, barOffset, num32BitWords);
		}


		//---------------------------------

		/// public is intended for test drivers

		public virtual void					ReadFifo(AddressSpace		bar,
														int				barOffset, 
														int				length, 
														Int32[]			data)
		{
			Session(bar).MoveIn32PageAligned ( (short) bar,  barOffset,  length, data, 0);
		}

		public virtual void					ReadFifo(AddressSpace bar, int barOffset, int length, Int32[] data, int offset)
		{
				if (offset != 0)
				{
					// offset counts words here, so the temporary buffer lands at byte offset*4 in
					// data; the byte overload below uses offset directly as a byte index.
					Int32[] copyData32 = new Int32[length];
					this.ReadFifo(bar, barOffset, length, copyData32);

					Buffer.BlockCopy(copyData32, 0, data, offset * 4, length * 4);
				}
				else
				{
					this.ReadFifo(bar, barOffset, length, data);
				}
		}

		public virtual void					ReadFifo(AddressSpace		bar,
														int				barOffset, 
														int				length, 
														Byte[]			data)
		{
			Session(bar).MoveIn8PageAligned ( (short) bar,  barOffset,  length, data,0);
		}

		public virtual void					ReadFifo(AddressSpace bar, int barOffset, int length, byte[] data, int offset)
		{
				if (offset != 0)
				{
					Byte[] copyData = new Byte[length];
					this.ReadFifo(bar, barOffset, length, copyData);

					Buffer.BlockCopy(copyData, 0, data, offset, length);

				}
				else
				{
					this.ReadFifo(bar, barOffset, length, data);
				}
		}


		//---------------------------------

		public virtual void					RegRefresh(IRegister[] regArray)
		{
			// The upper index is exclusive, so the whole array is covered.
			RegRefresh(regArray, 0, regArray.Length);
		}


		/// <summary>
		/// Walks regArray[firstIndex..lastIndex) and starts a new block whenever a register does
		/// not begin where the previous one ended, e.g. offsets 0(4), 4(4), 8(8), 20(4) give one
		/// 16-byte read at 0 for three registers, then a 4-byte read at 20.
		/// </summary>
		public virtual void					RegRefresh(IRegister[] regArray, int firstIndex, int lastIndex)
		{
			int currIndex;

			int blockSize				= 0;
			int blockStartIndex			= 0;
			// Sentinel that no nonnegative register offset can match, so the first register always
			// opens a block.
			int prevBarOffset			= -999;
			int numRegInCurrentArrayRead	= 0;

			for (currIndex = firstIndex ; currIndex < lastIndex ; currIndex ++)
			{
				IRegister reg = regArray[currIndex];

				int barOffset  = reg.Offset;
				int sizeInBytes = reg.SizeInBytes;

				if (barOffset != prevBarOffset) // a noncontiguous register offset; force block ArrayRead32 of all consecutive previous registers
				{
					// Flushes the previous block before a new one begins; skipped on the first
					// register because blockSize is still 0.
					if (blockSize > 0)
					{
						RegRefresh(regArray, blockStartIndex, numRegInCurrentArrayRead, mBarOffsetBlockReadStart, blockSize);
					}

					mBarOffsetBlockReadStart	= barOffset; // Begins new ArrayRead32
					blockStartIndex    			= currIndex;
					blockSize						= sizeInBytes;
					numRegInCurrentArrayRead		= 1;
				}
				else // contiguous register offset; accumulate for block read
				{
					blockSize	+= sizeInBytes;
					numRegInCurrentArrayRead ++;
				}

				// Holds the end of this register, so only a register that starts exactly there
				// joins the block; registers that are out of order or overlap start a new read.
				prevBarOffset	= barOffset + sizeInBytes;
			}

			// The last block never meets a gap inside the loop, so it is read here.
			if (blockSize > 0)
			{
				RegRefresh(regArray,
					blockStartIndex,
					numRegInCurrentArrayRead,
					mBarOffsetBlockReadStart,
					blockSize);
			}
		}

		private Int32[]				Get32BitArray(int sizeInBytes, out int num32BitWords)
		{
			// Same rounding up as BytesTo32BitWords; the returned array is zero-filled, which pads
			// a trailing partial word.
			num32BitWords = sizeInBytes / 4;

			if ((sizeInBytes % 4) != 0)
			{
				num32BitWords++;
			}

			Int32[] data32 = new Int32[num32BitWords];
			data32[num32BitWords - 1] = 0;

			return data32;
		}

		private int							BytesTo32BitWords(int numBytes)
		{
			int num32BitWords = numBytes / 4;

			if ((numBytes % 4) != 0)
				num32BitWords++;

			return num32BitWords;
		}

		//
		// Private members
		private void						RegRefresh(IRegister[] regArray,
													   int regArrayStartIndex,
													   int numRegisters,
													   int barOffset,
													   int countInBytes)            // size of array to ArrayRead32
		{
			// One block read through the active session and address space, whatever BAR the
			// registers belong to.
			byte[]		arrayRead8				= ArrayRead8(barOffset, countInBytes);
			int			arrayRead8Length		= countInBytes;

			// Designed to reduce garbage creation
			int[]	  Wr32	  = new int[1];
			long[]	  Wr64	  = new long[1];
			


			// For each register, update the register's value from the values read
			int regArrayEndIndex = regArrayStartIndex + numRegisters;

			for (int i = regArrayStartIndex; i < regArrayEndIndex; i++)
			{
				IRegister reg			= regArray[i];
				// Position of the register inside the block just read, since the block starts at
				// barOffset.
				int regBarOffset	= reg.Offset - barOffset;
				int regSizeInBytes	= reg.SizeInBytes;

				switch (regSizeInBytes)
				{
					case 4:
						// A register whose bytes would run past the end of the block is left
						// unchanged.
						if (regBarOffset + 4 <= arrayRead8Length)
						{
							Buffer.BlockCopy(arrayRead8, regBarOffset, Wr32, 0, 4);
							reg.UpdateRegVal32(Wr32[0]);
						}
						break;

					case 8:
						if (regBarOffset + 8 <= arrayRead8Length)
						{
							Buffer.BlockCopy(arrayRead8, regBarOffset, Wr64, 0, 8);
							reg.UpdateRegVal64(Wr64[0]);
						}
						break;

				default:
					// Only 4- and 8-byte registers can be decoded; the grouping loop takes any
					// size, but an unhandled size fails here after the block has already been
					// read.
					throw new InternalApplicationException("Unhandled register size in RegRefresh");
				}
			}
		}
	}
}
