/*
 * Turns a player-leave event into a PlayerLeave message. The event carries only the player id, so
 * the Player is built with an empty name.
 */
namespace CompanionApp.MCJson
{
    public class MCPlayerLeave : MCResponse
    {
        public LeaveBody body;

        public override MCMessage ToMessage()
        {
            return new PlayerLeave(new Player("", body.properties.PlayerId));
        }

        public class LeaveBody : MCTelBody
        {
            public LeaveProps properties;

            public class LeaveProps : MCTelProps
            {
                public string PlayerId;
            }
        }
    }
}
