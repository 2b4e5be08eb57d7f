/*
 * Defines the JSON messages exchanged with the game. Each request holds a header and a body whose
 * commandLine is a game command built with string.Format, and Serialize turns the whole object
 * into JSON through Json.NET. Each response mirrors the JSON of a reply or event. Its ToMessage
 * reads the body, often a nested JSON string in a details field, and produces an app message.
 * Headers give every request a fresh id and the command purpose unless a subclass changes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CompanionApp.MCJson
{
    /// <summary>
    /// Values written to header.messagePurpose. Requests use the first three, and the last three
    /// mark replies, errors and events.
    /// </summary>
    public class MCMessagePurpose
    {
        public static readonly string RequestCommand = "commandRequest";
        public static readonly string RequestSubscribe = "subscribe";
        public static readonly string RequestUnsubscribe = "unsubscribe";
        public static readonly string ResponseCommand = "commandResponse";
        public static readonly string ResponseError = "error";
        public static readonly string ResponseEvent = "event";
    }

    public class MCMessageType
    {
        /// <summary>
        /// Same text as MCMessagePurpose.RequestCommand; every header starts with it as
        /// messageType.
        /// </summary>
        public static readonly string Request = "commandRequest";
        public static readonly string Response = "commandResponse";
    }

    public class MCHeader
    {
        /// <summary>
        /// Every header gets a new GUID, so each request carries a distinct id. Json.NET sets
        /// fields after construction, so a deserialized reply's own requestId replaces this one
        /// when present.
        /// </summary>
        public string requestId = Guid.NewGuid().ToString();
        public string messagePurpose = MCMessagePurpose.RequestCommand;
        public int version = 1;
        public string messageType = MCMessageType.Request;
    }

    public class MCOrigin
    {
        public string type = "player";
    }

    public class MCReqBody
    {
        /// <summary>
        /// Holds the whole command text; origin and version go out unchanged with every command.
        /// </summary>
        public string commandLine;
        public MCOrigin origin = new MCOrigin();
        public int version = 1;

        public MCReqBody(string command)
        {
            commandLine = command;
        }
    }

    public class MCRequest : MCObject
    {
        public MCHeader header = new MCHeader();

        public virtual string Serialize()
        {            
            // Json.NET writes the public fields of the runtime type, so the subclass's body goes
            // out beside header, keyed by field names as spelled.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }

    public abstract class MCResponse : MCObject
    {
        public MCHeader header;
        public abstract MCMessage ToMessage();
    }

    public class SayRequest : MCRequest
    {
        public MCReqBody body;

        public SayRequest(string message)
        {
            // Arguments go into the command text as given, joined by single spaces, and the same
            // pattern holds for every command request below.
            body = new MCReqBody(string.Format("say {0}", message));
        }
    }

    public class TellRequest : MCRequest
    {
        public MCReqBody body;

        public TellRequest(string toName, string message)
        {
            body = new MCReqBody(string.Format("tell {0} {1}", toName, message));
        }
    }

    public class MCChunkRequest : MCRequest
    {
        public MCReqBody body;

        public MCChunkRequest(string dimension, int chunkX, int chunkZ, int height)
        {
            // Gives "getchunkdata dimension chunkX chunkZ height" in that order; MCChunkResponse
            // decodes the reply.
            body = new MCReqBody(string.Format("getchunkdata {0} {1} {2} {3}", dimension, chunkX, chunkZ, height));
        }
    }

    public class MCGetLoadedChunks : MCRequest
    {
        public MCReqBody body;

        public MCGetLoadedChunks(string dimension)
        {
            body = new MCReqBody(string.Format("getchunks {0}", dimension));      
        }
    }

    public class MCSubscribe : MCRequest
    {
        public SubBody body = new SubBody();

        public MCSubscribe(string eventName)
        {
            // A subscribe message carries only the event name in its body and no command line.
            header.messagePurpose = MCMessagePurpose.RequestSubscribe;
            body.eventName = eventName;
        }

        public class SubBody
        {
            public string eventName;
        }
    }

    public class MCUnSubscribe : MCRequest
    {
        public UnSubBody body = new UnSubBody();
        public MCUnSubscribe(string eventName)
        {
            // Same shape as MCSubscribe, but with the unsubscribe purpose.
            header.messagePurpose = MCMessagePurpose.RequestUnsubscribe;
            body.eventName = eventName;
        }

        public class UnSubBody
        {
            public string eventName;
        }
    }

    public class MCTimeRequest : MCRequest
    {
        public MCReqBody body;

        public MCTimeRequest(string timeType)
        {
            body = new MCReqBody(string.Format("time query {0}", timeType));
        }
    }

    public class MCPlayersRequest : MCRequest
    {
        public MCReqBody body = new MCReqBody("listd");
    }

    public class MCTeleportRequest : MCRequest
    {
        public MCReqBody body;

        public MCTeleportRequest(BlockPos dest, string targetName)
        {
            // A null target teleports @a, and dest is written through its own ToString.
            if (targetName != null)
            {
                body = new MCReqBody(string.Format("tp {0} {1}", targetName, dest));
            } else
            {
                body = new MCReqBody(string.Format("tp @a {0}", dest));
            }
        }
    }

    public class MCQueryTarget : MCRequest
    {
        public MCReqBody body;

        public static MCQueryTarget AllPlayers()
        {
            // AllPlayers is the path that fills the body; an instance made with new directly keeps
            // a null body.
            MCQueryTarget me = new MCQueryTarget();
            me.body = new MCReqBody("querytarget @a");
            return me;
        }
    }

    public class MCSetTimeRequest : MCRequest
    {
        public MCReqBody body;

        public MCSetTimeRequest(int newTime)
        {
            body = new MCReqBody(string.Format("time set {0}", newTime));
        }
    }

    public class MCGetSpawnRequest : MCRequest
    {
        public MCReqBody body;

        public MCGetSpawnRequest(string playerName)
        {
            // A null playerName asks for the spawn points of @a.
            if (playerName != null)
            {
                body = new MCReqBody(string.Format("getspawnpoint {0}", playerName));
            } else
            {
                body = new MCReqBody("getspawnpoint @a");
            }
        }
    }

    public class MCSetFixedInvSlot : MCRequest
    {
        public MCReqBody body;

        public MCSetFixedInvSlot(int slotNum, string itemName, int data)
        {
            // setfixedinvslot takes slot number, item name and data value, in that order.
            body = new MCReqBody(string.Format("setfixedinvslot {0} {1} {2}", slotNum, itemName, data));
        }
    }

    public class MCSetFixedInvSlotCount : MCRequest
    {
        public MCReqBody body;

        public MCSetFixedInvSlotCount(int newCount)
        {
            body = new MCReqBody(string.Format("setfixedinvslots {0}", newCount));
        }
    }

    public class MCGetFixedInvRequest : MCRequest
    {
        public MCReqBody body = new MCReqBody("getfixedinv");
    }

    public class MCSetWeatherRequest : MCRequest
    {
        public MCReqBody body;

        public MCSetWeatherRequest(string type, int duration)
        {
            body = new MCReqBody(string.Format("weather {0} {1}", type, duration));
        }
    }

    public class MCOpRequest : MCRequest
    {
        public MCReqBody body;

        public MCOpRequest(string playerName)
        {
            body = new MCReqBody(string.Format("op {0}", playerName));
        }
    }

    public class MCDeopRequest : MCRequest
    {
        public MCReqBody body;

        public MCDeopRequest(string playerName)
        {
            body = new MCReqBody(string.Format("deop {0}", playerName));
        }
    }

    public class MCKillRequest : MCRequest
    {
        public MCReqBody body;

        public MCKillRequest(string playerName)
        {
            body = new MCReqBody(string.Format("kill {0}", playerName));
        }
    }

    public class MCAbilityRequest : MCRequest
    {
        public MCReqBody body;

        public MCAbilityRequest(string name, string ability, bool on)
        {
            // A bool formats as True or False, so ("p1", "mayfly", true) gives "ability p1 mayfly
            // True". The same holds for the gamerule, immutableworld and globalpause commands.
            body = new MCReqBody(string.Format("ability {0} {1} {2}", name, ability, on));
        }
    }

    public class MCGetAbilityRequest : MCRequest
    {
        public MCReqBody body;

        public MCGetAbilityRequest(string name)
        {
            body = new MCReqBody(string.Format("ability {0}", name));
        }
    }

    public class MCSetGameRuleRequest : MCRequest
    {
        public MCReqBody body;

        public MCSetGameRuleRequest(string rule, bool on)
        {
            body = new MCReqBody(string.Format("gamerule {0} {1}", rule, on));
        }
    }

    public class MCGetGameRuleRequest : MCRequest
    {
        public MCReqBody body;

        public MCGetGameRuleRequest(string rule)
        {
            // With no rule the bare gamerule command is sent, and MCGetGameRuleResponse reads the
            // JSON of all rules that comes back.
            if (rule != null)
            {
                body = new MCReqBody(string.Format("gamerule {0}", rule));
            } else
            {
                body = new MCReqBody("gamerule");
            }
        }
    }

    public class MCSetImmutableWorldRequest : MCRequest
    {
        public MCReqBody body;

        public MCSetImmutableWorldRequest(bool on)
        {
            body = new MCReqBody(string.Format("immutableworld {0}", on));
        }
    }

    public class MCGetImmutableWorldRequest : MCRequest
    {
        public MCReqBody body = new MCReqBody("immutableworld");
    }

    public class MCExecuteRequest : MCRequest
    {
        public MCReqBody body;

        public MCExecuteRequest(string toExecute)
        {
            // The given text becomes the entire command line, with nothing added.
            body = new MCReqBody(toExecute);
        }
    }

    public class MCClientInfoRequest : MCRequest
    {
        public MCReqBody body = new MCReqBody("geteduclientinfo");
    }

    public class MCServerInfoRequest : MCRequest
    {
        public MCReqBody body = new MCReqBody("geteduserverinfo");
    }

    public class MCCloseRequest : MCRequest
    {
        public MCReqBody body = new MCReqBody("closewebsocket");
    }

    public class MCSetGlobalPauseRequest : MCRequest
    {
        public MCReqBody body;

        public MCSetGlobalPauseRequest(bool isPaused)
        {
            body = new MCReqBody(string.Format("globalpause {0}", isPaused));
        }
    }

    public class MCGetGlobalPauseRequest : MCRequest
    {
        public MCReqBody body = new MCReqBody("globalpause");
    }

    public class MCEnableEncryptionRequest : MCRequest
    {
        public MCReqBody body;

        public MCEnableEncryptionRequest(string publicKey, string salt)
        {
            // Key and salt are each wrapped in double quotes inside the command text.
            body = new MCReqBody(string.Format("enableencryption \"{0}\" \"{1}\"", publicKey, salt));
        }
    }

    public class JsonUtils
    {
        public static void ParseAs<ParsedType>(string json, out ParsedType result)
        {
            // The out parameter lets the target type be inferred from the variable passed in.
            result = Newtonsoft.Json.JsonConvert.DeserializeObject<ParsedType>(json);
        }

        public class JsonVec3
        {
            public float x, y, z;

            /// <summary>
            /// A new Vec3 is built on every read.
            /// </summary>
            public Vec3 Vec { get { return new Vec3(x, y, z); } }
        }
    }

    class BaseResponse : MCResponse
    {
        public ErrorBody body;

        public class ErrorBody
        {
            public int statusCode;
            public string eventName;
            public string statusMessage;
        }

        /// <summary>
        /// Status and error bodies produce no app message, so callers receive null here.
        /// </summary>
        public override MCMessage ToMessage()
        {
            return null;
        }
    }

    public class MCChunkResponse : MCResponse
    {
        public ChunkBody body;

        public class ChunkBody
        {
            public string data;
        }

        /// <summary>
        /// Decodes a 16 by 16 grid of columns into Pixels and Heights, indexed in segment order.
        /// Example: data "S*2,0", where S is six base64 chars. S is decoded, cached under index 0
        /// and written to pixels 0 to 2. "0" is not six chars, so it reads the cache entry at key 0
        /// and writes pixel 3. Pixels 4 to 255 keep their zero default.
        /// </summary>
        public override MCMessage ToMessage()
        {
            ChunkResponse msg = new ChunkResponse();

            // Set up arrays to deposit the decoded chunk data into.
            int numColumns = 16 * 16;
            msg.Heights = new int[numColumns];
            msg.Pixels = new int[numColumns];

            // Cleanup the base64 string that came back.
            body.data = body.data.Replace("\"", "");

            // The data is a comma separated list of segments.
            string[] l_rgSegments = body.data.Split(',');

            // Next pixel to write; it advances only inside the copy loop and never passes 256.
            int l_nPixel = 0;
            // Cache of decoded column data, keyed by the pixel index it was first written to,
            // so that later back references can reuse it.
            Dictionary<int, UInt64> l_rgUnpackedSegments = new Dictionary<int, UInt64>();

            foreach (string l_szSegment in l_rgSegments)
            {
                // A segment may carry a run count after a '*'.
                string[] l_rgSubSegments = l_szSegment.Split('*');
                string l_szBase64Segment = l_rgSubSegments[0];
                int l_nRun = 0;
                // Only a segment with exactly one '*' carries a run. A run of n writes n + 1
                // copies, and a run that fails to parse counts as 0, so the value is written once.
                if (l_rgSubSegments.Count() == 2 && !int.TryParse(l_rgSubSegments[1], out l_nRun))
                {
                    l_nRun = 0;
                }

                UInt64 l_nPixelRaw;
                // Any six-char segment is taken as base64, and one that is not valid base64 makes
                // FromBase64String throw FormatException. Pixel indices are at most 255, so a back
                // reference is never six chars long.
                if (l_szBase64Segment.Length == 6)
                {
                    // Valid base64 chunk - decode it and cache it at the current pixel index.
                    l_nPixelRaw = BitConverter.ToUInt32(Convert.FromBase64String(l_szBase64Segment + "=="), 0);
                    // Six chars plus "==" decode to four bytes, read as one UInt32 in the
                    // platform's byte order. The cache key is the pixel index where this segment's
                    // copies begin.
                    l_rgUnpackedSegments[l_nPixel] = l_nPixelRaw;
                }
                else
                {
                    // Not base64 - it's a back reference - retrieve its decoded value.
                    int l_nReference;
                    if (!int.TryParse(l_szBase64Segment, out l_nReference) ||
                        !l_rgUnpackedSegments.TryGetValue(l_nReference, out l_nPixelRaw))
                    {
                        // An unparsable or unknown reference becomes 0 and is written as an opaque
                        // pixel of height 0. This includes the single empty segment from empty
                        // data.
                        l_nPixelRaw = 0;
                    }
                }

                // The top 8 bits hold the block height.
                UInt64 l_nPixelHeight = (l_nPixelRaw & 0xFF000000) >> 24;

                // The low 24 bits hold the RGB color, made fully opaque.
                UInt64 l_nPixelValue = l_nPixelRaw & 0x00FFFFFF;
                // Forcing the top byte to 0xFF gives the alpha-in-top-byte layout that
                // Utilities.getPixelColorFor reads, so the stored ints are negative.
                l_nPixelValue = l_nPixelValue | 0xFF000000;
                // Writing stops at 256 pixels, so surplus copies and segments are dropped.
                for (int l_nCopies = 0; l_nCopies < (l_nRun + 1) && l_nPixel < numColumns; l_nCopies++)
                {
                    msg.Pixels[l_nPixel] = (int)l_nPixelValue;
                    msg.Heights[l_nPixel] = (int)l_nPixelHeight;

                    l_nPixel++;
                }
            }

            return msg;
        }
    }

    public class MCLoadedChunksResponse : MCResponse
    {
        public LoadedBody body;

        public class LoadedBody
        {
            public string data;
        }

        public override MCMessage ToMessage()
        {
            // Data is of form [[0,0],[0,1],[0,2]] e.g.
            List<List<int>> chunkList;
            // The first two entries of each inner list become the ChunkPos arguments. A shorter
            // list throws ArgumentOutOfRangeException, and an empty outer list yields an empty
            // array.
            JsonUtils.ParseAs(body.data, out chunkList);


            LoadedChunksResponse chunkPos = new LoadedChunksResponse();
            int listLength = chunkList.Count;
            chunkPos.LoadedChunks = new ChunkPos[listLength];

            for (int i = 0; i < listLength; ++i)
            {
                List<int> pos = chunkList[i];
                chunkPos.LoadedChunks[i] = new ChunkPos(pos[0], pos[1]);
            }

            return chunkPos;
        }
    }

    public class MCTimeResponse : MCResponse
    {
        public TimeBody body;

        public class TimeBody
        {
            public string body;
        }

        public override MCMessage ToMessage()
        {
            // Removes every non-digit char and parses what is left. "Day is 1234" gives 1234, but
            // digits from separate numbers join, so "12 and 3" gives 123. A minus sign is lost,
            // and a body with no digits makes int.Parse throw FormatException.
            Regex rgx = new Regex("[^\\d]");

            return new TimeResponse(int.Parse(rgx.Replace(body.body, "")));
        }
    }

    public class MCPlayersResponse : MCResponse
    {
        public PlayersBody body;

        public class PlayersBody
        {
            public int currentPlayerCount;
            public int maxPlayerCount;
            public string players;
            public string details;

            public class Details
            {
                public string command;
                public List<Result> result;
                public class Result
                {
                    public string color;
                    public string name;
                    public decimal randomId;
                    public string uuid;
                }
            };
        }

        public override MCMessage ToMessage()
        {
            PlayersResponse res = new PlayersResponse();

            // The comma list only sets how many players there are. Names and ids come from details
            // by the same index, so details must hold at least that many results.
            string[] names = body.players.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            res.Players = new Player[names.Count()];

            // First parse the json for the colors.
            PlayersBody.Details finalDetails;
            char[] invalidCharacters = new char[] { '#', '*'};

            // Leading and trailing '#' and '*' chars are stripped so the rest parses as the
            // Details JSON.
            JsonUtils.ParseAs(body.details.TrimStart(invalidCharacters).TrimEnd(invalidCharacters), out finalDetails);
            for (int i = 0; i < names.Count(); ++i)
            {
                res.Players[i] = new Player(finalDetails.result[i].name, finalDetails.result[i].uuid);
                // The colour is hex without a 0x prefix: "ff00ff" gives 16711935, and eight digits
                // can turn negative, as "ffffffff" gives -1.
                res.Players[i].Color = int.Parse(finalDetails.result[i].color, System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            res.MaxPlayers = body.maxPlayerCount;
            return res;
        }
    }

    public class MCQueryPlayersResponse : MCResponse
    {
        public QueryBody body;
        public class QueryBody
        {
            public string details;

            public class Info
            {
                public string uniqueId;
                public float yRot;
                public JsonUtils.JsonVec3 position;
                public int dimension;
            };
        }

        public override MCMessage ToMessage()
        {
            PlayerQueryResponse res = new PlayerQueryResponse();
            List<QueryBody.Info> playerDetails;
            JsonUtils.ParseAs(body.details, out playerDetails);

            int count = playerDetails.Count;
            res.Players = new Player[count];
            for (int i = 0; i < count; ++i)
            {
                QueryBody.Info info = playerDetails[i];
                // Query results carry only the id, so the name stays empty. The dimension int is
                // cast without a range check, so an unknown number passes through as an unnamed
                // MCDimension value.
                Player player = new Player("", info.uniqueId);

                player.YRot = info.yRot;
                // A position missing from the JSON stays null, and reading Vec then throws
                // NullReferenceException.
                player.Pos = info.position.Vec;
                player.Dimension = (MCDimension)info.dimension;

                res.Players[i] = player;
            }

            return res;
        }
    }

    public class MCGetSpawnResponse : MCResponse
    {
        public SpawnBody body;
        public class SpawnBody
        {
            public string details;
            public class SpawnInfo
            {
                public string playerId;
                public BlockPos position;
            };
        }

        public override MCMessage ToMessage()
        {
            GetSpawnResponse res = new GetSpawnResponse();
            List<SpawnBody.SpawnInfo> playerInfos;
            JsonUtils.ParseAs(body.details, out playerInfos);

            int count = playerInfos.Count;
            res.Players = new Player[count];
            // The two arrays are parallel: Respawns[i] is the spawn point of Players[i].
            res.Respawns = new BlockPos[count];
            for (int i = 0; i < count; ++i)
            {
                SpawnBody.SpawnInfo info = playerInfos[i];
                res.Players[i] = new Player("", info.playerId);
                res.Respawns[i] = info.position;
            }

            return res;
        }
    }

    public class MCGetFixedInvResponse : MCResponse
    {
        public FixedBody body;
        public class FixedBody
        {
            public string details;
            public class Item
            {
                public string name;
                public int aux;
            }
        }

        public override MCMessage ToMessage()
        {
            GetFixedInvResponse res = new GetFixedInvResponse();
            List<FixedBody.Item> items;
            JsonUtils.ParseAs(body.details, out items);
            // An empty list sets Count to 0 and returns before the name and aux arrays are
            // assigned here.
            if (items.Count == 0)
            {
                res.Count = 0;
                return res;
            }

            int count = items.Count;
            res.ItemNames = new string[count];
            res.ItemAuxs = new int[count];
            for (int i = 0; i < count; ++i)
            {
                FixedBody.Item item = items[i];
                // A null entry in the JSON list gives a null name and aux 0.
                res.ItemAuxs[i] = item?.aux ?? 0;
                res.ItemNames[i] = item?.name;
            }

            return res;
        }
    }

    public class MCGetGameRuleResponse : MCResponse
    {
        public RuleBody body;
        public class RuleBody
        {
            public string details; // a json blob with each rule key/val
        }

        public override MCMessage ToMessage()
        {
            GetGameRuleResponse res = new GetGameRuleResponse();
            // Untyped parsing of a JSON object yields a JObject, which this cast sees as a
            // dictionary. Any other JSON shape leaves dic null, and TryGetValue then throws.
            var dic = Newtonsoft.Json.JsonConvert.DeserializeObject(body.details) as IDictionary<string, Newtonsoft.Json.Linq.JToken>;

            // Each MCGameRule is looked up by its string form, and rules missing from the reply
            // are not added to Rules. A value that cannot convert to bool makes ToObject throw.
            foreach (MCGameRule rule in Enum.GetValues(typeof(MCGameRule)))
            {
                Newtonsoft.Json.Linq.JToken data;
                if (dic.TryGetValue(GameRuleToString.Convert(rule), out data))
                {
                    res.Rules[rule] = data.ToObject<bool>();
                }
            }

            return res;
        }
    }

    public class MCGetAbilityResponse : MCResponse
    {
        public AbilityBody body;

        public class AbilityBody
        {
            public string details;
        }

        public override MCMessage ToMessage()
        {
            GetAbilityResponse res = new GetAbilityResponse();
            PlayerAbilities abilities = new PlayerAbilities();
            res.Abilities = abilities;
            var dic = Newtonsoft.Json.JsonConvert.DeserializeObject(body.details) as IDictionary<string, Newtonsoft.Json.Linq.JToken>;

            // Only these three abilities are read, and each missing key reads as false.
            abilities.Muted = ReadAbility(MCAbility.Muted, dic);
            abilities.MayFly = ReadAbility(MCAbility.MayFly, dic);
            abilities.WorldBuilder = ReadAbility(MCAbility.WorldBuilder, dic);

            return res;
        }

        private bool ReadAbility(MCAbility ability, IDictionary<string, Newtonsoft.Json.Linq.JToken> dic)
        {
            Newtonsoft.Json.Linq.JToken data;
            bool dataExists = dic.TryGetValue(AbilityToString.Convert(ability), out data);
            return dataExists && data.ToObject<bool>();
        }
    }

    public class MCGetImmutableWorldResponse : MCResponse
    {
        public ImmutableWorldBody body;

        public class ImmutableWorldBody
        {
            public bool value;
        }

        public override MCMessage ToMessage()
        {
            // A body without a value field leaves the bool at false.
            return new GetImmutableWorldResponse() { IsImmutable = body.value };
        }
    }

    public class MCExecuteResponse : MCResponse
    {
        public ExecBody body;

        public class ExecBody
        {
            public string statusMessage;
        }

        public override MCMessage ToMessage()
        {
            return new ExecuteResponse() { StatusMessage = body.statusMessage };
        }
    }

    public class MCClientInfoResponse : MCResponse
    {
        public TenancyBody body;

        public class TenancyBody
        {
            public string tenantId;
            public string clientuuid;
            public string userId;
            public string playersessionuuid;
            public bool isHost;
            public bool isEdu;
            public int companionProtocolVersion;
        }

        public override MCMessage ToMessage()
        {
            // clientuuid maps to HostId and playersessionuuid to SessionID; the other fields copy
            // across by matching name.
            return new ClientInfoResponse()
            {
                TenantId = body.tenantId,
                HostId = body.clientuuid,
                SessionID = body.playersessionuuid,
                UserID = body.userId,
                IsHost = body.isHost,
                CompanionProtocolVersion = body.companionProtocolVersion,
                IsEdu = body.isEdu
            };
        }
    }

    public class MCServerInfoResponse : MCResponse
    {
        public TenancyBody body;

        public class TenancyBody
        {
            public int companionProtocolVersion;
        }

        public override MCMessage ToMessage()
        {
            return new ServerInfoResponse()
            {
                CompanionProtocolVersion = body.companionProtocolVersion,
            };
        }
    }

    public class MCCloseResponse : MCResponse
    {
        public CloseBody body;

        public class CloseBody
        {
        }

        public override MCMessage ToMessage()
        {
            return new CloseResponse();
        }
    }

    public class MCSetGlobalPauseResponse : MCResponse
    {
        public PauseBody body;

        public class PauseBody
        {
        }

        public override MCMessage ToMessage()
        {
            return new SetGlobalPauseResponse();
        }
    }

    public class MCGetGlobalPauseResponse : MCResponse
    {
        public PauseBody body;

        public class PauseBody
        {
            public bool isPaused;
        }

        public override MCMessage ToMessage()
        {
            return new GetGlobalPauseResponse() { IsPaused = body.isPaused };
        }
    }

    public class MCEnableEncryptionResponse : MCResponse
    {
        public EncryptBody body;

        public class EncryptBody
        {
            public string publicKey;
        }

        public override MCMessage ToMessage()
        {
            return new EnableEncryptionResponse() { PublicKey = body.publicKey };
        }
    }

    /// <summary>
    /// Properties shared by telemetry events; TravelProps extends them with position, player id,
    /// rotation and dimension.
    /// </summary>
    public class MCTelProps
    {
        public int Biome;
        public string Build;
        public bool Cheevos;
        public string ClientId;
        public int Dim;
        public string Flavor;
        public int Mode;
        public string MultiplayerCorrelationId;
        public string Plat;
        public string ServerId;
        public string UserId;
        public string WorldType;
        public int gameMode;
        public bool vrMode;
    }

    // Generic class for parsing Minecraft telemetry
    public class MCTelBody
    {
        public string EventName;
    }

    public class MCPlayerTravelled : MCResponse
    {
        public TravelBody body;

        public class TravelBody : MCTelBody
        {
            public TravelProps properties;
            public TravelMeasure measurements;
            public class TravelProps : MCTelProps
            {
                public float PosX;
                public float PosY;
                public float PosZ;
                public string PlayerId;
                public float PlayerYRot;
                public int Dimension;
            }
            public class TravelMeasure
            {
            }
        }

        public override MCMessage ToMessage()
        {
            TravelBody.TravelProps props = body.properties;
            // Only the id, position, rotation and dimension are read from the event. The name
            // stays empty, and the dimension is cast without a range check as in
            // MCQueryPlayersResponse.
            Player p = new Player("", props.PlayerId);
            p.Pos = new Vec3(props.PosX, props.PosY, props.PosZ);
            p.YRot = props.PlayerYRot;
            p.Dimension = (MCDimension)props.Dimension;
            return new PlayerTravelled(p);
        }
    }
}
