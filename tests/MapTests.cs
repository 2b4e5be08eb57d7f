/*
 * Drives the dashboard controllers through the fake views and a fake game. It checks the chunk and
 * player data the map receives, the commands sent for height changes, teleports and exit, and the
 * path from the disconnect dialog to the server list. ActivePlayersTrackerTests runs the tracker
 * on its own subscriber against a game answering as in the dashboard tests. MapModelTests checks
 * grid growth and block heights on a bare MapModel with no app. Callbacks are invoked through
 * Platform.Run, and Platform.WaitUntil holds each assertion until the expected counts or values
 * are reached.
 */
using System.Linq;
using System.Threading;
using CompanionApp.Properties;
using Xunit;

namespace CompanionApp.Tests
{
    public class MapTests : DashboardTest
    {
        [Fact]
        public void MapGetsTheChunksAndThePlayers()
        {
            // Both counts must be reached before the model is read: two chunks, and the two
            // players Alex and Steve checked below.
            Platform.WaitUntil(() => View.Map.Chunks.Count == 2 && View.Map.Players.Count == 2);
            Assert.True(View.Map.Initialized);
            // The two chunk requests differ only in x, 0 and -1, which matches the LowestX of -1
            // below. The last field is 255 until HeightChanged(100) turns it into 100.
            Assert.Contains("getchunkdata overworld 0 0 255", Game.Commands);
            Assert.Contains("getchunkdata overworld -1 0 255", Game.Commands);

            MapModel model = View.Map.Model;
            // -1 is the lower of the two requested chunk x values.
            Assert.Equal(-1, model.LowestX);
            Assert.Equal(0x40, model.GetYForBlock(new MapModel.WorldPos(-3, 5)));
            // The colour ints come from the chunk as the fake game answered it, so index 17 and
            // the expected value are both fixed by that answer.
            Assert.Equal(unchecked((int)0xFF336699), model.getColorsAsInts(View.Map.Chunks[0])[17]);

            MapModel.PlayerData alex = View.Map.Players["id-alex"];
            Assert.Equal("Alex", alex.Name);
            Assert.Equal(new Vec3(10, 64, -20), alex.Pos);
            Assert.Equal(90f, alex.Rotation);
            Assert.Equal(MCDimension.Nether, View.Map.Players["id-steve"].Dimension);

            // Invokes the controller's height callback the way the WPF slider would. The next
            // chunk request must then carry 100 in place of 255.
            Platform.Run(() => View.Map.HeightChanged(100));
            WaitForCommand("getchunkdata overworld 0 0 100");
        }

        [Fact]
        public void CoordinatesFollowTheMapAndTeleportsGoThere()
        {
            Platform.WaitUntil(() => View.Map.Players.Count == 2);
            // The controller keeps the coordinates shown here, and both teleports below reuse
            // them.
            Platform.Run(() => View.Map.CoordinatesChanged(new Vec3(5, 70, -3)));
            Assert.Equal(new Vec3(5, 70, -3), View.Coordinates.Shown);

            Platform.Run(() => View.Map.TeleportAll());
            WaitForCommand("tp @a 5 70 -3");

            // The drop passes a player id, but the command must name the player, so the id has to
            // be resolved to Steve.
            Platform.Run(() => View.Map.RosterDrop("id-steve"));
            WaitForCommand("tp Steve 5 70 -3");

            // With no coordinates, the shown value goes back to null.
            Platform.Run(() => View.Map.NoCoordinates());
            Assert.Null(View.Coordinates.Shown);
        }

        [Fact]
        public void ClosedLinkShowsTheDialogWhoseOkOpensTheServerList()
        {
            Assert.Null(View.DisconnectError);
            // The link is closed from the game side with no call into the app, and the view's
            // error dialog must still appear.
            Game.Close();
            Platform.WaitUntil(() => View.DisconnectError == Loc.error_disconnnected);
            Platform.Run(() => View.DisconnectOk());
            // Pressing OK must make a server list root the platform's current view in place of the
            // dashboard.
            Assert.IsType<FakeServerListRootView>(Platform.CurrentView);
        }

        [Fact]
        public void ExitClosesTheLinkAtOnce()
        {
            // Exit and UnInit run together on the platform, and the close command must still reach
            // the game afterwards. App is then set to null.
            Platform.Run(() =>
            {
                View.Exit();
                App.UnInit(() => { });
            });
            App = null;
            WaitForCommand("closewebsocket");
        }
    }

    public class ActivePlayersTrackerTests : AppTest
    {
        [Fact]
        public void WithoutAHostTheFirstPlayerLeadsAndEachNewHostFiresTheCallback()
        {
            StartApp(new CompanionApp(Platform));
            App.API.RegisterShouldAccept(address => true);
            // The game answers as in the dashboard tests, where the players are Alex and Steve.
            FakeGame game = ConnectGame(DashboardTest.AnswerAsTheGame);
            int initialized = 0, queries = 0, leaves = 0;
            var subscriber = Platform.Run(() => new MCAPISubscriber(App.API, Platform.DebugLog));
            // The null second argument is the no-host case this test is named for. The counter
            // rises each time OnPlayersInitialized fires.
            var tracker = Platform.Run(() => new ActivePlayersTracker(subscriber, null) { OnPlayersInitialized = () => initialized++ });
            subscriber.OnPlayerQueryResponse += (response, request) => queries++;
            subscriber.OnPlayerLeave += left => leaves++;

            // Picking Alex sends a second query, whose reply must leave the callback armed.
            Platform.WaitUntil(() => queries == 2);
            Assert.Equal(1, initialized);
            Assert.Equal("Alex", tracker.HostPlayer.Name);

            // When the leading player leaves, Steve must become host and the callback must fire a
            // second time.
            game.SendEvent("PlayerLeave", new { PlayerId = "id-alex" }).Wait();
            Platform.WaitUntil(() => initialized == 2);
            Assert.Equal("Steve", tracker.HostPlayer.Name);

            // With nobody left there is no host, and a later leave is still handled.
            game.SendEvent("PlayerLeave", new { PlayerId = "id-steve" }).Wait();
            // id-kai is neither Alex nor Steve, yet its leave still reaches the subscriber, so all
            // three leaves are counted.
            game.SendEvent("PlayerLeave", new { PlayerId = "id-kai" }).Wait();
            Platform.WaitUntil(() => leaves == 3);
            Assert.Null(tracker.HostPlayer);
        }
    }

    public class MapModelTests
    {
        private static ChunkResponse Chunk(int height)
        {
            // Every pixel is zero and the heights are height + index for indexes 0 to 255, so any
            // height read back shows which index the model used.
            return new ChunkResponse() { Pixels = new int[256], Heights = Enumerable.Range(0, 256).Select(i => height + i).ToArray() };
        }

        [Fact]
        public void GridGrowsToTheExtentsAndShiftsWhenTheLowestCornerMoves()
        {
            var model = new MapModel();
            // The first chunk sets the extents, so they are dirty but nothing has shifted yet.
            model.SetChunk(2, 3, Chunk(0));
            Assert.True(model.GetGridExtentsIsDirty());
            // The first chunk gives no shift.
            Assert.Equal(0, model.LowestX - model.LastLowestX);
            Assert.Equal(0, model.LowestZ - model.LastLowestZ);
            model.ResetGridExtentsIsDirty();
            model.UpdateGridSize();
            Assert.False(model.GetGridSizeIsDirty());
            Assert.Equal(2, model.getLastLowestWorldX());

            // The lowest corner stays at (2, 3), so the extents stay clean. The grid grows by 2
            // columns, as x goes from 2 to 4, and by no rows.
            model.SetChunk(4, 3, Chunk(0));
            Assert.False(model.GetGridExtentsIsDirty());
            Assert.True(model.GetGridSizeIsDirty());
            Assert.Equal(2, model.AddGridColumns);
            Assert.Equal(0, model.AddGridRows);
            model.UpdateGridSize();

            // The lowest corner moves from (2, 3) to (0, 1). That is a shift of -2 on both axes,
            // with 2 columns and 2 rows added.
            model.SetChunk(0, 1, Chunk(0));
            Assert.True(model.GetGridExtentsIsDirty());
            Assert.Equal(-2, model.LowestX - model.LastLowestX);
            Assert.Equal(-2, model.LowestZ - model.LastLowestZ);
            Assert.Equal(2, model.AddGridColumns);
            Assert.Equal(2, model.AddGridRows);
            model.ResetGridExtentsIsDirty();
            model.UpdateGridSize();
            Assert.Equal(0, model.getLastLowestWorldX());
            Assert.Equal(1, model.getLastLowestWorldZ());
            Assert.False(model.GetGridSizeIsDirty());
            // Each of the three chunks is handed out once, and taking them leaves the set empty.
            Assert.Equal(3, model.TakeDirtyChunks().Count);
            Assert.Empty(model.TakeDirtyChunks());
        }

        [Fact]
        public void HeightsOfNegativeBlocksComeFromTheChunkBelow()
        {
            var model = new MapModel();
            model.SetChunk(-1, -1, Chunk(1000));
            model.SetChunk(0, 0, Chunk(0));
            // Block -1 lies in chunk -1 at local 15, so 15 * 16 + 15 = 255 selects the last
            // height. Block -16 is local 0 of the same chunk, which is index 0.
            Assert.Equal(1000 + 15 * 16 + 15, model.GetYForBlock(new MapModel.WorldPos(-1, -1)));
            Assert.Equal(1000, model.GetYForBlock(new MapModel.WorldPos(-16, -16)));
            // In chunk (0, 0), block (2, 1) is index 1 * 16 + 2 = 18, so the second coordinate
            // picks the row of 16.
            Assert.Equal(1 * 16 + 2, model.GetYForBlock(new MapModel.WorldPos(2, 1)));
            // Block -17 falls in chunk -2, which was never set, so its height reads 0.
            Assert.Equal(0, model.GetYForBlock(new MapModel.WorldPos(-17, 0)));
        }
    }
}
