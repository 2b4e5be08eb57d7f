/*
 * Two base classes that decide which CompanionApp.SendMessage overload runs. Request<ResponseType>
 * passes its reply type so a successful reply can be parsed into it. RequestOneWay uses the plain
 * overload, so only failures of that request come back.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    /// <summary>
    /// Thin wrapper around MCRequest system.
    /// MCMessage objects are data packets that Minecraft can send and receive.
    /// This class handles sending/receiving requests/response of that type.
    /// </summary>
    public abstract class Request<ResponseType> : MCMessage
    {
        #region Public Methods
        public override void SendRequest()
        {
            // ResponseType is the MCJson type the reply text is deserialized into, not the
            // MCMessage that subscribers finally receive.
            CompanionApp.Get().SendMessage<ResponseType>(this);
        }
        #endregion
    }

    public abstract class RequestOneWay : MCMessage
    {
        #region Public Methods
        public override void SendRequest()
        {
            CompanionApp.Get().SendMessage(this);
        }
        #endregion
    }
}
