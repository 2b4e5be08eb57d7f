/*
 * Drives the map and its coordinates view. Loaded, newly loaded and changed overworld chunks are
 * requested at Low priority with the map height; each answer is stored in the MapModel and the
 * dirty chunks go to the view. Players come from the tracker. The map's coordinates drive the
 * coordinates view, and teleport-all or a roster entry dropped on the map teleport to the last
 * coordinates.
 */
using System.Collections.Generic;
using System.Linq;

namespace CompanionApp
{
    public class MapViewController : ViewController
    {
        private IMapView mMapView;
        private IMapCoordinatesView mCoordinatesView;
        private MapModel mMapModel;
        private ActivePlayersTracker mTracker;
        private HashSet<string> mShownPlayers;
        private int mHeight = MCLevelInfo.MaxHeight;
        private Vec3 mLastCoordinates;

        public void Init(IMapView mapView, IMapCoordinatesView coordinatesView, MCAPISubscriber subscriber, ActivePlayersTracker tracker, RootViewController root)
        {
            base.Init(mapView, root);
            mMapView = mapView;
            mCoordinatesView = coordinatesView;
            mTracker = tracker;
            mMapModel = new MapModel();
            mModel = mMapModel;
            mShownPlayers = new HashSet<string>();

            mMapView.SetModel(mMapModel);
            mMapView.Initialize();
            mMapView.RegisterOnHeightChanged(OnHeightChanged);
            mMapView.RegisterOnCoordinatesChanged(coordinates =>
            {
                mLastCoordinates = coordinates;
                mCoordinatesView.Set(coordinates.X, coordinates.Y, coordinates.Z);
            });
            mMapView.RegisterOnNoCoordinates(() => mCoordinatesView.Clear());
            mMapView.RegisterTeleportAllCallback(() => Teleport(null));
            mMapView.RegisterOnRosterDrop(playerId =>
            {
                if (mTracker.IdToPlayer.TryGetValue(playerId, out Player player))
                {
                    Teleport(player);
                }
            });

            subscriber.OnGetLoadedChunks += (response, request) =>
            {
                foreach (ChunkPos chunk in response.LoadedChunks)
                {
                    RequestChunk(chunk.X, chunk.Z);
                }
            };
            subscriber.OnChunkLoaded += OnChunkChanged;
            subscriber.OnChunkChanged += OnChunkChanged;
            subscriber.OnChunkResponse += (response, request) =>
            {
                mMapModel.SetChunk(request.chunkX, request.chunkZ, response);
                mMapView?.UpdateMap(mMapModel.TakeDirtyChunks());
            };
            subscriber.OnPlayersChanged += UpdatePlayers;
            subscriber.OnPlayerTravelled += travelled => UpdatePlayers();

            // The tracker asks for the loaded chunks only when it picks a host itself.
            MCMessage.Send(new LoadedChunksRequest(MCDimension.Overworld), MCRequestPriority.Medium);
        }

        public override void UnInit()
        {
            mMapView.Uninit();
            mMapView = null;
            base.UnInit();
        }

        private void OnChunkChanged(ChunkChanged chunk)
        {
            if (chunk.Dimension == MCDimension.Overworld)
            {
                RequestChunk(chunk.ChunkX, chunk.ChunkZ);
            }
        }

        private void RequestChunk(int chunkX, int chunkZ)
        {
            MCMessage.Send(new ChunkRequest(chunkX, chunkZ, mHeight), MCRequestPriority.Low);
        }

        /// <summary>
        /// Every loaded chunk is asked for again at the new height.
        /// </summary>
        private void OnHeightChanged(int height)
        {
            mHeight = height;
            MCMessage.Send(new LoadedChunksRequest(MCDimension.Overworld), MCRequestPriority.Medium);
        }

        private void Teleport(Player target)
        {
            MCMessage.Send(new TeleportRequest(target, new BlockPos(mLastCoordinates)), MCRequestPriority.Medium);
        }

        private void UpdatePlayers()
        {
            if (mMapView == null)
            {
                return;
            }
            var players = mTracker.IdToPlayer.Values.ToDictionary(p => p.ID, p => new MapModel.PlayerData()
            {
                ID = p.ID,
                Name = p.Name,
                Pos = p.Pos,
                Rotation = p.YRot,
                Dimension = p.Dimension,
                Color = p.Color,
            });
            List<string> removed = mShownPlayers.Where(id => !players.ContainsKey(id)).ToList();
            List<string> added = players.Keys.Where(id => !mShownPlayers.Contains(id)).ToList();
            mShownPlayers = new HashSet<string>(players.Keys);
            mMapView.UpdatePlayers(players, removed, added);
        }
    }
}
