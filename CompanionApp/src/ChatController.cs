/*
 * Drives the chat: player messages, parsed for format codes, go to the box, and so do command
 * replies and request errors. Typed text goes out as a say, or after "/" as a command.
 */
using CompanionApp.Properties;

namespace CompanionApp
{
    public class ChatController : ViewController
    {
        private IChatBoxView mChatBoxView;

        public void Init(IChatBoxView chatBoxView, IChatMessageSenderView senderView, MCAPISubscriber subscriber, RootViewController root)
        {
            base.Init(chatBoxView, root);
            mChatBoxView = chatBoxView;

            subscriber.OnPlayerMessage += message =>
            {
                message.ParseMessageFormatCodes(TextParser.FontFormat.Normal, ColorVal.White);
                mChatBoxView?.OnPlayerMessage(message);
            };
            subscriber.OnExecuteResponse += (response, request) => mChatBoxView?.OnCommandMessage(response.StatusMessage);
            subscriber.OnMessageError += (request, error) =>
            {
                mChatBoxView?.OnCommandMessage(error.ErrorCode == MCAPI.MessageError.CheatsDisabled ? Loc.error_cheatsdisabled : error.ErrorMessage);
            };
            senderView.RegisterOnSendMessage(Send);
        }

        public override void UnInit()
        {
            mChatBoxView = null;
            base.UnInit();
        }

        private static void Send(string text)
        {
            if (text.StartsWith("/"))
            {
                MCMessage.Send(new ExecuteRequest(text.Substring(1)), MCRequestPriority.Medium);
            }
            else
            {
                MCMessage.Send(new SayRequest(text), MCRequestPriority.Medium);
            }
        }
    }
}
