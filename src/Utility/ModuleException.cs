/*
 * Defines the driver's typed errors, each a COMException subclass with three constructors (none,
 * message, or message plus inner exception). Each constructor passes through to the base and then
 * overwrites HResult with one fixed code per class. Because ErrorCode on a COMException returns
 * HResult, callers and ErrorLogItem.ErrorCode read that code back. Several classes share a code,
 * so a code identifies a class only where it is unique; otherwise, callers that need to tell
 * errors apart must catch by type.
 */
using System;
using System.Runtime.InteropServices;

namespace Agilent.ModularInstruments.Core.Utility
{
    /// <summary>
    /// The codes here sit close together and several are reused across classes. Check any new
    /// class's value against every one in this file, since a repeated code makes two errors
    /// identical to anyone reading only ErrorCode.
    /// </summary>
    public class CheckErrorQueueException : COMException
    {
        /// <summary>
        /// The parameterless base call leaves the runtime's default COMException message in place.
        /// The body runs after the base constructor, so its HResult replaces whatever the base
        /// stored.
        /// </summary>
        public CheckErrorQueueException():base() { this.HResult = -2147205120; }
        /// <summary>
        /// The message is passed to the base unchanged; this class adds only the code.
        /// </summary>
        public CheckErrorQueueException(String msg) : base(msg) { this.HResult = -2147205120; }
        /// <summary>
        /// The inner exception is kept as InnerException, but its HResult is not carried over. The
        /// outer code always wins, so a wrapped error reports this class's value.
        /// </summary>
        public CheckErrorQueueException(String msg, Exception inner) : base(msg, inner) { this.HResult = -2147205120; }
    }

	/// <summary>
	/// Its code is one above CheckErrorQueueException's and is the same whichever constructor is
	/// used.
	/// </summary>
	public class HardwareInitializationException : COMException
	{
		public HardwareInitializationException() : base() { this.HResult = -2147205119; }
        public HardwareInitializationException(String msg) : base(msg) { this.HResult = -2147205119; }
        public HardwareInitializationException(String msg, Exception inner) : base(msg, inner) { this.HResult = -2147205119; }
	}

	/// <summary>
	/// HardwareTimeoutException and SoftwareTimeoutException have adjacent but distinct codes and
	/// share no base besides COMException. A handler can separate them by type or by ErrorCode, but
	/// it must catch both to handle every timeout.
	/// </summary>
	public class HardwareTimeoutException : COMException
	{
		public HardwareTimeoutException() : base() { this.HResult = -2147205082; }
		public HardwareTimeoutException(String msg) : base(msg) { this.HResult = -2147205082; }
		public HardwareTimeoutException(String msg, Exception inner) : base(msg, inner) { this.HResult = -2147205082; }
	}

	public class SoftwareTimeoutException : COMException
	{
		public SoftwareTimeoutException() : base() { this.HResult = -2147205081; }
		public SoftwareTimeoutException(String msg) : base(msg) { this.HResult = -2147205081; }
		public SoftwareTimeoutException(String msg, Exception inner) : base(msg, inner) { this.HResult = -2147205081; }
	}

    /// <summary>
    /// ModuleValidateFailedException and ValidateFailedException are unrelated types with different
    /// codes, so catching one never catches the other.
    /// </summary>
    public class ModuleValidateFailedException : COMException
    {
        public ModuleValidateFailedException() : base() { this.HResult = -2147205116; }
        public ModuleValidateFailedException(String msg) : base(msg) { this.HResult = -2147205116; }
        public ModuleValidateFailedException(String msg, Exception inner) : base(msg, inner) { this.HResult = -2147205116; }
    }

	/// <summary>
	/// WaitForEventAbortException does not derive from AbortException, so a catch for
	/// AbortException misses it; their codes differ by one.
	/// </summary>
	public class WaitForEventAbortException : COMException
	{
        public WaitForEventAbortException() : base() { this.HResult = -2147205115; }
        public WaitForEventAbortException(String msg) : base(msg) { this.HResult = -2147205115; }
        public WaitForEventAbortException(String msg, Exception inner) : base(msg, inner) { this.HResult = -2147205115; }
	}

	public class AbortException : COMException
	{
		public AbortException() : base() { this.HResult = -2147205114; }
		public AbortException(String msg) : base(msg) { this.HResult = -2147205114; }
		public AbortException(String msg, Exception inner) : base(msg, inner) { this.HResult = -2147205114; }
	}

	public class ValidateFailedException : COMException
	{
		public ValidateFailedException() : base() { this.HResult = -2147205113; }
		public ValidateFailedException(String msg) : base(msg) { this.HResult = -2147205113; }
		public ValidateFailedException(String msg, Exception inner) : base(msg, inner) { this.HResult = -2147205113; }
	}

    /// <summary>
    /// This is the only class whose constructors hand the code to the COMException(string, int)
    /// base, which already stores it as HResult. The body assigns the same value again, so the
    /// result matches the other classes.
    /// </summary>
    public class InvalidParameterException : COMException
	{
        /// <summary>
        /// An empty string is passed instead of the runtime's default message, so Message, and
        /// ErrorLogItem.Message, read back empty for this form.
        /// </summary>
        public InvalidParameterException() : 
            base(string.Empty, -2147205118)  { this.HResult = -2147205118; }
		public InvalidParameterException(String msg) : 
            base(msg, -2147205118) { this.HResult = -2147205118; }
		/// <summary>
		/// No base overload takes both an inner exception and a code, so this form relies only on
		/// the body assignment.
		/// </summary>
		public InvalidParameterException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205118; }
	}

	public class SoftwareVersionIncompatibilityException : COMException
	{
        public SoftwareVersionIncompatibilityException() : 
            base() { this.HResult = -2147205110; }
		public SoftwareVersionIncompatibilityException(String msg) :
            base(msg) { this.HResult = -2147205110; }
        public SoftwareVersionIncompatibilityException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205110; }
	}

	public class FileTypeNotRecognizedException : COMException
	{
        public FileTypeNotRecognizedException() : 
            base() { this.HResult = -2147205109; }
		public FileTypeNotRecognizedException(String msg) :
            base(msg) { this.HResult = -2147205109; }
        public FileTypeNotRecognizedException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205109; }
	}

    public class MissingClockException : COMException
	{
        public MissingClockException() :
            base() { this.HResult = -2147205107; }
        public MissingClockException(String msg) :
            base(msg) { this.HResult = -2147205107; }
        public MissingClockException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205107; }
	}

    public class VerifyOperationFailedException : COMException
	{
        public VerifyOperationFailedException() :
            base() { this.HResult = -2147205106; }
        public VerifyOperationFailedException(String msg) :
            base(msg) { this.HResult = -2147205106; }
        public VerifyOperationFailedException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205106; }
	}

    /// <summary>
    /// WarningException and InformationException share 278528, the only positive code in this file.
    /// ErrorCode cannot tell them apart, and any check for a negative code treats both differently
    /// from every other class here.
    /// </summary>
    public class WarningException : COMException
    {
        public WarningException() :
            base() { this.HResult = 278528; }
        public WarningException(String msg) :
            base(msg) { this.HResult = 278528; }
        public WarningException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = 278528; }
    }

    public class InformationException : COMException
    {
        public InformationException() :
            base() { this.HResult = 278528; }
        public InformationException(String msg) :
            base(msg) { this.HResult = 278528; }
        public InformationException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = 278528; }
    }

    /// <summary>
    /// SelfTestFailedException's code appears nowhere else in this file, so it can be matched by
    /// ErrorCode alone.
    /// </summary>
    public class SelfTestFailedException : COMException
   {
        public SelfTestFailedException() :
            base() { this.HResult = -2147205102; }
        public SelfTestFailedException(String msg) :
            base(msg) { this.HResult = -2147205102; }
        public SelfTestFailedException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205102; }
   }

    /// <summary>
    /// BitFileProgrammingException and OverridableBitFileProgrammingException share a code and
    /// neither derives from the other. Only the caught type shows whether the error is the
    /// overridable kind.
    /// </summary>
    public class BitFileProgrammingException : COMException
    {
        public BitFileProgrammingException() :
            base() { this.HResult = -2147205105; }
        public BitFileProgrammingException(String msg) :
            base(msg) { this.HResult = -2147205105; }
        public BitFileProgrammingException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205105; }
    }

    public class OverridableBitFileProgrammingException : COMException
    {
        public OverridableBitFileProgrammingException() :
            base() { this.HResult = -2147205105; }
        public OverridableBitFileProgrammingException(String msg) :
            base(msg) { this.HResult = -2147205105; }
        public OverridableBitFileProgrammingException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205105; }
    }

    /// <summary>
    /// HardwareResourceException's code is unique here, though it lies close to the two timeout
    /// codes.
    /// </summary>
    public class HardwareResourceException : COMException
    {
        public HardwareResourceException() :
            base() { this.HResult = -2147205078; }
        public HardwareResourceException(String msg) :
            base(msg) { this.HResult = -2147205078; }
        public HardwareResourceException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205078; }
    }

    /// <summary>
    /// From here through InternalApplicationException, nine classes share -2147205112, so ErrorCode
    /// only shows that an error belongs to this group. Handlers that need the specific cause must
    /// catch the type.
    /// </summary>
    public class XilinxHeaderSectionNotFoundException : COMException
    {
        public XilinxHeaderSectionNotFoundException() :
            base() { this.HResult = -2147205112; }
        public XilinxHeaderSectionNotFoundException(String msg) :
            base(msg) { this.HResult = -2147205112; }
        public XilinxHeaderSectionNotFoundException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205112; }
    }

    public class XilinxFpgaIDcodeNotRecognizedException : COMException
    {
        public XilinxFpgaIDcodeNotRecognizedException() :
            base() { this.HResult = -2147205112; }
        public XilinxFpgaIDcodeNotRecognizedException(String msg) :
            base(msg) { this.HResult = -2147205112; }
        public XilinxFpgaIDcodeNotRecognizedException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205112; }
    }

    public class BoardIDcodeNotRecognizedException : COMException
    {
        public BoardIDcodeNotRecognizedException() :
            base() { this.HResult = -2147205112; }
        public BoardIDcodeNotRecognizedException(String msg) :
            base(msg) { this.HResult = -2147205112; }
        public BoardIDcodeNotRecognizedException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205112; }
    }

    public class FlashStreamException : COMException
    {
        public FlashStreamException() :
            base() { this.HResult = -2147205112; }
        public FlashStreamException(String msg) :
            base(msg) { this.HResult = -2147205112; }
        public FlashStreamException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205112; }
    }

    public class EventHandlerException : COMException
    {
        public EventHandlerException() :
            base() { this.HResult = -2147205112; }
        public EventHandlerException(String msg) :
            base(msg) { this.HResult = -2147205112; }
        public EventHandlerException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205112; }
    }

    public class ModuleCommunicationException : COMException
    {
        public ModuleCommunicationException() :
            base() { this.HResult = -2147205112; }
        public ModuleCommunicationException(String msg) :
            base(msg) { this.HResult = -2147205112; }
        public ModuleCommunicationException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205112; }
    }

    public class RecordingBufferException : COMException
    {
        public RecordingBufferException() :
            base() { this.HResult = -2147205112; }
        public RecordingBufferException(String msg) :
            base(msg) { this.HResult = -2147205112; }
        public RecordingBufferException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205112; }
    }

    public class ResourceLockingException : COMException
    {
        public ResourceLockingException() :
            base() { this.HResult = -2147205112; }
        public ResourceLockingException(String msg) :
            base(msg) { this.HResult = -2147205112; }
        public ResourceLockingException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205112; }
    }

    public class InternalApplicationException : COMException
    {
        public InternalApplicationException() :
            base() { this.HResult = -2147205112; }
        public InternalApplicationException(String msg) :
            base(msg) { this.HResult = -2147205112; }
        public InternalApplicationException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147205112; }
    }

    /// <summary>
    /// FixtureLossTableException, AcquisitionException and HighPowerProtectionEnabledException use
    /// codes well apart from the block above, and each is unique in this file.
    /// </summary>
    public class FixtureLossTableException : COMException
    {
        public FixtureLossTableException() :
            base() { this.HResult = -2147334191; }
        public FixtureLossTableException(String msg) :
            base(msg) { this.HResult = -2147334191; }
        public FixtureLossTableException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147334191; }
    }

    public class AcquisitionException : COMException
    {
       public AcquisitionException() :
            base() {this.HResult = -2147203120;}
     public AcquisitionException(String msg) :
            base(msg) { this.HResult = -2147203120; }
     public AcquisitionException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147203120; }
    }

    public class HighPowerProtectionEnabledException : COMException
    {
        public HighPowerProtectionEnabledException() :
            base() { this.HResult = -2147336178; }
        public HighPowerProtectionEnabledException(String msg) :
            base(msg) { this.HResult = -2147336178; }
        public HighPowerProtectionEnabledException(String msg, Exception inner) :
            base(msg, inner) { this.HResult = -2147336178; }
    }
}
