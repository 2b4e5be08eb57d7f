/*
 * Keeps a roster of the players in the game, keyed by ID with a name-to-ID lookup, and fills in
 * the fields each game message leaves out. The constructor subscribes to player events and sends a
 * players request. Its response rebuilds the roster and sends a player query, whose response
 * updates positions, picks a host if there is none and fires OnPlayersInitialized. The
 * ClearPlayerHistory overloads were subscribed before the real handlers, and multicast delegates
 * run in subscription order, so each event clears the history first and AddedPlayers and
 * RemovedPlayers describe only the latest event.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CompanionApp
{
	public class ActivePlayersTracker
	{
		/// <summary>
		/// May be null, and HostPlayer returns null whenever this ID is not in the roster.
		/// </summary>
		private string mHostId;

		// Keys correspond to Player.ID
		public Dictionary<string, Player> IdToPlayer { get; private set; } = new Dictionary<string, Player>();
		/// <summary>
		/// Cleared at the start of each event, so these lists hold only the joins and leaves of the
		/// most recent one.
		/// </summary>
		public List<Player> RemovedPlayers { get; private set; } = new List<Player>();
		public List<Player> AddedPlayers { get; private set; } = new List<Player>();

		/// <summary>
		/// Fired once when a player query finds a host, then moved to the cache and set to null;
		/// DesignateNewHost restores it from the cache so it fires again for the next host.
		/// </summary>
		public Action OnPlayersInitialized = null;
		private Action OnPlayersInitializedCache = null;

		public Player HostPlayer
		{
			get
			{
				Player host;
				if (mHostId != null && IdToPlayer.TryGetValue(mHostId, out host))
				{
					return host;
				}
				return null;
			}
		}

		// Keys correspond to Player.Name and Player.ID
		Dictionary<string, string> mPlayerNameToId = new Dictionary<string, string>();



		public ActivePlayersTracker(MCAPISubscriber subscriber, string hostId)
		{
			mHostId = hostId;

			OnPlayersInitializedCache = null;

			subscriber.Subscribe(MCAPI.TelemetryType.PlayerTravelled);
			subscriber.Subscribe(MCAPI.TelemetryType.ChunkChange);
			subscriber.Subscribe(MCAPI.TelemetryType.ChunkLoad);
			subscriber.Subscribe(MCAPI.TelemetryType.PlayerJoin);
			subscriber.Subscribe(MCAPI.TelemetryType.PlayerLeave);
			subscriber.Subscribe(MCAPI.TelemetryType.PlayerMessage);
			subscriber.OnPlayersResponse += ClearPlayerHistory;
			subscriber.OnPlayerQueryResponse += ClearPlayerHistory;
			subscriber.OnPlayerTravelled += ClearPlayerHistory;
			subscriber.OnPlayerJoin += ClearPlayerHistory;
			subscriber.OnPlayerLeave += ClearPlayerHistory;
			subscriber.OnPlayerMessage += ClearPlayerHistory;
			subscriber.OnGetSpawnResponse += ClearPlayerHistory;
			subscriber.OnGetAbilityResponse += ClearPlayerHistory;
			subscriber.OnPlayersResponse += PlayerRes;
			subscriber.OnPlayerQueryResponse += PlayerQueryRes;
			subscriber.OnPlayerTravelled += PlayerTravel;
			subscriber.OnPlayerJoin += Join;
			subscriber.OnPlayerLeave += Leave;
			subscriber.OnPlayerMessage += Message;
			subscriber.OnGetSpawnResponse += GetSpawnRes;
			subscriber.OnGetAbilityResponse += GetAbilityRes;

			MCMessage.Send(new PlayersRequest(), MCRequestPriority.High);
		}



		/// <summary>
		/// Completes a message's player by ID: copies the stored name, then position, rotation,
		/// color and dimension; an unknown ID is only logged.
		/// </summary>
		private void FillPlayerName(Player player)
		{
			if(IdToPlayer.TryGetValue(player.ID, out Player fullPlayer))
			{
				player.Name = fullPlayer.Name;
				FillPlayerStateData(player);
			}
			else
			{
				CompanionApp.Get().Platform.DebugLog("Failed to fill in player by id");
			}
		}
	
	
		/// <summary>
		/// Resolves the ID from the name lookup. On a miss it scans the roster by name and caches
		/// the match, so a name that is not yet mapped costs one scan and resolves directly
		/// afterwards.
		/// </summary>
		private void FillPlayerId(Player player)
		{
			if(mPlayerNameToId.TryGetValue(player.Name, out string curId))
			{
				player.ID = curId;
				FillPlayerStateData(player);
			}
			else
			{
				// slow rebuild of lookup table to handle new players
				foreach (var kvp in IdToPlayer)
				{
					if(kvp.Value.Name == player.Name)
					{
						player.ID = kvp.Key;
						mPlayerNameToId[kvp.Value.Name] = kvp.Value.ID;
						FillPlayerStateData(player);
						return;
					}
				}
				CompanionApp.Get().Platform.DebugLog("Failed to fill in player by name");
			}
		}
	
	
		private void FillPlayerStateData(Player toFill)
		{
			if(IdToPlayer.TryGetValue(toFill.ID, out Player withPos))
			{
				toFill.Pos = withPos.Pos;
				toFill.YRot = withPos.YRot;
				toFill.Color = withPos.Color;
				toFill.Dimension = withPos.Dimension;
			}
			else
			{
				CompanionApp.Get().Platform.DebugLog("Failed to fill player state data");
			}
		}
	
	
		/// <summary>
		/// Overwrites any entry with the same ID; the history lists are updated only for live
		/// joins, not for roster rebuilds.
		/// </summary>
		private void AddPlayer(Player player, bool updateHistory)
		{
			IdToPlayer[player.ID] = player;
			mPlayerNameToId[player.Name] = player.ID;
			if (updateHistory)
			{
				AddedPlayers.Add(player);
			}
		}
	
	
		private void RemovePlayer(Player player, bool updateHistory)
		{
			Player removedPlayer = null;
			// The stored entry, not the message object, supplies the name to unmap.
			IdToPlayer.TryGetValue(player.ID, out removedPlayer);
			if(removedPlayer == null)
			{
				CompanionApp.Get().Platform.Warning("Tried to remove a player that wasn't in the game");
				return;
			}

			mPlayerNameToId.Remove(removedPlayer.Name);
			IdToPlayer.Remove(removedPlayer.ID);
			if (updateHistory)
			{
				RemovedPlayers.Add(removedPlayer);
			}
		}
	
	
		private void ClearPlayers()
		{
			IdToPlayer.Clear();
			mPlayerNameToId.Clear();
		}
	
	
		private void ClearPlayerHistory()
		{
			AddedPlayers.Clear();
			RemovedPlayers.Clear();
		}
	
	
		private void ClearPlayerHistory(MCMessage unused, MCMessage req)
		{
			ClearPlayerHistory();
		}
		
		
		private void ClearPlayerHistory(MCMessage unused)
		{
			ClearPlayerHistory();
		}
	
	
		/// <summary>
		/// Copies the reported transform into the stored player; color is not copied, so the stored
		/// color stays.
		/// </summary>
		private void UpdateStoredTransform(Player player)
		{
			if(IdToPlayer.TryGetValue(player.ID, out Player storedPlayer))
			{
				storedPlayer.Pos = player.Pos;
				storedPlayer.YRot = player.YRot;
				storedPlayer.Dimension = player.Dimension;
			}
			else
			{
				CompanionApp.Get().Platform.DebugLog("Failed to find player to store transform in");
			}
		}
	
	
		/// <summary>
		/// Example: with roster {A, B} and a response of {B, C}, RemovedPlayers becomes [A],
		/// AddedPlayers becomes [C], and the roster is rebuilt as {B, C}.
		/// </summary>
		private void PlayerRes(PlayersResponse res, PlayersRequest req)
		{
			foreach(Player player in res.Players)
			{
				// State is copied from the old roster before it is cleared, so known players keep
				// their last position; a new player only produces a debug log.
				FillPlayerStateData(player);
			}

			// maintain lists of players that left and players that joined
			var newPlayers = new HashSet<string>();
			foreach(Player player in res.Players)
			{
				newPlayers.Add(player.ID);
			}

			RemovedPlayers.Clear();
			foreach(Player player in IdToPlayer.Values)
			{
				if(!newPlayers.Contains(player.ID))
				{
					RemovedPlayers.Add(player);
				}
			}

			AddedPlayers.Clear();
			foreach(Player player in res.Players)
			{
				if(!IdToPlayer.ContainsKey(player.ID))
				{
					AddedPlayers.Add(player);
				}
			}


			// set up the IdToPlayer, etc. dictionaries
			ClearPlayers();
			// The roster is replaced wholesale by the response's player objects, while the history
			// lists computed above are kept.
			foreach(Player player in res.Players)
			{
				AddPlayer(player, false);
			}

			// The follow-up query supplies positions and lets PlayerQueryRes choose a host.
			MCMessage.Send(new PlayerQueryRequest(), MCRequestPriority.High);
		}



		private void DesignateNewHost(string hostId)
		{
			// A null ID leaves the game without a host; a real ID re-arms the init callback and
			// requests the loaded overworld chunks and a fresh player query.
			mHostId = hostId;
			if(hostId != null)
			{
				if(OnPlayersInitializedCache != null)
				{
					OnPlayersInitialized = OnPlayersInitializedCache;
				}

				MCMessage.Send(new LoadedChunksRequest(MCDimension.Overworld), MCRequestPriority.High);
				MCMessage.Send(new PlayerQueryRequest(), MCRequestPriority.High);
			}
		}



		private void PlayerQueryRes(PlayerQueryResponse res, PlayerQueryRequest req)
		{
			// update transforms for players we knew about before
			foreach(Player reportedPlayer in res.Players)
			{
				// The stored transform is updated first, so the fill below copies the new position
				// back instead of overwriting the reported one with the old value.
				UpdateStoredTransform(reportedPlayer);
				FillPlayerName(reportedPlayer);
			}

			// When no host is known, the first reported player becomes host, which also sends
			// another player query.
			if(HostPlayer == null && res.Players.Length > 0)
			{
				DesignateNewHost(res.Players.First().ID);
			}

			if(HostPlayer != null)
			{
				// The callback fires at most once for each time it is armed; a later reply, with the
				// callback already fired, keeps the cache for the next host.
				OnPlayersInitialized?.Invoke();
				OnPlayersInitializedCache = OnPlayersInitialized ?? OnPlayersInitializedCache;
				OnPlayersInitialized = null;
			}
		}



		private void PlayerTravel(PlayerTravelled message)
		{
			UpdateStoredTransform(message.Player);
			FillPlayerName(message.Player);
		}



		private void Join(PlayerJoin joined)
		{
			AddPlayer(joined.JoinedPlayer, true);
			if(HostPlayer == null)
			{
				DesignateNewHost(joined.JoinedPlayer.ID);
			}
		}



		private void Leave(PlayerLeave left)
		{
			// Name and state are filled from the stored entry before removal, because afterwards
			// the ID no longer resolves.
			FillPlayerName(left.LeftPlayer);
			RemovePlayer(left.LeftPlayer, true);
			// If the host was the one who left, or there was none, the first remaining key in
			// dictionary enumeration order becomes host, or there is no host when nobody remains.
			if(mHostId == null || !IdToPlayer.TryGetValue(mHostId, out Player host))
			{
				// host left, handle assigning new host
				if(IdToPlayer.Count == 0)
				{
					DesignateNewHost(null);
				}
				else
				{
					DesignateNewHost(IdToPlayer.First().Key);
				}
			}
		}



		private void Message(PlayerMessage message)
		{
			FillPlayerId(message.From);
			// To can be null, so only the sender is always resolved.
			if(message.To != null)
			{
				FillPlayerId(message.To);
			}
		}



		private void GetSpawnRes(GetSpawnResponse res, GetSpawnRequest req)
		{
			foreach(Player p in res.Players)
			{
				FillPlayerName(p);
			}
		}



		private void GetAbilityRes(GetAbilityResponse res, GetAbilityRequest req)
		{
			// Both lookups must succeed; otherwise nothing is copied and the response gets no
			// player.
			if(mPlayerNameToId.TryGetValue(req.PlayerName, out string requestedId) &&
				IdToPlayer.TryGetValue(requestedId, out Player requestedPlayer))
			{
				requestedPlayer.Abilities.CopyFrom(res.Abilities);
				res.Player = requestedPlayer;
			}
		}
	}
}
