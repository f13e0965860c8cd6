namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    using ElveRo.CALLAREL.Utils.Logging;

    /// <summary>
    /// Policy to create RemoteUnits, be it one with no channel,
    /// or one *with* a channel.
    /// </summary>
    public interface IRemoteUnitFactory : ILoggable
    {
        /// <summary>
        /// The overloads build a unit from a connected channel or from a matcher alone.
        /// </summary>
        IRemoteUnit CreateRemoteUnit(IChannel channel);

        IRemoteUnit CreateRemoteUnit(IChannelMatcher matcher);
    }
}
