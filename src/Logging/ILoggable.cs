namespace ElveRo.CALLAREL.Utils.Logging
{
    /// <summary>
    /// Marks a class whose messages go to the library's log.
    /// </summary>
    public interface ILoggable
    {
    }
}
