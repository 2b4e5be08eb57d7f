/*
 * Basic value types for positions, chunks, players and abilities, plus converter classes that turn
 * enum values into the lowercase names used on the wire. Every converter returns null for a value
 * it has no case for, so callers see an unknown value as a null name rather than an exception.
 */
using System;

namespace CompanionApp
{
    /// <summary>
    /// Lifted directly from the bedrock docs
    /// </summary>
    public struct Vec3
    {
        /// <summary>
        /// Because Vec3 is a struct, Player.Pos returns a copy. Setting a single axis through
        /// player.Pos does not compile, so assign a whole new Vec3 instead.
        /// </summary>
        public Vec3(float inx, float iny, float inz) { X = inx; Y = iny; Z = inz; }

        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    /// <summary>
    /// Lifted directly from the bedrock docs
    /// </summary>
    public struct ChunkPos
    {
        /// <summary>
        /// Has only X and Z; chunk positions carry no height.
        /// </summary>
        public ChunkPos(int inx, int inz) { X = inx; Z = inz; }

        public int X { get; set; }
        public int Z { get; set; }
    }

    public class PlayerAbilities
    {
        #region Public Methods
        /// <summary>
        /// Copies the three flags into this existing instance, so references already held to it see
        /// the new values. A null argument throws a NullReferenceException.
        /// </summary>
        public void CopyFrom(PlayerAbilities ab)
        {
            Muted = ab.Muted;
            MayFly = ab.MayFly;
            WorldBuilder = ab.WorldBuilder;
        }
        #endregion

        #region Properties
        public bool Muted { get; set; }

        public bool MayFly { get; set; }

        public bool WorldBuilder { get; set; }
        #endregion
    }

    /// <summary>
    /// Information relating to the client player.
    /// </summary>
    public class Player
    {
        #region Public Methods
        /// <summary>
        /// Pos starts as the zero vector, and YRot and Color start at 0. Dimension defaults to
        /// Overworld, and Abilities is a fresh instance with every flag false.
        /// </summary>
        public Player(string name, string id)
        {
            Name = name;
            ID = id;
            Dimension = MCDimension.Overworld;
            Abilities = new PlayerAbilities();
        }
        #endregion

        #region Properties
        public string Name { get; set; }

        public string ID { get; set; }

        public Vec3 Pos { get; set; }

        public float YRot { get; set; }

        /// <summary>
        /// Stored as a raw int; no colour format is applied here.
        /// </summary>
        public int Color { get; set; }

        public MCDimension Dimension { get; set; }

        public PlayerAbilities Abilities { get; set; }
        #endregion
    }

    /// <summary>
    /// Various types of dimensions.
    /// Data is never communicated across dimensions, so you'd need to request
    /// from all three to get a full achievements or stat summary.
    /// </summary>
    class DimensionToString
    {
        #region Public Methods
        /// <summary>
        /// Returns null for any dimension without a case below.
        /// </summary>
        public static string Convert(MCDimension dimension)
        {
            switch (dimension)
            {
                case MCDimension.Overworld:
                    return "overworld";
                case MCDimension.Nether:
                    return "nether";
                case MCDimension.End:
                    return "end";
                default:
                    return null;
            }
        }
        #endregion
    }

    /// <summary>
    /// TimeUnit determines how fast the in game world will 'tick' forwards when not connected.
    /// Standard eq to CompanionApp's definition of 'tick'
    /// daytime - 300 seconds / 5 minutes per day cycle
    /// gametime - 20 seconds / minute.
    /// day - 24 ticks / cycle
    /// </summary>
    class TimeTypeToString
    {
        #region Public Methods
        /// <summary>
        /// Returns null for any time type without a case below.
        /// </summary>
        public static string Convert(MCTimeType type)
        {
            switch (type)
            {
                case MCTimeType.Day:
                    return "day";
                case MCTimeType.Daytime:
                    return "daytime";
                case MCTimeType.Gametime:
                    return "gametime";
                default:
                    return null;
            }
        }
        #endregion
    }

    /// <summary>
    /// Various types of weather.
    /// </summary>
    class WeatherTypeToString
    {
        #region Public Methods
        /// <summary>
        /// Returns null for any weather type without a case below.
        /// </summary>
        public static string Convert(MCWeatherType type)
        {
            switch (type)
            {
                case MCWeatherType.Clear:
                    return "clear";
                case MCWeatherType.Rain:
                    return "rain";
                case MCWeatherType.Thunder:
                    return "thunder";
                default:
                    return null;
            }
        }
        #endregion
    }

    /// <summary>
    /// Ability values that can be gotten / set
    /// </summary>
    class AbilityToString
    {
        #region Public Methods
        /// <summary>
        /// Returns null for any ability without a case below.
        /// </summary>
        public static string Convert(MCAbility ability)
        {
            switch (ability)
            {
                case MCAbility.MayFly:
                    return "mayfly";
                case MCAbility.WorldBuilder:
                    return "worldbuilder";
                // The wire name here is "mute", which differs from the enum name Muted.
                case MCAbility.Muted:
                    return "mute";
                default:
                    return null;
            }
        }
        #endregion
    }

    /// <summary>
    /// Type to determine which rule(s) to set/get.
    /// </summary>
    class GameRuleToString
    {
        #region Public Methods
        /// <summary>
        /// Wire names are the enum names in lowercase. MCGameRule.All and any other unlisted value
        /// return null.
        /// </summary>
        public static string Convert(MCGameRule rule)
        {
            switch (rule)
            {
                case MCGameRule.DrowningDamage:
                    return "drowningdamage";
                case MCGameRule.Pvp:
                    return "pvp";
                case MCGameRule.FallDamage:
                    return "falldamage";
                case MCGameRule.FireDamage:
                    return "firedamage";
                case MCGameRule.ImmutableWorld:
                    return "immutableworld";
                case MCGameRule.ClearWeather:
                    return "clearweather";
                case MCGameRule.AllowDestructiveObjects:
                    return "allowdestructiveobjects";
                case MCGameRule.DoWeatherCycle:
                    return "doweathercycle";
                case MCGameRule.AllowMobs:
                    return "allowmobs";
                case MCGameRule.GlobalMute:
                    return "globalmute";
                default:
                    return null;
            }
        }
        #endregion
    }
}
