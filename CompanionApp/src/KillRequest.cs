/*
 * One-way request aimed at the named player; the name is stored as given and handed to
 * MCKillRequest when GetMCRequest is called.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    public class KillRequest : RequestOneWay
    {
        private string mPlayerName;

        public KillRequest(string playerName)
        {
            mPlayerName = playerName;
        }

        public override MCRequest GetMCRequest()
        {
            return new MCKillRequest(mPlayerName);
        }
    }
}
