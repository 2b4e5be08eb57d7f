/*
 * Queries all players, reusing the ready-made AllPlayers target as the wire request.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    public class PlayerQueryRequest : Request<MCQueryPlayersResponse>
    {
        public override MCRequest GetMCRequest()
        {
            return MCQueryTarget.AllPlayers();
        }
    }
}
