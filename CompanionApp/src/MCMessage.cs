/*
 * Base type for both outgoing requests and incoming replies and events. The virtual defaults build
 * no MCRequest and send nothing. Send hands a message to the application's request queue rather
 * than sending it at once.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    /// <summary>
    /// Base type of all messages that are sent to or received from Minecraft.
    /// </summary>
    public abstract class MCMessage
    {
        #region Public Methods
        public virtual MCRequest GetMCRequest() { return null; }

        public virtual void SendRequest() { }

        /// <summary>
        /// Queues the given request to be sent with the given priority.
        /// </summary>
        public static void Send(MCMessage request, MCRequestPriority priority, float minDelay = 0f, MCRequestHandler.ShouldSendRequestCallback callback = null)
        {
            // Priority, minDelay and callback are passed through unchanged; ordering and delay are
            // handled by the queue, not here.
            CompanionApp.Get().Requests.AddToQueue(request, priority, minDelay, callback);
        }
        #endregion
    }
}
