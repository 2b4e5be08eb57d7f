/*
 * The dashboard of a connected game. Each Init builds the dashboard view, its own subscriber, the
 * players tracker (before any handler that reads what the tracker fills in), and the child
 * controllers for the map, roster, chat, clock and game-rule menu. A closed link shows the
 * disconnect dialog, whose OK returns to the server list; the exit button closes the link before
 * the window closes.
 */
using CompanionApp.Properties;

namespace CompanionApp
{
    public class MapRootController : RootViewController
    {
        private string mHostId;
        private string mWorldName;
        private IDashboardRootView mView;
        private MCAPISubscriber mSubscriber;
        private ActivePlayersTracker mTracker;
        private MapViewController mMapController = new MapViewController();
        private PlayerRosterController mRosterController = new PlayerRosterController();
        private ChatController mChatController = new ChatController();
        private ClockController mClockController = new ClockController();
        private HamburgerMenuController mMenuController = new HamburgerMenuController();

        public MapRootController(string hostId, string worldName)
        {
            mHostId = hostId;
            mWorldName = worldName;
        }

        public override void Init()
        {
            CompanionApp app = CompanionApp.Get();
            mView = CreateRootView(RootViewType.MapRootView) as IDashboardRootView;
            mSubscriber = new MCAPISubscriber(app.API, app.Platform.DebugLog);
            mTracker = new ActivePlayersTracker(mSubscriber, mHostId);

            mMapController.Init(mView.GetMapView(), mView.GetMapCoordinatesView(), mSubscriber, mTracker, this);
            mRosterController.Init(mView.GetRosterView(), mView.GetMapView(), mView.GetChatMessageSenderView(), mSubscriber, mTracker, this);
            mChatController.Init(mView.GetChatBoxView(), mView.GetChatMessageSenderView(), mSubscriber, this);
            mClockController.Init(mView.GetClockView(), mSubscriber, this);
            mMenuController.Init(mView.GetHamburgerMenuView(), mView.GetHamburgerMenuButtonView(), mSubscriber, this);

            mView.SetWorldName(mWorldName);
            mView.RegisterDisconnectErrorOk(() => CompanionApp.Get().ReplaceController(new ServerListRootController()));
            // Sent at once rather than queued: the queue stops when the window closes.
            mView.RegisterExitClick(() => new CloseRequest().SendRequest());
            mSubscriber.OnWebSocketClose += closedEndpoint => mView?.ShowDisconnectError(Loc.error_disconnnected);
        }

        /// <summary>
        /// Undoes Init once; a second call does nothing.
        /// </summary>
        public override void UnInit()
        {
            if (mSubscriber == null)
            {
                return;
            }
            mMapController.UnInit();
            mRosterController.UnInit();
            mChatController.UnInit();
            mClockController.UnInit();
            mMenuController.UnInit();
            mSubscriber.UnInit();
            mSubscriber = null;
            mTracker = null;
            mView = null;
        }
    }
}
