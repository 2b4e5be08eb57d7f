/*
 * Sets or reads a player's abilities. AbilityRequest switches one ability on or off and expects no
 * reply, while GetAbilityRequest asks for a player's abilities and names its reply type.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    public class AbilityRequest : RequestOneWay
    {
        private string mPlayerName;
        private MCAbility mAbility;
        private bool mOn;

        public AbilityRequest(string playerName, MCAbility ability, bool on)
        {
            mPlayerName = playerName;
            mAbility = ability;
            mOn = on;
        }

        public override MCRequest GetMCRequest()
        {
            return new MCAbilityRequest(mPlayerName, AbilityToString.Convert(mAbility), mOn);
        }
    }

    public class GetAbilityRequest : Request<MCGetAbilityResponse>
    {
        /// <summary>
        /// Public so that an OnGetAbilityResponse handler, which receives this request alongside
        /// the reply, can tell which player the answer is about.
        /// </summary>
        public string PlayerName { get; private set; }

        public GetAbilityRequest(string playerName)
        {
            PlayerName = playerName;
        }

        public override MCRequest GetMCRequest()
        {
            return new MCGetAbilityRequest(PlayerName);
        }
    }
}
