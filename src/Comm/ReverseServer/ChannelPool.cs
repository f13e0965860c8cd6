namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Thread-safe set of channels. A channel that is already Error or Closed is not taken in,
    /// and a held channel is dropped as soon as its StateChanged reports Error or Closed.
    /// </summary>
    internal class ChannelPool
    {
        private readonly object syncRoot = new object();
        private readonly List<IChannel> channels = new List<IChannel>();

        public int Count
        {
            get { lock (syncRoot) return channels.Count; }
        }

        public void Add(IChannel channel)
        {
            if (channel == null)
                throw new ArgumentNullException("channel");

            lock (syncRoot)
            {
                if (channels.Contains(channel))
                    return;
                channels.Add(channel);
            }
            channel.StateChanged += OnStateChanged;

            // Checked after subscribing, so a channel closing meanwhile is dropped either here or
            // by OnStateChanged.
            if (IsFinal(channel.State))
                Remove(channel);
        }

        public bool Contains(IChannel channel)
        {
            lock (syncRoot) return channels.Contains(channel);
        }

        /// <summary>
        /// A snapshot, in the order the channels were added.
        /// </summary>
        public IChannel[] ToArray()
        {
            lock (syncRoot) return channels.ToArray();
        }

        public bool Remove(IChannel channel)
        {
            bool removed;
            lock (syncRoot)
                removed = channels.Remove(channel);
            if (removed)
                channel.StateChanged -= OnStateChanged;
            return removed;
        }

        /// <summary>
        /// Lets chooser pick one of the channels, removes it and returns it; null when the pool is
        /// empty or the chooser picks none of them.
        /// </summary>
        public IChannel Remove(IChannelChooser chooser)
        {
            if (chooser == null)
                throw new ArgumentNullException("chooser");

            IChannel channel;
            lock (syncRoot)
            {
                channel = chooser.Choose(channels.ToArray());
                if (channel == null || !channels.Remove(channel))
                    return null;
            }
            channel.StateChanged -= OnStateChanged;
            return channel;
        }

        private void OnStateChanged(IChannel sender, ChannelState state)
        {
            if (IsFinal(state))
                Remove(sender);
        }

        private static bool IsFinal(ChannelState state)
        {
            return state == ChannelState.Error || state == ChannelState.Closed;
        }
    }
}
