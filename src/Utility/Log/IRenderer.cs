/*
 * Turns a message object, with or without a tag, into a string.
 */
namespace Agilent.ModularInstruments.Core.Utility.Log
{
    public interface IRenderer
    {
        string Render(object message);

        string Render(object message, object tag);
    }
}
