/*
 * Chat display contract that is fed both player chat messages and plain command text.
 */
namespace CompanionApp
{
    public interface IChatBoxView : IView
    {
        // We received a message from a player
        void OnPlayerMessage(PlayerMessage message);

        // We received a message from the command lib
        void OnCommandMessage(string message);
    }
}
