/*
 * Collects the channels that one IChannelMatcher accepts, hands them out one at a time and keeps
 * their settings up to date. AddChannel checks a channel and puts it in both an all-channels pool
 * and a ready pool. GetChannelExclusively takes a channel from the ready pool and marks it in use;
 * ReturnChannel clears the mark and puts it back. Settings follow one order of precedence:
 * channel-provided settings when the flag is on and the channel has them, otherwise specific
 * settings, otherwise the defaults. They are reapplied to the channels whenever any of these
 * changes.
 */
#region using

using System;
using ElveRo.CALLAREL.Utils.Logging;

#endregion

namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    /// <summary>
    /// Also records connect and disconnect times for the unit as a whole, and prefixes every log
    /// line with the matcher's text.
    /// </summary>
    public class RemoteUnit : ALoggable, IRemoteUnit
    {       
        private readonly IChannelMatcher matcher;
        /// <summary>
        /// Holds the channels GetChannelExclusively can hand out. A channel leaves this pool when
        /// taken and rejoins it on ReturnChannel.
        /// </summary>
        private readonly ChannelPool readyChannelPool = new ChannelPool();
        /// <summary>
        /// Nothing in this class removes from this pool, so TotalChannelCount counts every channel
        /// ever added, whether it is ready, taken or no longer Ready.
        /// </summary>
        private readonly ChannelPool allChannelPool = new ChannelPool();
        /// <summary>
        /// Null means no override. While set, these settings win over defaultSettings for every
        /// channel that isn't using its own settings.
        /// </summary>
        private ChannelSettings specificSettings;
        private readonly ChannelSettings defaultSettings;
        private bool useChannelProvidedSettingsIfAvailable;
        /// <summary>
        /// Set from the first added channel's ConnectTime and never reset by this class.
        /// </summary>
        private DateTime? firstChannelConnectTime;
        private DateTime? lastChannelConnectTime;
        /// <summary>
        /// Taken from the local clock (DateTime.Now), not from the channel, when a channel reports
        /// any state other than Ready.
        /// </summary>
        private DateTime? lastChannelDisconnectTime;

        public RemoteUnit(IChannelMatcher criteria, ChannelSettings defaultSettings)
        {
            if (criteria == null) throw new ArgumentNullException("criteria");
            if (defaultSettings == null) throw new ArgumentNullException("defaultSettings");

            matcher = criteria;
            this.defaultSettings = defaultSettings;
            // Lets later changes to the shared defaults reach the channels through
            // DefaultSettingsChanged.
            this.defaultSettings.Changed += DefaultSettingsChanged;
        }

        public bool UseChannelProvidedSettingsIfAvailable
        {
            get
            {
                return useChannelProvidedSettingsIfAvailable;
            }
            set
            {
                // Setting the same value returns early, so no settings are reapplied.
                if (value == useChannelProvidedSettingsIfAvailable) return;

                // Stored before the reapply below, because ApplySettingsToAllChannels reads this
                // field to decide which channels to skip.
                useChannelProvidedSettingsIfAvailable = value;
                Log(LogMessageType.Debug, "Settings UseChannelProvidedSettings to: {0}", value);

                // Loop through all of the channels and check if they have specific settings.
                if (useChannelProvidedSettingsIfAvailable)
                {
                    // When the flag turns on, only channels that carry their own settings are
                    // touched; the rest keep the settings they already have.
                    foreach (IChannel channel in allChannelPool.ToArray())
                    {
                        if (!channel.HasChannelProvidedSettings) continue;

                        channel.ApplySettings(channel.ChannelProvidedSettings);
                    }
                }
                else
                {
                    // When the flag turns off, every channel gets the specific settings if set,
                    // else the defaults. The field is already false here, so no channel is
                    // skipped.
                    if (specificSettings != null) ApplySettingsToAllChannels(specificSettings);
                    else ApplySettingsToAllChannels(defaultSettings);
                }
            }
        }

        public IChannelMatcher Matcher
        {
            get { return matcher; }
        }

        public DateTime? FirstChannelConnectTime
        {
            get
            {
                return firstChannelConnectTime;
            }
        }

        public DateTime? LastChannelConnectTime
        {
            get
            {
                return lastChannelConnectTime;
            }
        }

        public DateTime? LastChannelDisconnectTime
        {
            get
            {
                return lastChannelDisconnectTime;
            }
        }

        public int ReadyChannelCount
        {
            get { return readyChannelPool.Count; }
        }

        public int TotalChannelCount
        {
            get { return allChannelPool.Count; }
        }

        public void SetSpecificSettings(ChannelSettings settings)
        {
            // Stored before applying, so later AddChannel calls use it and DefaultSettingsChanged
            // stops overwriting the channels.
            specificSettings = settings;
            ApplySettingsToAllChannels(settings);
            Log(LogMessageType.Debug, "Set SpecificSettings {0} to {1} channels.", settings, TotalChannelCount);
        }

        public void ClearSpecificSettings()
        {
            specificSettings = null;
            ApplySettingsToAllChannels(defaultSettings);
            Log(LogMessageType.Debug, "Cleared SpecificSettings.");
        }

        public void AddChannel(IChannel channel)
        {
            // Checks run before anything is registered, so a rejected channel leaves no
            // subscription and no pool entry.
            if (channel == null) throw new ArgumentNullException();
            if (channel.State == ChannelState.Initializing) 
                throw new InvalidOperationException("A channel cannot be added to a RemoteUnit until initialization is done.");
            if (!matcher.IsMatch(channel))
                throw new InvalidOperationException("The channel does not belong to this RemoteUnit.");

            // Subscribes first, then calls the handler directly with the current state. A channel
            // already past Ready is unsubscribed at once and its arrival counts as a disconnect.
            channel.StateChanged += ChannelStateChanged;
            ChannelStateChanged(channel, channel.State);

            // The channel joins the ready pool whatever its state.
            readyChannelPool.Add(channel);
            allChannelPool.Add(channel);

            // Example: with channels added at t1 and then t2, the first connect time stays t1 and
            // the last becomes t2.
            if (!firstChannelConnectTime.HasValue) firstChannelConnectTime = channel.ConnectTime;
            lastChannelConnectTime = channel.ConnectTime;
            // Example: with the flag on, a channel with its own settings uses them even when
            // specific settings exist. With the flag off, specific settings beat the defaults.
            if (useChannelProvidedSettingsIfAvailable && channel.HasChannelProvidedSettings)
            {
                channel.ApplySettings(channel.ChannelProvidedSettings);
            }
            else
            {
                if (specificSettings != null) channel.ApplySettings(specificSettings);
                else channel.ApplySettings(defaultSettings);
            }

            Log(LogMessageType.Debug, "Added new channel {0} Total/Ready channel count: {1}/{2}.",
                channel, TotalChannelCount, ReadyChannelCount);
        }

        /// <summary>
        /// Ignores Ready. On the first other state it unsubscribes itself, so later changes of that
        /// channel are not recorded. The channel stays in both pools.
        /// </summary>
        private void ChannelStateChanged(IChannel sender, ChannelState state)
        {       
            if (state == ChannelState.Ready) return;
            sender.StateChanged -= ChannelStateChanged;

            lastChannelDisconnectTime = DateTime.Now;
        }

        /// <summary>
        /// Returns null when the ready pool yields no channel that can be marked in use.
        /// </summary>
        public IChannel GetChannelExclusively()
        {
            IChannel channel;

            //Attempt to remove channel of ready pool
            do
            {
                // FirstInListChannelChooser decides which channel Remove takes. A null result ends
                // the loop and is returned.
                channel = readyChannelPool.Remove(FirstInListChannelChooser.Instance);
                if(channel != null)
                {
                    try
                    {
                        ((IUsable)channel).IsInUse = true;
                    }
                    catch
                    {
                        Log(LogMessageType.Trace, "GetChannelExclusively {0} failed to set in use flag.", channel);
                        // Jumps to the while test, which passes because channel is non-null, so
                        // another channel is taken. The failed channel is not put back in the
                        // ready pool.
                        continue;
                    }
                    break;
                }
               
            } while (channel != null);

            Log(LogMessageType.Trace, "GetChannelExclusively {0}. Total/Ready count: {1}/{2}.", 
                channel, TotalChannelCount, ReadyChannelCount);
            return channel;
        }

        public void ReturnChannel(IChannel channel)
        {
            // A channel missing from allChannelPool is rejected only while its state is Ready; in
            // any other state it passes this check.
            if (!allChannelPool.Contains(channel) && channel.State == ChannelState.Ready)
            {
                Log(LogMessageType.Error, "Trying to return a channel '{0}' that was never added to this unit.", channel);
                throw new InvalidOperationException("Channel was not added to this unit by AddChannel().");
            }

            Log(LogMessageType.Trace, "ReturnChannel {0}. Total/Ready count: {1}/{2}.",
                channel, TotalChannelCount, ReadyChannelCount);

            ((IUsable)channel).IsInUse = false;
            // IsInUse is cleared on the line above before the channel rejoins the ready pool, the
            // reverse of GetChannelExclusively, which removes a channel first and then sets the
            // flag.
            readyChannelPool.Add(channel);
        }

        /// <summary>
        /// Handles defaultSettings.Changed. While specific settings are set, changes to the
        /// defaults are not applied; ClearSpecificSettings applies the current defaults later.
        /// </summary>
        private void DefaultSettingsChanged(ChannelSettings channelSettings)
        {
            if (specificSettings == null)
            {
                Log(LogMessageType.Trace, "Defaultsetting changed. Applying to all channels.");
                ApplySettingsToAllChannels(channelSettings);
            }
        }

        /// <summary>
        /// Every bulk settings path goes through here. A channel is skipped only when the flag is
        /// on and it has its own settings. Example: with the flag on, channel A (own settings) and
        /// channel B (none), only B receives settings.
        /// </summary>
        private void ApplySettingsToAllChannels(ChannelSettings settings)
        {
            foreach (IChannel channel in allChannelPool.ToArray())
            {
                if (!useChannelProvidedSettingsIfAvailable || !channel.HasChannelProvidedSettings)
                    channel.ApplySettings(settings);
            }
        }

        /// <summary>
        /// Closes every added channel, ready or taken. Pools and counts are left as they were.
        /// </summary>
        public void CloseAll()
        {
            foreach (IChannel channel in allChannelPool.ToArray())
                channel.Close();
        }

        /// <summary>
        /// Example: a matcher whose text is X turns "Cleared SpecificSettings." into "RemoteUnit
        /// X&gt; Cleared SpecificSettings.".
        /// </summary>
        protected override void Log(LogMessageType type, string fmtMsg, params object[] objects)
        {
            base.Log(type, "RemoteUnit " + matcher + "> " + fmtMsg, objects);
        }
    }
}
