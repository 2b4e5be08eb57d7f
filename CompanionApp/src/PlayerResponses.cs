/*
 * Message types built from request replies and subscribed gameplay events: time, player lists,
 * movement, chunk changes, joins, leaves, chat and round end. All are plain data holders except
 * PlayerMessage, which can parse format codes and build a display prefix. ChunkLoaded and
 * ChunkUnloaded add no fields to ChunkChanged, so only the runtime type tells the three events
 * apart.
 */
using System.Collections.Generic;
using CompanionApp.Properties;

namespace CompanionApp
{
    #region Standard
    /// <summary>
    /// Time Response is a single int for the current time.
    /// </summary>
    public class TimeResponse : MCMessage
    {
        /// <summary>
        /// Time is kept as the raw int given; no unit conversion happens here.
        /// </summary>
        public TimeResponse(int time) { Time = time; }

        #region Properties
        public int Time { get; set; }
        #endregion
    }

    /// <summary>
    /// Array of players that are currently on the local server.
    /// </summary>
    public class PlayersResponse : MCMessage
    {
        #region Properties
        /// <summary>
        /// Names of all the on the server
        /// </summary>
        public Player[] Players { get; set; }

        /// <summary>
        /// Server's player limit
        /// </summary>
        public int MaxPlayers { get; set; }
        #endregion
    }

    /// <summary>
    /// Array of players that are currently on the local server.
    /// </summary>
    public class PlayerQueryResponse : MCMessage
    {
        #region Properties
        /// <summary>
        /// Names of all the on the server
        /// </summary>
        public Player[] Players { get; set; }
        #endregion
    }

    /// <summary>
    /// Telemetry Events
    /// </summary>
    public class PlayerTravelled : MCMessage
    {
        /// <summary>
        /// Holds the Player object as given; no copy is made here.
        /// </summary>
        public PlayerTravelled(Player player) { Player = player; }

        #region Properties
        public Player Player { get; set; }
        #endregion
    }

    /// <summary>
    /// Returns the chunk x,z and the dimension that the chunk changed in.
    /// Fires after moving to a different chunk.
    /// </summary>
    public class ChunkChanged : MCMessage
    {
        #region Properties
        /// <summary>
        /// Chunk coordinates, not block coordinates; only X and Z are carried.
        /// </summary>
        public int ChunkX { get; set; }
        public int ChunkZ { get; set; }

        /// <summary>
        /// Shared by ChunkLoaded and ChunkUnloaded through inheritance.
        /// </summary>
        public MCDimension Dimension { get; set; }
        #endregion
    }

    /// <summary>
    /// Returns the chunk x,z and the dimension that the chunk was loaded in.
    /// </summary>
    public class ChunkLoaded : ChunkChanged
    {
    };

    /// <summary>
    /// Returns the chunk x,z and the dimension that the chunk was unloaded in.
    /// </summary>
    public class ChunkUnloaded : ChunkChanged
    {
    };

    /// <summary>
    /// Called when joining the Server with the player that joined.
    /// </summary>
    public class PlayerJoin : MCMessage
    {
        /// <summary>
        /// Holds the Player object as given; no copy is made here.
        /// </summary>
        public PlayerJoin(Player player) { JoinedPlayer = player; }

        #region Properties
        public Player JoinedPlayer { get; set; }
        #endregion
    }

    /// <summary>
    /// Called when leaving the Server with the player that left.
    /// </summary>
    public class PlayerLeave : MCMessage
    {
        /// <summary>
        /// Holds the Player object as given; no copy is made here.
        /// </summary>
        public PlayerLeave(Player player) { LeftPlayer = player; }

        #region Properties
        public Player LeftPlayer { get; set; }
        #endregion
    }

    /// <summary>
    /// Called when a player message is received. I.E. /say, /tell, lists parsed text also
    /// </summary>
    public class PlayerMessage : MCMessage
    {
        #region Types
        /// <summary>
        /// Values are fixed explicitly. Prefix has a case for each of the first five; Relayer and
        /// Sender, like any other value cast into this enum, make Prefix throw.
        /// </summary>
        public enum MessageType
        {
            Say = 0,
            Tell = 1,
            Chat = 2,
            Me = 3,
            Title = 4,
            Relayer = 5,
            Sender = 6,
        }
        #endregion

        /// <summary>
        /// No argument is checked. A null From or To only fails later, in Prefix, for the types
        /// that read it.
        /// </summary>
        public PlayerMessage(Player from, Player to, MessageType type, string message)
        {
            From = from;
            To = to;
            Type = type;
            Message = message;
        }

        /// <summary>
        /// Fills ParsedTextList from Message. The list stays null until this is called, and calling
        /// it again replaces the earlier result.
        /// </summary>
        public void ParseMessageFormatCodes(TextParser.FontFormat defaultFormat, ColorVal defaultColor)
        {
            ParsedTextList = Utilities.TextParser.ParseText(Message, defaultFormat, defaultColor);
        }

        #region Properties
        public Player From { get; set; }
        public Player To { get; set; }
        public MessageType Type { get; set; }
        public string Message { get; set; }
        public List<TextParser.TextRange> ParsedTextList { get; set; }

        public string Prefix
        {
            get
            {
                // With From.Name "A" and To.Name "B": Chat gives "A: ", Me gives "* A ", Say gives
                // "", Tell gives "[A " plus the localized Loc.chat_tells word plus " B]: ", and
                // Title gives "[A Title B]: ".
                switch (Type)
                {
                    // Chat and Me read From only. Tell and Title read both From and To, and throw
                    // a NullReferenceException if either is null.
                    case MessageType.Chat:
                        return From.Name + ": ";
                    case MessageType.Tell:
                        return "[" + From.Name + " " + Loc.chat_tells + " " + To.Name + "]: ";
                    case MessageType.Say:
                        return "";
                    case MessageType.Me:
                        return "* " + From.Name + " ";
                    case MessageType.Title:
                        return "[" + From.Name + " Title " + To.Name + "]: ";
                    default:
                        throw new System.ArgumentOutOfRangeException(nameof(Type));
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Called when a round in a multiplayer game (likely Edu) is finished
    /// </summary>
    public class GameSessionComplete : MCMessage
    {

    }
    #endregion
}
