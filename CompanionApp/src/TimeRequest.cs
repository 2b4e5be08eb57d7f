/*
 * Queries the game time of the chosen kind; the enum is converted to its string form only when
 * GetMCRequest builds the wire request.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    public class TimeRequest : Request<MCTimeResponse>
    {
        private MCTimeType mTimeType;
        public TimeRequest(MCTimeType timeType)
        {
            mTimeType = timeType;
        }

        public override MCRequest GetMCRequest()
        {
            return new MCTimeRequest(TimeTypeToString.Convert(mTimeType));
        }
    }
}
