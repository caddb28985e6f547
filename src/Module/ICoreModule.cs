/*
 * Defines the contract every core module driver exposes. It includes the API session and register
 * drivers used to reach hardware, the register manager and common register sets, and PXI sessions.
 * It also covers the error log, events, A-bus and board objects. RegRefresh and RegApply work on
 * arrays of IRegister, either whole or by index range, and RegApply can be pointed at a specific
 * IRegDriver. A recording driver can be created from a master, and FinishConstruction with
 * IsFinishedConstruction marks a construction step that follows the constructor.
 */
using Agilent.ModularInstruments.Common.IO;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.ABus;
using Agilent.ModularInstruments.Core.Board;
using Agilent.ModularInstruments.Core.Events;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Recording;
using System;

namespace Agilent.ModularInstruments.Core.Module
{
    // A Interface that represents the minimum request of a module interface that will be
    // used in calling and controlling it when it is not being run on a PLUG-IN
    public interface ICoreModule : IModule, IInstrument
    {
        #region General Module Interface Info
        /// <summary> Provides access to the object that the driver uses to communicate with the hardware.</summary>
        /// <value> ApiSession property which provides raw access to the API Cln session and</value>
        /// is the object that the driver uses to communicate with the hardware.
        /// <remarks> The ICoreModule object defines that a module has RegDrivers installed in it for
        /// communicating with the hardware module.  Once the module is installed and find by
        /// AgMD2 class, AgMD2 invokes the module's constructor and passes it the session
        /// object.  The module's constructor uses the session object to create a RegDriver that
        /// points to the module's slug adapter.  The modules MUST be built with C# types 
        /// defined in the interface ISlugRegDriver.  These drivers are WriteBar0 and
        /// ReadBar0.  The registers that will typically be in a module are access
        /// via these driver, like in this code example:
        ///     Value = ApiSession.WriteBar0(Address, Data);
        ///     Value = ApiSession.ReadBar0(Address)
        /// The module within the PLUG-IN similar extends the session object to RegDriver, and creates
        /// its own instance of AgMD2 wrapper, called the operable.
        /// The module within the client similarly extands the session object to RegDriver, but its instance
        /// of AgMD2 session is the Pre-session, and the module's Operable operational session gets
        /// created with AgMD2.
        /// The module on the PLUG-IN still uses the constructor to pass the session to the Pre-session to
        /// turn it into a pre-operable session.  This interface makes the API Cln object available for all modules
        /// to implement their RegDrivers using the WriteBar0/ReadBar0 prototype.
        /// </remarks>
        /// <seealso cref="Agilent.ModularInstruments.Core.Utility.IApiSession"/>
        IApiSession ApiSession { get; }

        /// <summary>
        /// Active Driver Property
        /// Provides a two-function synchronization locking mechanism for
        /// the module:
        ///  1) to allow for the common-modular board register to be mapped into the 
        ///     module's driver without the driver knowing about the common-modular
        ///     driver data structures
        ///  2) allows for modules to have multiple drivers (as is needed in mixer phase
        ///     locking code) and not worry about which driver is used in which
        ///     module code.  The code simply goes through the ActiveDriver property
        /// </summary>
        IRegDriver ActiveDriver { get; }

        /// <summary>
        /// Register Driver Property
        /// Provides an explicit property that everyone uses.  ActiveDriver (above) is assigned this property
        /// and this interface allows for a secondary driver to be assigned for just those special 
        /// instances in the modular pre-release code where something special must happen, such as assignment
        /// of another driver (to support external instruments or a writes-only or memory-only driver
        /// </summary>
        IRegDriver RegDriver { get; }
        /// <summary>
        /// Recording Driver Property
        /// Provides the driver that records register transactions.
        /// </summary>
        IRecordingDriver RecordingDriver { get; }
        /// <summary>
        /// The argument is typed IRecordingDriver, the same interface RecordingDriver returns, and
        /// that interface has an IsMaster flag.
        /// </summary>
        void CreateRecordingDriver(IRecordingDriver master); // For recording

        /// <summary>
        /// Returns the IRecordingControl that switches recording on and off and starts, waits on
        /// and aborts runs of a recording buffer.
        /// </summary>
        IRecordingControl RecordingControl { get; }
        #endregion

        #region Core Module Specific Info

        /// Provides a generalized interface that the modules need to inquire
        /// about the state of a plugin module, when in configuration mode
        IRegManager RegManager { get; }

        /// Common Register acceess for plugins
        CommonReg AllRegs { get; }

        /// Common Register access for carrier
        CommonReg CommonReg { get; }

        /// provides a session object that can access PXI registers
        ISession[] PxiSessions { get; }

        /// providers direct access to Bar0 register transactions. Used for xsvf
        ISession PxiSessionBAR0 { get; }

        /// <summary>
        /// Each call returns one int read at the given offset in BAR0 or BAR1 respectively.
        /// PxiSessionBAR0 gives session-level access to BAR0.
        /// </summary>
        int ReadOffsetBAR0(int Offset);
        int ReadOffsetBAR1(int Offset);


        void RegRefresh(IRegister[] regArray);
        /// <summary>
        /// The start and end indexes let a caller refresh a slice of regArray instead of the whole
        /// array.
        /// </summary>
        void RegRefresh(IRegister[] regArray, int startIndex, int endIndex);

        /// <summary>
        /// Every overload takes ForceApply. The IRegDriver overloads let a caller choose the driver
        /// to apply through, and since IRecordingDriver extends IRegDriver, a recording driver is a
        /// valid argument.
        /// </summary>
        void RegApply(IRegister[] regArray, bool ForceApply);
        void RegApply(IRegDriver driver, IRegister[] regArray, bool ForceApply);
        void RegApply(IRegister[] regArray, int startIndex, int endIndex, bool ForceApply);
        void RegApply(IRegDriver driver, IRegister[] regArray, int startIndex, int endIndex, bool ForceApply);

        /// check whether the module is in the correct state
        ModuleErrors ValidateModule(ModuleErrors throwExceptionOn);
        /// <summary>
        /// Returns the ModuleErrors found for SourceFile and, like ValidateModule, takes a
        /// throwExceptionOn mask. ModuleErrors is a flag set (All is 0x3F), so several errors can
        /// be named at once; for example, InvalidBitFileInPlugInFlash | InvalidBitFileForModule is
        /// 0x30.
        /// </summary>
        ModuleErrors ValidateFpgaSource(string SourceFile, ModuleErrors throwExceptionOn);

        string ModuleName { get; }          // inquires for the API producer
        IErrorLog ErrorLog { get; }  // provides access to the error log
        ICoreEvents CoreEvents { get; } // provides access to the CoreEvents object
        IABusAccess ABus { get; }    // provides access to the ABus object that will bus to and from the plugins

        /// <summary>
        /// CommonBoardIndex values equal the zero-based indexes this overload takes: Carrier is 0
        /// and PlugIn is 1.
        /// </summary>
        ICommonBoard GetBoard(Int32 BoardIndex);         // access boards by a zero-based index
        ICommonBoard GetBoard(CommonBoardIndex BoardIndex);  // access boards by an enumerated index
        /// Indicates whether the plugins are present.
        bool PlugInPresent { get; }

        bool IsRecording { get; }

        void FinishConstruction();
        /// <summary>
        /// The property has a setter as well as a getter, so this contract does not tie the flag to
        /// FinishConstruction alone.
        /// </summary>
        bool IsFinishedConstruction { get; set; }
        #endregion
    }
}
