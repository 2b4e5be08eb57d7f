/*
 * Shared enums for game dimensions, travel modes, weather, time kinds, game rules, player
 * abilities and request priorities.
 */
namespace CompanionApp
{
    /// <summary>
    /// Member order matters, because telemetry dimension numbers are cast straight to this enum: 0
    /// is Overworld, 1 Nether, 2 End.
    /// </summary>
    public enum MCDimension
    {
        Overworld,
        Nether,
        End,
    }

    public enum MCTravelType
    {
        /// <summary>
        /// Unknown is pinned to -1, so Walk is 0 and each later member counts up from there; for
        /// example, Bounce is 9.
        /// </summary>
        Unknown = -1,
        Walk,
        SwimWater,
        Fall,
        Climb,
        SwimLava,
        Fly,
        Riding,
        Sneak,
        Sprint,
        Bounce
    }

    public enum MCWeatherType
    {
        Clear, Rain, Thunder
    }

    public enum MCTimeType
    {
        Daytime,
        Gametime,
        Day,
    }

    public enum MCGameRule
    {
        PlayerDamage,
        FallDamage,
        Pvp,
        DrowningDamage,
        FireDamage,
        GlobalPause,
        ClearWeather,
        AllowDestructiveObjects,
        DoWeatherCycle,
        AllowMobs,
        ImmutableWorld,
        GlobalMute,
        /// <summary>
        /// PlayerDamage is 0 and GlobalMute is 11, so All is 12, which equals the number of rules
        /// listed before it.
        /// </summary>
        All, // NOTE: Needs to be last element
    }

    public enum MCAbility
    {
        WorldBuilder,
        MayFly,
        Muted,
    }

    public enum MCRequestPriority
    {
        Low,    // Low priority requests are cancellable
        Medium, // Medium priority requests will finish but aren't blocking
        High,   // High will must be executed before ANY other requests
    }
}
