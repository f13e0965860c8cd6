namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    /// <summary>
    /// Provides settings for channels based on other criteria (currently just hostname). That is,
    /// from a channel to its ChannelSettings.
    /// </summary>
    public interface ISettingsManager
    {
        void SetDefaultSettings(ChannelSettings settings);

        /// <summary>
        /// Settings are keyed by an IChannelMatcher; ClearChannelSettings takes the same matcher.
        /// </summary>
        void SetChannelSettings(IChannelMatcher criteria, ChannelSettings settings);

        void ClearChannelSettings(IChannelMatcher criteria);

        ChannelSettings GetSettingsForChannel(IChannel channel);

        void ManageChannel(IChannel channel);

        // No-op if channel not found.
        IChannel UnManageChannel(IChannel channel);
    }
}
