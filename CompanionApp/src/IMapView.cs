/*
 * Map view contract. A controller pushes dirty chunks and player changes into the view and can
 * reset it to an empty canvas. The view reports height changes, coordinate changes or their loss,
 * roster items dropped on the map, and teleport-all requests back through registered callbacks.
 */
using System;
using System.Collections.Generic;

namespace CompanionApp
{
    public interface IMapView : IView
    {
        // Callback for when the map's height has changed
        void RegisterOnHeightChanged(Action<int> onHeightchanged);

        // Callback for when the map's coordinates has changed
        void RegisterOnCoordinatesChanged(Action<Vec3> callback);

        // Callback for when the map's coordinates have been cleared
        void RegisterOnNoCoordinates(Action callback);

        // Update this view's map when the specific chunks are dirty
        void UpdateMap(List<MapModel.ChunkData> dirtyChunks);

        // Update this view's player information
        void UpdatePlayers(Dictionary<string, MapModel.PlayerData> playerData,
            List<string> removedPlayers, List<string> addedPlayers);

        // Resets all the map state to an empty canvas state
        void ResetMap();

        // Register a function that's called when a player roster item is dropped on the map
        void RegisterOnRosterDrop(Action<string> onRosterDrop);

        /// <summary>
        /// Connects the view to a model, then Initialize and Uninit bracket the view's active use.
        /// </summary>
        void SetModel(IModel model);
        void Initialize();
        void Uninit();
        void RegisterTeleportAllCallback(Action teleportAll);
        void PanToPlayer(string playerID);
    }
}
