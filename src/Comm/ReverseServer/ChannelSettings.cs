namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    using System;

    /// <summary>
    /// The settings a channel is given. Channels keep the instance they are given, so a change to
    /// it reaches every channel holding it.
    /// </summary>
    public class ChannelSettings
    {
        /// <summary>
        /// Raised with this instance after ApplySettings has taken over another's values.
        /// </summary>
        public event ChannelSettingsChangedHandler Changed;

        private int idleTimeout;

        public ChannelSettings()
        {
        }

        /// <summary>
        /// Milliseconds a ready channel may stay idle before it counts as timed out; 0 for no
        /// limit.
        /// </summary>
        public int IdleTimeout
        {
            get { return idleTimeout; }
            set { idleTimeout = value; }
        }

        /// <summary>
        /// Takes over the values of settings and raises Changed.
        /// </summary>
        public void ApplySettings(ChannelSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");

            idleTimeout = settings.idleTimeout;

            ChannelSettingsChangedHandler h = Changed;
            if (h != null)
                h(this);
        }

        public override string ToString()
        {
            return "IdleTimeout=" + idleTimeout + "ms";
        }
    }
}
