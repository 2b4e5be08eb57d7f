/*
 * Turns a player-join telemetry event into a PlayerJoin message. The message wraps a Player built
 * from name and id, with position, yaw, colour and dimension copied from the event properties.
 */
using System.Globalization;

namespace CompanionApp.MCJson
{
    public class MCPlayerJoin : MCResponse
    {
        public JoinBody body;

        public override MCMessage ToMessage()
        {
            // PlayerColor must be bare hexadecimal with no "#" or "0x" prefix. For example,
            // "FF8000" gives 16744448 and "FFFFFFFF" gives -1. An empty or prefixed value makes
            // int.Parse throw FormatException.
            return new PlayerJoin(new Player(body.properties.PlayerName, body.properties.PlayerId)
                {
                    Pos = new Vec3(body.properties.PosX, body.properties.PosY, body.properties.PosZ),
                    YRot = body.properties.PlayerYRot,
                    Color = int.Parse(body.properties.PlayerColor, NumberStyles.HexNumber),
                    Dimension = (MCDimension)body.properties.Dimension,
                });
        }

        public class JoinBody : MCTelBody
        {
            public JoinProps properties;

            public class JoinProps : MCTelProps
            {
                public string PlayerId;
                public string PlayerName;
                public float PosX;
                public float PosY;
                public float PosZ;
                public float PlayerYRot;
                public string PlayerColor;
                public int Dimension;
            }
        }
    }
}
