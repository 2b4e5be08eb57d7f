/*
 * One-way request that sets the game time to the given integer, which is passed through unchanged.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    public class SetTimeRequest : RequestOneWay
    {
        private int mNewTime;

        public SetTimeRequest(int newTime)
        {
            mNewTime = newTime;
        }

        public override MCRequest GetMCRequest()
        {
            return new MCSetTimeRequest(mNewTime);
        }
    }
}
