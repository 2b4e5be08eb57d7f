/*
 * One-way message to one named player. The wire type takes the player first and the text second,
 * matching this constructor's order.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    public class TellRequest : RequestOneWay
    {
        private string mMessage;
        private string mPlayer;

        public TellRequest(string player, string message)
        {
            mMessage = message;
            mPlayer = player;
        }

        public override MCRequest GetMCRequest()
        {
            return new MCJson.TellRequest(mPlayer, mMessage);
        }
    }
}
