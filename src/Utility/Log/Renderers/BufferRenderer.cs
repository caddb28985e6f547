using System;
using Agilent.ModularInstruments.Core.Register;

namespace Agilent.ModularInstruments.Core.Utility.Log.Renderers
{
    /// <summary>
    /// Buffer Renderer - present 8Hex + Camel Name or 32Hex + Camel Name
    /// </summary>
    internal class BufferRenderer : AbstractRenderer
    {
        public override string Render(object value, object tag)
        {
            // Check if the target type is Buffer ...
            var bufferTag = tag as Buffer32;
            if (bufferTag == null) return base.Render(value);

            return string.Format("{0}        {1}", ByteLengthString(value), bufferTag.Name);
        }

        /// <summary>
        /// Like HexDataValueString but labelled as a byte count in a 5-character field, e.g. 16
        /// gives " Bytes:   16 |               0x10 ".
        /// </summary>
        private static string ByteLengthString(Object value)
        {
            if (value == null) return String.Empty;

            long b;
            if (Int64.TryParse(value.ToString(), out b))
            {
                var sHex = String.Format("0x{0:X}", b);

                return String.Format(" Bytes:{0,5} | {1,18:D} ", b, sHex);
            }
            return value.ToString();
        }
    }
}
