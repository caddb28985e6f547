/*
 * Implements the carrier board. It reads the FPGA type from a common register and the model name
 * from the PXI BAR0 model code, and it exposes a license store in flash file 4. It writes a .bit
 * file to flash only after checking that the file's part name matches the fitted FPGA. The write
 * path validates the module, opens the bit file, compares models, optionally validates the file
 * source, and then chooses between a FlashWriter at a fixed block and the default layout.
 * PowerCyclePlugIn toggles a power-control bit with busy-wait delays and progress callbacks, and
 * it throws when the register set lacks that control.
 */
using System;
using System.IO;
using System.Linq;
using Agilent.ModularInstruments.Core.Flash;
using Agilent.ModularInstruments.Core.Fpga;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.Board
{
    public class BoardCarrier : AbstractBoard
    {
      
        public BoardCarrier(IFlashFileSystem boardInfoFlashFiles, AbstractFlash flash,
                                uint blocksUsedForFpgaBitFile, IBitField fpgaVersionMajor,
                                IBitField fpgaVersionMinor, IBitField fpgaVersionRev, ICoreModule parent, string minimumFpgaVersion)
            : base(boardInfoFlashFiles, flash, blocksUsedForFpgaBitFile, fpgaVersionMajor, fpgaVersionMinor, fpgaVersionRev,
                                    parent, minimumFpgaVersion) {
        }

        /// <summary>
        /// Raw bytes of flash file 4, read and written whole through the board's file system with
        /// no length check here.
        /// </summary>
        public byte[] LicenseStore
        {
            get { return FileSystem.ReadFlashFileAsBinary(4); }

            set { FileSystem.WriteFlashFile(4, value); }
        }

        public override FpgaDeviceID FpgaDeviceID
        {
            get
            {
                int fpgaTypeNum = mParent.CommonReg.FpgaType.Read();
                // A zero FpgaType read is mapped to XC6SLX45T instead of failing. Any other value
                // must be a defined FpgaDeviceID member; for example, an undefined 7 throws with a
                // message ending in 0x7.
                if (fpgaTypeNum == 0x00)
                {
                    return FpgaDeviceID.XC6SLX45T;
                }
                if (Enum.IsDefined(typeof(FpgaDeviceID), fpgaTypeNum))
                {
                    return (FpgaDeviceID)fpgaTypeNum;
                } 
                String msg = "FpgaType Reg does not contain a recognized Xilinx Fpga ID: ";
                msg = String.Format("{0} 0x{1:X}", msg, fpgaTypeNum);
                throw new Exception(msg);
            }
        }

        public override String BoardModelName 
        {
            get { 
              // The model code is looked up in ModuleNameDeviceID. A defined value returns the
              // member's name; any other value throws BoardIDcodeNotRecognizedException with the
              // code in lowercase hex, such as 0x1ab.
              int id = mParent.PxiSessionBAR0.ModelCode;
              ModuleNameDeviceID deviceID;
              string DeviceModelName;
              if (Enum.IsDefined(typeof(ModuleNameDeviceID), id)) {
                  deviceID = (ModuleNameDeviceID) Enum.ToObject(typeof(ModuleNameDeviceID), id);
                  DeviceModelName = deviceID.ToString();
              } else {
                  throw new BoardIDcodeNotRecognizedException(String.Format("0x{0:x}",id) );
              }
              return DeviceModelName;
            }
        }

        public override void WriteBitFileToFlashWithValidate(String filePath, BitFileWriteProgressDelegate progressFunc, BitFileWriteFinishedDelegate writeFinishedFunc, bool validate, FpgaUpdateOptionEnum options)
        {
          string fileName;
          string partName;
          string areaGroup;
          string buildDate;
          int bitFileLength;
          string FpgaModel = string.Empty;
          ModuleErrors errors = ModuleErrors.None;

          // Without validate, ValidateModule is still called but with ModuleErrors.None. With
          // validate, a missing plug-in and a device ID that does not match the created module are
          // checked.
          if( validate )
            errors = ModuleErrors.PlugInNotPresent | ModuleErrors.DeviceIdCreatedModuleMismatch;
          mParent.ValidateModule(errors);

          BinaryReader bitFileReader =
             XilinxBitFile.OpenBitFileAsBinaryReader(filePath, true, out fileName, out partName, out areaGroup,
                                     out buildDate, out bitFileLength);
          // Rewinds so the later write reads from the start of the file rather than from wherever
          // opening left the position.
          bitFileReader.BaseStream.Seek(0, SeekOrigin.Begin);

          // Every failure before the write closes bitFileReader and rethrows, because the reader
          // is handed on only when the write starts.
          try {
            FpgaModel = this.FpgaDeviceID.ToString();
          } catch {
            bitFileReader.Close();
            throw;
          }
          // Drops the first two characters of the enum name and lowercases the rest. For example,
          // XC6SLX45T becomes 6slx45t, which is then searched for as a substring of the file's
          // part name.
          FpgaModel = FpgaModel.Substring(2);
          FpgaModel = FpgaModel.ToLower();
      
          if(!partName.Contains(FpgaModel)) {
             string msg = string.Format("Programming aborted. Fpga Type mismatch between .bit file({0}) and carrier fpga({1})", partName, FpgaModel);
             bitFileReader.Close();
             throw new BitFileProgrammingException(msg);
          }       

          if (validate) {
            try {
              mParent.ValidateFpgaSource(fileName, errors);
            } catch {
               bitFileReader.Close();
               throw;
            }
          }

          // Parses the first dot-separated part of FpgaVersion. A non-numeric part, such as the
          // "undefined" text BoardInfo returns when a version field is missing, makes Convert
          // throw here and close the reader.
          int currentFpgaMajorVersion;
          try {
            currentFpgaMajorVersion = Convert.ToInt32(BoardInfo.FpgaVersion.Split('.')[0]);
          } catch {
            bitFileReader.Close();
            throw;
          }
          bool programAllFiles = true;
          // Only a WbuBoardInfo can turn programAllFiles off; any other board info takes the
          // FlashWriter path below.
          if (BoardInfo is WbuBoardInfo)
          {
            String partNumber = ((WbuBoardInfo)BoardInfo).PartNumber;
            // Part numbers containing either listed code always use the wrapper's default layout.
            if (partNumber.Contains("M943063005") || partNumber.Contains("M943063007"))
            {
                programAllFiles = false;
            }
            else
            {
              int programOffset = 2;
              try
              {
                // Otherwise the name after the last backslash is split on underscores, and the
                // third piece up to its first dot is parsed. For example, \name_x_1.bit gives 1,
                // which turns programAllFiles off. A path without a backslash, too few pieces or a
                // non-number leaves the default 2.
                programOffset = Convert.ToInt32(filePath.Substring(filePath.LastIndexOf('\\')).Split('_')[2].Split('.')[0]);
              }
              catch { }
              if (programOffset == 1)
                  programAllFiles = false;
            }
          }
          if (programAllFiles) {
              // The value 48 is given for both FlashWriter block arguments, and the already opened
              // reader is passed on instead of the path.
              uint blockOffset = 48;

              FlashWriter flashWriter = new FlashWriter(Flash, blockOffset, blockOffset);
              mFpgaBitFileFlash.WriteBitFileToFlash(bitFileReader, flashWriter, progressFunc, writeFinishedFunc);
          }
          else {
              mFpgaBitFileFlash.WriteBitFileToFlash(bitFileReader, progressFunc, writeFinishedFunc);
          }
        }

        public override void PowerCyclePlugIn(int powerOffTimeMillisec, int delayAfterPowerOnMillisec, BitFileWriteProgressDelegate bitFileWriteProgressFunc) {
            CommonCarrierReg ccr = mReg as CommonCarrierReg;
            // Without a carrier register set that has PwrCntrl, software power cycling is
            // impossible, so the caller gets an exception asking for a manual power cycle.
            if (ccr == null || ccr.PwrCntrl == null) {
              throw new Exception("You MUST POWER CYCLE THIS MODULE before proceeding! \n\r\n\r" + 
                                   "Failure to do so will leave this module in a non working condition.\n\r" + 
                                   "Power Cycling by hand is necessary because this module does not support software controlled " +
                                   "power cycling of the plug-in board.");
            }
            // Writing 1 to TurnOffP5V4 starts the off phase; each loop waits one step and then
            // reports, adding the step only afterwards, so the first report is 0.
            ccr.PwrCntrl.Field(PwrCntrlBF.TurnOffP5V4).Write(1);
            // Example: 1000 ms off and 1500 ms on give a total of 2500 and a step of 416 ms. The
            // off loop runs three steps, reporting 0, 416 and 832. The on loop reports 1000, 1416,
            // 1832 and 2248. Being do-while loops, each phase waits at least one step even for a
            // zero time.
            int totalWaitTimeMilliseconds = powerOffTimeMillisec + delayAfterPowerOnMillisec;
            // reporting intermediate progress every 1/6 of the wait time, or 100 ms, whichever is longer.
            int progressUpdateTimeIntervalMillisec = Math.Max(totalWaitTimeMilliseconds/6, 100); 
            int totalTimeWaitedMilliseconds = 0;
            do {
                HiPerfTimer.BusyWait(progressUpdateTimeIntervalMillisec*0.001);
                if (bitFileWriteProgressFunc != null) {
                    bitFileWriteProgressFunc("Turning Off Slug.", totalTimeWaitedMilliseconds, totalWaitTimeMilliseconds);
                }
                totalTimeWaitedMilliseconds += progressUpdateTimeIntervalMillisec;
            }
            while (totalTimeWaitedMilliseconds < powerOffTimeMillisec);
            ccr.PwrCntrl.Field(PwrCntrlBF.TurnOffP5V4).Write(0);
            // Reset to the off time rather than kept, so on-phase progress starts exactly at
            // powerOffTimeMillisec even when the off loop overshot it.
            totalTimeWaitedMilliseconds = powerOffTimeMillisec;
            do {
                HiPerfTimer.BusyWait(progressUpdateTimeIntervalMillisec * 0.001);
                if (bitFileWriteProgressFunc != null) {
                    bitFileWriteProgressFunc("Turning On Slug.", totalTimeWaitedMilliseconds, totalWaitTimeMilliseconds);
                }
                totalTimeWaitedMilliseconds += progressUpdateTimeIntervalMillisec;
            }
            while (totalTimeWaitedMilliseconds < totalWaitTimeMilliseconds);
            // A final report of total over total tells the callback the wait is complete.
            if (bitFileWriteProgressFunc != null) {
                bitFileWriteProgressFunc("Turning On Slug.", totalWaitTimeMilliseconds, totalWaitTimeMilliseconds);
            }
            return;
        }
    }
}
