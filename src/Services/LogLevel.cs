namespace SolleTec.Services
{
    /// <summary>The levels LoggingService writes.</summary>
    public enum LogLevel
    {
        /// <summary>
        /// No values are assigned, so the members are numbered from 0 in this order.
        /// </summary>
        Debug,
        Info,
        Warning,
        Error,
        Security,
        Performance,
        UserAction
    }
}
