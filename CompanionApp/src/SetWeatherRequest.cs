/*
 * One-way weather change. The weather enum is turned into its string form when GetMCRequest runs,
 * and the duration integer is passed through as given.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    public class SetWeatherRequest : RequestOneWay
    {
        private MCWeatherType mType;
        private int mDuration;

        public SetWeatherRequest(MCWeatherType type, int duration)
        {
            mType = type;
            mDuration = duration;
        }

        public override MCRequest GetMCRequest()
        {
            return new MCSetWeatherRequest(WeatherTypeToString.Convert(mType), mDuration);
        }
    }
}
