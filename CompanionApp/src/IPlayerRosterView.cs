/*
 * Player roster contract. It receives the full roster together with the removed and added entries,
 * is linked through Init to the map view and the chat input view, and reports mute toggles as a
 * string.
 */
using System.Collections.Generic;

namespace CompanionApp
{
    public interface IPlayerRosterView : IView
    {
        void UpdatePlayers(Dictionary<string, PlayerRosterModel.RosterPlayer> playerData,
            List<PlayerRosterModel.RosterPlayer> removedPlayers,
            List<PlayerRosterModel.RosterPlayer> addedPlayers);

        void Init(IMapView mapView, IChatMessageSenderView chatMessageView);

        void RegisterToggleMute(System.Action<string> callback);
    }
}
