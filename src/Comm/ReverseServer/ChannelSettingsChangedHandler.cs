namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    /// <summary>
    /// Signature of ChannelSettings.Changed: the settings that were changed.
    /// </summary>
    public delegate void ChannelSettingsChangedHandler(ChannelSettings settings);
}
