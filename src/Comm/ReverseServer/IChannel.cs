namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    using System;
    using System.Collections.Specialized;
    using System.IO;
    using ElveRo.CALLAREL.Utils.Logging;

    /// <summary>
    /// One device connection held by the reverse server; ILoggable lets it be logged.
    /// </summary>
    public interface IChannel : ILoggable
    {
        event ChannelStateChangedHandler StateChanged;
        
        int ID { get; }

        /// <summary>
        /// Subscribe to StateChanged to be notified when this value changes.
        /// </summary>
        ChannelState State { get; }

        string ErrorMessage { get; }

        NameValueCollection Properties { get; }

        DateTime ConnectTime { get; }

        ChannelSettings CurrentSettings { get; }

        bool HasChannelProvidedSettings { get; }

        ChannelSettings ChannelProvidedSettings { get; }

        bool IsAlive { get; }

        void ApplySettings(ChannelSettings settings);
        
        // No need to dispose of stream (it is a snapshot) and always return a new instance.
        Stream GetStream();

        void Close();
    }
}
