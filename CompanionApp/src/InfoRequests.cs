/*
 * Request wrappers for client and server info, closing the connection, the global pause flag and
 * starting encryption. Each GetMCRequest builds a fresh MCJson request from values stored at
 * construction, so one instance can be sent more than once.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    /// <summary>
    /// Client Info Request
    /// </summary>
    public class ClientInfoRequest : Request<MCClientInfoResponse>
    {
        public override MCRequest GetMCRequest() { return new MCClientInfoRequest(); }

    }

    /// <summary>
    /// Server Info Request
    /// </summary>
    public class ServerInfoRequest : Request<MCServerInfoResponse>
    {
        public override MCRequest GetMCRequest() { return new MCServerInfoRequest(); }
    }

    /// <summary>
    /// Closes the WebSocket Connection.
    /// </summary>
    public class CloseRequest : Request<MCCloseResponse>
    {
        /// <summary>
        /// MCAPI queues one of these at high priority whenever an incoming payload fails to parse
        /// as JSON.
        /// </summary>
        public override MCRequest GetMCRequest() { return new MCCloseRequest(); }
    }

    /// <summary>
    /// Sets the server's global pause state.
    /// This is only used by Edu.
    /// </summary>
    public class SetGlobalPauseRequest : Request<MCSetGlobalPauseResponse>
    {
        public SetGlobalPauseRequest(bool isPaused) { mIsPaused = isPaused; }
        public override MCRequest GetMCRequest() { return new MCSetGlobalPauseRequest(mIsPaused); }

        private bool mIsPaused;
    }

    /// <summary>
    /// Gets whether the server is currently globally paused.
    /// This is only supported by Edu.
    /// </summary>
    public class GetGlobalPauseRequest : Request<MCGetGlobalPauseResponse>
    {
        public override MCRequest GetMCRequest() { return new MCGetGlobalPauseRequest(); }
    }

    /// <summary>
    /// Tell Minecraft we want to use encrypted communication
    /// </summary>
    public class EnableEncryptionRequest : Request<MCEnableEncryptionResponse>
    {
        /// <summary>
        /// The key and salt are stored as given; nothing here checks or converts them.
        /// </summary>
        public EnableEncryptionRequest(string publicKey, string salt) { mPublicKey = publicKey; Salt = salt; }

        public override MCRequest GetMCRequest() { return new MCEnableEncryptionRequest(mPublicKey, Salt); }

        /// <summary>
        /// Salt stays readable on the request object, which MCAPI hands back to OnMessage alongside
        /// the reply. The public key only goes into the wire request.
        /// </summary>
        public string Salt { get; }
        private string mPublicKey;
    }
}
