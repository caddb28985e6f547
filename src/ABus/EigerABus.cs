/*
 * Reads one board type's voltage and current monitors through two registers. A node name is looked
 * up in a fixed map, and its channel and sub-input are written to the conversion register. The
 * averaging and scan fields are then set, and each raw result is converted to volts and scaled by
 * a node-specific formula. Five nodes are derived from another node's reading, so Measure first
 * stores that reading in mPreliminaryVout for GetResult to subtract. Target samples are averaged
 * in software; hardware averaging is used only for the preliminary reading.
 */
namespace Agilent.ModularInstruments.Core.ABus
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Agilent.ModularInstruments.Core.Module;
    using Agilent.ModularInstruments.Core.Utility;

    public class EigerABus : IABusAccess
    {
        private readonly ICoreModule mModuleBase;
        /// <summary>
        /// This field comes from an as cast, so it is null when RegManager is not an EigerReg, and
        /// the first register access then throws NullReferenceException.
        /// </summary>
        private readonly EigerReg mReg;
        /// <summary>
        /// Names are matched exactly and case-sensitively. AinB and AinC have no entry, so the
        /// public Measure cannot reach them, although the private code handles them.
        /// </summary>
        private readonly Dictionary<string, EigerABusNode> mNodeNameMap = new Dictionary<string, EigerABusNode>()
        {
            {"Ain0 (I(+3.3V))", EigerABusNode.Ain0},
            {"Ain1 (I(+12V))", EigerABusNode.Ain1},
            {"Ain2 (+12V)", EigerABusNode.Ain2},
            {"Ain3 (-12V)", EigerABusNode.Ain3},
            {"Ain4 (+1.0V)", EigerABusNode.Ain4},
            {"Ain5 (+1.0V_A)", EigerABusNode.Ain5},
            {"Ain6 (+1.2V_A)", EigerABusNode.Ain6},
            {"Ain7_0 (+1.5V)", EigerABusNode.Ain7_0},
            {"Ain7_1 (+1.8V)", EigerABusNode.Ain7_1},
            {"Ain8 (VTT_MEMA(+0.75V))", EigerABusNode.Ain8},
            {"Ain9_0 (+3.3V)", EigerABusNode.Ain9_0},
            {"Ain9_1 (+2.5V)", EigerABusNode.Ain9_1},
            {"AinA_0 (+7.8V)", EigerABusNode.AinA_0},
            {"AinA_1 (+4.8V)", EigerABusNode.AinA_1},
            {"AinD_0 (Vsh-(-2.5V))", EigerABusNode.AinD_0},
            {"AinD_1 (Vsh+(+2.5V))", EigerABusNode.AinD_1},
            {"AinE_0 (-4V)", EigerABusNode.AinE_0},
            {"AinE_1 (+5V)", EigerABusNode.AinE_1},
            {"AinF_0 (VCL-(-4.9V))", EigerABusNode.AinF_0},
            {"AinF_1 (VCL+(+5V))", EigerABusNode.AinF_1},
        };

        /// <summary>
        /// Holds the scaled result of a reference node. GetPreliminaryVout sets it for exactly the
        /// five nodes whose GetResult formula uses it, so a value left by another node never enters
        /// a formula.
        /// </summary>
        private double mPreliminaryVout;

        public EigerABus(ICoreModule modulebase)
        {
            this.mModuleBase = modulebase;
            this.mReg = modulebase.RegManager as EigerReg;
        }

        public string GetNodeNames()
        {
            return this.GetNodeNames(ABusNodeCategory.None);
        }

        public string GetNodeNames(ABusNodeCategory Category)
        {
            switch (Category)
            {
                // None returns every mapped name comma-joined, Current the nodes measured in
                // amperes and Voltage those in volts; any other category throws.
                case ABusNodeCategory.None:
                    {
                        var all = new string[this.mNodeNameMap.Count];
                        this.mNodeNameMap.Keys.CopyTo(all, 0);
                        return string.Join(",", all);
                    }

                case ABusNodeCategory.Current:
                case ABusNodeCategory.Voltage:
                    {
                        string units = Category == ABusNodeCategory.Current ? "A" : "V";
                        return string.Join(",", this.mNodeNameMap.Keys.Where(name => this.GetNodeUnits(name) == units));
                    }

                default:
                    throw new Exception(string.Format("ABus category '{0}' not found", Category.ToString()));
            }

            return string.Empty;
        }

        public string GetNodeUnits(string Name)
        {
            // An unknown name throws. For example, "Ain1 (I(+12V))" maps to Ain1 and returns "A",
            // while "Ain2 (+12V)" returns "V".
            if (!this.mNodeNameMap.ContainsKey(Name))
            {
                throw new Exception(string.Format("ABus node '{0}' not found", Name));
            }

            var node = this.mNodeNameMap[Name];
            switch (node)
            {
                case EigerABusNode.Ain0:
                case EigerABusNode.Ain1:
                    {
                        return "A";
                    }

                case EigerABusNode.Ain2:
                case EigerABusNode.Ain3:
                case EigerABusNode.Ain4:
                case EigerABusNode.Ain5:
                case EigerABusNode.Ain6:
                case EigerABusNode.Ain7_0:
                case EigerABusNode.Ain7_1:
                case EigerABusNode.Ain8:
                case EigerABusNode.Ain9_0:
                case EigerABusNode.Ain9_1:
                case EigerABusNode.AinA_0:
                case EigerABusNode.AinA_1:
                case EigerABusNode.AinB:
                case EigerABusNode.AinC:
                case EigerABusNode.AinD_0:
                case EigerABusNode.AinD_1:
                case EigerABusNode.AinE_0:
                case EigerABusNode.AinE_1:
                case EigerABusNode.AinF_0:
                case EigerABusNode.AinF_1:
                    {
                        return "V";
                    }
            }

            // This is reached only for an EigerABusNode value not listed above.
            return string.Empty;
        }

        public bool EnablePolling
        {
            get { return false; }
            // The getter always reports false. Assigning false is accepted and does nothing;
            // assigning true throws NotImplementedException.
            set
            {
                if (value)
                {
                    throw new NotImplementedException("Polling is not supported (EnablePolling = true)");
                }
            }
        }

        public double[] Measure(string nodeName, int samplePeriod, int averages, int ignore, int points)
        {
            if (!this.mNodeNameMap.ContainsKey(nodeName))
            {
                throw new Exception(string.Format("ABus node '{0}' not found", nodeName));
            }

            var node = this.mNodeNameMap[nodeName];
            return this.Measure(node, samplePeriod, averages, ignore, points);
        }

        /// <summary>
        /// Order matters here: the preliminary reading reprograms the channel and hardware
        /// averaging, so the target channel is selected and hardware averaging is switched off only
        /// afterwards. For example, averages 4 with points 2 takes 8 conversions and returns two
        /// means of four.
        /// </summary>
        private double[] Measure(EigerABusNode node, int samplePeriod, int averages, int ignore, int points)
        {
            this.GetPreliminaryVout(node, averages);

            this.SelectChannel(node);

            this.SetupAverage(1);

            // The ignore count is in averaged points, so ignore 2 with averages 3 discards 6 raw
            // conversions before any result is kept.
            if (ignore > 0)
            {
                this.SetupScan(1);
                for (var i = 0; i < ignore * averages; i++)
                {
                    this.GetVout();
                }
            }

            this.SetupScan(1);

            // Points 0 yields an empty array, and a negative value makes this allocation throw
            // OverflowException.
            var results = new double[points];

            for (var i = 0; i < points; i++)
            {
                var total = this.GetResult(node);
                // The first reading starts the sum, so averages of 0 or less still takes one
                // reading per point and, failing the averages > 1 test, returns it undivided.
                for (var j = 1; j < averages; j++)
                {
                    total += this.GetResult(node);
                }

                results[i] = averages > 1 ? total / averages : total;
            }

            return results;
        }

        /// <summary>
        /// A node whose GetResult formula subtracts another node's value gets that node read here
        /// with hardware averaging; other nodes leave mPreliminaryVout untouched. For example, for
        /// Ain3 a vout of 2.0 V on Ain2 stores 12.0, and a later Ain3 vout of 1.0 V gives 2.1 * 1.0
        /// - 1.1 * 12.0 = -11.1.
        /// </summary>
        private void GetPreliminaryVout(EigerABusNode node, int averages)
        {
            EigerABusNode? preliminaryNode = null;

            if (node == EigerABusNode.Ain3)
            {
                preliminaryNode = EigerABusNode.Ain2;
            }
            else if (node == EigerABusNode.AinB)
            {
                preliminaryNode = EigerABusNode.Ain2;
            }
            else if (node == EigerABusNode.AinD_0)
            {
                preliminaryNode = EigerABusNode.AinD_1;
            }
            else if (node == EigerABusNode.AinE_0)
            {
                preliminaryNode = EigerABusNode.AinE_1;
            }
            else if (node == EigerABusNode.AinF_0)
            {
                // AinF_0 takes AinE_1, not AinF_1, as its reference node.
                preliminaryNode = EigerABusNode.AinE_1;
            }

            if (preliminaryNode.HasValue)
            {
                this.SelectChannel(preliminaryNode.Value);
                this.SetupAverage(averages);
                this.SetupScan(1);

                this.mPreliminaryVout = this.GetResult(preliminaryNode.Value);
            }
        }

        /// <summary>
        /// The chsel value picks the channel, and vmons picks the input on two-node channels: _0
        /// gives 0 and _1 gives 1. Single-input channels keep vmons 0, and an unlisted node selects
        /// channel 0. Channel numbers differ from enum values: Ain8 is enum 9 but channel 8.
        /// </summary>
        private void SelectChannel(EigerABusNode node)
        {
            var chsel = 0;
            var vmons = 0;

            switch (node)
            {
                case EigerABusNode.Ain0:
                    chsel = 0;
                    break;

                case EigerABusNode.Ain1:
                    chsel = 1;
                    break;

                case EigerABusNode.Ain2:
                    chsel = 2;
                    break;

                case EigerABusNode.Ain3:
                    chsel = 3;
                    break;

                case EigerABusNode.Ain4:
                    chsel = 4;
                    break;

                case EigerABusNode.Ain5:
                    chsel = 5;
                    break;

                case EigerABusNode.Ain6:
                    chsel = 6;
                    break;

                case EigerABusNode.Ain7_0:
                    chsel = 7;
                    vmons = 0;
                    break;

                case EigerABusNode.Ain7_1:
                    chsel = 7;
                    vmons = 1;
                    break;

                case EigerABusNode.Ain8:
                    chsel = 8;
                    break;

                case EigerABusNode.Ain9_0:
                    chsel = 9;
                    vmons = 0;
                    break;

                case EigerABusNode.Ain9_1:
                    chsel = 9;
                    vmons = 1;
                    break;

                case EigerABusNode.AinA_0:
                    chsel = 0xA;
                    vmons = 0;
                    break;

                case EigerABusNode.AinA_1:
                    chsel = 0xA;
                    vmons = 1;
                    break;

                case EigerABusNode.AinB:
                    chsel = 0xB;
                    break;

                case EigerABusNode.AinC:
                    chsel = 0xC;
                    break;

                case EigerABusNode.AinD_0:
                    chsel = 0xD;
                    vmons = 0;
                    break;

                case EigerABusNode.AinD_1:
                    chsel = 0xD;
                    vmons = 1;
                    break;

                case EigerABusNode.AinE_0:
                    chsel = 0xE;
                    vmons = 0;
                    break;

                case EigerABusNode.AinE_1:
                    chsel = 0xE;
                    vmons = 1;
                    break;

                case EigerABusNode.AinF_0:
                    chsel = 0xF;
                    vmons = 0;
                    break;

                case EigerABusNode.AinF_1:
                    chsel = 0xF;
                    vmons = 1;
                    break;

                default:
                    break;
            }

            // Only the field values are set here; GetVout applies both registers before each
            // conversion.
            this.mReg.EigerVoltageMonitoringConversion.Field(VoltageMonitoringConversionBF.ChSel).Value = chsel;
            this.mReg.EigerVoltageMonitoringConversion.Field(VoltageMonitoringConversionBF.MonVinSel).Value = vmons;
        }

        /// <summary>
        /// The count maps to an AvgOn flag and an NAvg code. Counts 2 to 4 give code 0, 5 to 8 code
        /// 1, 9 to 16 code 2, and above 16 code 3. A count of 1 or less turns averaging off with
        /// code 0, so averages 10, for example, gives code 2.
        /// </summary>
        private void SetupAverage(int averages)
        {
            int avgOn;
            byte nAvg = 0;
            if (averages > 16)
            {
                avgOn = 1;
                nAvg = 3;
            }
            else if (averages > 8)
            {
                avgOn = 1;
                nAvg = 2;
            }
            else if (averages > 4)
            {
                avgOn = 1;
                nAvg = 1;
            }
            else if (averages > 1)
            {
                avgOn = 1;
                nAvg = 0;
            }
            else
            {
                avgOn = 0;
            }

            this.mReg.EigerVoltageMonitoringAveraging.Field(VoltageMonitoringAveragingBF.AvgOn).Value = avgOn;
            this.mReg.EigerVoltageMonitoringAveraging.Field(VoltageMonitoringAveragingBF.NAvg).Value = nAvg;
        }

        /// <summary>
        /// The point count maps to Scan and NScan values, and the count is returned rounded up to
        /// 4, 8, 12 or 16; for example, 6 gives NScan 1 and returns 8. A count of 1 or less selects
        /// Scan 3 with NScan 0 and returns 1, the setting Measure and GetPreliminaryVout use.
        /// </summary>
        private int SetupScan(int points)
        {
            const int UnifVout = 2;
            int scan;
            byte nScan = 0;
            var actualPoints = 1;

            if (points > 12)
            {
                scan = UnifVout;
                nScan = 3;
                actualPoints = 16;
            }
            else if (points > 8)
            {
                scan = UnifVout;
                nScan = 2;
                actualPoints = 12;
            }
            else if (points > 4)
            {
                scan = UnifVout;
                nScan = 1;
                actualPoints = 8;
            }
            else if (points > 1)
            {
                scan = UnifVout;
                nScan = 0;
                actualPoints = 4;
            }
            else
            {
                scan = 3;
            }

            this.mReg.EigerVoltageMonitoringConversion.Field(VoltageMonitoringConversionBF.Scan).Value = scan;
            this.mReg.EigerVoltageMonitoringAveraging.Field(VoltageMonitoringAveragingBF.NScan).Value = nScan;

            return actualPoints;
        }

        /// <summary>
        /// Takes one conversion and scales it for the node. The five referenced nodes also subtract
        /// a multiple of mPreliminaryVout, so GetPreliminaryVout must have run first. For example,
        /// AinA_0 with vout 2.0 V gives 3.47 * 2.0 = 6.94, and a node missing from the switch gives
        /// 0.
        /// </summary>
        private double GetResult(EigerABusNode node)
        {
            var vout = this.GetVout();
            double result = 0;

            switch (node)
            {
                case EigerABusNode.Ain0:
                case EigerABusNode.Ain1:
                    result = 2.0 * vout;
                    break;

                case EigerABusNode.Ain2:
                    result = 6.0 * vout;
                    break;

                case EigerABusNode.Ain3:
                    result = 2.1 * vout - 1.1 * this.mPreliminaryVout;
                    break;

                case EigerABusNode.Ain4:
                case EigerABusNode.Ain5:
                case EigerABusNode.Ain6:
                case EigerABusNode.Ain7_0:
                case EigerABusNode.Ain7_1:
                case EigerABusNode.Ain8:
                    result = vout;
                    break;

                case EigerABusNode.Ain9_0:
                    result = 1.564 * vout;
                    break;

                case EigerABusNode.Ain9_1:
                    result = 1.1 * vout;
                    break;

                case EigerABusNode.AinA_0:
                    result = 3.47 * vout;
                    break;

                case EigerABusNode.AinA_1:
                    result = 2.0 * vout;
                    break;

                case EigerABusNode.AinB:
                    result = 5.03 * vout - this.mPreliminaryVout;
                    break;

                case EigerABusNode.AinC:
                    result = 4.831 * vout;
                    break;

                case EigerABusNode.AinD_0:
                    result = 3.41 * vout - 1.1 * this.mPreliminaryVout;
                    break;

                case EigerABusNode.AinD_1:
                    result = 1.1 * vout;
                    break;

                case EigerABusNode.AinE_0:
                    result = 5.43 * vout - this.mPreliminaryVout;
                    break;

                case EigerABusNode.AinE_1:
                    result = 2.215 * vout;
                    break;

                case EigerABusNode.AinF_0:
                    result = 6.941 * vout - 1.47 * this.mPreliminaryVout;
                    break;

                case EigerABusNode.AinF_1:
                    result = 2.215 * vout;
                    break;
            }

            return result;
        }

        /// <summary>
        /// The averaging register is applied, Dout is zeroed and the conversion register applied,
        /// and Dout is read after Timer.SpinDelay(0.001). Each count is 2.5 / 1024 V, about 2.44
        /// mV, so a raw 512 gives 1.25 V.
        /// </summary>
        private double GetVout()
        {
            const double LSb = 2.5 / 1024;
            this.mReg.EigerVoltageMonitoringAveraging.Apply(false);
            this.mReg.EigerVoltageMonitoringConversion.Field(VoltageMonitoringConversionBF.Dout).Value = 0;
            this.mReg.EigerVoltageMonitoringConversion.Apply(true);
            Timer.SpinDelay(0.001);
            var rawValue = this.mReg.EigerVoltageMonitoringConversion.Field(VoltageMonitoringConversionBF.Dout).Read();

            return LSb * rawValue;
        }
    }
}
