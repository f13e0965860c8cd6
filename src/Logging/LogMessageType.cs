namespace ElveRo.CALLAREL.Utils.Logging
{
    /// <summary>
    /// The kind of a log message.
    /// </summary>
    public enum LogMessageType
    {
        Trace,
        Debug,
        Timing,
        Warning,
        Error
    }
}
