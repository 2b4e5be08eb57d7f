/*
 * The live status of each saved server, as its last discovery answer told it.
 */
using System.Collections.Generic;

namespace CompanionApp
{
    public class ServerListModel
    {
        /// <summary>
        /// Server is fixed when the entry is built, while the other values have setters so each
        /// update can overwrite them in place; the two strings start empty rather than null.
        /// </summary>
        public class ExternalServerStatus
        {
            public ExternalServerStatus(ExternalServersFile.ExternalServer server)
            {
                Server = server;
            }

            public ExternalServersFile.ExternalServer Server { get; }
            public int Players { get; set; }
            public int MaxPlayers { get; set; }
            public bool Active { get; set; }
            public string NetworkName { get; set; } = "";
            public string AppVersion { get; set; } = "";
        }

        /// <summary>
        /// The list is created once and exposed without a setter, so callers add and remove entries
        /// but never swap the list itself.
        /// </summary>
        public List<ExternalServerStatus> ExternalServers { get; } = new List<ExternalServerStatus>();
    }
}
