using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;
using Agilent.ModularInstruments.Core.Utility.Log;
using Agilent.ModularInstruments.Core.Utility.Header;

namespace Agilent.ModularInstruments.Core.Module
{
	/// <summary>
	/// This class describes the registers of the common carrier register set which apply
	/// to all board types which may plug into the carrier board.
	///
	/// All register array elements will be found in the array element RegArrayCommonCarrier where
	/// each register has an index number described in the enumerated type CommonCarrReg.
	/// </summary>
	abstract public class CommonCarrierReg : CommonReg
	{
		/// <summary>
		/// Typed view over the PwrCntrl register; it is null until CreateRegisters has run.
		/// </summary>
		Reg32T<PwrCntrlBF> mRegPwrCntrl;

		/// <summary>
		/// Constructs the common carrier register set for the specified module.
		/// </summary>
		/// <param name="moduleName">The name of the module using generic carrier registers</param>
		/// <param name="module">The module using generic carrier registers</param>
		protected CommonCarrierReg(string moduleName, ICoreModule module)
			: base(moduleName, module)
		{
		}

		/// <summary>
		/// Creates the common carrier registers and their bit fields.
		/// </summary>
		/// <param name="mb">The module using generic carrier registers</param>
		/// <returns>The register definitions used to create the registers</returns>
		protected CommonCarrierRegDefs CreateCommonCarrierRegisters(ICoreModule mb)
		{
			// Derived classes must call this before using PwrCntrl or GetReg_CommonCarrier,
			// because both rely on the arrays built here.
			return this.CreateRegisters(mb);
		}

		/// <summary>
		/// Gets a register from the common carrier register array
		/// </summary>
		/// <returns>A register</returns>
		/// <param name="reg">An enumerater that represents available common carrier registers</param>
		virtual public Reg32 GetReg_CommonCarrier(CommonCarrReg reg)
		{
			// The enum value is used directly as the array index, so CommonCarrReg values have to
			// match the slots filled by CreateRegArray.
			return (Reg32)RegArrayCommonCarrier[(int)reg];
		}

		/// <summary>
		/// Returns a reference to the power control register array element
		/// </summary>
		public Reg32T<PwrCntrlBF> PwrCntrl { get { return mRegPwrCntrl; } }

		/// <summary>
		/// Returns a reference to FpgaReconfig register array element
		/// </summary>
		public Reg32 FpgaReconfig { get { return GetReg_CommonCarrier(CommonCarrReg.FpgaReconfig); } }

		/// <summary>
		/// Returns a reference to PldaDam1Dam4 register array element
		/// </summary>
		public Reg32 PLDADam1Cntrl4 { get { return GetReg_CommonCarrier(CommonCarrReg.PLDADma1Cntrl4); } }

		/// <summary>
		/// This method creates all the common carrier registers.
		/// </summary>
		/// <param name="endpoint">The module that will use the common carrier registers.</param>
		/// <returns>The register definitions for this modules reg array</returns>
		private CommonCarrierRegDefs CreateRegisters(ICoreModule endpoint)
		{
			// Registers are built for the passed endpoint, but the driver comes from mModule; both
			// refer to the module being set up.
			RegFactory regFactory = new RegFactory(endpoint, Reg32.ConstructReg);
			IRegDriver driver = mModule.RegDriver;
			CommonCarrierRegDefs rd = new CommonCarrierRegDefs();

			// The array has to exist before bit fields can be attached to its registers.
			RegArrayCommonCarrier = regFactory.CreateRegArray(rd.RegDefs, typeof(CommonCarrReg), driver, mModuleName);
			regFactory.CreateBitFields(rd.BFdefs, RegArrayCommonCarrier, mModuleName, string.Empty);

			// Verification runs after the bit fields are created so that the defined fields can be
			// checked against their registers.
			this.VerifyBitFields(RegArrayCommonCarrier);
			// The typed wrapper is built last because it needs the PwrCntrl register, and that
			// register only exists after the array has been created.
			mRegPwrCntrl = new Reg32T<PwrCntrlBF>(GetReg_CommonCarrier(CommonCarrReg.PwrCntrl));
			return rd;
		}
	}
}
