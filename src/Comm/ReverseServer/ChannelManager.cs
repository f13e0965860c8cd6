/*
 * Tracks channels from the moment they are added until they become ready, then hands each ready
 * channel to a remote unit found by matcher or made by the factory, closing channels that fail the
 * validator or find no unit. AddChannel puts a channel in the initializing pool, subscribes to its
 * state changes and replays its current state. OnStateChanged moves a channel to the ready pool on
 * Ready and unsubscribes on Error or Closed. A one-second timer closes ready channels that report
 * not alive. The pools, the unit list and the validator share one lock; the validator setter, the
 * timer and CloseAll call Close outside it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ElveRo.CALLAREL.Utils.Logging;
namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
	public class ChannelManager : ALoggable, IChannelManager
	{
		public event ChannelChangedHandler ChannelChanged;
		/// <summary>
		/// Fires OnTimerTick on a thread-pool thread; keeping the Timer in a field keeps it from
		/// being collected while the manager lives.
		/// </summary>
		private readonly Timer secondTicker;
		
		/// <summary>
		/// While null, OnStateChanged lets every Ready channel through to unit assignment.
		/// </summary>
		private IChannelMatcher channelValidator;
		private IRemoteUnitFactory remoteUnitFactory;
		/// <summary>
		/// The same instance is kept for the manager's life: SetDefaultSettings updates it through
		/// ApplySettings instead of replacing it, so GetDefaultSettings always returns this object.
		/// </summary>
		private readonly ChannelSettings defaultSettings;
		private readonly Object locker = new Object();
		
		//Lists of currently known channels.
		private readonly ChannelPool initializingChannels = new ChannelPool();
		private readonly ChannelPool readyChannels = new ChannelPool();
		/// <summary>
		/// AddRemoteUnit rejects a unit whose Matcher equals an existing one, but
		/// GetOrCreateUnitForChannel adds factory-made units without that check.
		/// </summary>
		private readonly List<IRemoteUnit> remoteUnits = new List<IRemoteUnit>();
		
		public ChannelManager()
		{
			// First tick after 1000 ms, then one every 1000 ms.
			secondTicker = new Timer(new TimerCallback(OnTimerTick), null, 1000, 1000);
			defaultSettings = new ChannelSettings();
		}

		public IRemoteUnitFactory RemoteUnitFactory 
		{ 
			get { return remoteUnitFactory; } 
			set { remoteUnitFactory = value; }
		}
		
		public IChannelMatcher ChannelValidator 
		{ 
			get { return channelValidator; } 
			set 
			{ 
				List<IChannel> channelsToClose = new List<IChannel>();
				Log(LogMessageType.Trace, "Setting new validator.");
			    
				// Only ready channels are checked against the new validator; channels still
				// initializing meet it when they reach Ready.
				lock(locker)
				{    
					channelValidator = value;
					if(channelValidator != null)
					{
						foreach(IChannel c in readyChannels.ToArray())
						{
							if(!channelValidator.IsMatch(c))
							{
								Log(LogMessageType.Debug, "Channel '#{0}' did not pass new validator. Channel will be closed.", c.ID);
								channelsToClose.Add(c);
							}
						}
					}
				}
						
				// Closing runs after the lock is released, so each channel's own state-change
				// handling runs without the manager's lock held.
				foreach(IChannel c in channelsToClose)
					c.Close();
			}
		}

		internal IChannel[] ChannelsInInitState 
		{ 
			get {
				return initializingChannels.ToArray(); 
			} 
		}
    

		public void SetDefaultSettings(ChannelSettings cs)
		{
			if(cs == null)
				throw new ArgumentNullException("cs");
						
			Log(LogMessageType.Trace, "Setting default settings to: {0}.", cs);
			defaultSettings.ApplySettings(cs);
		}
    
		public ChannelSettings GetDefaultSettings()
		{
			return defaultSettings;
		}

		public IChannel[] AllReadyChannels 
		{ 
			get { return readyChannels.ToArray(); }
		}

		public void AddChannel(IChannel channel)
		{
			if(channel == null)
				throw new ArgumentNullException("channel");
			
			Log(LogMessageType.Trace, "AddChannel called. Channel #{0}, state: {1}.",
			         channel.ID,
			         channel.State);
			channel.ApplySettings(defaultSettings);
			lock(locker)
			{
				// A channel already in either pool is ignored, so adding it twice doesn't
				// subscribe the handler twice.
				if(initializingChannels.Contains(channel) || readyChannels.Contains(channel))
					return; // --------------------------------------------------------- EARLY EXIT
						
				initializingChannels.Add(channel);
			}
			channel.ApplySettings(defaultSettings);
			channel.StateChanged += OnStateChanged;
			// Replays the current state: a channel that is already Ready when handed in raises no
			// later Ready event, so without this it would stay in the initializing pool.
			OnStateChanged(channel, channel.State);
		}
    
		public void CloseAll()
		{			
			Log(LogMessageType.Trace, "CloseAll called.");
			
			// Snapshots are closed so the pools can change while channels close.
			foreach(IChannel c in initializingChannels.ToArray())
				c.Close();
			foreach(IChannel c in readyChannels.ToArray())
				c.Close();
			lock(locker)
				remoteUnits.Clear();
		}

		/// <summary>
		/// Returns false for the same instance or for a unit with an equal Matcher; for example, of
		/// two units built with equal matchers, the second is rejected.
		/// </summary>
		public bool AddRemoteUnit(IRemoteUnit unit)
		{
			if(unit == null)
				throw new ArgumentNullException("unit");
						
			lock(locker)
			{
				if(remoteUnits.Contains(unit))
					return false; // ------------------------------------------ EARLY EXIT
					
				foreach(IRemoteUnit ru in remoteUnits)
					if(ru.Matcher.Equals(unit.Matcher))
					return false; // -------------------------------------- EARLY EXIT
				
				remoteUnits.Add(unit);
				Log(LogMessageType.Debug, "Added remote unit with matcher {0}.", unit.Matcher);
				return true;
			}
		}
    
		public bool RemoveRemoteUnit(IRemoteUnit unit)
		{
			if(unit == null)
				throw new ArgumentNullException("unit");
						
			bool result;
			
			lock(locker)
				result = remoteUnits.Remove(unit);
			
			if(result)
				Log(LogMessageType.Trace, "Removed remote unit with matcher {0}.", unit.Matcher);
			else
				Log(LogMessageType.Trace, "Remote unit with matcher {0}: No such unit.", unit.Matcher);
			
			return result;
		}
    

		/// <summary>
		/// Compares matchers with Equals, not IsMatch against a channel, and returns the first
		/// equal one or null.
		/// </summary>
		public IRemoteUnit GetRemoteUnit(IChannelMatcher matcher)
		{
			if(matcher == null)
				throw new ArgumentNullException("matcher");
								
			Log(LogMessageType.Trace, "GetRemoteUnit with matcher {0}.", matcher);
			
			lock(locker)
			{
				foreach(IRemoteUnit ru in remoteUnits)
				{
					if(ru.Matcher.Equals(matcher))
					{
						return ru; // -------------------------------EARLY EXIT
					}
				}
			}
			
			Log(LogMessageType.Trace, "GetRemoteUnit with matcher {0}: No such unit.", matcher);
			
			return null;
		}
    

    
		public IRemoteUnit[] GetRemoteUnits()
		{
			lock(locker)
				return remoteUnits.ToArray();
		}
    
		#region Timer handling
		
		
		/// <summary>
		/// Runs on the timer thread and checks only the ready pool, so initializing channels are
		/// never closed here.
		/// </summary>
		private void OnTimerTick(object state)
		{
			Log(LogMessageType.Trace, "About to check for dead channels.");
				
			List<IChannel> channelsToClose = new List<IChannel>();
			foreach(IChannel c in readyChannels.ToArray())
			{
				if(!c.IsAlive)
					channelsToClose.Add(c);
			}   
			
			Log(LogMessageType.Debug, "Found {0} dead channels closing them now.", channelsToClose.Count);
			
			foreach(IChannel c in channelsToClose)
			{
				c.Close();
			}
		}
		
		#endregion
    
		#region Channel state handling
		
		/// <summary>
		/// ChannelChanged is raised for every state, including the replay from AddChannel, before
		/// any routing.
		/// </summary>
		private void OnStateChanged(IChannel channel, ChannelState newState)
		{
			Log(LogMessageType.Trace, "Channel '#{0}' state changed to: {1}", channel.ID, newState);
			
			if(ChannelChanged != null)
				ChannelChanged(channel, newState);
			
			switch(newState)
			{
				case ChannelState.Ready:
					lock(locker)
					{
						// Only a channel still in the initializing pool is routed, so a Ready seen
						// twice (AddChannel's replay racing the channel's own change) counts once.
						if(!initializingChannels.Remove(channel))
							return; // ------------------------------------------------- EARLY EXIT
						
						// A rejected channel has already left the initializing pool and isn't
						// added to the ready pool.
						if(channelValidator != null && !channelValidator.IsMatch(channel))
						{
							Log(LogMessageType.Debug, "Channel '#{0}' did not pass validator. Closing..", channel.ID);
							channel.Close();
							return; // ------------------------------------------------- EARLY EXIT
						}
						
						IRemoteUnit unit = GetOrCreateUnitForChannel(channel);
						if(unit != null)
						{
							unit.AddChannel(channel);						
							Log(LogMessageType.Debug, "Channel '#{0}' added to unit with matcher: {1}, unit now has {2} channels. ",
							         channel.ID,
							         unit.Matcher,
							         unit.TotalChannelCount);
						}
						else
						{
							// The channel is closed but still added to the ready pool below.
							Log(LogMessageType.Debug, "No matching RemoteUnit for channel '#{0}' found. Closing..", channel.ID);
							channel.Close();
						}
						readyChannels.Add(channel);
					}
					return; // -------------------------------------------------------------EARLY EXIT!
					
				case ChannelState.Error:
				case ChannelState.Closed:
					// Unsubscribing stops further events from this channel reaching the manager.
					channel.StateChanged -= OnStateChanged;
					break;
					
				case ChannelState.Initializing:
					// Nothing to do: AddChannel already put the channel in the initializing pool.
					return; // -------------------------------------------------------------EARLY EXIT
			}
		}
		
		/// <summary>
		/// Called from OnStateChanged with the lock held, so it reads and adds to remoteUnits
		/// without locking. The first unit whose Matcher matches wins, so list order decides. With
		/// no factory, or when the factory returns null, it returns null and adds nothing.
		/// </summary>
		internal IRemoteUnit GetOrCreateUnitForChannel(IChannel channel)
		{
	   	 	foreach(IRemoteUnit ru in remoteUnits)
			{
				if(ru.Matcher.IsMatch(channel))
					return ru;
			}
			
			if(remoteUnitFactory == null)
				return null;
				
			IRemoteUnit unit = remoteUnitFactory.CreateRemoteUnit(channel);
			if(unit != null)
				remoteUnits.Add(unit);
			return unit;
		}
		
		#endregion
    

	    #region Private helper functions
		
		protected override void Log(LogMessageType type, string fmtMsg, params object[] objs)
		{
			// Every message gets the prefix, so callers pass only the format text.
			base.Log(type, "ChannelManager> " + fmtMsg, objs);
		}
		#endregion
	}


}
