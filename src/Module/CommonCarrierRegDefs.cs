using Agilent.ModularInstruments.Core.Register;

namespace Agilent.ModularInstruments.Core.Module
{
	/// <summary>
	/// This class provides register definitions and a register layout for common carrier registers
	/// </summary>
	public class CommonCarrierRegDefs
	{
		/// <summary>
		/// Register definitions of the common carrier registers.
		/// </summary>
		internal readonly RegDef[] RegDefs;

		/// <summary>
		/// The definition that identifiers what bit fields may be referenced
		/// within the generic carrier register files.
		/// </summary>
		internal readonly BitFieldDef[] BFdefs = new BitFieldDef[]{
			// PwrCntrl
			new BitFieldDef((int)CommonCarrReg.PwrCntrl, (int)PwrCntrlBF.LclInit, 		11),
			new BitFieldDef((int)CommonCarrReg.PwrCntrl, (int)PwrCntrlBF.LclReset, 		10),
			new BitFieldDef((int)CommonCarrReg.PwrCntrl, (int)PwrCntrlBF.LclProbeDis, 	9),
			new BitFieldDef((int)CommonCarrReg.PwrCntrl, (int)PwrCntrlBF.P5vLclDis, 	8),
			new BitFieldDef((int)CommonCarrReg.PwrCntrl, (int)PwrCntrlBF.P3v3LclDis, 	7),
			new BitFieldDef((int)CommonCarrReg.PwrCntrl, (int)PwrCntrlBF.P12vLclDis, 	6),
			new BitFieldDef((int)CommonCarrReg.PwrCntrl, (int)PwrCntrlBF.Pt12vLclDis, 	5),
			new BitFieldDef((int)CommonCarrReg.PwrCntrl, (int)PwrCntrlBF.Nt12vLclDis, 	4),
			new BitFieldDef((int)CommonCarrReg.PwrCntrl, (int)PwrCntrlBF.P8v5LclDis, 	3),
			new BitFieldDef((int)CommonCarrReg.PwrCntrl, (int)PwrCntrlBF.P6v5LclDis, 	2),
			new BitFieldDef((int)CommonCarrReg.PwrCntrl, (int)PwrCntrlBF.P1v8LclDis, 	1),
			new BitFieldDef((int)CommonCarrReg.PwrCntrl, (int)PwrCntrlBF.LclPdcStatus, 	0),

			// PLDADmaCntrl4
			new BitFieldDef((int)CommonCarrReg.PLDADma1Cntrl4, (int)Dma1Cntrl4BF.OperCode,		5, 7),
			new BitFieldDef((int)CommonCarrReg.PLDADma1Cntrl4, (int)Dma1Cntrl4BF.ByteOrder,		4),
			new BitFieldDef((int)CommonCarrReg.PLDADma1Cntrl4, (int)Dma1Cntrl4BF.Source,		3),
			new BitFieldDef((int)CommonCarrReg.PLDADma1Cntrl4, (int)Dma1Cntrl4BF.Sign,			2),
			new BitFieldDef((int)CommonCarrReg.PLDADma1Cntrl4, (int)Dma1Cntrl4BF.Busy,			1),
			new BitFieldDef((int)CommonCarrReg.PLDADma1Cntrl4, (int)Dma1Cntrl4BF.TypeCntrl,		0)
		};

		/// <summary>
		/// The default constructor for this object. See the RegDefs and BFdefs data members for register size and bit fields.
		/// </summary>
		internal CommonCarrierRegDefs()
		{
			// 32-bit registers types
			RegDefs = new RegDef[]{
				new RegDef((int)CommonCarrReg.PwrCntrl, (int)PdcCntrlAddr.PwrCntrl, typeof(PwrCntrlBF)),
				new RegDef((int)CommonCarrReg.Tx1_Ppp, (int)PdcCntrlAddr.ModTx1Ppp, null),
				new RegDef((int)CommonCarrReg.Tx2_Ppp, (int)PdcCntrlAddr.ModTx2Ppp, null),
				new RegDef((int)CommonCarrReg.Tx3_Ppp, (int)PdcCntrlAddr.ModTx3Ppp, null),
				new RegDef((int)CommonCarrReg.Tx4_Ppp, (int)PdcCntrlAddr.ModTx4Ppp, null),
				new RegDef((int)CommonCarrReg.Tx5_Ppp, (int)PdcCntrlAddr.ModTx5Ppp, null),
				new RegDef((int)CommonCarrReg.PLDADma1Cntrl4, (int)PdcCntrlAddr.PLDADam1Cntrl4, typeof(Dma1Cntrl4BF)),
				new RegDef((int)CommonCarrReg.FpgaReconfig, (int)PdcCntrlAddr.FpgaReconfig, null),
				new RegDef((int)CommonCarrReg.P5_vCur, (int)PdcCntrlAddr.MngtP5_vCur, null),
			};
		}
	}
}
