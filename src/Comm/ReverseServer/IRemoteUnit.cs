namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    using System;

    /// <summary>
    /// A device identified by its Matcher, which may hold several channels over time. Connect times
    /// survive CloseAll, which closes channels only.
    /// </summary>
    public interface IRemoteUnit
    {
        /// <summary>
        /// See the Unit returned by IChannel.ChannelProvidedSettings. This 
        /// is the same concept as IRemoteUnitFactory.UseChannelProvidedSettingsIfAvailable.
        /// </summary>
        bool UseChannelProvidedSettingsIfAvailable { get; set; }

        IChannelMatcher Matcher { get; }

        /// <summary>
        /// Nullable, so a unit that has not had a channel yet can report no time.
        /// </summary>
        DateTime? FirstChannelConnectTime { get; }

        DateTime? LastChannelConnectTime { get; }

        DateTime? LastChannelDisconnectTime { get; }

        int ReadyChannelCount { get; }

        int TotalChannelCount { get; }

        /// <summary>
        /// SetSpecificSettings and ClearSpecificSettings work as a pair on the settings of this
        /// unit.
        /// </summary>
        void SetSpecificSettings(ChannelSettings settings);

        void ClearSpecificSettings();

        void AddChannel(IChannel channel);

        /// <summary>
        /// If more than one channel is available with the background thread running, there is
        /// a race condition between CheckChannels, which is trying to close old/timed out channels,
        /// and the client, who wants access to a channel for its connection. To avoid this and
        /// to keep the client from having to retry, mark the channel as IsInUse when the client
        /// requests it.
        /// </summary>
        IChannel GetChannelExclusively();

        /// <summary>
        /// The opposite of GetChannelExclusively. Mark the channel as not being in use and
        /// let the system handle its state.
        /// </summary>
        void ReturnChannel(IChannel channel);

        /// <summary>
        /// Meant to close all open/running channels *only*. Do not clear out unit info like
        /// FirstChannelConnectTime.
        /// </summary>
        void CloseAll();
    }
}
