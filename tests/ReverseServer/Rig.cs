/*
 * Supplies the reverse-server tests with a matcher keyed on remote address, a unit factory, a
 * channel that offers its own settings, and the Rig. The Rig ties a ChannelManager to a loopback
 * SocketListener. It records every ChannelChanged event under a lock, because the events arrive on
 * other threads, and DialChannel and WaitClosed poll that record through Until. Dispose stops the
 * listener, then closes the manager's channels and units, then the devices.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading;
using ElveRo.CALLAREL.Utils.Comm.ReverseServer;
using ElveRo.CALLAREL.Utils.Stubs;
using Xunit;

namespace ElveRo.CALLAREL.Utils.Tests.ReverseServer
{
    /// <summary>
    /// A caller's matcher: units told apart by the remote host.
    /// </summary>
    internal class HostMatcher : IChannelMatcher
    {
        private readonly string host;

        public HostMatcher(string host)
        {
            this.host = host;
        }

        public bool IsMatch(IChannel channel)
        {
            // A channel without a RemoteAddress property yields null from the collection and so
            // never matches.
            return channel.Properties["RemoteAddress"] == host;
        }

        /// <summary>
        /// Equality by host lets the manager treat two matchers for one address as the same unit
        /// and find a unit by a fresh matcher.
        /// </summary>
        public override bool Equals(object obj)
        {
            HostMatcher other = obj as HostMatcher;
            return other != null && other.host == host;
        }

        public override int GetHashCode()
        {
            return host.GetHashCode();
        }
    }

    /// <summary>
    /// A caller's unit factory: one unit a host, on the manager's default settings.
    /// </summary>
    internal class UnitFactory : IRemoteUnitFactory
    {
        private readonly IChannelManager manager;

        public UnitFactory(IChannelManager manager)
        {
            this.manager = manager;
        }

        public IRemoteUnit CreateRemoteUnit(IChannel channel)
        {
            // Keys the new unit on the dialling channel's address, so later channels from that
            // address match it.
            return CreateRemoteUnit(new HostMatcher(channel.Properties["RemoteAddress"]));
        }

        public IRemoteUnit CreateRemoteUnit(IChannelMatcher matcher)
        {
            // The unit starts from the manager's defaults as they are when it is created.
            return new RemoteUnit(matcher, manager.GetDefaultSettings());
        }
    }

    /// <summary>
    /// A channel that brings its own settings, which no channel of the library does.
    /// </summary>
    internal class ProvidingChannel : IChannel
    {
        private readonly NameValueCollection properties = new NameValueCollection();
        private readonly ChannelSettings provided;
        /// <summary>
        /// Holds whatever the unit last applied, and is null until then.
        /// </summary>
        private ChannelSettings current;

        public ProvidingChannel(ChannelSettings provided)
        {
            this.provided = provided;
            properties["RemoteAddress"] = "127.0.0.1";
        }

        /// <summary>
        /// Handlers are ignored and State is always Ready, so this channel never reports a change.
        /// </summary>
        public event ChannelStateChangedHandler StateChanged { add { } remove { } }
        public int ID { get { return 0; } }
        public ChannelState State { get { return ChannelState.Ready; } }
        public string ErrorMessage { get { return null; } }
        public NameValueCollection Properties { get { return properties; } }
        public DateTime ConnectTime { get { return DateTime.Now; } }
        public ChannelSettings CurrentSettings { get { return current; } }
        /// <summary>
        /// Always offers provided, leaving the unit to choose between those settings and its own.
        /// </summary>
        public bool HasChannelProvidedSettings { get { return true; } }
        public ChannelSettings ChannelProvidedSettings { get { return provided; } }
        public bool IsAlive { get { return true; } }
        public void ApplySettings(ChannelSettings settings) { current = settings; }
        /// <summary>
        /// This channel is never used for I/O; GetStream and Close throw.
        /// </summary>
        public Stream GetStream() { throw new NotSupportedException(); }
        public void Close() { throw new NotSupportedException(); }
    }

    /// <summary>
    /// A manager with a listener on loopback, devices that dial in to it, and the states its
    /// ChannelChanged reported.
    /// </summary>
    internal class Rig : IDisposable
    {
        public readonly ChannelManager Manager = new ChannelManager();
        public readonly SocketListener Listener;
        public readonly List<EchoDevice> Devices = new List<EchoDevice>();
        /// <summary>
        /// Every (channel, state) pair from ChannelChanged, in arrival order, guarded by locking on
        /// the list itself.
        /// </summary>
        private readonly List<KeyValuePair<IChannel, ChannelState>> changes = new List<KeyValuePair<IChannel, ChannelState>>();

        public Rig(bool withFactory)
        {
            // Subscribed before Start so that no event from the first dial is missed.
            Manager.ChannelChanged += OnChannelChanged;
            if (withFactory)
                Manager.RemoteUnitFactory = new UnitFactory(Manager);
            Listener = new SocketListener(new SocketChannelFactory(), Manager);
            // No port is set here; Dial reads the bound one back from Listener.Port.
            Listener.Address = IPAddress.Loopback;
            Listener.Start();
        }

        public static ChannelSettings Settings(int idleTimeout)
        {
            ChannelSettings cs = new ChannelSettings();
            cs.IdleTimeout = idleTimeout;
            return cs;
        }

        /// <summary>
        /// Polls cond until it holds or 15 s have passed.
        /// </summary>
        public static bool Until(Func<bool> cond)
        {
            // A deadline rather than a count of sleeps, so a slow condition still gets the full 15
            // s.
            DateTime end = DateTime.UtcNow.AddSeconds(15);
            while (!cond())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }

        public void Dial()
        {
            // Each device is kept so that Dispose can close it and tests can hang one up.
            Devices.Add(new EchoDevice(IPAddress.Loopback, Listener.Port));
        }

        /// <summary>
        /// Dials in a device and returns its channel once the manager has routed it.
        /// </summary>
        public IChannel DialChannel()
        {
            // Counts the Ready events before dialling, so that the wait below is satisfied only by
            // a new one.
            int before = States(null).Count;
            Dial();
            Assert.True(Until(delegate { return States(null).Count > before; }));
            IChannel channel;
            lock (changes)
                channel = changes.FindLast(delegate(KeyValuePair<IChannel, ChannelState> c) { return c.Value == ChannelState.Ready; }).Key;
            // A channel can be reported Ready before routing finishes. This waits until the
            // manager lists it, or until it has left Ready, for example when it was closed for
            // lack of a unit.
            Assert.True(Until(delegate { return channel.State != ChannelState.Ready || Array.IndexOf(Manager.AllReadyChannels, channel) >= 0; }));
            return channel;
        }

        /// <summary>
        /// The states ChannelChanged reported for channel, or every Ready when channel is null.
        /// </summary>
        public List<ChannelState> States(IChannel channel)
        {
            // With a null channel this collects the Ready events of all channels, which
            // DialChannel uses as an arrival counter.
            List<ChannelState> states = new List<ChannelState>();
            lock (changes)
                foreach (KeyValuePair<IChannel, ChannelState> c in changes)
                    if (c.Key == channel || (channel == null && c.Value == ChannelState.Ready))
                        states.Add(c.Value);
            return states;
        }

        public void WaitClosed(IChannel channel)
        {
            Assert.True(Until(delegate { return States(channel).Contains(ChannelState.Closed); }));
        }

        private void OnChannelChanged(IChannel channel, ChannelState state)
        {
            lock (changes)
                changes.Add(new KeyValuePair<IChannel, ChannelState>(channel, state));
        }

        public void Dispose()
        {
            // The listener is stopped first so that no new channel arrives while CloseAll runs.
            Listener.Stop();
            Manager.CloseAll();
            foreach (EchoDevice d in Devices)
                d.Dispose();
        }
    }
}
