using Agilent.ModularInstruments.Core.Register;
using System.Reflection;

namespace Agilent.ModularInstruments.Core.Utility.Log.Renderers
{
    /// <summary>
    /// Bit Field Renderer - present 8Hex + Bit Camel Name
    /// </summary>
    [Obfuscation(Exclude=true)]
    internal class BfRenderer : AbstractRenderer
    {
        public override string Render(object value, object tag)
        {
            // Check if the target type is Bit Field ...
            var bfTag = tag as IBitField;
            // Without an IBitField tag only the message text is written.
            if (bfTag == null) return base.Render(value);

            return string.Format("{0}        {1}", HexDataValueString(value), bfTag.Name);
        }
    }
}
