/*
 * Base of the dashboard tests: without sign-in the program starts on the test page, whose wait
 * button leads to the wait screen; the game of the test connects there and the dashboard opens.
 * The game knows two players and two loaded chunks.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace CompanionApp.Tests
{
    public abstract class DashboardTest : AppTest
    {
        protected FakeGame Game;
        protected FakeDashboardView View;

        /// <summary>
        /// UseAdal is turned off before StartApp, because the startup path is chosen while the app
        /// initialises.
        /// </summary>
        protected DashboardTest()
        {
            SharedConstants.UseAdal = false;
            StartApp(new ClassroomMode(Platform, new TestAuthenticator()));
            // Pressing wait must happen on the main thread, like any action on a view.
            Platform.Run(() => Platform.Factory.Last<FakeTestRootView>().Wait());

            // The answers are passed as setup so they are in place before the game reads the app's
            // first request.
            Game = ConnectGame(AnswerAsTheGame);
            Platform.WaitUntil(() => Platform.CurrentView is FakeDashboardView);
            View = (FakeDashboardView)Platform.CurrentView;
        }

        internal static void AnswerAsTheGame(FakeGame game)
        {
            // The clientuuid equals Alex's uuid in the listd answer, so the game reports Alex as
            // its own client.
            game.Answers["geteduclientinfo"] = r => new { statusCode = 0, companionProtocolVersion = 4, clientuuid = "id-alex" };
            // The JSON roster in details is wrapped between "###* " and " *###" markers around the
            // serialized object.
            game.Answers["listd"] = r => new
            {
                statusCode = 0,
                currentPlayerCount = 2,
                maxPlayerCount = 30,
                players = "Alex, Steve",
                details = "###* " + JsonConvert.SerializeObject(new
                {
                    command = "listd",
                    result = new[]
                    {
                        new { color = "ff0000", name = "Alex", randomId = 1, uuid = "id-alex" },
                        new { color = "0000ff", name = "Steve", randomId = 2, uuid = "id-steve" },
                    },
                }) + " *###",
            };
            // Steve stands in dimension 1 while Alex is in dimension 0, so the two players differ
            // in dimension as well as position.
            game.Answers["querytarget @a"] = r => new
            {
                statusCode = 0,
                details = JsonConvert.SerializeObject(new[]
                {
                    new { uniqueId = "id-alex", yRot = 90f, position = new { x = 10f, y = 64f, z = -20f }, dimension = 0 },
                    new { uniqueId = "id-steve", yRot = 0f, position = new { x = -5f, y = 70f, z = 3f }, dimension = 1 },
                }),
            };
            game.Answers["getchunks overworld"] = r => new { statusCode = 0, data = "[[0,0],[-1,0]]" };
            // Every chunk data request gets the same answer, whatever chunk it names.
            game.Answers["getchunkdata overworld"] = r => new { statusCode = 0, data = ChunkData(0x40, 0x336699) };
        }

        /// <summary>
        /// A chunk whose 256 columns all have this height and colour.
        /// </summary>
        protected static string ChunkData(int height, int rgb)
        {
            // With height 0x40 and rgb 0x336699 the value is 0x40336699. BitConverter writes it in
            // the machine's byte order (99 66 33 40 on little-endian hosts). Four bytes encode to
            // eight base64 characters ending in "==", and the first six already hold all 32 bits,
            // so Substring drops only the padding. "*255" is then appended as it stands.
            return Convert.ToBase64String(BitConverter.GetBytes((uint)(height << 24 | rgb))).Substring(0, 6) + "*255";
        }

        protected void WaitForCommand(string command)
        {
            Game.WaitForCommand(command);
        }

        protected int CountOf(string command)
        {
            // This counts exact matches only, unlike WaitForCommand, which accepts any command
            // with the given prefix.
            return Game.Commands.Count(c => c == command);
        }
    }
}
