#region using

using System;
using System.Diagnostics;

#endregion

namespace ElveRo.CALLAREL.Utils.Logging
{
    /// <summary>
    /// Base class that writes log messages to System.Diagnostics.Trace, so the listeners a caller
    /// registers there receive the library's log.
    /// </summary>
    public abstract class ALoggable : ILoggable
    {
        /// <summary>
        /// Format the message with its arguments and write it with its type as category.
        /// </summary>
        /// <param name="type">the kind of message</param>
        /// <param name="fmtMsg">the message, a format string when objs are given</param>
        /// <param name="objs">the format arguments</param>
        protected virtual void Log(LogMessageType type, string fmtMsg, params object[] objs)
        {
            try
            {
                // A message without arguments is written as it stands, since it may hold braces.
                string msg = (objs == null || objs.Length == 0) ? fmtMsg : String.Format(fmtMsg, objs);
                Trace.WriteLine(msg, type.ToString());
            }
            catch (Exception)
            {
                // Logging never throws into its caller.
            }
        }
    }
}
