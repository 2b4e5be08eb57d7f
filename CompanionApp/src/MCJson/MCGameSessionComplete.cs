/*
 * Turns a game-session-end event into a GameSessionComplete message. The message has no fields
 * set, so it only signals that the session ended.
 */
namespace CompanionApp.MCJson
{
    public class MCGameSessionComplete : MCResponse
    {
        public EndBody body;

        public override MCMessage ToMessage()
        {
            return new GameSessionComplete();
        }

        public class EndBody : MCTelBody
        {
            public EndProps properties;

            public class EndProps : MCTelProps
            {
                public string RoundId;
                public int SectionId;
                public int MatchTypeId;
                public uint DifficultyLevelId;
                public int ExitStatusId;
            }
        }
    }
}
