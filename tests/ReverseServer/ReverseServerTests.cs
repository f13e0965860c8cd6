/*
 * Drives the reverse server end to end over loopback. Devices dial into a SocketListener, and the
 * ChannelManager routes each Ready channel to a RemoteUnit whose matcher accepts it. Failing that,
 * it goes to a unit made by the RemoteUnitFactory, or else it is closed. Most tests build a Rig,
 * whose devices open real sockets and whose recorded ChannelChanged events let a test wait for the
 * asynchronous routing. The tests cover unit uniqueness and lookup, validation, settings
 * precedence, the idle sweep, lending and returning channels, CloseAll, and an HTTP exchange over
 * a lent channel's stream.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using ElveRo.CALLAREL.Utils.Comm.HttpClient;
using ElveRo.CALLAREL.Utils.Comm.ReverseServer;
using Xunit;

namespace ElveRo.CALLAREL.Utils.Tests.ReverseServer
{
    public class ReverseServerTests
    {
        [Fact]
        public void DeviceDialsIn_BecomesReadyChannelOfManager_UntilListenerStops()
        {
            using (Rig rig = new Rig(true))
            {
                // The Rig sets no port, so a nonzero Port shows the listener has bound one.
                Assert.NotEqual(0, rig.Listener.Port);
                IChannel ch = rig.DialChannel();
                Assert.IsType<SocketChannel>(ch);
                Assert.Equal(ChannelState.Ready, ch.State);
                Assert.True(ch.IsAlive);
                // The socket channel records the peer's IP under RemoteAddress, the key
                // HostMatcher compares.
                Assert.Equal("127.0.0.1", ch.Properties["RemoteAddress"]);
                // With a factory in the Rig, the channel went to a newly made unit and is the
                // manager's only ready channel.
                Assert.Equal(new IChannel[] { ch }, rig.Manager.AllReadyChannels);

                // Stopping the listener refuses new dials but leaves the existing channel Ready.
                rig.Listener.Stop();
                Assert.Throws<SocketException>(delegate { rig.Dial(); });
                Assert.Equal(ChannelState.Ready, ch.State);
            }
        }

        [Fact]
        public void ReadyChannel_GoesToMatchingUnit_ElseFactoryUnit_ElseIsClosed()
        {
            using (Rig rig = new Rig(false))
            {
                // This Rig has no factory, so only these two units can take channels.
                RemoteUnit other = new RemoteUnit(new HostMatcher("10.0.0.1"), rig.Manager.GetDefaultSettings());
                RemoteUnit local = new RemoteUnit(new HostMatcher("127.0.0.1"), rig.Manager.GetDefaultSettings());
                rig.Manager.AddRemoteUnit(other);
                rig.Manager.AddRemoteUnit(local);
                IChannel ch = rig.DialChannel();
                Assert.Equal(0, other.TotalChannelCount);
                Assert.Same(ch, local.GetChannelExclusively());

                // With no matching unit and no factory, the next channel is reported Ready and
                // then closed.
                rig.Manager.RemoveRemoteUnit(local);
                IChannel unmatched = rig.DialChannel();
                rig.WaitClosed(unmatched);
                Assert.Equal(new ChannelState[] { ChannelState.Ready, ChannelState.Closed }, rig.States(unmatched));
                // The refused channel never joins AllReadyChannels, while ch is still listed even
                // though local, the unit that held it, was removed.
                Assert.Equal(new IChannel[] { ch }, rig.Manager.AllReadyChannels);

                rig.Manager.RemoteUnitFactory = new UnitFactory(rig.Manager);
                IChannel made = rig.DialChannel();
                // Found through an equal but separate HostMatcher, which works because HostMatcher
                // overrides Equals.
                IRemoteUnit unit = rig.Manager.GetRemoteUnit(new HostMatcher("127.0.0.1"));
                Assert.NotSame(local, unit);
                Assert.Same(made, unit.GetChannelExclusively());
                // Only Ready was reported, because the factory-made unit kept the channel open.
                Assert.Equal(new ChannelState[] { ChannelState.Ready }, rig.States(made));
            }
        }

        [Fact]
        public void Validator_ClosesFailingChannels_AlsoWhenANewOneIsSet()
        {
            using (Rig rig = new Rig(true))
            {
                rig.Manager.ChannelValidator = new HostMatcher("10.0.0.1");
                IChannel refused = rig.DialChannel();
                rig.WaitClosed(refused);
                Assert.Empty(rig.Manager.GetRemoteUnits());

                // Setting null turns validation off.
                rig.Manager.ChannelValidator = null;
                IChannel ch = rig.DialChannel();
                Assert.Equal(ChannelState.Ready, ch.State);
                // Setting a validator re-checks the channels already held, with no wait before the
                // asserts. One that passes stays Ready; one that fails is closed at once and
                // leaves AllReadyChannels.
                rig.Manager.ChannelValidator = new HostMatcher("127.0.0.1");
                Assert.Equal(ChannelState.Ready, ch.State);
                rig.Manager.ChannelValidator = new HostMatcher("10.0.0.1");
                Assert.Equal(ChannelState.Closed, ch.State);
                Assert.Empty(rig.Manager.AllReadyChannels);
            }
        }

        [Fact]
        public void RemoteUnits_AreUniqueByMatcher_FoundByMatcher_Removed()
        {
            // Unit bookkeeping needs no listener or channels, so no Rig is built.
            ChannelManager manager = new ChannelManager();
            RemoteUnit a = new RemoteUnit(new HostMatcher("10.0.0.1"), manager.GetDefaultSettings());
            RemoteUnit b = new RemoteUnit(new HostMatcher("10.0.0.2"), manager.GetDefaultSettings());
            Assert.True(manager.AddRemoteUnit(a));
            Assert.True(manager.AddRemoteUnit(b));
            // Uniqueness is by matcher equality, so both the same instance and a new unit with an
            // equal matcher are refused with false.
            Assert.False(manager.AddRemoteUnit(a));
            Assert.False(manager.AddRemoteUnit(new RemoteUnit(new HostMatcher("10.0.0.1"), manager.GetDefaultSettings())));
            Assert.Same(b, manager.GetRemoteUnit(new HostMatcher("10.0.0.2")));
            // GetRemoteUnits keeps the order in which units were added.
            Assert.Equal(new IRemoteUnit[] { a, b }, manager.GetRemoteUnits());

            Assert.True(manager.RemoveRemoteUnit(a));
            // Removing an absent unit returns false rather than throwing.
            Assert.False(manager.RemoveRemoteUnit(a));
            Assert.Null(manager.GetRemoteUnit(new HostMatcher("10.0.0.1")));
            Assert.Equal(new IRemoteUnit[] { b }, manager.GetRemoteUnits());
        }

        [Fact]
        public void Settings_DefaultsReachChannels_SpecificAndChannelProvidedWin()
        {
            using (Rig rig = new Rig(true))
            {
                IChannel ch = rig.DialChannel();
                IRemoteUnit unit = rig.Manager.GetRemoteUnits()[0];
                // own brings provided settings of 1000, which are used only once the unit allows
                // channel-provided settings.
                ProvidingChannel own = new ProvidingChannel(Rig.Settings(1000));
                unit.AddChannel(own);
                // New defaults are pushed to the existing channels of a unit without specific
                // settings, including a channel added by hand.
                rig.Manager.SetDefaultSettings(Rig.Settings(5000));
                Assert.Equal(5000, ch.CurrentSettings.IdleTimeout);
                Assert.Equal(5000, own.CurrentSettings.IdleTimeout);

                // Precedence: with provided settings allowed and specific settings set, the later
                // default of 9000 changes neither channel. ch takes the unit's 7000, and own takes
                // its own 1000.
                unit.UseChannelProvidedSettingsIfAvailable = true;
                unit.SetSpecificSettings(Rig.Settings(7000));
                rig.Manager.SetDefaultSettings(Rig.Settings(9000));
                Assert.Equal(7000, ch.CurrentSettings.IdleTimeout);
                Assert.Equal(1000, own.CurrentSettings.IdleTimeout);

                // Clearing the flag reapplies at once, and own falls back to the unit's specific
                // 7000.
                unit.UseChannelProvidedSettingsIfAvailable = false;
                Assert.Equal(7000, own.CurrentSettings.IdleTimeout);
                // Clearing the specific settings drops both channels to the current default of
                // 9000.
                unit.ClearSpecificSettings();
                Assert.Equal(9000, ch.CurrentSettings.IdleTimeout);
                Assert.Equal(9000, own.CurrentSettings.IdleTimeout);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Sweep_ClosesIdleOrHungUpReadyChannels_NeverALentOne(bool hangUp)
        {
            using (Rig rig = new Rig(true))
            {
                // lent is dialled first and held out on loan during the sweep.
                IChannel lent = rig.DialChannel();
                IRemoteUnit unit = rig.Manager.GetRemoteUnits()[0];
                Assert.Same(lent, unit.GetChannelExclusively());
                IChannel idle = rig.DialChannel();
                // Either branch makes idle eligible for the sweep. Disposing both devices hangs up
                // both sockets, while a 200 ms idle timeout expires both channels.
                if (hangUp)
                {
                    rig.Devices[0].Dispose();
                    rig.Devices[1].Dispose();
                }
                else
                {
                    rig.Manager.SetDefaultSettings(Rig.Settings(200));
                }

                // The lent channel comes first in the sweep, so it would be closed by now.
                rig.WaitClosed(idle);
                Assert.Equal(ChannelState.Ready, lent.State);
                // Once returned, lent is no longer protected, and a later sweep closes it too.
                unit.ReturnChannel(lent);
                rig.WaitClosed(lent);
                Assert.Empty(rig.Manager.AllReadyChannels);
            }
        }

        [Fact]
        public void Unit_LendsEachIdleChannelOnce_TakesItBack_KeepsTimes()
        {
            using (Rig rig = new Rig(true))
            {
                IChannel first = rig.DialChannel();
                IChannel second = rig.DialChannel();
                IRemoteUnit unit = rig.Manager.GetRemoteUnits()[0];
                // The unit tracks the first and last connect times of its channels, and no
                // disconnect has happened yet.
                Assert.Equal(first.ConnectTime, unit.FirstChannelConnectTime);
                Assert.Equal(second.ConnectTime, unit.LastChannelConnectTime);
                Assert.Null(unit.LastChannelDisconnectTime);

                // Channels are lent in connect order, each at most once until it is returned. With
                // both out, the call returns null.
                Assert.Same(first, unit.GetChannelExclusively());
                Assert.Same(second, unit.GetChannelExclusively());
                Assert.Null(unit.GetChannelExclusively());
                // Lent channels count in TotalChannelCount but not in ReadyChannelCount.
                Assert.Equal(0, unit.ReadyChannelCount);
                Assert.Equal(2, unit.TotalChannelCount);
                unit.ReturnChannel(first);
                Assert.Same(first, unit.GetChannelExclusively());

                RemoteUnit stranger = new RemoteUnit(new HostMatcher("127.0.0.1"), rig.Manager.GetDefaultSettings());
                // A unit takes back only its own channels; first belongs to unit, not to this
                // stranger with an equal matcher.
                Assert.Throws<InvalidOperationException>(delegate { stranger.ReturnChannel(first); });

                // A channel closed while lent is taken back, but not lent again.
                second.Close();
                unit.ReturnChannel(second);
                Assert.NotNull(unit.LastChannelDisconnectTime);
                // The closed channel is dropped from the unit, leaving first, still on loan, as
                // its only channel.
                Assert.Equal(1, unit.TotalChannelCount);
                Assert.Equal(0, unit.ReadyChannelCount);
                // Marking the closed channel in use through IUsable is refused.
                Assert.Throws<InvalidOperationException>(delegate { ((IUsable)second).IsInUse = true; });
            }
        }

        [Fact]
        public void CloseAll_OnUnitClosesItsChannels_OnManagerEveryChannelAndUnit()
        {
            using (Rig rig = new Rig(true))
            {
                IChannel lent = rig.DialChannel();
                IChannel idle = rig.DialChannel();
                IRemoteUnit unit = rig.Manager.GetRemoteUnits()[0];
                // One channel is lent first, to show that CloseAll closes lent channels too.
                unit.GetChannelExclusively();
                unit.CloseAll();
                Assert.Equal(ChannelState.Closed, lent.State);
                Assert.Equal(ChannelState.Closed, idle.State);
                // A unit's CloseAll keeps the unit and its connect history; only the channels go.
                Assert.Equal(lent.ConnectTime, unit.FirstChannelConnectTime);
                Assert.Equal(0, unit.TotalChannelCount);
                Assert.Same(unit, rig.Manager.GetRemoteUnits()[0]);

                IChannel later = rig.DialChannel();
                // Unlike the unit's version, the manager's CloseAll also drops every unit.
                rig.Manager.CloseAll();
                Assert.Equal(ChannelState.Closed, later.State);
                Assert.Empty(rig.Manager.AllReadyChannels);
                Assert.Empty(rig.Manager.GetRemoteUnits());
            }
        }

        [Fact]
        public void HttpRequest_OverALentChannelsStream_GetsTheDevicesAnswer()
        {
            using (Rig rig = new Rig(true))
            {
                rig.DialChannel();
                IRemoteUnit unit = rig.Manager.GetRemoteUnits()[0];
                // The lent channel's stream carries the HTTP exchange to the device.
                IChannel channel = unit.GetChannelExclusively();
                // Twice: closing a stream leaves the channel open.
                for (int i = 0; i < 2; i++)
                {
                    using (Stream stream = channel.GetStream())
                    {
                        HttpRequest request = new HttpRequest();
                        request.Timeout = 15000;
                        request.ServerStream = stream;
                        request.Method = "POST";
                        // The device answers with the method, the path, a newline and the body, as
                        // asserted below.
                        request.Uri = "/echo/" + i;
                        request.Body = new MemoryStream(Encoding.UTF8.GetBytes("hello"));
                        IHttpResponse response = request.GetResponse();
                        Assert.Equal("200", response.StatusCode);
                        Assert.Equal("POST /echo/" + i + "\nhello", new StreamReader(response.GetNewBodyStream()).ReadToEnd());
                    }
                }
                unit.ReturnChannel(channel);
                Assert.Equal(ChannelState.Ready, channel.State);
            }
        }
    }
}
