/*
 * One-way chat broadcast. The text goes unchanged to the same-named MCJson type, which is written
 * with its namespace to tell it apart from this class.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    public class SayRequest : RequestOneWay
    {
        private string mMessage;

        public SayRequest(string message)
        {
            mMessage = message;
        }

        public override MCRequest GetMCRequest()
        {
            return new MCJson.SayRequest(mMessage);
        }
    }
}
