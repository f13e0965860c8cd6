namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    /// <summary>
    /// Manages and decouples any relationship with a socket server (ISocketListener).
    /// 
    /// May remove one or more remote units as needed.
    /// </summary>
    public interface IChannelManager
    {
        /// <summary>
        /// Raised with the channel concerned and a ChannelState.
        /// </summary>
        event ChannelChangedHandler ChannelChanged;

        /// <summary>
        /// Default ChannelSettings are set and read back through this pair.
        /// </summary>
        void SetDefaultSettings(ChannelSettings cs);

        ChannelSettings GetDefaultSettings();

        IRemoteUnitFactory RemoteUnitFactory { get; set; }

        /// <summary>
        /// Takes an IChannelMatcher, which answers IsMatch for each channel.
        /// </summary>
        IChannelMatcher ChannelValidator { get; set; }

        IChannel[] AllReadyChannels { get; }

        /// <summary>
        /// Channels are added one at a time; units are tracked separately through AddRemoteUnit and
        /// RemoveRemoteUnit.
        /// </summary>
        void AddChannel(IChannel channel);

        /// <summary>
        /// Returns true if new unit was added, and false if it already existed.
        /// </summary>
        bool AddRemoteUnit(IRemoteUnit unit);

        /// <summary>
        /// Returns true if unit removed, false if unit not found.
        /// </summary>
        bool RemoveRemoteUnit(IRemoteUnit unit);

        /// <summary>
        /// Get a remote unit by matching on hostname, etc.
        /// </summary>
        IRemoteUnit GetRemoteUnit(IChannelMatcher matcher);

        /// <summary>
        /// Get a snapshot of all remote units currently managed.
        /// </summary>
        IRemoteUnit[] GetRemoteUnits();

        /// <summary>
        /// Closes all channels and removes all remote units.
        /// </summary>
        void CloseAll();
    }
}
