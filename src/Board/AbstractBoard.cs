/*
 * Provides the shared base for boards. The constructor wraps the given flash in an
 * FpgaBitFileFlash using the chosen data swapping, takes the register set from the parent module,
 * and then builds the board info through the overridable CreateBoardInfo. Subclasses supply the
 * FPGA device ID, the model name and the validated bit-file write. The plain write hands off to
 * mFpgaBitFileFlash and picks the overload by whether a FlashWriter was given. Power cycling
 * throws unless a subclass overrides it.
 */
using System;
using Agilent.ModularInstruments.Core.Flash;
using Agilent.ModularInstruments.Core.Fpga;
using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.Board
{
    public abstract class AbstractBoard : ICommonBoard
    {
        protected ICoreModule mParent;
        protected IFlashFileSystem mFlashFileSystem;
        protected IBoardInfo mBoardInfo;
        protected CommonReg mReg;
        protected FpgaBitFileFlash mFpgaBitFileFlash;
        public abstract void WriteBitFileToFlashWithValidate(String filePath, BitFileWriteProgressDelegate progressFunc, BitFileWriteFinishedDelegate writeFinishedFunc, bool validate, FpgaUpdateOptionEnum options);

        public abstract FpgaDeviceID FpgaDeviceID { get; }
        public abstract String BoardModelName { get; }

        /// <summary>
        /// Chains to the full constructor with DataSwapping.BitReversing16Bits, so callers that do
        /// not choose a swapping get that one.
        /// </summary>
        protected AbstractBoard(IFlashFileSystem boardInfoFlashFiles, AbstractFlash flash,
                                uint blocksUsedForFpgaBitFie, IBitField fpgaVersionMajor,
                                IBitField fpgaVersionMinor, IBitField fpgaVersionRev, ICoreModule parent, string minimumFpgaVersion)
            : this(boardInfoFlashFiles, flash, blocksUsedForFpgaBitFie, fpgaVersionMajor, fpgaVersionMinor, fpgaVersionRev,
                                    parent, DataSwapping.BitReversing16Bits, minimumFpgaVersion) {
        }

        protected AbstractBoard(IFlashFileSystem boardInfoFlashFiles, AbstractFlash flash,
                                uint blocksUsedForFpgaBitFile, IBitField fpgaVersionMajor,
                                IBitField fpgaVersionMinor, IBitField fpgaVersionRev, ICoreModule parent, DataSwapping flashDataSwapping, string minimumFpgaVersion)
        {
            mFlashFileSystem = boardInfoFlashFiles;
            mFpgaBitFileFlash = new FpgaBitFileFlash(flash, blocksUsedForFpgaBitFile, flashDataSwapping);
            mParent = parent;
            // mParent must be non-null here, because its CommonReg is read at once; mReg is set
            // before CreateBoardInfo so an override can already use it.
            mReg = mParent.CommonReg;
            // CreateBoardInfo is virtual and is called from the base constructor, so an override
            // runs before the derived class's constructor body and can rely only on its arguments
            // and the fields set above.
            mBoardInfo = CreateBoardInfo(boardInfoFlashFiles, mFpgaBitFileFlash, fpgaVersionMajor,
                                                               fpgaVersionMinor, fpgaVersionRev, minimumFpgaVersion);
        }

        /// <summary>
        /// The default factory builds a plain BoardInfo over the same FpgaBitFileFlash as this
        /// board, so both read the bit-file header through one wrapper.
        /// </summary>
        protected virtual IBoardInfo CreateBoardInfo(IFlashFileSystem boardInfoFlashFiles,
                                                     FpgaBitFileFlash fpgaBitFileFlash,
                                                     IBitField fpgaVersionMajor,
                                                     IBitField fpgaVersionMinor,
                                                     IBitField fpgaVersionRev, string minimumFpgaVersion) {
            return new BoardInfo(boardInfoFlashFiles, fpgaBitFileFlash, fpgaVersionMajor,
                                                          fpgaVersionMinor, fpgaVersionRev, minimumFpgaVersion);
        }
        public IBoardInfo BoardInfo 
        { 
            get { return mBoardInfo; }
        }

        public IFlashFileSystem FileSystem
        {
            get { return mFlashFileSystem; }
        }

        public FpgaBitFileFlash FpgaBitFileFlash
        {
            get { return mFpgaBitFileFlash; }
        }

        /// <summary>
        /// Returns the flash held by the FpgaBitFileFlash wrapper rather than a field of its own.
        /// </summary>
        public AbstractFlash Flash
        {
            get { return mFpgaBitFileFlash.Flash; }
        }

        protected virtual void WriteBitFileToFlash(String filePath, FlashWriter flashWriter, BitFileWriteProgressDelegate progressFunc, BitFileWriteFinishedDelegate writeFinishedFunc)
        {
            // A null FlashWriter selects the wrapper overload that chooses the layout itself; a
            // given writer is passed through unchanged.
            if (flashWriter == null) {
                mFpgaBitFileFlash.WriteBitFileToFlash(filePath, progressFunc, writeFinishedFunc);
            }
            else {
                mFpgaBitFileFlash.WriteBitFileToFlash(filePath, flashWriter, progressFunc, writeFinishedFunc);
            }
        }

        /// <summary>
        /// The public entry has no FlashWriter, so the null sends it into the default branch of the
        /// protected overload.
        /// </summary>
        public virtual void WriteBitFileToFlash(String filePath, BitFileWriteProgressDelegate progressFunc, BitFileWriteFinishedDelegate writeFinishedFunc) {
            WriteBitFileToFlash(filePath, null, progressFunc, writeFinishedFunc);
        }

        public virtual void PowerCyclePlugIn(int powerOffTimeMillisec, int delayAfterPowerOnMillisec, BitFileWriteProgressDelegate bitFileWriteProgressFunc) {
            // Boards that cannot switch plug-in power keep this default, which throws with the
            // model name in the message; in a subclass, reading BoardModelName can itself throw
            // before the message is built.
            throw new NotImplementedException(String.Format("PowerCyclePlugIn() is not implemented in board '{0}'", BoardModelName));
        }
    }
}
