/*
 * Views that record what the controllers show and hold the callbacks that the controllers
 * register, so a test can press a button the way the WPF views would. The factory builds one for
 * each root view type and hands it to the platform, as the Windows factory does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CompanionApp;

namespace CompanionApp.Tests
{
    /// <summary>
    /// Builds a fake for each root view type the switch names. It records the fake in Created and
    /// makes it the platform's view before returning it, so the controller started on it and the
    /// test hold the same object.
    /// </summary>
    public class FakeViewFactory : IViewFactory
    {
        /// <summary>
        /// Every view made so far, in creation order, including views the platform has since
        /// replaced. Last reads from this list.
        /// </summary>
        public List<IRootView> Created { get; } = new List<IRootView>();

        public IRootView CreateView(RootViewType viewType)
        {
            IRootView view = null;
            // A type the switch does not list leaves view null, and that null is still recorded
            // and passed to SetView.
            switch (viewType)
            {
                case RootViewType.TestRootView: view = new FakeTestRootView(); break;
                case RootViewType.MapRootView: view = new FakeDashboardView(); break;
                case RootViewType.AuthenticationRootView: view = new FakeAuthenticationView(); break;
                case RootViewType.ServerListRootView: view = new FakeServerListRootView(); break;
                case RootViewType.WSServerWaitRootView: view = new FakeWaitView(); break;
            }
            Created.Add(view);
            // The app instance returned by CompanionApp.Get must already exist, because its
            // Platform receives the view.
            CompanionApp.Get().Platform.SetView(view);
            return view;
        }

        /// <summary>
        /// Returns the newest created view of type T, or null when none of that type was made. For
        /// example, after a dashboard and then a server list, Last&lt;FakeDashboardView&gt;() still
        /// returns the dashboard.
        /// </summary>
        public T Last<T>() where T : class
        {
            return Created.OfType<T>().LastOrDefault();
        }
    }

    public class FakeAuthenticationView : IAuthenticationRootView
    {
        /// <summary>
        /// Starts as a no-op, so a test can press the button before any controller registers.
        /// Registrations combine with +=, so every registered handler runs on one press.
        /// </summary>
        public Action Login = () => { };
        /// <summary>
        /// Each ShowStatus call is appended in order, so a test can check the whole sequence of
        /// statuses, not only the last.
        /// </summary>
        public List<KeyValuePair<AuthenticationViewController.LoginStatus, string>> Statuses = new List<KeyValuePair<AuthenticationViewController.LoginStatus, string>>();

        public void RegisterLoginButton(Action callback) { Login += callback; }
        public void ShowStatus(AuthenticationViewController.LoginStatus status, string message)
        {
            Statuses.Add(new KeyValuePair<AuthenticationViewController.LoginStatus, string>(status, message));
        }
    }

    public class FakeServerListRootView : IServerListRootView
    {
        /// <summary>
        /// The sub-views are made once with the root. Each getter returns the same instance, and a
        /// test reaches that instance through these fields.
        /// </summary>
        public FakeServerListView List = new FakeServerListView();
        public FakeAddServerMenuView Menu = new FakeAddServerMenuView();
        public FakeAddServerButtonView Button = new FakeAddServerButtonView();
        /// <summary>
        /// RegisterWaitConnectionButtonCallback replaces this delegate instead of combining, so
        /// only the last registration runs.
        /// </summary>
        public Action WaitForConnection = () => { };

        public IServerListView GetServerListView() { return List; }
        public IAddServerMenuView GetAddServerMenuView() { return Menu; }
        public IAddServerButtonView GetAddServerButtonView() { return Button; }
        public void RegisterWaitConnectionButtonCallback(Action callback) { WaitForConnection = callback; }
    }

    public class FakeServerListView : IServerListView
    {
        /// <summary>
        /// Rows are keyed by hostname, so a second row for the same host replaces the first in
        /// these maps.
        /// </summary>
        public Dictionary<string, ServerListModel.ExternalServerStatus> External = new Dictionary<string, ServerListModel.ExternalServerStatus>();
        public Dictionary<string, ServerFinder.Server> Lan = new Dictionary<string, ServerFinder.Server>();
        /// <summary>
        /// Progress messages are appended in order and never cleared.
        /// </summary>
        public List<KeyValuePair<ServerFinder.ConnectStatus, string>> Progress = new List<KeyValuePair<ServerFinder.ConnectStatus, string>>();
        /// <summary>
        /// Both start as no-ops, and registrations combine with +=, so a test can fire them whether
        /// or not anything registered.
        /// </summary>
        public Action<string> Select = (a) => { };
        public Action<ExternalServersFile.ExternalServer> Remove = (a) => { };

        /// <summary>
        /// The hosts whose rows the WPF list keeps controls for: only its remove calls drop them.
        /// </summary>
        public HashSet<string> Controls = new HashSet<string>();

        /// <summary>
        /// Like the WPF list, a saved row takes the place of a LAN row of the same host, a LAN
        /// removal must name a LAN row (the WPF list removes every row of that host), and a row
        /// may not be added for a host whose controls are still kept.
        /// </summary>
        public void AddExternalServer(ServerListModel.ExternalServerStatus external)
        {
            // Example: after AddServer for host "a", Controls holds "a". AddExternalServer for "a"
            // then drops the LAN row and its controls, so AddControls can claim "a" again. If
            // there is no LAN row, AddControls throws while "a" still has controls, as with a
            // second AddExternalServer for "a" and no removal in between.
            if (Lan.Remove(external.Server.Hostname)) Controls.Remove(external.Server.Hostname);
            AddControls(external.Server.Hostname);
            External[external.Server.Hostname] = external;
        }
        /// <summary>
        /// A host with no saved row is ignored. Dropping its controls lets the host be added again.
        /// </summary>
        public void RemoveExternalServer(ServerListModel.ExternalServerStatus external) { External.Remove(external.Server.Hostname); Controls.Remove(external.Server.Hostname); }
        /// <summary>
        /// Inserts or replaces the saved row without touching Controls, so updating a host that was
        /// never added claims no controls.
        /// </summary>
        public void UpdateExternalServer(ServerListModel.ExternalServerStatus external) { External[external.Server.Hostname] = external; }
        /// <summary>
        /// AddControls runs first. A host whose controls are kept therefore throws
        /// InvalidOperationException before anything reaches Lan.
        /// </summary>
        public void AddServer(ServerFinder.Server server) { AddControls(server.Hostname); Lan.Add(server.Hostname, server); }
        /// <summary>
        /// Throws before touching Controls when the host has no LAN row, for instance when it is
        /// only a saved row.
        /// </summary>
        public void RemoveServer(ServerFinder.Server server) { if (!Lan.Remove(server.Hostname)) throw new InvalidOperationException("no LAN row " + server.Hostname); Controls.Remove(server.Hostname); }
        private void AddControls(string hostname) { if (!Controls.Add(hostname)) throw new InvalidOperationException("controls kept for " + hostname); }
        /// <summary>
        /// Inserts or replaces the LAN row without claiming controls.
        /// </summary>
        public void UpdateServer(ServerFinder.Server server) { Lan[server.Hostname] = server; }
        public void RegisterOnServerSelect(Action<string> callback) { Select += callback; }
        public void RegisterOnRemoveExternalServerClick(Action<ExternalServersFile.ExternalServer> callback) { Remove += callback; }
        public void ShowConnectProgress(ServerFinder.ConnectStatus status, string message)
        {
            Progress.Add(new KeyValuePair<ServerFinder.ConnectStatus, string>(status, message));
        }

        /// <summary>
        /// The remove button of a saved server's row, confirmed.
        /// </summary>
        public void ClickRemove(string hostname)
        {
            // Throws KeyNotFoundException when the host has no saved row. The callbacks run while
            // the row is still in External. Controls keeps the host until RemoveExternalServer is
            // called.
            Remove(External[hostname].Server);
            External.Remove(hostname);
        }
    }

    public class FakeAddServerMenuView : IAddServerMenuView
    {
        public bool Visible;
        public string StatusMessage;
        /// <summary>
        /// Stays null until a controller registers, so Add before that throws
        /// NullReferenceException. With several registered functions, the combined delegate returns
        /// the last one's status.
        /// </summary>
        private Func<string, string, string, ServerListController.ServerAddStatus> mAdd;
        /// <summary>
        /// The back-click handlers. Add also runs them after a status with no flags.
        /// </summary>
        private Action mBack = () => { };

        public void Show(bool isVisible) { Visible = isVisible; }
        public void RegisterOnAddServerClick(Func<string, string, string, ServerListController.ServerAddStatus> callback) { mAdd += callback; }
        public void RegisterOnBackClick(Action callback) { mBack += callback; }
        public void Back() { mBack(); }

        /// <summary>
        /// The form's add button: a status with no flags leaves the form, others are shown.
        /// </summary>
        public ServerListController.ServerAddStatus Add(string name, string ip, string port)
        {
            ServerListController.ServerAddStatus status = mAdd(name, ip, port);
            // On success the back handlers run and StatusMessage stays as it was. Any flagged
            // status stores its message and leaves the form in place.
            if (status.Flags == ServerListController.ServerAddStatusFlags.None)
            {
                mBack();
            }
            else
            {
                StatusMessage = status.Message;
            }
            return status;
        }
    }

    public class FakeAddServerButtonView : IAddServerButtonView
    {
        public Action Click = () => { };
        public void RegisterOnClick(Action callback) { Click += callback; }
    }

    public class FakeWaitView : IWSServerWaitRootView
    {
        public string Command;
        public List<KeyValuePair<WSServerWaitRootController.ConnectState, string>> States = new List<KeyValuePair<WSServerWaitRootController.ConnectState, string>>();
        /// <summary>
        /// Defaults to allowing exit. RegisterOnExitButton replaces it, so the last registered
        /// answer decides.
        /// </summary>
        public Func<bool> Exit = () => true;

        public void SetWaitCommandText(string text) { Command = text; }
        public void ShowConnectState(WSServerWaitRootController.ConnectState state, string message)
        {
            States.Add(new KeyValuePair<WSServerWaitRootController.ConnectState, string>(state, message));
        }
        public void RegisterOnExitButton(Func<bool> shouldExit) { Exit = shouldExit; }
        /// <summary>
        /// Reads the newest state; it throws InvalidOperationException while no state has been
        /// shown.
        /// </summary>
        public WSServerWaitRootController.ConnectState LastState { get { return States.Last().Key; } }
    }

    public class FakeTestRootView : ITestRootView
    {
        /// <summary>
        /// Every callback starts as a no-op and each Register method combines with +=, so a test
        /// can press any button whether or not a controller registered for it.
        /// </summary>
        public Action Map = () => { }, TestCommands = () => { }, PrintOutstanding = () => { }, PrintOutstandingTelemetry = () => { },
            TestTelemetry = () => { }, ServerList = () => { }, Authentication = () => { }, Wait = () => { };

        public void RegisterOnMapButton(Action callback) { Map += callback; }
        public void RegisterOnTestCommandsButton(Action callback) { TestCommands += callback; }
        public void RegisterOnPrintOutstanding(Action callback) { PrintOutstanding += callback; }
        public void RegisterOnPrintOutstandingTelemetry(Action callback) { PrintOutstandingTelemetry += callback; }
        public void RegisterOnTestTelemetryButton(Action callback) { TestTelemetry += callback; }
        public void RegisterOnServerListButton(Action callback) { ServerList += callback; }
        public void RegisterOnAuthenticationButton(Action callback) { Authentication += callback; }
        public void RegisterOnWSServerWaitButton(Action callback) { Wait += callback; }
    }

    public class FakeDashboardView : IDashboardRootView
    {
        /// <summary>
        /// The same sub-view instances last as long as the root, and each getter returns its
        /// instance.
        /// </summary>
        public FakeMapView Map = new FakeMapView();
        public FakeCoordinatesView Coordinates = new FakeCoordinatesView();
        public FakeRosterView Roster = new FakeRosterView();
        public FakeChatBoxView ChatBox = new FakeChatBoxView();
        public FakeChatSenderView ChatSender = new FakeChatSenderView();
        public FakeClockView Clock = new FakeClockView();
        public FakeMenuView Menu = new FakeMenuView();
        public FakeMenuButtonView MenuButton = new FakeMenuButtonView();
        /// <summary>
        /// Each holds the last value the controller set. DisconnectError stays null until an error
        /// is shown.
        /// </summary>
        public string DisconnectError;
        public string WorldName;
        public Action DisconnectOk = () => { };
        public Action Exit = () => { };

        public IMapView GetMapView() { return Map; }
        public IMapCoordinatesView GetMapCoordinatesView() { return Coordinates; }
        public IPlayerRosterView GetRosterView() { return Roster; }
        public IChatBoxView GetChatBoxView() { return ChatBox; }
        public IChatMessageSenderView GetChatMessageSenderView() { return ChatSender; }
        public IClockView GetClockView() { return Clock; }
        public IHamburgerMenuView GetHamburgerMenuView() { return Menu; }
        public IHamburgerButtonView GetHamburgerMenuButtonView() { return MenuButton; }
        public void ShowDisconnectError(string error) { DisconnectError = error; }
        public void RegisterDisconnectErrorOk(Action callback) { DisconnectOk += callback; }
        public void RegisterExitClick(Action callback) { Exit += callback; }
        public void SetWorldName(string newName) { WorldName = newName; }
    }

    public class FakeMapView : IMapView
    {
        /// <summary>
        /// Set only through SetModel, whose cast throws InvalidCastException for any model that is
        /// not a MapModel.
        /// </summary>
        public MapModel Model;
        public bool Initialized;
        /// <summary>
        /// Appended on every UpdateMap, so a chunk sent twice appears twice. Count counts chunks
        /// delivered, not distinct chunks.
        /// </summary>
        public List<MapModel.ChunkData> Chunks = new List<MapModel.ChunkData>();
        public Dictionary<string, MapModel.PlayerData> Players = new Dictionary<string, MapModel.PlayerData>();
        public Action<int> HeightChanged = (a) => { };
        public Action<Vec3> CoordinatesChanged = (a) => { };
        public Action NoCoordinates = () => { };
        public Action<string> RosterDrop = (a) => { };
        public Action TeleportAll = () => { };

        public void RegisterOnHeightChanged(Action<int> callback) { HeightChanged += callback; }
        public void RegisterOnCoordinatesChanged(Action<Vec3> callback) { CoordinatesChanged += callback; }
        public void RegisterOnNoCoordinates(Action callback) { NoCoordinates += callback; }
        public void UpdateMap(List<MapModel.ChunkData> dirtyChunks) { Chunks.AddRange(dirtyChunks); }

        /// <summary>
        /// Fails as the WPF map does when a player is neither shown nor added.
        /// </summary>
        public void UpdatePlayers(Dictionary<string, MapModel.PlayerData> playerData, List<string> removedPlayers, List<string> addedPlayers)
        {
            // The order matters: removals first, then additions copied from playerData, which
            // throw KeyNotFoundException if an added id is absent there. Last, every playerData
            // entry overwrites a shown player. Example: with {a} shown, [b] added and playerData
            // {a, b, c}, a and b are set, then c throws. Changes made before the throw remain.
            foreach (string id in removedPlayers) Players.Remove(id);
            foreach (string id in addedPlayers) Players[id] = playerData[id];
            foreach (var pair in playerData) Players[pair.Key] = Players.ContainsKey(pair.Key) ? pair.Value : throw new KeyNotFoundException(pair.Key);
        }

        public void ResetMap() { }
        public void RegisterOnRosterDrop(Action<string> onRosterDrop) { RosterDrop += onRosterDrop; }
        public void SetModel(IModel model) { Model = (MapModel)model; }
        /// <summary>
        /// Initialized becomes true only when SetModel was called first. An Initialize before that
        /// records false.
        /// </summary>
        public void Initialize() { Initialized = Model != null; }
        public void Uninit() { }
        /// <summary>
        /// Replaces instead of combining, so only the last registered teleport callback runs.
        /// </summary>
        public void RegisterTeleportAllCallback(Action teleportAll) { TeleportAll = teleportAll; }
        public void PanToPlayer(string playerID) { }
    }

    public class FakeCoordinatesView : IMapCoordinatesView
    {
        /// <summary>
        /// Null means no coordinates are shown, and Clear returns to that.
        /// </summary>
        public Vec3? Shown;
        public void Set(float x, float y, float z) { Shown = new Vec3(x, y, z); }
        public void Clear() { Shown = null; }
    }

    public class FakeRosterView : IPlayerRosterView
    {
        /// <summary>
        /// Each update replaces Players with a copy of playerData, so it mirrors only the latest
        /// call. Added and Removed, by contrast, gather names across all calls.
        /// </summary>
        public Dictionary<string, PlayerRosterModel.RosterPlayer> Players = new Dictionary<string, PlayerRosterModel.RosterPlayer>();
        public List<string> Added = new List<string>(), Removed = new List<string>();
        public IMapView MapView;
        public Action<string> ToggleMute = (a) => { };

        public void UpdatePlayers(Dictionary<string, PlayerRosterModel.RosterPlayer> playerData,
            List<PlayerRosterModel.RosterPlayer> removedPlayers, List<PlayerRosterModel.RosterPlayer> addedPlayers)
        {
            Players = new Dictionary<string, PlayerRosterModel.RosterPlayer>(playerData);
            Added.AddRange(addedPlayers.Select(p => p.Name));
            Removed.AddRange(removedPlayers.Select(p => p.Name));
        }

        /// <summary>
        /// Keeps only the map view; the chat sender view is not stored.
        /// </summary>
        public void Init(IMapView mapView, IChatMessageSenderView chatMessageView) { MapView = mapView; }
        public void RegisterToggleMute(Action<string> callback) { ToggleMute += callback; }
    }

    public class FakeChatBoxView : IChatBoxView
    {
        public List<PlayerMessage> Messages = new List<PlayerMessage>();
        public List<string> CommandMessages = new List<string>();
        public void OnPlayerMessage(PlayerMessage message) { Messages.Add(message); }
        public void OnCommandMessage(string message) { CommandMessages.Add(message); }
    }

    public class FakeChatSenderView : IChatMessageSenderView
    {
        /// <summary>
        /// Starts as a no-op, and registrations combine with +=.
        /// </summary>
        public Action<string> SendMessage = (a) => { };
        public void Clear() { }
        public void RegisterOnSendMessage(Action<string> callback) { SendMessage += callback; }
        public void StartTell(string playerName) { }
    }

    public class FakeClockView : IClockView
    {
        public List<int> Times = new List<int>();
        /// <summary>
        /// Records only the time of each response, in the order the responses arrive.
        /// </summary>
        public void OnTimeResponse(TimeResponse response, TimeRequest request) { Times.Add(response.Time); }
    }

    /// <summary>
    /// Like the WPF menu, a state set from outside that differs from the toggle's reaches the
    /// change callbacks too.
    /// </summary>
    public class FakeMenuView : IHamburgerMenuView
    {
        public bool Visible;
        /// <summary>
        /// A rule that was never set counts as false in SetRuleState.
        /// </summary>
        public Dictionary<MCGameRule, bool> Rules = new Dictionary<MCGameRule, bool>();
        private Action<MCGameRule, bool> mOnRuleChange = (a, b) => { };

        public void Show(bool isVisible) { Visible = isVisible; }
        public void SetRuleState(MCGameRule rule, bool value)
        {
            // Example: a first SetRuleState(r, true) compares false with true and fires. A first
            // SetRuleState(r, false) compares false with false and stays silent. Repeating the
            // current value never fires.
            bool old = Rules.TryGetValue(rule, out bool current) && current;
            Rules[rule] = value;
            if (old != value)
            {
                mOnRuleChange(rule, value);
            }
        }
        public void RegisterOnRuleChange(Action<MCGameRule, bool> callback) { mOnRuleChange += callback; }
        /// <summary>
        /// A toggle by the user: it stores the value and fires even when the value has not changed.
        /// </summary>
        public void Flip(MCGameRule rule, bool value) { Rules[rule] = value; mOnRuleChange(rule, value); }
    }

    public class FakeMenuButtonView : IHamburgerButtonView
    {
        public Action<bool> Press = (a) => { };
        /// <summary>
        /// Replaces instead of combining, so the last registration wins.
        /// </summary>
        public void RegisterOnButtonPress(Action<bool> onButtonPress) { Press = onButtonPress; }
    }
}
