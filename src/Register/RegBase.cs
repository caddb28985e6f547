using System;
using System.Collections;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Utility.Log;

namespace Agilent.ModularInstruments.Core.Register
{
	/// <summary>
	/// A register is its own enumerator, so only one enumeration of its bit fields can run at a
	/// time; GetEnumerator resets the shared cursor and hands back this same object.
	/// </summary>
	public abstract class RegBase : IRegister, IEnumerator, IEnumerable
	{
		protected readonly string mName;
		protected bool mDirty;
		protected IDirtyBit mGroupDirtyBit;
		protected RegType mRegType;

		protected Type mBFType;
		protected IRegDriver mDriver;
		protected IBitField[] mFields;

		protected static ILogger mLogger = LogManager.RootLogger;
		private int mIEnumerableIndex;
		protected int mOffset;
		protected int mNumBFs;

		#region Public Properties
		public abstract int SizeInBytes { get; }

		public abstract int Value32 { get; set; }

		public abstract long Value64 { get; set; }

		public bool DumpHW { get; set; }
		#endregion

		#region Constructors
		protected RegBase(string name, int offset, Type bfType, IRegDriver driver) : this(name, offset, bfType, RegType.Normal, driver) { }
		protected RegBase(string name, int offset, Type bfType, RegType regType, IRegDriver driver)
		{
			mName = name;
			mOffset = offset;
			mBFType = bfType;
			mDriver = driver;
			mRegType = regType;
			// Unless NoForce is set, a new register starts dirty so the first apply writes it even
			// when no field has changed.
			mDirty = (regType & RegType.NoForce) == 0; // reg has to be forced the first time
		}
		#endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			Reset();
			return this;
		}

		#endregion

		#region IEnumerator Members

		public bool MoveNext()
		{
			if (mFields == null)
				return false;

			// The index only moves forward and ends at the array length, so nulls after the first
			// field are still returned by Current.
			mIEnumerableIndex++;
			return mIEnumerableIndex < mFields.Length;

		}

		public void Reset()
		{
			// The cursor starts one before the first non-null field, so the first MoveNext lands
			// on it; before Fields is set this is -2, and MoveNext then returns false anyway
			// because mFields is null.
			mIEnumerableIndex = mFirstBFvalue - 1;
		}

		public object Current
		{
			get { return mFields[mIEnumerableIndex];}
		}
		#endregion

		#region IRegister Implementation

		/// <summary>
		/// Gets the device obj that the register is tied to.
		/// </summary>
		public IRegDriver Driver
		{
			get { return mDriver; }
		}

		protected object mResource = new object();
		public object Resource
		{
			get { return mResource; }
			set
			{
				// The lock is taken on the old object, so code still holding that object can
				// overlap with a caller of the new one.
				lock (mResource)
				{
					mResource = value;
				}
			}
		}


		/// <summary>
		/// returns the name of the register.
		/// </summary>
		public string Name
		{
			get { return mName; }
		}

		/// <summary>
		/// Returns the name of the register cut down to exclude the first part of the string before the underscore ('_')
		/// Example. mycompany_Trigger will have a NameBase of "Trigger"
		/// </summary>
		public string NameBase
		{
			get
			{
				// An underscore at position 0 or no underscore leaves the name whole; "_Trigger"
				// stays "_Trigger".
				int index = mName.IndexOf('_');
				if (index <= 0)
					return mName;

				return mName.Substring(index + 1);
			}
		}

		/// <summary>
		/// Get the offset of the register.
		/// </summary>
		public int Offset
		{
			get { return mOffset; }
		}

		/// <summary>
		/// If NOFORCE bit is not turned off then this reg will not
		/// be forced to set the first time the apply is used
		/// </summary>
		public RegType RegType
		{
			get { return mRegType; }
		}

		public IDirtyBit GroupDirtyBit
		{
			get
			{
				return mGroupDirtyBit;
			}
			set
			{
				mGroupDirtyBit = value;
				// Attaching a group while this register is already dirty marks the group at once,
				// so pending writes are not lost when a group is attached late.
				if (NeedApply && mGroupDirtyBit != null)
				{
					mGroupDirtyBit.IsDirty = true;
				}
			}
		}

		public Type BFType
		{
			get { return mBFType; }
		}

		public int FirstBF
		{
			get { return mFirstBFvalue; }
		}
		public int LastBF
		{
			get { return mFirstBFvalue + mNumBFs - 1; }
		}

		public int NumBitFields
		{
			get { return mNumBFs; }
		}
		protected void SetField(int i, IBitField bf)
		{
			mFields[i] = bf;
		}

		/// <summary>
		/// method to get a bit field directly out of the register
		/// </summary>
		/// <param name="i"></param>
		/// <returns></returns>
		public IBitField GetField(uint i)
		{
			// This only checks the upper bound, so indexes below FirstBF return whatever slot is
			// there, usually null; an index beyond the array but within LastBF is not possible
			// since LastBF is the last array slot.
			if (i > LastBF)
				throw new ApplicationException("Field index exceeds numBitFieldsFields");
			return mFields[i];
		}

		public IBitField Field(uint i)
		{
			if (i > LastBF)
				throw new ApplicationException("Field index exceeds numBitFieldsFields");
			return mFields[i];
		}

		/// <summary>
		/// method to add a bit field to the register
		/// </summary>
		public void AddField(IBitField bf)
		{
			if (mBFType == null)
				throw new Exception("Can't add bit fields to a register that does not contain bitfields.");

			string fullBFname = bf.Name;
			// get index with which to look up bit field in fields array
			int startIndex = fullBFname.LastIndexOf(":") + 1;
			if (startIndex == 0) // the name doesn't include the register name and ':'
				startIndex = fullBFname.LastIndexOf(" ") + " ".Length;

			string BFname = fullBFname.Substring(startIndex, fullBFname.Length - startIndex);
			int BFindex;
			try
			{
				// The enum value of the parsed name is the array slot, so the enum values must lie
				// within the bounds of the array assigned to Fields.
				BFindex = (int)Enum.Parse(mBFType, BFname);
			}
			catch
			{
				throw new ArgumentException("No enum match found for BitField name '" + fullBFname + "'");
			}
			// A field with a duplicate name replaces the one stored earlier in that slot.
			SetField(BFindex, bf);
		}

		public virtual void VerifyBitFields()
		{
			if (mBFType == null)
				return;

			int i = 0;
			foreach (IBitField bf in mFields)
			{
				if (i >= mFirstBFvalue)
				{
				}
				i++;
			}
		}

		public virtual IBitField[] Fields
		{
			get
			{
				return mFields;
			}
			set
			{
				mFields = value;
				mFirstBFvalue = 0;
				for (int i = 0; i < mFields.Length; i++)
				{
					if (mFields[i] != null)
					{
						// FirstBF is the index of the first non-null slot; if every slot is null
						// it stays 0 and NumBitFields equals the array length.
						mFirstBFvalue = i;
						break;
					}
				}
				// For a 10-slot array whose first field is at 3, NumBitFields is 7 and LastBF is
				// 9.
				mNumBFs = mFields.Length - mFirstBFvalue;
			}
		}

		#endregion


		protected object mIndexResource = new object();
		protected int mFirstBFvalue = -1;

		#region Public Methods
		#region Read32
		/// <summary>
		/// reads this register from the device as a 32-bit value.
		/// </summary>
		/// <returns></returns>
		public abstract int Read32();

		#endregion

		public abstract long Read64();

		#region Write32
		/// <summary>
		/// writes this register as a 32-bit value.
		/// </summary>
		public abstract void Write32(int registerValue);

		/// <summary>
		/// writes this register as a 32-bit value via the specified register driver.
		/// Useful when more than one device shares the same register.
		/// </summary>
		public abstract void Write32(IRegDriver driver, int registerValue);

		#endregion

		#region Write64

		/// <summary>
		/// writes this register as a 64-bit value.
		/// </summary>
		public abstract void Write64(long registerValue);

		/// <summary>
		/// writes this register as a 64-bit value via the specified register driver.
		/// </summary>
		public abstract void Write64(IRegDriver driver, long registerValue);
		#endregion

		#region UpdateRegVal
		public abstract void UpdateRegVal();

		/// <summary>
		/// use this method to update the register's "RegVal" 
		/// property.
		/// </summary>
		public abstract void UpdateRegVal32(int value);

		/// <summary>
		/// use this method to update the register's "RegVal" 
		/// property.
		/// </summary>
		public abstract void UpdateRegVal64(long value);

		public abstract void Push();
		public abstract void Pop();

		#endregion

		#region Apply
		/// <summary>
		/// sets the register on the device.
		/// forceApply means apply even if the register has not changed.
		/// </summary>
		public abstract void Apply(bool forceApply);

		/// <summary>
		/// sets the register via the specified register driver.
		/// forceApply means apply even if the register has not changed.
		/// </summary>
		public abstract void Apply(IRegDriver driver, bool forceApply);
		#endregion
		#endregion


		#region locking/unlocking bits
		#region 32-bit registers
		/// <summary>
		/// Lock multiple bits in a register.  The integer bits to lock are set to 1.
		/// MSB of lockMask is bit 31 and LSB is bit 0.
		/// </summary>
		/// <param name="lockMask"></param>
		public abstract void LockBits32(int lockMask);
		#endregion

		#region 64-bit registers
		/// <summary>
		/// Lock multiple bots in a register.  The integer bits to lock are set to 1.
		/// MSB of lockMask is bit 63 and LSB is bit 0.
		/// </summary>
		/// <param name="lockMask"></param>
		public abstract void LockBits64(long lockMask);
		#endregion

		#region 32 or 64-bit registers
		/// <summary>
		/// Lock multiple bits starting at startbit for bitCount bits
		/// e.g. LockBits(2, 4) would lock bits numbered 5, 4, 3 and 2
		/// </summary>
		public abstract void LockBits(int startBit, int bitCount);


		public abstract void LockBits();
		/// <summary>
		/// Unlock (make them writable) bits stored in this register
		/// </summary>
		/// <param name="startBit">LSB of bits to lock(zero-indexed)</param>
		public abstract void UnlockBits(int startBit, int bitCount);
		public abstract void UnlockBits();
		#endregion

		#region get lock mask

		/// <summary>
		/// get the lockmask as a 32-bit integer
		/// </summary>
		/// <returns></returns>
		public abstract int GetLockMask32();

		/// <summary>
		/// get the lockmask as a 64-bit integer
		/// </summary>
		/// <returns></returns>
		public abstract long GetLockMask64();
		#endregion
		#endregion

		/// <summary>
		/// Logs a hardware access at Fine, tagged with this register or buffer.
		/// </summary>
		protected void LogOperation(CommonCarrierLoggingEvent.OperationType operation, object value)
		{
			if (mLogger.IsLoggingEnabledFor(LogLevel.Fine))
				mLogger.LogAppend(new CommonCarrierLoggingEvent(LogLevel.Fine, value, this) { Operation = operation });
		}

		public bool NeedApply
		{
			get { return mDirty; }
			protected set
			{
				// Setting the flag also marks the group, but clearing it leaves the group dirty;
				// the group is cleared only by its own owner.
				if (value && mGroupDirtyBit != null)
				{
					mGroupDirtyBit.IsDirty = true;
				}
				mDirty = value;
			}
		}
	}//end class
}
