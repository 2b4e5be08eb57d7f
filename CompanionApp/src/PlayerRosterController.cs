/*
 * Drives the roster: the tracker's players, with those that left and those that are new, and the
 * mute toggle, which sets the ability and then reads it back.
 */
using System.Collections.Generic;
using System.Linq;

namespace CompanionApp
{
    /// <summary>
    /// Holds the view, the model and the tracker; the model is also handed to the base as mModel.
    /// </summary>
    public class PlayerRosterController : ViewController
    {
        private IPlayerRosterView mRosterView;
        private PlayerRosterModel mRosterModel;
        private ActivePlayersTracker mTracker;

        public void Init(IPlayerRosterView rosterView, IMapView mapView, IChatMessageSenderView chatSenderView, MCAPISubscriber subscriber, ActivePlayersTracker tracker, RootViewController root)
        {
            base.Init(rosterView, root);
            mRosterView = rosterView;
            mTracker = tracker;
            mRosterModel = new PlayerRosterModel();
            mModel = mRosterModel;

            mRosterView.Init(mapView, chatSenderView);
            mRosterView.RegisterToggleMute(ToggleMute);
            subscriber.OnPlayersChanged += UpdatePlayers;
            // Every ability response refreshes the roster, which is how the read-back sent by
            // ToggleMute reaches the view.
            subscriber.OnGetAbilityResponse += (response, request) => UpdatePlayers();
        }

        public override void UnInit()
        {
            mRosterView = null;
            base.UnInit();
        }

        private void UpdatePlayers()
        {
            // The subscriber handlers stay attached after UnInit, so this returns early once the
            // view has been cleared.
            if (mRosterView == null)
            {
                return;
            }
            // Update swaps in a fresh dictionary and compares by ID: previous {A, B} and current
            // {B, C} give removed [A] and added [C].
            mRosterModel.Update(mTracker.IdToPlayer.Values, out List<PlayerRosterModel.RosterPlayer> removed, out List<PlayerRosterModel.RosterPlayer> added);
            mRosterView.UpdatePlayers(mRosterModel.Players, removed, added);
        }

        private void ToggleMute(string playerName)
        {
            // Looked up by name; a name that no tracked player has counts as unmuted, so the
            // request then sets Muted to true.
            Player player = mTracker.IdToPlayer.Values.FirstOrDefault(p => p.Name == playerName);
            bool muted = player != null && player.Abilities.Muted;
            MCMessage.Send(new AbilityRequest(playerName, MCAbility.Muted, !muted), MCRequestPriority.Medium);
            MCMessage.Send(new GetAbilityRequest(playerName), MCRequestPriority.Medium);
        }
    }
}
