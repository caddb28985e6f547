using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;
using System;

namespace Agilent.ModularInstruments.Core.Module
{
	/// <summary>
	/// Defines all of the common registers that exist in any module that has a switch, a slug and a trigger slug.
	/// </summary>
	public class CommonRegDefs
	{
		/// <summary>
		/// Offsets indexed by the eCommonReg value, so one layout table can be listed in any order
		/// and still land each address in its enum slot.
		/// </summary>
		private int[] regAddr;
		
		/// <summary>
		/// Register definitions common to all targets.
		/// </summary>
		public readonly Register.RegDef[] RegDefs_Common;

		/// <summary>
		/// Requires exactly one entry per eCommonReg member. Only the count is checked, so a
		/// duplicate entry overwrites one slot and leaves another at zero without an error.
		/// </summary>
		private void CreateRegAddrArray(CommonRegAddr[] commonRegAddr)
		{
			// A table shorter or longer than the enum is rejected here, before any slot is
			// written.
			if (commonRegAddr.Length != Enum.GetNames(typeof(eCommonReg)).Length)
			{
				throw new Utility.InternalApplicationException("insufficient register addresses passed in.");
			}

			// Sized from the table length, which the check above has made equal to the enum member
			// count.
			regAddr = new int[commonRegAddr.Length];

			foreach (CommonRegAddr a in commonRegAddr)
			{
				// Placement is by enum value rather than by table position. This is why the V1 and
				// V2 tables can list the same registers in different orders.
				regAddr[(int)a.eRegEnum] = a.addr;
			}
		}

		/// <summary>
		/// Returns the offset of a register for the layout passed to the constructor. For example,
		/// Status gives 0x404 with CommonRegAddr_V1 and 0x450 with CommonRegAddr_V2.
		/// </summary>
		private int BARoff(eCommonReg reg)
		{
			return regAddr[(int)reg];
		}

		/// <summary>
		/// The enum value becomes the register index, and the offset comes from the active layout,
		/// so the same index maps to different offsets in different layouts.
		/// </summary>
		private RegDef DefineReg(eCommonReg reg, Type BFenum, Register.RegType regType)
		{
			return new RegDef((int)reg, BARoff(reg), BFenum, regType);
		}

		/// <summary>
		/// Shorthand for the common case of a plain 32 bit register.
		/// </summary>
		private RegDef DefineReg(eCommonReg reg, Type BFenum)
		{
			return this.DefineReg(reg, BFenum, RegType.int32);
		}

		#region Bit Field definitions for 32 Word Registers
		/// <summary>
		///  BitFieldDef array for the Register.Error
		/// </summary>
		public readonly Register.BitFieldDefBase[] BFdefs_Error = new BitFieldDefBase[4]
			{
			new BitFieldDefBase(3, 3),
			new BitFieldDefBase(2, 2),
			new BitFieldDefBase(1, 1),
			new BitFieldDefBase(0, 0)
		};

		// BitFieldDef array for both Register.Event and Register.IntEvent
		public readonly Register.BitFieldDefBase[] BFdefs_Event = new BitFieldDefBase[14]
		{
			new BitFieldDefBase(3, 0),
			new BitFieldDefBase(2, 1),
			new BitFieldDefBase(4, 2),
			new BitFieldDefBase(5, 12),
			new BitFieldDefBase(6, 13),
			new BitFieldDefBase(7, 14),
			new BitFieldDefBase(8, 15),
			new BitFieldDefBase(9, 16),
			new BitFieldDefBase(10, 26),
			new BitFieldDefBase(11, 27),
			new BitFieldDefBase(12, 28),
			new BitFieldDefBase(13, 29),
			new BitFieldDefBase(0, 30),
			new BitFieldDefBase(1, 31)
		};

		/// <summary>
		///  BitFieldDef array for the Register.Status
		/// </summary>
		public readonly Register.BitFieldDefBase[] BFdefs_Status = new BitFieldDefBase[5]
		{
			new BitFieldDefBase(0, 8),
			new BitFieldDefBase(1, 7),
			new BitFieldDefBase(3, 6),
			new BitFieldDefBase(2, 2),
			new BitFieldDefBase(4, 0)
		};
		
		/// <summary>
		/// BitFieldDef array for the Register.Command
		/// </summary>
		public readonly Register.BitFieldDefBase[] BFdefs_Command = new BitFieldDefBase[7]
		{
			new BitFieldDefBase(1, 0),
			new BitFieldDefBase(2, 1),
			new BitFieldDefBase(3, 2),
			new BitFieldDefBase(4, 0, 2),
			new BitFieldDefBase(0, 3),
			new BitFieldDefBase(5, 4),
			new BitFieldDefBase(6, 31)
		};

		/// <summary>
		/// BitFieldDef array for the Register.Version_Slot
		/// </summary>
		public readonly Register.BitFieldDefBase[] BFdefs_VersionSlot = new BitFieldDefBase[5]
		{ 
			new BitFieldDefBase(0, 28, 31),
			new BitFieldDefBase(1, 24, 27),
			new BitFieldDefBase(2, 16, 23),
			new BitFieldDefBase(3, 8, 15),
			new BitFieldDefBase(4, 0, 4)
		};

		/// <summary>
		///  BitFieldDefs for the Register.CommCarrier
		/// </summary>
		public readonly Register.BitFieldDef[] BFdefs_ComCarr = new BitFieldDef[23]
		{
			new BitFieldDef(1, 0, 16, 31),
			new BitFieldDef(1, 1, 0, 15),
			new BitFieldDef(2, 0, 31, 31),
			new BitFieldDef(2, 1, 16, 21),
			new BitFieldDef(2, 2, 0, 10),
			new BitFieldDef(3, 0, 14),
			new BitFieldDef(3, 1, 12, 13),
			new BitFieldDef(3, 2, 0, 11),
			new BitFieldDef(4, 0, 14),
			new BitFieldDef(4, 1, 12, 13),
			new BitFieldDef(4, 2, 0, 11),
			new BitFieldDef(5, 0, 27),
			new BitFieldDef(5, 1, 26),
			new BitFieldDef(5, 2, 25),
			new BitFieldDef(5, 3, 24),
			new BitFieldDef(5, 4, 16),
			new BitFieldDef(5, 5, 8),
			new BitFieldDef(5, 6, 0),
			new BitFieldDef(5, 7, 9),
			new BitFieldDef(5, 8, 1),
			new BitFieldDef(18, 0, 28, 30),
			new BitFieldDef(18, 1, 0, 23),
			new BitFieldDef(18, 2, 24)
		};

		#endregion

		#region Register definitions with 32 Word Registers
		/// <summary>
		/// Registers for the JTAG interface
		/// </summary>
		public readonly Register.RegDef[] RegDefs_JTAG = new RegDef[4]
		{
			new RegDef(0, 1516, typeof(JtagTCKBF)),
			new RegDef(1, 1520, null),
			new RegDef(2, 1524, null),
			new RegDef(3, 1528, null)
		};

		/// <summary>
		/// Bitfields for the JTAG interface
		/// </summary>
		public readonly Register.BitFieldDef[] BFdefs_JTag = new BitFieldDef[2]
		{
			new BitFieldDef(0, 1, 31),
			new BitFieldDef(0, 0, 0, 9)
		};
		#endregion

		#region Slug Register Definitions and BitFields
		/// <summary>
		/// BitField definitions for the SlugRegister.SlugFlashCmd.  Note that the register header needs to 
		/// be ORed with the results of using this bitfield.
		/// </summary>
		public readonly Register.BitFieldDefBase[] SlugDefs_SlugFlashCmd = new BitFieldDefBase[3]
		{
			new BitFieldDefBase(0, 28, 30),
			new BitFieldDefBase(1, 2, 22),
			new BitFieldDefBase(2, 0, 22)
		};

		/// <summary>
		/// BitField definitions for the SlufRegister.SlugFpgaVersion
		/// </summary>
		public readonly Register.BitFieldDefBase[] BFDefs_SlugFpgaVersion = new BitFieldDefBase[3]
		{
			new BitFieldDefBase(0, 12, 15),
			new BitFieldDefBase(1, 8, 11),
			new BitFieldDefBase(2, 0, 7)
		};
		
		#endregion

		#region Analog Subsystem Registers
		/// <summary>
		/// BitFieldDef array for the EventRegister.Event.DacValue
		/// </summary>
		public readonly Register.BitFieldDefBase[] BFDefs_12BitDac = new BitFieldDefBase[1]
		{
			new BitFieldDefBase(0, 0, 11)
		};

		#endregion

		#region Trigger Subsystem Registers
		/// <summary>
		/// BitFieldDef array for the Register.Trig
		/// </summary>
		public readonly Register.BitFieldDefBase[] BFDefsAnalogTrigger = new BitFieldDefBase[6]
		{
			new BitFieldDefBase(5, 0, 3),
			new BitFieldDefBase(4, 18),
			new BitFieldDefBase(3, 19),
			new BitFieldDefBase(2, 20),
			new BitFieldDefBase(1, 21, 25),
			new BitFieldDefBase(0, 26, 31)
		};

		/// <summary>
		/// BitFieldDef array for the Register.Trig
		/// </summary>
		public readonly Register.BitFieldDefBase[] BFDefsBackplaneTrigger = new BitFieldDefBase[8]
		{
			new BitFieldDefBase(5, 0, 3),
			new BitFieldDefBase(7, 8, 10),
			new BitFieldDefBase(6, 11),
			new BitFieldDefBase(4, 18),
			new BitFieldDefBase(3, 19),
			new BitFieldDefBase(2, 20),
			new BitFieldDefBase(1, 21, 25),
			new BitFieldDefBase(0, 26, 31)
		};
		#endregion

		/// <summary>
		/// For all 64 bit registers, use this BitField definition
		/// </summary>
		public readonly Register.BitFieldDefBase[] BFDefs_All64 = new BitFieldDefBase[1]
		{
			new BitFieldDefBase(0, 0, 63)
		};
		
		/// <summary>
		/// This mostly contains the definition for the register offset ordering.  This is needed because
		/// different targets have different offset values, and BARoff() will return the value.
		/// </summary>
		public static readonly CommonRegAddr[] CommonRegAddr_V1 = new CommonRegAddr[]
		{
			new CommonRegAddr(eCommonReg.Command, 0),				// Common to all
			new CommonRegAddr(eCommonReg.IntMask, 8),
			new CommonRegAddr(eCommonReg.ABusSmplPer, 0x18),
			new CommonRegAddr(eCommonReg.ABusCntrl, 0x1c),

			new CommonRegAddr(eCommonReg.FlashLength, 0x3F8),
			new CommonRegAddr(eCommonReg.FlashCmd, 0x3FC),

			new CommonRegAddr(eCommonReg.VersionSlot, 0x430),		//Common to all

			new CommonRegAddr(eCommonReg.Status, 0x404),
			new CommonRegAddr(eCommonReg.Event, 0x408),
			new CommonRegAddr(eCommonReg.FpgaType, 0x448),

			new CommonRegAddr(eCommonReg.Trig1Threshold, 0x20),
			new CommonRegAddr(eCommonReg.Trig2Threshold, 0x24),
			new CommonRegAddr(eCommonReg.TrigDirectionTerm, 0x28),
			new CommonRegAddr(eCommonReg.Trig1, 0x2c),
			new CommonRegAddr(eCommonReg.Trig2, 0x30),
			new CommonRegAddr(eCommonReg.Trig3, 0x38),
			new CommonRegAddr(eCommonReg.Trig4, 0x3C),
			new CommonRegAddr(eCommonReg.Trig5, 0x238),
			new CommonRegAddr(eCommonReg.Trig6, 0x23c),
			new CommonRegAddr(eCommonReg.Trig7, 0x240),
			new CommonRegAddr(eCommonReg.Timer, 0x34),
			new CommonRegAddr(eCommonReg.Timer2, 0x54),
			new CommonRegAddr(eCommonReg.Timer3, 0x58),
			new CommonRegAddr(eCommonReg.Timer4, 0x5C),

			new CommonRegAddr(eCommonReg.IntEvent, 0x468),
			new CommonRegAddr(eCommonReg.IntMaskSet, 0x470),
			new CommonRegAddr(eCommonReg.IntMaskClr, 0x474),
			new CommonRegAddr(eCommonReg.IntGPIntPending, 0x47C),
			new CommonRegAddr(eCommonReg.IntGPEventStatus, 0x480),
			new CommonRegAddr(eCommonReg.IntGPEventMask, 0x484),
			new CommonRegAddr(eCommonReg.IntGPEventMaskSet, 0x488),
			new CommonRegAddr(eCommonReg.IntGPEventMaskClr, 0x48C)
		};

		/// <summary>
		/// This mostly contains the definition for the register offset ordering.  This is needed because
		/// different targets have different offset values, and BARoff() will return the value.
		/// </summary>
		public static readonly CommonRegAddr[] CommonRegAddr_V2 = new CommonRegAddr[]
		{
			new CommonRegAddr(eCommonReg.Command, 0),				// Common to all
			new CommonRegAddr(eCommonReg.ABusSmplPer, 0x18),
			new CommonRegAddr(eCommonReg.ABusCntrl, 0x1c),

			new CommonRegAddr(eCommonReg.Trig1Threshold, 0x20),
			new CommonRegAddr(eCommonReg.Trig2Threshold, 0x24),
			new CommonRegAddr(eCommonReg.TrigDirectionTerm, 0x28),
			new CommonRegAddr(eCommonReg.Trig1, 0x2c),
			new CommonRegAddr(eCommonReg.Trig2, 0x30),
			new CommonRegAddr(eCommonReg.Timer, 0x34),

			new CommonRegAddr(eCommonReg.Trig3, 0x38),
			new CommonRegAddr(eCommonReg.Trig4, 0x3C),
			new CommonRegAddr(eCommonReg.Trig5, 0x238),
			new CommonRegAddr(eCommonReg.Trig6, 0x23c),
			new CommonRegAddr(eCommonReg.Trig7, 0x240),
			new CommonRegAddr(eCommonReg.Timer2, 0x54),
			new CommonRegAddr(eCommonReg.Timer3, 0x58),
			new CommonRegAddr(eCommonReg.Timer4, 0x5C),

			new CommonRegAddr(eCommonReg.FlashLength, 0x3F8),
			new CommonRegAddr(eCommonReg.FlashCmd, 0x3FC),

			new CommonRegAddr(eCommonReg.VersionSlot, 0x430),		//Common to all
			new CommonRegAddr(eCommonReg.FpgaType, 0x448),

			new CommonRegAddr(eCommonReg.Status, 0x450),
			new CommonRegAddr(eCommonReg.Event, 0x460),
			new CommonRegAddr(eCommonReg.IntMask, 0x464),
			new CommonRegAddr(eCommonReg.IntEvent, 0x468),
			new CommonRegAddr(eCommonReg.IntMaskSet, 0x470),
			new CommonRegAddr(eCommonReg.IntMaskClr, 0x474),
			new CommonRegAddr(eCommonReg.IntGPIntPending, 0x47C),
			new CommonRegAddr(eCommonReg.IntGPEventStatus, 0x480),
			new CommonRegAddr(eCommonReg.IntGPEventMask, 0x484),
			new CommonRegAddr(eCommonReg.IntGPEventMaskSet, 0x488),
			new CommonRegAddr(eCommonReg.IntGPEventMaskClr, 0x48C),
		};

		#region Constructors
		/// <summary>
		/// Constructor for the CommonRegDefs class.  Any bit field enum type passed as null
		/// is replaced by the default bit field enum for that register.
		/// </summary>
		/// <param name="commonRegAddr">The register offsets of the target.</param>
		public CommonRegDefs(Type EventBFenum, Type StatusBFenum, Type CmdBFenum, Type TrigBFenum, Type TrigPxiBFenum, CommonRegAddr[] commonRegAddr)
		{
			// A null bit field type means that register uses the default enum. Callers pass only
			// the types they override.
			Type EventBFenum_ = (EventBFenum == null) ? typeof(EventBF) : EventBFenum;
			Type StatusBFenum_ = (StatusBFenum == null) ? typeof(StatusBF) : StatusBFenum;
			Type CmdBFenum_ = (CmdBFenum == null) ? typeof(CommandBF) : CmdBFenum;
			Type TrigBFenum_ = (TrigBFenum == null) ? typeof(TrigBF) : TrigBFenum;
			// Both the Trig1/Trig2 type and the Trig3-Trig7 type fall back to TrigBF. They can
			// still be overridden separately.
			Type TrigPxiBFenum_ = (TrigPxiBFenum == null) ? typeof(TrigBF) : TrigPxiBFenum;
			// Checked before CreateRegAddrArray, because that method reads Length and would fail
			// on a null table before its own check could report it.
			if (commonRegAddr == null)
			{
				throw new Exception("reg Address array must be specified.");
			}
			// Must run before RegDefs_Common is built, because every DefineReg call reads regAddr
			// through BARoff.
			CreateRegAddrArray(commonRegAddr);

			#region Common Register Definitions (all slug/target combos)
			// Each register uses the offset from the chosen layout table. The enum value is the
			// index, so every eCommonReg member needs an entry in that table.
			this.RegDefs_Common = new RegDef[]
			{
				this.DefineReg(eCommonReg.Command, CmdBFenum_, RegType.command),

				this.DefineReg(eCommonReg.ABusSmplPer, typeof(ABusSmplPerBF), RegType.int32),
				this.DefineReg(eCommonReg.ABusCntrl, typeof(ABusCntrlBF), RegType.int32),

				this.DefineReg(eCommonReg.Trig1Threshold, typeof(TrigThreshldBF), RegType.int32),
				this.DefineReg(eCommonReg.Trig2Threshold, typeof(TrigThreshldBF), RegType.int32),
				this.DefineReg(eCommonReg.TrigDirectionTerm, typeof(TrigDirectionTermBF), RegType.int32),
				this.DefineReg(eCommonReg.Trig1, TrigBFenum_, RegType.int32),
				this.DefineReg(eCommonReg.Trig2, TrigBFenum_, RegType.int32),
				this.DefineReg(eCommonReg.Trig3, TrigPxiBFenum_, RegType.int32),
				this.DefineReg(eCommonReg.Trig4, TrigPxiBFenum_, RegType.int32),
				this.DefineReg(eCommonReg.Trig5, TrigPxiBFenum_, RegType.int32),
				this.DefineReg(eCommonReg.Trig6, TrigPxiBFenum_, RegType.int32),
				this.DefineReg(eCommonReg.Trig7, TrigPxiBFenum_, RegType.int32),
				this.DefineReg(eCommonReg.Timer, null, RegType.int32),
				this.DefineReg(eCommonReg.Timer2, null, RegType.int32),
				this.DefineReg(eCommonReg.Timer3, null, RegType.int32),
				this.DefineReg(eCommonReg.Timer4, null, RegType.int32),

				this.DefineReg(eCommonReg.FlashLength, null, RegType.int64),
				this.DefineReg(eCommonReg.FlashCmd, typeof(FlashCmdBF), RegType.int64),

				this.DefineReg(eCommonReg.VersionSlot, typeof(VersionSlotBF), RegType.int16),
				this.DefineReg(eCommonReg.FpgaType, null, RegType.int16),
				this.DefineReg(eCommonReg.Status, StatusBFenum_, RegType.int16),
				this.DefineReg(eCommonReg.Event, EventBFenum_, RegType.eventStatus),

				this.DefineReg(eCommonReg.IntMask, EventBFenum_, RegType.int16),
				this.DefineReg(eCommonReg.IntEvent, EventBFenum_, RegType.int16),
				this.DefineReg(eCommonReg.IntGPIntPending, null, RegType.int16),
				this.DefineReg(eCommonReg.IntGPEventStatus, null, RegType.int16),
				this.DefineReg(eCommonReg.IntGPEventMask, null, RegType.int16),

				// Some of the following registers are write only, so there definitions don't need to exist, but
				// since the register header value requires a Value32, I need to create them anyway.
				this.DefineReg(eCommonReg.IntGPEventMaskSet, null, RegType.int128),
				this.DefineReg(eCommonReg.IntGPEventMaskClr, null, RegType.int128),
				this.DefineReg(eCommonReg.IntMaskSet, EventBFenum_, RegType.int128),
				this.DefineReg(eCommonReg.IntMaskClr, EventBFenum_, RegType.int128)
			};
			#endregion
		}
		#endregion
	}
}
