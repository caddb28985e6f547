/*
 * Formats an event as the level text followed by the message on one line, with no time columns.
 */
using System;
using System.IO;
using Agilent.ModularInstruments.Utility;

namespace Agilent.ModularInstruments.Core.Utility.Log.Layouts
{
    /// <summary>
    /// Format message with LogLevel.
    /// </summary>
    public sealed class SimpleLayout : AbstractLayout
    {
        public override void Format(TextWriter writer, LoggingEvent logEvent)
        {
            if (logEvent == null)
                throw new ArgumentNullException("logEvent");

            writer.Write(String.Format("[{0}] - ", logEvent.Level.GetAttribute()));
            if (logEvent.Message is String)
            {
                WriteMessage(writer, logEvent);
            }
            else
            {
                IRenderer renderer;
                // Here the renderer is looked up by the message's own type and called with the
                // message alone; with no match, the message's ToString is written.
                if (LogManager.TryFindRenderer(logEvent.Message.GetType(), out renderer))
                {
                    writer.Write(renderer.Render(logEvent.Message));
                }
                else
                {
                    writer.Write(logEvent.Message.ToString());
                }
            }
            writer.WriteLine();
        }
    }
}
