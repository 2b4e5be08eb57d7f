/*
 * Drives the dashboard through the fake game. The base constructor has already opened the
 * dashboard with two players in the roster. Each test sets the game's answers first, because an
 * answer is looked up only when its command arrives. It then acts on the fake view on the main
 * thread through Platform.Run. Finally it waits for the game to record the resulting command, or
 * for the view to reflect the game's reply or event.
 */
using System.Linq;
using CompanionApp.Properties;
using Newtonsoft.Json;
using Xunit;

namespace CompanionApp.Tests
{
    public class DashboardPanelTests : DashboardTest
    {
        [Fact]
        public void PlayersJoinAndLeaveTheRosterAndMuteToggles()
        {
            Platform.WaitUntil(() => View.Roster.Players.Count == 2);
            // The roster must share the dashboard's own map view rather than hold another one.
            Assert.Same(View.Map, View.Roster.MapView);

            // The send is awaited before polling, so the event is already on the socket when the
            // wait starts.
            Game.SendEvent("PlayerJoin", new { PlayerId = "id-kai", PlayerName = "Kai", PosX = 0, PosY = 64, PosZ = 0, PlayerYRot = 0, PlayerColor = "00ff00", Dimension = 0 }).Wait();
            Platform.WaitUntil(() => View.Roster.Players.ContainsKey("id-kai"));
            Assert.Contains("Kai", View.Roster.Added);
            // A leave carries only the id; the removed name must come from the roster's earlier
            // entry.
            Game.SendEvent("PlayerLeave", new { PlayerId = "id-steve" }).Wait();
            Platform.WaitUntil(() => !View.Roster.Players.ContainsKey("id-steve"));
            Assert.Contains("Steve", View.Roster.Removed);

            // Prefix matching means this answer also covers "ability Alex mute True", as no longer
            // key is set.
            Game.Answers["ability Alex"] = r => new { statusCode = 0, details = "{\"mute\":true}" };
            Platform.Run(() => View.Roster.ToggleMute("Alex"));
            // Alex starts unmuted, so the first toggle must send True.
            WaitForCommand("ability Alex mute True");
            Platform.WaitUntil(() => View.Roster.Players["id-alex"].Muted);
            // Being the last command, the bare query follows the set, and Muted is taken from this
            // answer's mute:true details.
            Assert.Equal("ability Alex", Game.Commands.Last());

            Platform.Run(() => View.Roster.ToggleMute("Alex"));
            // Once Alex is muted, the toggle flips back to False.
            WaitForCommand("ability Alex mute False");
        }

        [Fact]
        public void ChatShowsParsedMessagesAndRepliesAndSendsSayOrCommand()
        {
            // The section sign and the character after it split the text into two runs and are
            // themselves left out of both.
            Game.SendEvent("PlayerMessage", new { MessageType = "chat", Sender = "Alex", Message = "hi \u00a7cthere" }).Wait();
            Platform.WaitUntil(() => View.ChatBox.Messages.Count == 1);
            var parsed = View.ChatBox.Messages[0].ParsedTextList;
            Assert.Equal(new[] { "hi ", "there" }, parsed.Select(r => r.Text));
            // The run before any marker keeps the default white; only the run after it carries the
            // asserted colour.
            Assert.Equal(ColorVal.White, parsed[0].Color);
            Assert.Equal(255, parsed[1].Color.R);
            Assert.Equal(85, parsed[1].Color.G);

            Platform.Run(() => View.ChatSender.SendMessage("hello class"));
            // Text without a leading slash goes to the game wrapped as a say command.
            WaitForCommand("say hello class");

            Game.Answers["time set"] = r => new { statusCode = 0, statusMessage = "Set the time to 0" };
            // A leading slash sends the rest as a raw command, and the answer's statusMessage is
            // shown among the command messages.
            Platform.Run(() => View.ChatSender.SendMessage("/time set 0"));
            Platform.WaitUntil(() => View.ChatBox.CommandMessages.Contains("Set the time to 0"));

            // CheatsDisabled is shown as the localised text, not its statusMessage, while
            // ExecutionFail shows the game's own statusMessage.
            Game.Answers["weather"] = r => new { statusCode = MCAPI.MessageError.CheatsDisabled, statusMessage = "cheats" };
            Game.Answers["kill"] = r => new { statusCode = MCAPI.MessageError.ExecutionFail, statusMessage = "No targets matched" };
            Platform.Run(() => View.ChatSender.SendMessage("/weather rain"));
            Platform.Run(() => View.ChatSender.SendMessage("/kill Steve"));
            // Both replies are awaited in one condition, so the order in which they arrive is not
            // checked.
            Platform.WaitUntil(() => View.ChatBox.CommandMessages.Contains(Loc.error_cheatsdisabled) && View.ChatBox.CommandMessages.Contains("No targets matched"));
        }

        [Fact]
        public void ClockShowsTheGamesTime()
        {
            Game.Answers["time query daytime"] = r => new { statusCode = 0, body = "Daytime is 6000" };
            // The clock asks on its own, with no action from the test; the wait limit is raised
            // because the first query may come late.
            Platform.WaitUntil(() => View.Clock.Times.Contains(6000), 15);
        }

        [Fact]
        public void MenuShowsTheGamesRulesAndSendsOnlyTheUsersChanges()
        {
            // The gamerule details hold two rules, and globalpause comes from its own command, so
            // the menu should end up with three.
            Game.Answers["gamerule"] = r => new { statusCode = 0, details = JsonConvert.SerializeObject(new { pvp = true, allowmobs = false }) };
            Game.Answers["globalpause"] = r => new { statusCode = 0, isPaused = true };
            // Replacing the controller builds a new dashboard view, so View must be fetched again
            // before it is used.
            Platform.Run(() => CompanionApp.Get().ReplaceController(new MapRootController("", "World")));
            View = (FakeDashboardView)Platform.CurrentView;
            Assert.Equal("World", View.WorldName);

            Platform.WaitUntil(() => View.Menu.Rules.Count == 3);
            Assert.True(View.Menu.Rules[MCGameRule.Pvp]);
            Assert.True(View.Menu.Rules[MCGameRule.GlobalPause]);
            Assert.False(View.Menu.Rules[MCGameRule.AllowMobs]);

            Platform.Run(() => View.MenuButton.Press(true));
            Assert.True(View.Menu.Visible);
            Platform.Run(() => View.Menu.Flip(MCGameRule.Pvp, false));
            Platform.Run(() => View.Menu.Flip(MCGameRule.GlobalPause, false));
            Platform.Run(() => View.Menu.Flip(MCGameRule.ImmutableWorld, true));
            // ImmutableWorld is flipped last, so once its command arrives the two earlier flips
            // have been sent too.
            WaitForCommand("immutableworld True");
            Assert.Equal(1, CountOf("gamerule pvp False"));
            Assert.Equal(1, CountOf("globalpause False"));
            // Loading the rules from the game must not echo them back; only the user's flips
            // become commands.
            Assert.DoesNotContain(Game.Commands, c => c == "gamerule pvp True" || c == "globalpause True");
            Platform.Run(() => View.MenuButton.Press(false));
            Assert.False(View.Menu.Visible);
        }
    }
}
