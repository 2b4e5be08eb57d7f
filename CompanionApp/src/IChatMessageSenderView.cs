/*
 * Chat input contract: it sends typed text to a callback, can be cleared, and can start a tell to
 * a named player.
 */
namespace CompanionApp
{
    public interface IChatMessageSenderView : IView
    {
        void Clear();
        void RegisterOnSendMessage(System.Action<string> callback);
        void StartTell(string playerName);
    }
}
