/*
 * Plain result holders for request replies, one per request kind. They hold data only and do no
 * parsing or validation themselves.
 */
using System.Collections.Generic;

namespace CompanionApp
{
    /// <summary>
    /// List of world spawn points
    /// </summary>
    public class GetSpawnResponse : MCMessage
    {
        #region Properties
        /// <summary>
        /// Names of all the on the server
        /// </summary>
        public Player[] Players { get; set; }

        /// <summary>
        /// Respawn positions are a separate array from Players; nothing here ties their lengths
        /// together.
        /// </summary>
        public BlockPos[] Respawns { get; set; }
        #endregion
    }

    public class GetFixedInvResponse : MCMessage
    {
        #region Properties
        public int[] ItemAuxs { get; set; }
        public string[] ItemNames { get; set; }

        /// <summary>
        /// Count is stored separately from the two arrays and is not derived from their lengths
        /// here.
        /// </summary>
        public int Count { get; set; }
        #endregion
    }

    public class GetGameRuleResponse : MCMessage
    {
        /// <summary>
        /// Starts as an empty dictionary, so it is never null by default. A rule missing from a
        /// reply simply has no key, rather than being false.
        /// </summary>
        public Dictionary<MCGameRule, bool> Rules { get; set; } = new Dictionary<MCGameRule, bool>();
    }

    public class GetAbilityResponse : MCMessage
    {
        /// <summary>
        /// Public fields rather than properties; both start null until assigned.
        /// </summary>
        public PlayerAbilities Abilities;
        public Player Player;
    }

    public class GetImmutableWorldResponse : MCMessage
    {
        public bool IsImmutable { get; set; }
    }

    public class ExecuteResponse : MCMessage
    {
        public string StatusMessage { get; set; }
    }

    public class ClientInfoResponse : MCMessage
    {
        #region Properties
        public string TenantId { get; set; }

        public string HostId { get; set; }

        public string SessionID { get; set; }

        public string UserID { get; set; }

        public bool IsHost { get; set; }

        public bool IsEdu { get; set; }

        /// <summary>
        /// The protocol version the client reports, kept as a raw int.
        /// </summary>
        public int CompanionProtocolVersion { get; set; }
        #endregion
    }

    public class ServerInfoResponse : MCMessage
    {
        #region Properties
        public int CompanionProtocolVersion { get; set; }
        #endregion
    }

    /// <summary>
    /// Carries no data; only its arrival matters.
    /// </summary>
    public class CloseResponse : MCMessage
    {

    }

    /// <summary>
    /// Carries no data; only its arrival matters.
    /// </summary>
    public class SetGlobalPauseResponse : MCMessage
    {

    }

    public class GetGlobalPauseResponse : MCMessage
    {
        #region Properties
        public bool IsPaused { get; set; }
        #endregion
    }

    /// <summary>
    /// Holds the other side's public key from the reply. It is not fed into encryption here.
    /// </summary>
    public class EnableEncryptionResponse : MCMessage
    {
        #region Properties
        public string PublicKey { get; set; }
        #endregion
    }
}
