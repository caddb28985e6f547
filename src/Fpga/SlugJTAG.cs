/*
 * Drives the JTAG test access port (TAP) of an FPGA through four hardware registers: a clock
 * count, a TMS pattern, a TDI word and a TDO readback. GotoTapState keeps a software copy of the
 * TAP state in mTapStateCurrent, builds the TMS bits to reach a target state and clocks them out,
 * so that copy must match the hardware at every step. Most operations start with EnableJtagControl
 * and end with DisableJtagControl, which reset the TAP and switch the enable bit field on or off.
 * m_ShiftDirection is shared mode state: left sets bit 31 of the clock count and moves the exit
 * bit in each TMS pattern, and DisableJtagControl sets it back to right. Configuration is split
 * over callbacks: InitalizeFpgaConfig leaves the TAP in Shift-DR in left mode, BitArrayWrite
 * streams the data words, and CompleteFpagConfiguration issues JSTART and releases control.
 */
using System;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Fpga;

namespace Agilent.ModularInstruments.Core.Fpga
{
    public class SlugJTAG
    {
        /// <summary>
        /// TAP states numbered 0 to 15, data-register branch first, then instruction-register
        /// branch; the upper-case names are aliases with the same values. GotoTapState depends on
        /// this order, because IRSTATES equals SelectIR (9), so every IR state compares &gt;=
        /// IRSTATES and every DR state compares below it.
        /// </summary>
        private enum TAPstate
        {
            RESET = 0,
            TLR = RESET,
            RUNTEST = 1,
            RTI = RUNTEST,
            SelectDR = 2,
            SELECTDR = SelectDR,
            CaptureDR = 3,
            CAPTUREDR = CaptureDR,
            ShiftDR = 4,
            SHIFTDR = ShiftDR,
            Exit1DR = 5,
            EXIT1DR = Exit1DR,
            PauseDR = 6,
            Exit2DR = 7,
            UpdateDR = 8,
            UPDATEDR = UpdateDR,
            SelectIR = 9,
            SELECTIR = SelectIR,
            IRSTATES = SelectIR,
            CaptureIR = 10,
            CAPTUREIR = CaptureIR,
            ShiftIR = 11,
            SHIFTIR = ShiftIR,
            Exit1IR = 12,
            EXIT1IR = Exit1IR,
            PauseIR = 13,
            Exit2IR = 14,
            UpdateIR = 15,
            UPDATEIR = UpdateIR
        }

        /// <summary>
        /// Instruction opcodes; WriteJtagCmd passes each one as the TDI word of a 6-bit
        /// instruction-register shift.
        /// </summary>
        private enum JTAGcmd
        {
            NONE = 0x00,
            CFG_IN = 0x05,
            CFG_OUT = 0x04,
            IDCODE = 0x09,
            JPROGRAM = 0x0B,
            JSTART = 0x0C,
            JSHUTDOWN = 0x0D,
            ISC_ENABLE = 0x10,
            ISC_DISABLE = 0x16,
            ISC_DNA = 0x30,
            SAMPLE_PRELOAD = 0x01,
            BYPASS = 0x3F
        }

        /// <summary>
        /// Values are staged through Value and committed by Apply, or written at once with Write;
        /// TDO is read back after a shift.
        /// </summary>
        private Reg32 mRegJTagTMS;
        private Reg32 mRegJTagTDI;
        private Reg32 mRegJTagTDO;
        private Reg32 mRegJTagNumTCKs;
        /// <summary>
        /// Set to 1 by EnableJtagControl and to 0 by DisableJtagControl and the constructor.
        /// </summary>
        private IBitField mEnableJtagBitField;
        /// <summary>
        /// new TAPstate() is 0, which is RESET. GotoTapState computes every TMS pattern from this
        /// value, so any shift that moves the hardware must update it.
        /// </summary>
        private TAPstate mTapStateCurrent = new TAPstate();

        /// <summary>
        /// WriteJtagCmd reads its bool as "reset first", so these constants also mean reset (true)
        /// or no reset (false) when passed there.
        /// </summary>
        private const bool GoTo_Exit1Dr_OnLastClock = true;
        private const bool StayInShiftStateOnAllClocks = false;

        /// <summary>
        /// TMS pattern accumulator for GotoTapState: bit n of mTMS is the TMS value of the nth
        /// clock, and mSize is the number of clocks; both are cleared on each call.
        /// </summary>
        private int mSize;
        private long mTMS = 0;

        /// <summary>
        /// Clock counts for the boundary-scan reads in FpgaDoneBit and BoardIDPlugIn; the
        /// constructor sets them by device.
        /// </summary>
        private int mShiftDone; //In 32 bit words
        private int mShiftBoard;//In 32 bit words

        private enum ShiftDirection
        {
           left = 0,  //The first bit received will be at the MSB 
           right = 1  //The first bit received will be at the LSB    (Default)
        };

        /// <summary>
        /// Left mode sets bit 31 of the clock count register and puts the exit bit of an n-clock
        /// TMS pattern at bit 32-n, not at bit n-1.
        /// </summary>
        ShiftDirection m_ShiftDirection;

        /// <summary>
        /// The constructor already drives the port: it turns JTAG control off and then reads the
        /// IDCODE, which turns control on, shifts and turns it off again, so the registers must be
        /// assigned before that call.
        /// </summary>
        internal SlugJTAG(Reg32 jtagTCK, Reg32 jtagTDI,
            Reg32 jtagTDO, Reg32 jtagTMS, IBitField jtagEnable)
        {
            mEnableJtagBitField = jtagEnable;
            //disable jtag control
            mEnableJtagBitField.Write(0);
            mRegJTagNumTCKs = jtagTCK;
            mRegJTagTDI = jtagTDI;
            mRegJTagTDO = jtagTDO;
            mRegJTagTMS = jtagTMS;
            m_ShiftDirection = ShiftDirection.right;
            // With a null name FpgaIDCode skips the Enum.GetName lookup.
            string fpgaID = null;    //unused
            FpgaDeviceID FpgaID = FpgaIDCode(ref fpgaID);
            // A zero mShiftBoard makes BoardIDPlugIn return BoardID_Not_Recognized without
            // touching the port.
            if (FpgaID == FpgaDeviceID.XC3S200AN)
            {
                mShiftDone = 476;
                mShiftBoard = 0;
            }
            else
            {
                mShiftDone = (30 * 19);
                mShiftBoard = 366;
            }
        }

        //***************************************
        private void WriteTMS(int TMSvalue, int numBits)
        {
            WriteJtagRegs(numBits, TMSvalue);

            return;
        }

        //***************************************
        private void WriteJtagRegs(int numClks, int TMS, int DI)
        {
            // Left mode is signalled in the top bit of the count; for example, 16 clocks become
            // 0x80000010.
            if (m_ShiftDirection == ShiftDirection.left)
               numClks |= unchecked((int)0x80000000);
            mRegJTagNumTCKs.Value = numClks;
            mRegJTagTMS.Value = TMS;
            mRegJTagTDI.Value = DI;
            ApplyJtagRegs();

            return;
        }

        //***************************************
        private void ApplyJtagRegs()
        {
            mRegJTagNumTCKs.Apply(true);
            mRegJTagTMS.Apply(true);
            mRegJTagTDI.Apply(true);

            return;
        }

        //***************************************
        internal void WriteJtagRegs(int numClks, int TMS)
        {
            // TDI is held at 0 while TMS is clocked.
            WriteJtagRegs(numClks, TMS, 0);

            return;
        }

        //***************************************
        private void WriteTMS(int TMSvalue)
        {
            WriteTMS(TMSvalue, 1);

            return;
        }

        //***************************************
        private void WriteIR(int cmd, int IRsizeInBits)
        {
            //Assumption CW writes MSB to LSB order
            int tms = 1;
            // Builds a TMS word with one 1 on the last of the IRsizeInBits clocks, so the final
            // instruction bit takes the TAP from Shift-IR to Exit1-IR. For 6 bits this is bit 5
            // (0x20) in right mode and bit 26 (0x04000000) in left mode.
            if (m_ShiftDirection == ShiftDirection.right)
            {
               for (int i = 1; i < IRsizeInBits; i++)
               {
                  tms <<= 1;
               }
            }
            else
            {
               for (int i = 1; i <= (32 - IRsizeInBits); i++)
               {
                  tms <<= 1;
               }
            }
            WriteJtagRegs(IRsizeInBits, tms, cmd);
            // This assumes the caller was in Shift-IR, as WriteJtagCmd ensures.
            mTapStateCurrent = TAPstate.Exit1IR;

            return;
        }

        //***************************************
        private int ReadJtagTDO(int numClks)
        {
            return ReadJtagTDO(numClks, GoTo_Exit1Dr_OnLastClock);
        }
        
        //***************************************
        private int ReadJtagTDO(int numClks, bool bTransitionTo_Exit1Dr_OnLastClock)
        {
            int tdo;
            int StateTransition;
            // A shift of up to 32 clocks fits in one register write. Longer shifts are clocked in
            // 32-clock chunks with TMS 0, and only the final chunk is read, so the value returned
            // holds only the last bits shifted out.
            if (numClks <= 32)
            {            
               if (bTransitionTo_Exit1Dr_OnLastClock)
               {
                  //Create the bit pattern for transitioning the state machine to Exit1DR
                  //on the last clock, assuming LSB shifted out first
                  StateTransition = 1;
                  // The single 1 lands on the last clock. With 32 clocks this is bit 31
                  // (0x80000000) in right mode and bit 0 in left mode; with 16 clocks it is 0x8000
                  // or 0x10000.
                  if (m_ShiftDirection == ShiftDirection.right)
                  {
                     for (int k = 1; k < numClks; k++)
                     {
                        StateTransition <<= 1;
                     }
                  }
                  else
                  {
                     for (int k = 1; k <= (32-numClks); k++)
                     {
                        StateTransition <<= 1;
                     }
                  }
               }
               else
               {
                  //Stay in shift state, no state transition on last bit
                  StateTransition = 0;
               }
               WriteTMS(StateTransition, numClks);   
               if (bTransitionTo_Exit1Dr_OnLastClock)
               {  
                  mTapStateCurrent = TAPstate.Exit1DR;
               }
               // The TDO read comes after a sleep of at least 1 ms, so each short read costs at
               // least that long.
               System.Threading.Thread.Sleep(1);
               tdo = mRegJTagTDO.Read();
            }
            else
            {
               //Long Shift procedure
               int bitcount_last = numClks % 32;
               // An exact multiple of 32 keeps a full 32-bit final chunk instead of an empty one.
               // For example, 476 gives a final chunk of 28 after 448 clocks (14 chunks), 570
               // gives 26 after 544, and 64 gives 32 after 32.
               if (bitcount_last == 0) bitcount_last = 32;
               numClks -= bitcount_last;
               // These chunks send TMS 0 and stay in the shift state; the TDO they shift out is
               // never read.
               for (;numClks>0;numClks -= 32)
               {
                  WriteTMS(0, 32);
               }
               tdo = ReadJtagTDO(bitcount_last, bTransitionTo_Exit1Dr_OnLastClock);
            }
            return tdo;
        }

        //***************************************
        private void WriteJtagCmd(JTAGcmd cmd, int numCmdBits, bool bTLR)
        {
            // A reset first makes the walk start from a known state. From RESET, the path to
            // Shift-IR is TMS 0,1,1,0,0 (mTMS 0x6, five clocks).
            if (bTLR)
            {
               GotoTapState(TAPstate.RESET);
            }
            // Without a reset, the walk starts from mTapStateCurrent. For example, from Update-IR
            // it goes through Select-DR, Select-IR and Capture-IR.
            GotoTapState(TAPstate.ShiftIR);
            WriteIR((int)cmd, numCmdBits);
            GotoTapState(TAPstate.UpdateIR);

            return;
        }

        //***************************************
        private void EnableJtagControl()
        {
            // Five clocks with TMS 1 (31 = 0b11111) reach Test-Logic-Reset from any TAP state,
            // which makes the software state valid again.
            mEnableJtagBitField.Write(1);
            //Go to TLR
            WriteTMS(31, 5);
            mTapStateCurrent = TAPstate.RESET;

           return;
        }

        //***************************************
        private void DisableJtagControl()
        {
            // The TAP is reset while control is still enabled, and right mode is restored so the
            // next operation starts in the default direction.
            m_ShiftDirection = ShiftDirection.right;
            //Go to TLR
            WriteTMS(31, 5);
            mTapStateCurrent = TAPstate.RESET;
            mEnableJtagBitField.Write(0);
            
            return;
        }

        //***************************************
        //Read FPGA ID code
        internal FpgaDeviceID FpgaIDCode(ref string fpgaDeviceID)
        {
            // Loads IDCODE from reset, moves from Update-IR to Shift-DR (TMS 1,0,0) and reads 32
            // bits, exiting to Exit1-DR on the last clock.
            EnableJtagControl();
            Type fpgaIdType = typeof(FpgaDeviceID);
            WriteJtagCmd(JTAGcmd.IDCODE, 6, GoTo_Exit1Dr_OnLastClock);
            GotoTapState(TAPstate.ShiftDR);
            int fpgaId = ReadJtagTDO(32);
            // The mask drops the top four bits, so only the low 28 bits are compared with
            // FpgaDeviceID.
            fpgaId = fpgaId & 0xFFFFFFF;
            DisableJtagControl();
            // Every unrecognized code becomes -1. Enum.GetName returns null when no member has
            // that value, and ConfigXilinxFpgaWithBitFile checks for that null.
            if (!Enum.IsDefined(fpgaIdType, fpgaId))
            {
                fpgaId = -1;
            }

            // The name is filled in only for a non-null argument; ConfigXilinxFpgaWithBitFile
            // passes string.Empty to get it.
            if (fpgaDeviceID != null)
            {
                fpgaDeviceID = Enum.GetName(fpgaIdType, fpgaId);
            }
            return (FpgaDeviceID)Enum.ToObject(fpgaIdType, fpgaId);
        }

        //***************************************
        //Invoke FPGA's JSHUTDOWN
        internal void FpgaJShutdown()
        {
            // After the instruction, the TAP goes from Update-IR to Run-Test/Idle with one TMS 0.
            // The 30 further clocks with TMS 0 keep it in Run-Test/Idle before control is
            // released.
            EnableJtagControl();
            WriteJtagCmd(JTAGcmd.JSHUTDOWN, 6, GoTo_Exit1Dr_OnLastClock);
            GotoTapState(TAPstate.RUNTEST);
            WriteJtagRegs(30, 0);
            DisableJtagControl();

            return;
        }

        //***************************************
        private bool BitTest(int value, int bitToTest)
        {
            // True only when every bit of bitToTest is set in value; the callers pass single-bit
            // masks.
            return ((value & bitToTest) == bitToTest);
        }

        //***************************************
        //READ the FPGA Config Register (CFG_OUT=0x04)
        //Assuming data shift LSB bit - Shifted first
        internal int FpgaStatusReg
        {
            get
            {
                // Sequence: load CFG_IN, enter Shift-DR, and stream the 16-byte array in left mode
                // so its last word exits to Exit1-DR. Then load CFG_OUT without reset and read 16
                // bits back.
                EnableJtagControl();
                WriteJtagCmd(JTAGcmd.CFG_IN, 6, GoTo_Exit1Dr_OnLastClock);
                GotoTapState(TAPstate.ShiftDR);
                // Written directly rather than staged, so the hardware already holds a 32-clock,
                // left-shift count and TMS 0 before the array's leading words are written straight
                // to TDI.
                mRegJTagNumTCKs.Write(unchecked((int)0x80000020));   // left shift, 32 bits
                mRegJTagTMS.Write(0);

                // BitArrayWrite chooses its exit-bit pattern from this field, so it must be left
                // before that call and right again before WriteJtagCmd builds the 6-bit
                // instruction pattern.
                m_ShiftDirection = ShiftDirection.left;
                byte[] NOOPbitArray = {0xff, 0xff, 0xff, 0xff, //dummy word = FF FF FF FF
                      0x00, 0x20, 0x99, 0xaa, //CFG_IN and then READ cmd, int 0x20
                      0x00, 0x20, 0x01, 0x29, //CFG_IN and then NOP, int 0x20
                      0x00, 0x20, 0x00, 0x20};//CFG_IN and then NOP, in 0x20
                // The array is 16 bytes, so BitArrayWrite writes the first three words to TDI and
                // shifts the fourth with the exit bit.
                BitArrayWrite(NOOPbitArray, true);
                m_ShiftDirection = ShiftDirection.right;
                
                // From Exit1-DR, the walk to Shift-IR is TMS 1,1,1,0,0 through Update-DR,
                // Select-DR, Select-IR and Capture-IR.
                WriteJtagCmd(JTAGcmd.CFG_OUT, 6, StayInShiftStateOnAllClocks);
                GotoTapState(TAPstate.ShiftDR);

                m_ShiftDirection = ShiftDirection.left;
                // In left mode, 16 clocks put the exit bit at bit 16; the mask keeps the low 16
                // bits of TDO.
                int StatusValue = ReadJtagTDO(16, GoTo_Exit1Dr_OnLastClock) & 0xFFFF;
                GotoTapState(TAPstate.ShiftIR);
                DisableJtagControl();

                return StatusValue;
            }
        }

        //***************************************
        //Check FPGA's last DONE bit ( only valid after init )
        internal bool FpgaDoneBit
        {
            get
            {
                // Runs a SAMPLE_PRELOAD boundary-scan shift of mShiftDone clocks and returns bit
                // 31 of the final chunk read.
                EnableJtagControl();
                //Assumes that /BYPASS is set to Vcc and not Vccio
                WriteJtagCmd(JTAGcmd.SAMPLE_PRELOAD, 6, GoTo_Exit1Dr_OnLastClock);
                GotoTapState(TAPstate.ShiftDR);
                // 476 clocks run as 14 chunks of 32 plus a 28-clock read, and 570 clocks as 17
                // chunks plus a 26-clock read.
                int tdoValue = ReadJtagTDO(mShiftDone);
                m_ShiftDirection = ShiftDirection.right;
                GotoTapState(TAPstate.RUNTEST);
                DisableJtagControl();
                // The result is bit 31 of the word from the last chunk only.
                return ((tdoValue & 0x80000000) == 0x80000000);
            }
        }

        //***************************************
        //FPGA IR Register Capture Internals for debug message - not used 
        internal int FpgaIRCapture
        {
            get
            {
                // Moving to Shift-IR first means the GotoTapState(ShiftIR) inside WriteJtagCmd
                // finds the TAP already there and clocks nothing. WriteIR then shifts the BYPASS
                // opcode and TDO is read directly.
                EnableJtagControl();
                GotoTapState(TAPstate.ShiftIR);
                m_ShiftDirection = ShiftDirection.right;
                WriteJtagCmd(JTAGcmd.BYPASS, 6, StayInShiftStateOnAllClocks);
                int tdoValue = mRegJTagTDO.Read();
                m_ShiftDirection = ShiftDirection.right;
                DisableJtagControl();
                // Returns the six TDO bits 25 to 30 as a value from 0 to 0x3F.
                return (tdoValue >> 25) & 0x3f;
            }
        }

        //***************************************
        //Check FPGA IR Register Capture Done bit - Not in use
        internal bool FpgaIRCaptureDoneBit
        {
            get
            {
               // Bit 0x20 of the six-bit value is TDO bit 30.
               return ((FpgaIRCapture & 0x20) > 0);
            }
        }

        //***************************************
        //Read FPGA ID 
        internal long FpgaDeviceDNA
        {
            get
            {
                long dna;
                // ISC_ENABLE is loaded from reset. ISC_DNA follows without reset, going from
                // Update-IR through Select-DR, Select-IR and Capture-IR to Shift-IR.
                EnableJtagControl();
                WriteJtagCmd(JTAGcmd.ISC_ENABLE, 6, GoTo_Exit1Dr_OnLastClock);
                WriteJtagCmd(JTAGcmd.ISC_DNA, 6, StayInShiftStateOnAllClocks);
                GotoTapState(TAPstate.ShiftDR);
                // The first 32 bits stay in Shift-DR (TMS 0). Masking with a long keeps them
                // unsigned, so a set bit 31 does not sign-extend into the upper half.
                long dna_lsb33 = ReadJtagTDO(32, StayInShiftStateOnAllClocks) & 0xFFFFFFFFL;
                // The second read exits to Exit1-DR; its low 25 bits go to bits 32 to 56, so the
                // result has at most 57 bits.
                long dna_msb33 = ((long)(ReadJtagTDO(32) & 0x1ffffff)) << 32;
                dna = dna_msb33 | dna_lsb33;
                // The true constant here resets the TAP before ISC_DISABLE is loaded.
                WriteJtagCmd(JTAGcmd.ISC_DISABLE, 6, GoTo_Exit1Dr_OnLastClock);
                DisableJtagControl();
                return dna;
            }
        }

        //***************************************
        internal BoardID_PlugIn BoardIDPlugIn
        {
            get
            {
                int BoardIdmodelIn = 0;
                int ShiftValue;
                BoardID_PlugIn BoardIdValue = BoardID_PlugIn.BoardID_Not_Recognized;
                // Returns before enabling the port, so this path leaves the JTAG state untouched.
                if (mShiftBoard == 0) return BoardIdValue;
                EnableJtagControl();
                WriteJtagCmd(JTAGcmd.SAMPLE_PRELOAD, 6, GoTo_Exit1Dr_OnLastClock);
                GotoTapState(TAPstate.ShiftDR);
                // With 366 clocks this runs 11 chunks of 32 and then a 14-clock read.
                ShiftValue = ReadJtagTDO(mShiftBoard);
                GotoTapState(TAPstate.RUNTEST);

                // Four TDO bits map to a 4-bit code: bit 22 gives 4, bit 25 gives 8, bit 28 gives
                // 1 and bit 31 gives 2. For example, bits 22 and 28 set give 5, which is used only
                // if BoardID_PlugIn defines it.
                if (BitTest(ShiftValue, 0x400000))
                {
                    BoardIdmodelIn |= 0x04;
                }
                if (BitTest(ShiftValue, 0x2000000))
                {
                    BoardIdmodelIn |= 0x08;
                }
                if (BitTest(ShiftValue, 0x10000000))
                {
                    BoardIdmodelIn |= 0x01;
                }
                if (BitTest(ShiftValue, unchecked((int)0x80000000)))
                {
                    BoardIdmodelIn |= 0x02;
                }
                // Any combination with no matching BoardID_PlugIn member gives
                // BoardID_Not_Recognized.
                if (Enum.IsDefined(typeof(BoardID_PlugIn), BoardIdmodelIn))
                {
                    BoardIdValue = (BoardID_PlugIn)Enum.ToObject(typeof(BoardID_PlugIn), BoardIdmodelIn);
                }
                else
                {
                    BoardIdValue = BoardID_PlugIn.BoardID_Not_Recognized;
                }
                DisableJtagControl();
                return BoardIdValue;
            }
        }

        //***************************************
        /// <summary>
        /// The Xilinx firmware will be an Xilinx *.BIT file, just like the file contained in the 
        /// top level module firmware file in an code container (*.bc)
        /// 
        /// A .bit file Gen by XilinxTool contains a mix of Hex text and ascii Text. The Hex Text 
        /// is the bit file contents and must be converted to binary and padded with 1's, 
        /// NOOP instructions and CRC bytes then endian swapped prior to FPGA config.  
        /// </summary>
        internal void ConfigXilinxFpgaWithBitFile(string filePath,
            BitFileWriteProgressDelegate progressFunc, 
            BitFileWriteFinishedDelegate writeFinishedFunc)
        {
            string projectName;
            string config;
            string date;
            string time;
            int fileDataLength;

            string fpgaDeviceID = string.Empty;
            // Opens the file and gets its header fields; config is compared with the device name
            // read over JTAG.
            System.IO.BinaryReader bitFile = XilinxBitFile.OpenBitFileAsBinaryReader(filePath,
                                                                        true,
                                                                        out projectName,
                                                                        out config,
                                                                        out date,
                                                                        out time,
                                                                        out fileDataLength);

            FpgaDeviceID fpgaId = FpgaIDCode(ref fpgaDeviceID);

            // The null check short-circuits before fpgaDeviceID.Length is read. Otherwise, the
            // first fpgaDeviceID.Length characters of config must match the name, ignoring case.
            // On a mismatch the reader is closed before the exception is thrown.
            if (fpgaDeviceID == null ||
                String.Compare(config, 0, fpgaDeviceID, 0, fpgaDeviceID.Length, true) != 0)
            {
                bitFile.Close();
                throw new XilinxFpgaIDcodeNotRecognizedException(
                    string.Format("Fpga ID code: 0x{0:x} does not match file device type of {1}",
                        fpgaId,
                        config));
            }

            //We have correct file type and bit stream.  Now configure the FPGA
            InitalizeFpgaConfig();
            // InitalizeFpgaConfig has already left the TAP in Shift-DR with a 32-clock left-shift
            // count loaded. The writer gets Endian32bitSwap, BitArrayWrite as the data sink and
            // CompleteFpagConfiguration as the final step, which releases JTAG control.
            XilinxBitFile.WriteBitFileInThread(bitFile,
                                     DataSwapping.Endian32bitSwap,
                                     BitArrayWrite,
                                     CompleteFpagConfiguration,
                                     progressFunc,
                                     writeFinishedFunc,
                                     "Config fpga over JTAG.");
        }

       //***************************************
        //Invoke FPGA's JPROGRAM - FPGA_ID will set to 0
        internal void ExecuteJPROGRAMcmd()
        {
            // The instruction ends in Update-IR, and DisableJtagControl then resets the TAP; no
            // Run-Test/Idle clocks follow.
            EnableJtagControl();
            WriteJtagCmd(JTAGcmd.JPROGRAM, 6, GoTo_Exit1Dr_OnLastClock);
            DisableJtagControl();

            return;
        }

        //***************************************
        //Invoke Jprogram and the config command in order to program the config memory
        internal void InitalizeFpgaConfig()
        {
            // Leaves JTAG control enabled, the TAP in Shift-DR and m_ShiftDirection set to left.
            // Only BitArrayWrite calls and then CompleteFpagConfiguration may follow, or the
            // software state no longer matches the port.
            EnableJtagControl();
            WriteJtagCmd(JTAGcmd.JPROGRAM, 6, GoTo_Exit1Dr_OnLastClock);
            GotoTapState(TAPstate.RUNTEST);
            // The thread is blocked for at least 100 ms in Run-Test/Idle between JPROGRAM and
            // CFG_IN.
            System.Threading.Thread.Sleep(100);
            // Without reset, the walk from Run-Test/Idle is TMS 1,1,0,0 to Shift-IR.
            WriteJtagCmd(JTAGcmd.CFG_IN, 6, StayInShiftStateOnAllClocks);
            GotoTapState(TAPstate.ShiftDR);
            int stateLength = (32); //Single command 

            // 32 | 0x80000000 = 0x80000020: 32 clocks per TDI word in left mode, the same value
            // FpgaStatusReg writes.
            stateLength |= unchecked((int)0x80000000);
            mRegJTagNumTCKs.Write(stateLength);
            mRegJTagTMS.Write(0);
            // BitArrayWrite reads this to choose its exit-bit pattern for the last word.
            m_ShiftDirection = ShiftDirection.left;

            return;
        }

        //***************************************
        //Invoke FPGA Jstart instruction within the state machine - done with config
        internal void CompleteFpagConfiguration()
        {
            try
            {
                // Right mode must be set before WriteIR builds the 6-bit pattern, which puts its
                // exit bit at bit 5.
                m_ShiftDirection = ShiftDirection.right;
                // The TAP is reset first, so the instruction loads from a known state whatever
                // state the last data shift left.
                WriteJtagCmd(JTAGcmd.JSTART, 6, GoTo_Exit1Dr_OnLastClock);
                // The first TMS 0 moves the TAP from Update-IR to Run-Test/Idle, and the other 29
                // clocks stay there.
                WriteTMS(0, 30);
            }
            finally
            {
                // Control is released even if the JSTART sequence throws.
                DisableJtagControl();
            }

        }
        //***************************************
        //JTAG XSVF Wrapper
        //***************************************
        internal void BitArrayWrite(byte[] bitArray, bool bLastArray)
        {
            // Intermediate arrays are written to TDI word by word, four bytes per word in host
            // byte order. For the last array, the final 4 bytes (or 2 when the length is even but
            // not a multiple of 4) are held back and shifted with an exit bit. An odd-length last
            // array throws.
            int[] IntArray = new int[1];
            int numBytes = bitArray.Length;
            // For example, 16 bytes stream 12 and shift the last 4; 18 bytes stream 16 and shift
            // the last 2.
            if (bLastArray)
            {
               //The last array needs to be shifted without the end state transition
               if ((numBytes & 0x03) == 0)
               {
                  numBytes -= 4;
               }
               else if ((numBytes & 0x01) == 0)
               {
                  numBytes -= 2;
               }
               else
               {
                  throw (new System.ApplicationException("Bit Write array must be divisible by 2 or 4 bytes"));
               }
            }
            int i = 0;
            // Each write is one 32-clock shift of the count and TMS that the caller loaded.
            for (; i < (numBytes); i += 4)
            {
                Buffer.BlockCopy(bitArray, i, IntArray, 0, 4);
                mRegJTagTDI.Write(IntArray[0]);
            }
            if (bLastArray)
            {
               // i equals Length-4 only when the length was a multiple of 4. Otherwise i is
               // Length-2 and the 16-clock branch runs.
               if (i == (bitArray.Length - 4))
               {
                  //32 bit shfit
                  Buffer.BlockCopy(bitArray, i, IntArray, 0, 4);
                  // The exit bit sits on the last clock: bit 0 for a 32-clock shift in left mode,
                  // bit 31 in right mode.
                  if (m_ShiftDirection == ShiftDirection.left)
                  {
                     WriteJtagRegs(32, 1, IntArray[0]);
                  }
                  else
                  {
                     WriteJtagRegs(32, unchecked((int)0x80000000), IntArray[0]);
                  }
               }
               else
               {
                  //16 bit shift
                  Buffer.BlockCopy(bitArray, i, IntArray, 0, 2);
                  if (m_ShiftDirection == ShiftDirection.left)
                  {
                     WriteJtagRegs(16, 0x10000, IntArray[0]);
                  }
                  else
                  {
                     WriteJtagRegs(16, 0x8000, IntArray[0]);
                  }
               }
               // The exit bit took the TAP from Shift-DR to Exit1-DR on the last clock.
               mTapStateCurrent = TAPstate.Exit1DR;
            }

            return;
        }
        //*****************************************************

         //*****************************************************
         /// <summary>
         ///  Print a verbose message based at level i.
         /// </summary>
         /// <param name="i">verbose level</param>
         /// <param name="s">information message</param>
         private void XSVFDBG_PRINTF(int i, string s)
        {
            return;
        }


        //*****************************************************

         //*****************************************************
         /// <summary>
         ///  Print a verbose message based at level i.
         /// </summary>
         /// <param name="i">verbose level</param>
         /// <param name="s">printf formatted message</param>
         /// <param name="tapState"></param>
         private void XSVFDBG_PRINTF1(int i, string s, TAPstate tapState)
        {
            return;
        }

        //*****************************************************

         //*****************************************************
         /// <summary>
         ///  Print a verbose message based at level i.
         /// </summary>
         /// <param name="i">Verbose level</param>
         /// <param name="s">printf formatted message</param>
         /// <param name="mSize"></param>
         /// <param name="mTMS"></param>
         private void XSVFDBG_PRINTF2(int i, string s, int mSize, int mTMS)
        {
            return;
        }

        //*****************************************************
        // Load TMS Pattern
        //*****************************************************
        private void xsvfTmsTransition(long TMSbit)
        {
            // Appends one TMS bit at position mSize, so the first transition is bit 0. For
            // example, 1,0,0 gives mTMS 0b001 and mSize 3.
            mTMS |= TMSbit << mSize;
            mSize++;
        }

        //*****************************************************
        // State Jump
        //*****************************************************
        private void GotoTapState(TAPstate tapStateTarget)
        {
            // Moves the TAP from mTapStateCurrent to tapStateTarget, adding one TMS bit per step
            // and writing them all in one WriteTMS. For example, Update-IR to Shift-DR gives TMS
            // 1,0,0 (mTMS 1, mSize 3).
            int err = 0;
            mSize = 0;
            mTMS = 0;
            // RESET is handled here, before the walk, because no case in the loop ever steps to
            // RESET; six TMS 1 bits reach it from any state.
            if (tapStateTarget == TAPstate.RESET)
            {
                mTMS = 0x3F;
                mSize = 6;
                mTapStateCurrent = TAPstate.RESET;
                XSVFDBG_PRINTF(3, "   TMS Reset Sequence -> Test-Logic-Reset\n");
                XSVFDBG_PRINTF1(3, "   TAP State = %s\n", mTapStateCurrent);
            }
            else
            {
                // Exit2-DR and Exit2-IR are accepted as targets only from their Pause states. Any
                // other move to them sets err, which throws below without clocking anything.
                if (tapStateTarget != mTapStateCurrent &&
                    ((tapStateTarget == TAPstate.Exit2DR && mTapStateCurrent != TAPstate.PauseDR) ||
                     (tapStateTarget == TAPstate.Exit2IR && mTapStateCurrent != TAPstate.PauseIR)))
                {
                    err = -1;
                }
                else
                {
                    // A Pause target that is already current is first left with TMS 1, so the walk
                    // loops round to re-enter Pause. Any other target equal to the current state
                    // clocks nothing.
                    if (tapStateTarget == mTapStateCurrent)
                    {
                        if (tapStateTarget == TAPstate.PauseDR)
                        {
                            xsvfTmsTransition(1);
                            mTapStateCurrent = TAPstate.Exit2DR;
                            XSVFDBG_PRINTF1(3, "   TAP State = %s\n", mTapStateCurrent);
                        }
                        else if (tapStateTarget == TAPstate.PauseIR)
                        {
                            xsvfTmsTransition(1);
                            mTapStateCurrent = TAPstate.Exit2IR;
                            XSVFDBG_PRINTF1(3, "   TAP State = %s\n", mTapStateCurrent);
                        }
                    }
                    // Each case clocks one TMS bit. Where a state has two exits, the bit is chosen
                    // by the target, so every path follows the standard TAP state diagram.
                    while (tapStateTarget != mTapStateCurrent)
                    {
                        switch (mTapStateCurrent)
                        {
                            case TAPstate.RESET:      //From RESET
                                xsvfTmsTransition(0);          //RESET to RUN-TEST/IDLE
                                mTapStateCurrent = TAPstate.RUNTEST;
                                break;
                            case TAPstate.RUNTEST:        // From IDLE
                                xsvfTmsTransition(1);          //IDLE to SELECTDR
                                mTapStateCurrent = TAPstate.SelectDR;
                                break;
                            case TAPstate.SelectDR:       // From SELECTDR
                                // Every IR target (9 to 15) turns toward Select-IR, and every DR
                                // target turns toward Capture-DR.
                                if (tapStateTarget >= TAPstate.IRSTATES)  // Goto SelIR State
                                {
                                    xsvfTmsTransition(1);         //To Select IR
                                    mTapStateCurrent = TAPstate.SelectIR;
                                }
                                else
                                {
                                    xsvfTmsTransition(0);      //To Capture DR
                                    mTapStateCurrent = TAPstate.CaptureDR;
                                }
                                break;
                            case TAPstate.CaptureDR:       // From CAPTURE
                                                     // Goto Sh or Exit
                                if (tapStateTarget == TAPstate.ShiftDR)
                                {
                                    xsvfTmsTransition(0);      //To ShiftDR
                                    mTapStateCurrent = TAPstate.ShiftDR;
                                }
                                else
                                {
                                    xsvfTmsTransition(1);      //To Exit1DR
                                    mTapStateCurrent = TAPstate.Exit1DR;
                                }
                                break;
                            case TAPstate.ShiftDR:       // From ShiftDR
                                xsvfTmsTransition(1);
                                mTapStateCurrent = TAPstate.Exit1DR;
                                break;
                            case TAPstate.Exit1DR:       // Exit1DR
                                if (tapStateTarget == TAPstate.PauseDR)
                                {
                                    xsvfTmsTransition(0);    // Goto PAUSE-DR
                                    mTapStateCurrent = TAPstate.PauseDR;
                                }
                                else
                                {
                                    xsvfTmsTransition(1);    // Goto UPD-DR
                                    mTapStateCurrent = TAPstate.UpdateDR;
                                }
                                break;
                            case TAPstate.PauseDR:       // From PAUSE-DR
                                xsvfTmsTransition(1);      // Goto EXIT2-DR
                                mTapStateCurrent = TAPstate.Exit2DR;
                                break;
                            case TAPstate.Exit2DR:       // From Exit2DR
                                if (tapStateTarget == TAPstate.ShiftDR)
                                {
                                    xsvfTmsTransition(0);    // Goto SHIFT-DR
                                    mTapStateCurrent = TAPstate.ShiftDR;
                                }
                                else
                                {
                                    xsvfTmsTransition(1);          // Goto UPDATE-DR
                                    mTapStateCurrent = TAPstate.UpdateDR;
                                }
                                break;
                            case TAPstate.UpdateDR:       // From UPDATE-DR
                                if (tapStateTarget == TAPstate.RUNTEST)
                                {
                                    xsvfTmsTransition(0);    // Goto Runtest/idle
                                    mTapStateCurrent = TAPstate.RUNTEST;
                                }
                                else
                                {
                                    xsvfTmsTransition(1);    // Goto Select-DR
                                    mTapStateCurrent = TAPstate.SelectDR;
                                }
                                break;
                            case TAPstate.SelectIR:      // From SELECT-IR
                                xsvfTmsTransition(0);          // Goto CAPTURE-IR
                                mTapStateCurrent = TAPstate.CaptureIR;
                                break;
                            case TAPstate.CaptureIR:      // From CAPTURE-IR
                                if (tapStateTarget == TAPstate.ShiftIR)
                                {
                                    xsvfTmsTransition(0);    // Goto SHIFT-IR
                                    mTapStateCurrent = TAPstate.ShiftIR;
                                }
                                else
                                {
                                    xsvfTmsTransition(1);          // Goto EXIT1_IR
                                    mTapStateCurrent = TAPstate.Exit1IR;
                                }
                                break;
                            case TAPstate.ShiftIR:      // From SHIFT-IR
                                xsvfTmsTransition(1);          // Goto EXIT1-IR
                                mTapStateCurrent = TAPstate.Exit1IR;
                                break;
                            case TAPstate.Exit1IR:      // From Exit1IR
                                if (tapStateTarget == TAPstate.PauseIR)
                                {
                                    xsvfTmsTransition(0);    // Goto PAUSE-IR
                                    mTapStateCurrent = TAPstate.PauseIR;
                                }
                                else
                                {
                                    xsvfTmsTransition(1);    // Goto UPD-IR
                                    mTapStateCurrent = TAPstate.UpdateIR;
                                }
                                break;
                            case TAPstate.PauseIR:      // From PAUSE-IR
                                xsvfTmsTransition(1);        // Goto EXIT2-IR
                                mTapStateCurrent = TAPstate.Exit2IR;
                                break;
                            case TAPstate.Exit2IR:      // From Exit2IR
                                if (tapStateTarget == TAPstate.ShiftIR)
                                {
                                    xsvfTmsTransition(0);    // Goto SHIFT-IR
                                    mTapStateCurrent = TAPstate.ShiftIR;
                                }
                                else
                                {
                                    xsvfTmsTransition(1);          // Goto UPD-IR
                                    mTapStateCurrent = TAPstate.UpdateIR;
                                }
                                break;
                            case TAPstate.UpdateIR:      // From UPD-IR
                                if (tapStateTarget == TAPstate.RUNTEST)
                                {
                                    xsvfTmsTransition(0);    // Goto RUN-TEST
                                    mTapStateCurrent = TAPstate.RUNTEST;
                                }
                                else
                                {
                                    xsvfTmsTransition(1);    // Goto SEL-DR
                                    mTapStateCurrent = TAPstate.SelectDR;
                                }
                                break;
                            // All sixteen states have cases, so only a value outside 0 to 15 gets
                            // here. It forces the state to the target to end the loop, and then
                            // the error is thrown.
                            default:
                                err = -1;
                                mTapStateCurrent = tapStateTarget;
                                break;
                        }
                        XSVFDBG_PRINTF1(3, "   TAP State = %s\n", mTapStateCurrent);
                    }
                }
            }

            XSVFDBG_PRINTF2(3, "  Shift TMS(%d)=%lx\n", mSize, (int)mTMS);
            // The exception is thrown before WriteTMS, so a failed transition clocks nothing.
            if (err != 0)
            {
                Type tapStateType = typeof(TAPstate);
                string stateMoveString = string.Format("{0} -> {1}", Enum.GetName(tapStateType, mTapStateCurrent), Enum.GetName(tapStateType, tapStateTarget));
                throw (new ApplicationException("Invalid TAP state transition:" + stateMoveString));
            }
            // An empty pattern, when the TAP is already at the target, makes no register write.
            if (mSize > 0) WriteTMS((int)mTMS, mSize);
            return;
        }
    }   //== class ==
}
