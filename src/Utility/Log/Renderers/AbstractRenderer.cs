using System;
using System.Collections.Specialized;

namespace Agilent.ModularInstruments.Core.Utility.Log.Renderers
{
    // ***********************************************************
    //  Renderers ... tied to presenting 32 Bit(HEX) messages ...
    // ***********************************************************

    /// <summary>
    /// Render a message to a string.
    /// </summary>
    internal abstract class AbstractRenderer : IRenderer
    {
        internal const string NAME = "Name";

        internal virtual void Initialize(NameValueCollection properties)
        {
            // A null Name becomes a default label; Name is not otherwise used by rendering.
            Name = properties.Get(NAME) ?? "Unnamed Appender";
        }

        /// <summary>
        /// Gets name of this Renderer.
        /// </summary>
        internal string Name { get; private set; }

        /// <summary>
        /// Parent renderer of all following.
        /// </summary>
        /// <param name="message">The object to render.</param>
        /// <returns>The object message.toString()</returns>
        public virtual string Render(object message)
        {
            if (message == null) return string.Empty;
            return message.ToString();
        }

        /// <summary>
        /// Render the hex(16) message ... @override by sub-classes ...
        /// </summary>
        /// <param name="message"></param>
        /// <param name="tag"></param>
        /// <returns>string.format("{0}:{1}",tag.toString(),message.InHex);</returns>
        public virtual string Render(object message, object tag)
        {
            // Either side may be null and is then written as empty, e.g. tag "R1", message 5 gives
            // "R1:5".
            return string.Format("{0}:{1}", tag == null ? string.Empty : tag.ToString(), message == null ? string.Empty : message.ToString());
        }

        /// <summary>
        /// Generate three column data format, left column message value as float or long, then as hex(16) then as Message String.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>(32)message.value.ToString + tag.ToString()</returns>
        protected internal static string HexDataValueString(Object value)
        {
            if (value == null) return String.Empty;

            long b;
            if (value is Int16)
            {
                // Int16 is widened to int so negatives format as 32-bit hex, e.g. -1 gives
                // 0xFFFFFFFF.
                int val = (Int16) value;
                var sHex = String.Format("0x{0:X8}", val);

                return String.Format(" {0,11} | {1,18:D} ", val, sHex);
            }
            if (value is Int32)
            {
                var val = (Int32) value;
                var sHex = String.Format("0x{0:X8}", val);

                return String.Format(" {0,11} | {1,18:D} ", val, sHex);
            }
            else if (value is Int64)
            {
                b = (Int64) value;
                var sHex = String.Format("0x{0:X8}", b);

                return String.Format(" {0,11} | {1,18:D} ", b, sHex);
            }
            else if (Int64.TryParse(value.ToString(), out b))
            {
                var sHex = String.Format("0x{0:X8}", b);

                return String.Format(" {0,11} | {1,18:D} ", b, sHex);
            }
            return value.ToString();
        }
    }
}
