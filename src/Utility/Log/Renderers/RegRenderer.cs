using Agilent.ModularInstruments.Core.Register;

namespace Agilent.ModularInstruments.Core.Utility.Log.Renderers
{
    /// <summary>
    /// Register Renderer - present 8Hex + 16Hex Address + Camel Name
    /// </summary>
    internal class RegRenderer : AbstractRenderer
    {
        public override string Render(object value, object tag)
        {
            // Check if the target type is Reg ...
            var regTag = tag as RegBase;
            if (regTag == null) return base.Render(value);

            // The offset is written as at least 4 hex digits, e.g. 0x0010.
            return string.Format("{0} 0x{1:X4} {2}", HexDataValueString(value),
                                 regTag.Offset, regTag.Name);
        }
    }
}
