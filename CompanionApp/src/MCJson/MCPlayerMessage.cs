/*
 * Converts a chat telemetry event into a PlayerMessage. The type string is mapped to
 * PlayerMessage.MessageType, and the sender and optional receiver become Player objects that have
 * a name and an empty id. The text is passed through unchanged.
 */
using System;

namespace CompanionApp.MCJson
{
    public class MCPlayerMessage : MCResponse
    {
        public MessageBody body;

        public override MCMessage ToMessage()
        {
            var props = body.properties;

            PlayerMessage.MessageType messageType;
            // Matching is exact and case-sensitive. A value such as "Say", or a null MessageType,
            // reaches the default branch, so ToMessage throws instead of returning a message.
            switch (props.MessageType)
            {
                case "say":
                    messageType = PlayerMessage.MessageType.Say;
                    break;
                case "tell":
                    messageType = PlayerMessage.MessageType.Tell;
                    break;
                case "chat":
                    messageType = PlayerMessage.MessageType.Chat;
                    break;
                case "me":
                    messageType = PlayerMessage.MessageType.Me;
                    break;
                case "title":
                    messageType = PlayerMessage.MessageType.Title;
                    break;
                default:
                    // Unknown message type; a new message type needs to be added.
                    throw new NotSupportedException();
            }

            // toPlayer stays null when the event names no receiver, and that null is passed on as
            // the message's recipient.
            Player toPlayer = null;
            if (props.Receiver != null)
            {
                toPlayer = new Player(props.Receiver, "");
            }

            return new PlayerMessage(new Player(props.Sender, ""), toPlayer, messageType, props.Message);
        }

        public class MessageBody
        {
            public MessageProps properties;

            public class MessageProps : MCTelProps
            {
                public string MessageType;
                public string Sender;
                public string Receiver;
                public string Message;
            }
        }
    }
}
