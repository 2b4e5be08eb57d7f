/*
 * Asks for the player list; it has no parameters, so every instance builds the same request.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    public class PlayersRequest : Request<MCPlayersResponse>
    {
        public override MCRequest GetMCRequest()
        {
            return new MCPlayersRequest();
        }
    }
}
