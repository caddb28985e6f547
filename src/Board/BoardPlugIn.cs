/*
 * Implements the plug-in board, whose FPGA ID and model name come through a JTAG helper built from
 * the common registers when a JTAG enable field is given. The public bit-file write validates the
 * module and the file's part name on the caller's thread, then queues the real work on the thread
 * pool and returns. The worker either configures the FPGA over JTAG first, when the module reports
 * an unconfigured plug-in FPGA or the caller asks for it, or goes straight to writing flash. Each
 * intermediate step signals mAutoEvent through IntermediateStepFinishedFunc, and the worker blocks
 * on that event with a timeout. The result, with the elapsed time and any exception, reaches the
 * caller only through the finish delegate.
 */
using System;
using System.IO;
using System.Linq;
using Agilent.ModularInstruments.Core.Flash;
using Agilent.ModularInstruments.Core.Fpga;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;
using System.Threading;
using Agilent.ModularInstruments.Core.IO;
using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.Board
{
    public class BoardPlugIn : AbstractBoard
    {
        private readonly SlugJTAG mSlugJTAG;
        private readonly FpgaBitFileJTAG mFpgaBitFileJTAG;

        /// <summary>
        /// One event and one error slot serve every intermediate step of a write: each step's
        /// finish callback stores its exception in mIntermediateError and sets the event.
        /// </summary>
        protected AutoResetEvent mAutoEvent;        
        protected Exception mIntermediateError;
        public BoardPlugIn(IFlashFileSystem boardInfoFlashFiles, AbstractFlash flash,
                            uint blocksUsedForFpgaBitFile, IBitField fpgaVersionMajor,
                            IBitField fpgaVersionMinor, IBitField fpgaVersionRev,
                            ICoreModule parent, IBitField jtagEnable, string minimumFpgaVersion)
            : base(boardInfoFlashFiles, flash, blocksUsedForFpgaBitFile, fpgaVersionMajor, fpgaVersionMinor, 
                                    fpgaVersionRev, parent, DataSwapping.Endian32bitSwap, minimumFpgaVersion) {
          // Both JTAG objects stay null when jtagEnable is null, and every member that uses
          // mSlugJTAG or mFpgaBitFileJTAG relies on them being built here.
          if (jtagEnable != null) {
            mSlugJTAG = CreateSlugJTAG(jtagEnable);
            mFpgaBitFileJTAG = CreateFpgaBitFileJTAG(mSlugJTAG);
          }
        }

        /// <summary>
        /// These virtual factories run in the constructor after the base constructor has set mReg,
        /// and they let a subclass supply its own JTAG objects.
        /// </summary>
        protected virtual SlugJTAG CreateSlugJTAG(IBitField jtagEnable) {
            return new SlugJTAG(mReg.GetRegJtag(JtagReg.JtagTCK), mReg.GetRegJtag(JtagReg.JtagTDI),
                                mReg.GetRegJtag(JtagReg.JtagTDO), mReg.GetRegJtag(JtagReg.JtagTMS),
                                jtagEnable);
        }

        protected virtual FpgaBitFileJTAG CreateFpgaBitFileJTAG(SlugJTAG slugJTAG) {
            return new FpgaBitFileJTAG(slugJTAG);
        }
        public SlugJTAG SlugJTAG
        {
            get { return mSlugJTAG; }
        }

        public FpgaBitFileJTAG FpgaBitFileJTAG
        {
            get { return mFpgaBitFileJTAG; }
        }
        
        public BoardID_PlugIn SlugBoardID
        {
            get { return mSlugJTAG.BoardIDPlugIn; }
        }

        public override FpgaDeviceID FpgaDeviceID
        {
            get
            { 
              String fpgaIDCode = string.Empty;
              return mSlugJTAG.FpgaIDCode(ref fpgaIDCode);
            }
        }

        public override String BoardModelName
        {
            get { return mSlugJTAG.BoardIDPlugIn.ToString(); }
        }

        /// <summary>
        /// Starts the same queued write with validate on, no update options and no FlashWriter.
        /// </summary>
        protected void WriteBitFileToFlashWithSlugTests(String filePath, BitFileWriteProgressDelegate progressFunc, BitFileWriteFinishedDelegate writeFinishedFunc) {
              WriteBitFileToFlashWithSlugTests(filePath, null, progressFunc, writeFinishedFunc, true, 0);
        }

        public override void WriteBitFileToFlashWithValidate(String filePath, BitFileWriteProgressDelegate progressFunc, BitFileWriteFinishedDelegate writeFinishedFunc, bool validate, FpgaUpdateOptionEnum options)
        {
          WriteBitFileToFlashWithSlugTests(filePath, null, progressFunc, writeFinishedFunc, validate, options);
        }
      
        private void WriteBitFileToFlashWithSlugTests(String filePath, FlashWriter flashWriter, BitFileWriteProgressDelegate progressFunc, BitFileWriteFinishedDelegate writeFinishedFunc, bool validate, FpgaUpdateOptionEnum options)
        {
          string fileName;
          string partName;
          string areaGroup;
          string buildDate;
          int bitFileLength;
          string FpgaModel = string.Empty;

          // PlugInNotPresent is always checked, and validate adds the device-ID and carrier
          // mismatch checks. The returned flags are kept to decide whether JTAG configuration is
          // needed.
          ModuleErrors errorSettingsForValidateModule = ModuleErrors.PlugInNotPresent;
          if (validate)
            errorSettingsForValidateModule = errorSettingsForValidateModule |  
                                             ModuleErrors.DeviceIdCreatedModuleMismatch |
                                             ModuleErrors.PlugInCarrierMismatch; // these errors only occur in slugs.

          ModuleErrors errors = mParent.ValidateModule(errorSettingsForValidateModule);

          BinaryReader bitFileReader =
             XilinxBitFile.OpenBitFileAsBinaryReader(filePath, true, out fileName, out partName, out areaGroup,
                                     out buildDate, out bitFileLength);
          // Here the reader serves only to read the header and the stream length.
          bitFileReader.BaseStream.Seek(0, SeekOrigin.Begin);

          try {
            // FpgaIDCode fills FpgaModel by reference; the first two characters are dropped and
            // the rest is lowercased before the part-name check.
            SlugJTAG.FpgaIDCode(ref FpgaModel);
            FpgaModel = FpgaModel.Substring(2);
          } catch {
            bitFileReader.Close();
            throw;
          }
          FpgaModel = FpgaModel.ToLower();
          
          // Unlike the carrier, the plug-in skips the part-name comparison when validate is false.
          if (validate && !partName.Contains(FpgaModel)) {
             bitFileReader.Close();
             throw new BitFileProgrammingException(String.Format("Programming aborted. Fpga Type mismatch between .bit file({0}) and plug-in fpga({1})", partName, FpgaModel));
          }       

          ThreadParameters parms;
          // JTAG configuration runs first when ValidateModule reported an unconfigured plug-in
          // FPGA or the caller set ConfigFpgaViaJTAG; otherwise the worker only writes flash. Both
          // carry the file length, cast to int, for the finish report.
          if (((errors & ModuleErrors.PlugInFpgaNotConfigured) != 0) || ((options & FpgaUpdateOptionEnum.ConfigFpgaViaJTAG) != 0)) 
          {
              parms = new ThreadParameters((int)bitFileReader.BaseStream.Length, flashWriter, progressFunc, writeFinishedFunc, filePath,
                                            new WorkingFuncForThread(WriteBitFileWithJTAGConfig_ThreadWorkingFunc), validate, options);
          }
          else
          {
              parms = new ThreadParameters((int)bitFileReader.BaseStream.Length, flashWriter, progressFunc, writeFinishedFunc, filePath,
                                            new WorkingFuncForThread(WriteBitFileToFlashWithPowerCycle), validate, options);
          }
          
          // The reader is closed before the work is queued; the worker works from filePath.
          bitFileReader.Close();

          // Created once and reused across writes; AutoResetEvent resets itself after releasing a
          // wait, so each Set satisfies one WaitOne.
          if (mAutoEvent == null)
          {
              mAutoEvent = new AutoResetEvent(false);
          }
          
          // Returns as soon as the work is queued; from here on, errors are not thrown to the
          // caller but passed to writeFinishedFunc.
          ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadPoolCallback_WriteBitFile), parms);
        }

      

        protected void WaitOnEvent(double timeToWait_sec, string errorString)
        {
          // The timeout is twice the expected time, 1500 ms below 0.5 s, and 1.5 times the
          // expected time above 2.5 s. For example, 1 s gives 2000 ms, 3 s gives 4500 ms and 12 s
          // gives 18000 ms.
          double maxWaitTimeMilliseconds = (timeToWait_sec*2)*1000;

          if (timeToWait_sec < 0.5) {
            maxWaitTimeMilliseconds = 1500;
          } else if (timeToWait_sec > 2.5) {
              maxWaitTimeMilliseconds = (timeToWait_sec * 1.5) * 1000;
          }

          // A timeout throws HardwareTimeoutException naming the step, and
          // ThreadPoolCallback_WriteBitFile turns it into a finish callback.
          if (!mAutoEvent.WaitOne((int)maxWaitTimeMilliseconds))
           {
              throw new HardwareTimeoutException(String.Format("Timeout after {0:F2} sec waiting for '{1}'", maxWaitTimeMilliseconds*0.001, errorString));
           }
         }

        /// <summary>
        /// Serves as the finish delegate of each intermediate step. The exception, or null, is
        /// saved before Set, so the waiting worker sees it once WaitOne returns.
        /// </summary>
        protected void IntermediateStepFinishedFunc(int bytesProgrammed, double time, Exception ex)
         {
           mIntermediateError = ex;
           mAutoEvent.Set();
         }
        

        // configures the fpga via JTAG; when the flash page size is not standard, it is set to standard
        // and the fpga is configured a second time after a power cycle.
        private void WriteBitFileWithJTAGConfig_ThreadWorkingFunc(ThreadParameters parms) {
            string filePath = parms.filePath;

            // This path needs AtmelFlash for the page-size checks, so any other flash type ends
            // the job with an exception.
            AtmelFlash atmelFlash = mFpgaBitFileFlash.Flash as AtmelFlash;

            if (atmelFlash == null) {
                throw new ApplicationException("unexpected flash type.");
            }
            // ConfigFpga reports completion through IntermediateStepFinishedFunc; an expected 3 s
            // gives a 4.5 s timeout.
            mFpgaBitFileJTAG.ConfigFpga(filePath, parms.mProgressFunc, IntermediateStepFinishedFunc);
            WaitOnEvent(3, mFpgaBitFileJTAG.Description);

            HiPerfTimer.BusyWait(0.001);   // wait 1 millisecond after WaitOnEvent.

            // The step's own error is rethrown first, so the done bit is checked only after a
            // configuration that reported no error.
            if (mIntermediateError != null) {
                throw (mIntermediateError);
            }

            // The done bit must be set after configuration, or the job stops with
            // BitFileProgrammingException.
            if (!mSlugJTAG.FpgaDoneBit) {
                throw new BitFileProgrammingException("Fpga Config cycle 1 via JTAG failed.");
            }
            // Skipped when the page size is already standard or AvoidConfigingTwice is set.
            // Otherwise the page size is set and checked, the plug-in is power cycled through the
            // carrier with 1000 ms off and 1500 ms settle, and the FPGA is configured and checked
            // again.
            if (!atmelFlash.PageSizeIsStandard && ((parms.options & FpgaUpdateOptionEnum.AvoidConfigingTwice) == 0)) {
                atmelFlash.SetPageSizeToStandard();
                HiPerfTimer.BusyWait(0.001);   // wait 1 millisecond after setting the page size.
                if (!atmelFlash.PageSizeIsStandard) {
                    throw new BitFileProgrammingException("could not set slug flash page size to standard value.");
                }
                // do a power cycle.
                mParent.GetBoard(CommonBoardIndex.Carrier).PowerCyclePlugIn(1000, 1500, parms.mProgressFunc);

                // now do second time config
                mFpgaBitFileJTAG.ConfigFpga(filePath, parms.mProgressFunc, IntermediateStepFinishedFunc);
                WaitOnEvent(3, mFpgaBitFileJTAG.Description);

                HiPerfTimer.BusyWait(0.001);   // wait 1 ms after WaitOneEvent.

                if (mIntermediateError != null) {
                    throw (mIntermediateError);
                }

                if (!mSlugJTAG.FpgaDoneBit) {
                    throw new BitFileProgrammingException("Fpga Config cycle 1 via JTAG failed.");
                }
                if (!atmelFlash.PageSizeIsStandard) {
                    throw new BitFileProgrammingException("could not set slug flash page size to standard value.");
                }
            }
            // Reports 0 of 100 for the flash stage before the write starts.
            parms.mProgressFunc("Write to Flash", 0, 100);
            WriteBitFileToFlashWithPowerCycle(parms);
        }
        private void WriteBitFileToFlashWithPowerCycle(ThreadParameters parms) {
            FlashWriter optionalUserSpecifiedFlashWriter = parms.optionalUserSpecifiedFlashWriter;
            BitFileWriteProgressDelegate progressFunc = parms.mProgressFunc;
            string filePath = parms.filePath;

            // With no writer, the wrapper's default layout is used. Either way the finish goes to
            // IntermediateStepFinishedFunc, not to the caller's delegate, which
            // ThreadPoolCallback_WriteBitFile calls at the very end.
            if (optionalUserSpecifiedFlashWriter == null) {
                mFpgaBitFileFlash.WriteBitFileToFlash(filePath, progressFunc, IntermediateStepFinishedFunc);
            }
            else {
                mFpgaBitFileFlash.WriteBitFileToFlash(filePath, optionalUserSpecifiedFlashWriter, progressFunc, IntermediateStepFinishedFunc);
            }

            // An expected 12 s gives an 18 s timeout for the flash write.
            WaitOnEvent(12, "Writing .bit file to Plug-In flash");

            if (mIntermediateError != null)
            {
                throw (mIntermediateError);
            }

            if ((parms.options & FpgaUpdateOptionEnum.DoNotReloadFpga) == 0)
            {
                //Set done bit to 0 by asking the fpga to reload the new .bit file, and wait for done bit to become 1.
                //this sets the done bit from 1 (running) to 0
                mSlugJTAG.ExecuteJPROGRAMcmd();
                // Reports progress every 100 ms step up to 5000 and polls the done bit only on
                // multiples of 500. The loop ends at the first set done bit it sees, or after 51
                // steps without raising an error.
                for (int ii = 0; ii <= 5000; ii += 100)
                {
                    parms.mProgressFunc(("Reloading Fpga from new flash .bit file"), ii, 5000);
                    if ((ii % 500 == 0) && mSlugJTAG.FpgaDoneBit)
                    {
                        break;
                    }
                    HiPerfTimer.BusyWait(0.1);
                }

            }
            // With validate, the module is checked against every error flag after the write and
            // the reload.
            if (parms.validate)
            {
                mParent.ValidateModule(ModuleErrors.All);
            }
        }

        delegate void WorkingFuncForThread(ThreadParameters parms);

        /// <summary>
        /// Bundles everything the pool thread needs, because QueueUserWorkItem passes a single
        /// object.
        /// </summary>
        class ThreadParameters
        {
            /// <summary>
            /// Used only to report the size to the finish callback.
            /// </summary>
            internal int fileSize_Bytes;
            internal FlashWriter optionalUserSpecifiedFlashWriter;
            internal BitFileWriteProgressDelegate mProgressFunc;
            internal BitFileWriteFinishedDelegate WriteFinishedFunc;
            internal string filePath;
            /// <summary>
            /// Holds either the JTAG-then-flash function or the flash-only function;
            /// ThreadPoolCallback_WriteBitFile calls it.
            /// </summary>
            internal WorkingFuncForThread WorkingFunc;
            internal bool validate;
            internal FpgaUpdateOptionEnum options;

            internal ThreadParameters(int fileSize_Bytes, FlashWriter flashWriter, BitFileWriteProgressDelegate puf,
                                      BitFileWriteFinishedDelegate writeFinished, String filePath, WorkingFuncForThread WorkingFunc, 
                                      bool validate, FpgaUpdateOptionEnum options)
            {
                this.fileSize_Bytes = fileSize_Bytes;
                optionalUserSpecifiedFlashWriter = flashWriter;
                mProgressFunc = puf;
                WriteFinishedFunc = writeFinished;
                this.filePath = filePath;
                this.WorkingFunc = WorkingFunc;
                this.validate = validate;
                this.options = options;
            }
        }

        private void ThreadPoolCallback_WriteBitFile(object parameterObject)
        {
            long t1, t2;
            double bitFileWriteTime_Sec;
            ThreadParameters parms;

            // Timing starts before the work function, so the reported time covers every step,
            // including waits and power cycles.
            t2 = HiPerfTimer.TimeStamp;
            parms = ((ThreadParameters)parameterObject);
            // Any exception from the work is caught and passed to WriteFinishedFunc with the
            // elapsed time, so the exception does not escape the pool thread; on success the
            // exception argument is null.
            try
            {
               parms.WorkingFunc(parms);
            }
            catch (Exception ex)
            {
               t1 = HiPerfTimer.TimeStamp;
               bitFileWriteTime_Sec = HiPerfTimer.ElapsedTime(t2, t1);
               parms.WriteFinishedFunc(parms.fileSize_Bytes, bitFileWriteTime_Sec, ex);
               return;
            }

            t1 = HiPerfTimer.TimeStamp;
            bitFileWriteTime_Sec = HiPerfTimer.ElapsedTime(t2, t1);
            parms.WriteFinishedFunc(parms.fileSize_Bytes, bitFileWriteTime_Sec, null);
        }
     }
}
