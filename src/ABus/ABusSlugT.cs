/*
 * Adds a slug node selector on top of the carrier ABus access. Every change of the selected slug
 * node also re-routes the carrier, so a slug reading passes through the carrier node given to the
 * constructor. The ReadABusNode overloads select the node, route the carrier and leave sampling to
 * the base class, all under one lock. Ts must convert with Convert.ToInt32, as enums do.
 */
using System;

using Agilent.ModularInstruments.Core.Module;
using Agilent.ModularInstruments.Core.Register;
using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.ABus
{
    /// <summary>
    /// ABus access for a slug connected on an "Enhanced" ABus
    /// </summary>
    public class ABusSlugT<Ts, Tc> : ABusCarrierT<Tc>
        where Ts : struct
        where Tc : struct
    {
        protected Ts m_NodeSlug;
        /// <summary>
        /// Snapshot of m_NodeSlug taken by SetCurrentCaptureNode_Slug. It stays fixed when NodeSlug
        /// changes afterwards, until the next snapshot is taken.
        /// </summary>
        private Ts m_SlugNode_forCurrentCapture;

        /// <summary>
        /// Initialize the ABus 
        /// </summary>
        /// <param name="modulebase"></param>
        /// <param name="RfAbusSelectBF"></param>
        /// <param name="RfAbusSelectReg"></param>
        /// <param name="CarrierNodeToSelectSlugAbusNodes"></param>
        /// <param name="ADCintputVoltageAtFullScale">The ADC input voltage that corresponds to a register value of 0x7fff.
        ///  note p. 3-19 of M9521A user docs say ADC inputs may not be provided voltage between 0.85 and 1.3V</param>
        /// <exception cref="ABusBase.ArraySizeMismatchException">Mismatch between register enum type size and the ABus array size </exception>
        protected ABusSlugT(
            ICoreModule modulebase,
            IBitField RfAbusSelectBF,
            IRegister RfAbusSelectReg,
            Tc CarrierNodeToSelectSlugAbusNodes,
            double ADCintputVoltageAtFullScale)
            : base(modulebase, RfAbusSelectBF, RfAbusSelectReg, CarrierNodeToSelectSlugAbusNodes, ADCintputVoltageAtFullScale)
        {
        }

        protected override void SetCurrentCaptureNode_Slug()
        {
            m_SlugNode_forCurrentCapture = m_NodeSlug;
        }

        protected override int GetCurrentCaptureNode_Slug
        {
            get { return Convert.ToInt32(m_SlugNode_forCurrentCapture); }
        }

        protected override int NodeAsInt_Slug
        {
            get
            {
                return Convert.ToInt32(m_NodeSlug);
            }
        }

        public string NodeUnits(Ts node)
        {
            // The slug node info array is indexed by the node's integer value, so a value outside
            // its range throws IndexOutOfRangeException.
            return mNodeInfoArraySlug[Convert.ToInt32(node)].Units;
        }

        public Ts NodeSlug
        {
            get { return m_NodeSlug; }
            set
            {
                SetIfPropertyChanged(ref m_NodeSlug, value, PropertyChanged.SlugNode);
                // This runs even when SetIfPropertyChanged finds the value unchanged, so assigning
                // the same node still re-routes the carrier.
                SetCarrierToSelectRfNodes();
            }
        }

        protected override void SelectNode(NodeInfo info)
        {
            // Node infos of the slug enum go through the NodeSlug setter so the carrier is routed
            // too; any other enum type goes to the base implementation.
            if (info.EnumType.Equals(typeof(Ts)))
            {
                NodeSlug = (Ts)Enum.ToObject(info.EnumType, info.EnumValue);
                return;
            }
            base.SelectNode(info);
        }

        /// <summary>
        /// Read the ABus node.
        /// </summary>
        public double ReadABusNode(Ts NodeSlug, ushort Averages, out string Units)
        {
            // The lock keeps selection and reading together for callers locking this instance.
            // Monitor locks are reentrant, so the nested overload calls take it again without
            // blocking.
            lock (this)
            {
                this.NodeSlug = NodeSlug;
                SetCarrierToSelectRfNodes();
                return ReadABusNode(Averages, out Units);
            }
        }

        public double[] ReadABusNode(Ts NodeSlug, ushort ADCSamplePeriod, ushort Averages, ushort Samples,
            out double min, out double max, out string units)
        {
            lock (this)
            {
                this.NodeSlug = NodeSlug;
                SetCarrierToSelectRfNodes();
                return ReadABusNode(ADCSamplePeriod, Averages, Samples, out min, out max, out units);                
            }
        }

        public double ReadABusNode(Ts node, ushort averages)
        {
            lock (this)
            {
                const ushort ADCSamplePeriod = 20000;
                double min, max;
                string units;
                // Takes one sample, averaged as requested, at an ADC sample period of 20000. Min,
                // max and units are discarded and only element 0 is returned.
                return ReadABusNode(node, ADCSamplePeriod, averages, 1, out min, out max, out units)[0];
            }
        }
    }
}
