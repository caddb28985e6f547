namespace Agilent.ModularInstruments.Core.Utility
{
    /// <summary>
    /// Priorities of error log items, lowest first.
    /// </summary>
    public enum ErrorPriorities
    {
        Info,
        Warning,
        Error
    }
}
