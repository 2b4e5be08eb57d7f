/*
 * The players that the roster shows, by player ID. Update takes the current players and tells
 * which entries left and which are new since the last update.
 */
using System.Collections.Generic;
using System.Linq;

namespace CompanionApp
{
    public class PlayerRosterModel : IModel
    {
        public class RosterPlayer
        {
            public string ID { get; set; }
            public string Name { get; set; }
            public int Color { get; set; }
            public bool Muted { get; set; }
        }

        public Dictionary<string, RosterPlayer> Players { get; private set; } = new Dictionary<string, RosterPlayer>();

        public void Update(IEnumerable<Player> players, out List<RosterPlayer> removed, out List<RosterPlayer> added)
        {
            var current = players.ToDictionary(p => p.ID, p => new RosterPlayer() { ID = p.ID, Name = p.Name, Color = p.Color, Muted = p.Abilities.Muted });
            removed = Players.Values.Where(p => !current.ContainsKey(p.ID)).ToList();
            added = current.Values.Where(p => !Players.ContainsKey(p.ID)).ToList();
            Players = current;
        }
    }
}
