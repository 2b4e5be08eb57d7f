/*
 * Draws the shared world as a grid of chunk tiles, overlays player markers on it and turns cursor
 * positions back into world block coordinates. parentGrid has one fixed-size column and row per
 * chunk tile. Each chunk's Image sits at its chunk coordinate minus the model's lowest chunk
 * coordinate and gets a fresh bitmap from the model's colors. Player markers are small Grids that
 * stay at cell 0,0 and are moved, rotated and scaled only through RenderTransforms. SetModel must
 * run before Initialize, because InitializeGrid and InitializeMap read mModel; UpdateMap and
 * UpdatePlayers come after Initialize. Results go out through callbacks the host registers.
 */
using CompanionApp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Win32
{
    /// <summary>
    /// Interaction logic for MapView.xaml
    /// </summary>
    public partial class MapView : UserControl, IMapView
    {
        /// <summary>
        /// Pairs a marker's container grid, which is moved and scaled, with its icon image, which
        /// is rotated, and the player ID it belongs to.
        /// </summary>
        public class CursorObject
        {
            public Grid mParent;
            public Image mCursorImage;
            public string mPlayerID;
            public CursorObject(Grid grid, Image image, string playerId)
            {
                mParent = grid;
                mCursorImage = image;
                mPlayerID = playerId;
            }
        }
        /// <summary>
        /// An Image that carries a player ID, so a context-menu click whose sender is the icon can
        /// be traced back to a player.
        /// </summary>
        public class CursorImage : Image
        {
            public string PlayerID;
        }
        /// <summary>
        /// Written on every slider change and read only when the slider drag ends, so the height
        /// callback fires once per drag.
        /// </summary>
        public static double NewSliderVal { get; set; } = 128;
        private MapModel mModel;
        /// <summary>
        /// Used only to derive _rect, _bytesPerPixel and _stride, which PopulateColorArray reuses
        /// for every chunk bitmap.
        /// </summary>
        private WriteableBitmap mMapImage;
        private Int32Rect _rect;
        private int _bytesPerPixel;
        private int _stride;
        private byte[] _colorArray;
        private static int _arraySize;
        /// <summary>
        /// Each callback starts as an empty lambda so it can be invoked with nothing registered.
        /// The Register methods combine with +=, so registering the same handler twice makes it run
        /// twice.
        /// </summary>
        private Action<int> mOnHeightChanged = (int b) => { };
        private Action<Vec3> mOnCoordsChange = (Vec3 b) => { };
        private Action mOnNoCoords = () => { };
        private Action mOnRightClick = () => { };
        private Action<string> mOnRosterDrop = (string b) => { };
        /// <summary>
        /// Resolved against the main window's base URI in ColorPlayerIcon.
        /// </summary>
        private static string playerMapIconDirectory = "../../Images/PlayerMapIcon.png";
        /// <summary>
        /// Holds one entry per marker currently in parentGrid, keyed by player ID. ResetMap re-adds
        /// these after clearing the grid.
        /// </summary>
        private Dictionary<string, CursorObject> mPlayerControls = new Dictionary<string, CursorObject>();
        /// <summary>
        /// One Image per chunk position, so UpdateMap swaps the bitmap on an existing tile instead
        /// of adding a second tile.
        /// </summary>
        private Dictionary<MapModel.WorldPos, Image> mChunkImages = new Dictionary<MapModel.WorldPos, Image>();
        private System.Windows.Media.SolidColorBrush mSemiTransparentBlack = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(225, 0, 0, 0));
        private ContextMenuView mContextMenu = new ContextMenuView();
        /// <summary>
        /// An empty string means no player is followed. A left click clears it.
        /// </summary>
        private string mFollowPlayerID = "";
        private readonly string mContextTeleportAllLabel = CompanionApp.Properties.Loc.context_map_teleportall;
        /// <summary>
        /// OnContextMenuButtonClick compares the clicked button name against these two names.
        /// </summary>
        private const string mContextTeleportAllName = "TeleportAll";
        private const string mContextFollowPlayerName = "FollowPlayer";

        public MapView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns a tinted icon that draws above the chunk tiles, in row 1 of a marker grid, below
        /// the name label in row 0. Nearest-neighbor scaling keeps the icon's pixel edges hard when
        /// it is enlarged.
        /// </summary>
        public static MapView.CursorImage CreatePlayerIconImage(System.Windows.Media.Color color)
        {
            MapView.CursorImage cursorImage = new CursorImage();
            MapView.ColorPlayerIcon(cursorImage, color);
            RenderOptions.SetBitmapScalingMode(cursorImage, BitmapScalingMode.NearestNeighbor);
            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(new ScaleTransform());
            transformGroup.Children.Add(new RotateTransform());
            transformGroup.Children.Add(new TranslateTransform());
            cursorImage.RenderTransform = transformGroup;
            Panel.SetZIndex(cursorImage, 1);
            Grid.SetColumn(cursorImage, 0);
            Grid.SetRow(cursorImage, 1);
            return cursorImage;
        }

        /// <summary>
        /// Decodes the icon resource again on every call. The loop treats each pixel as four bytes
        /// in B, G, R, A order, and the result is written back as Bgra32. Each channel is scaled by
        /// color/255. For example, a red byte of 200 with color.R 128 gives 200 × 0.502 = 100.
        /// Because the factor is at most 1, the result always fits in a byte.
        /// </summary>
        public static void ColorPlayerIcon(Image icon, System.Windows.Media.Color color)
        {
            Stream iconStream = Application.GetResourceStream(new Uri(BaseUriHelper.GetBaseUri(Application.Current.MainWindow), $"../{playerMapIconDirectory}")).Stream;
            BitmapFrame bitmapFrame = BitmapDecoder.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.Default).Frames[0];
            byte[] pixels = new byte[bitmapFrame.PixelWidth * bitmapFrame.PixelHeight * 4];
            bitmapFrame.CopyPixels(pixels, bitmapFrame.PixelWidth * 4, 0);
            for (int i = 0; i < (pixels.Length / 4); i++)
            {
                byte b = pixels[(i * 4)];
                byte g = pixels[(i * 4) + 1];
                byte r = pixels[(i * 4) + 2];
                byte alpha = pixels[(i * 4) + 3];
                // Black pixels and any pixel that is not fully opaque keep their original values,
                // so outlines and soft edges stay untinted.
                if (!(r == 0 && g == 0 && b == 0) && alpha >= 255)
                {
                    pixels[(i * 4) + 2] = (byte)(pixels[(i * 4) + 2] * (color.R / 255f));
                    pixels[(i * 4) + 1] = (byte)(pixels[(i * 4) + 1] * (color.G / 255f));
                    pixels[(i * 4) + 0] = (byte)(pixels[(i * 4) + 0] * (color.B / 255f));
                }
            }
            WriteableBitmap writeableBitmap = new WriteableBitmap(bitmapFrame.PixelWidth, bitmapFrame.PixelHeight, bitmapFrame.DpiX, bitmapFrame.DpiY, PixelFormats.Bgra32, null);
            writeableBitmap.WritePixels(new Int32Rect(0, 0, bitmapFrame.PixelWidth, bitmapFrame.PixelHeight), pixels, bitmapFrame.PixelWidth * 4, 0);
            icon.Source = writeableBitmap;
            iconStream.Dispose();
        }


        /// <summary>
        /// Replaces the stored callback instead of combining it, unlike the other Register methods.
        /// </summary>
        void IMapView.RegisterTeleportAllCallback(Action teleportAll)
        {
            mTeleportAll = teleportAll;
        }

        /// <summary>
        /// Needs mModel to be set already. The context menu is added to the outer mGrid rather than
        /// inside the ZoomBorder, so it does not pan or zoom with the map.
        /// </summary>
        void IMapView.Initialize()
        {
            InitializeComponent();
            InitializeGrid();
            InitializeMap();

            mBorder.ZoomChanged += OnMapZoomChanged;
            mGrid.Children.Add(mContextMenu);

            mContextMenu.Show(false);
            mContextMenu.RegisterButton(mContextTeleportAllName, "", mContextTeleportAllLabel, null);
            mContextMenu.RegisterOnButtonClick(OnContextMenuButtonClick);
            // When the menu closes, coordinates are recomputed at the current mouse position,
            // because they were frozen while the menu was open.
            mContextMenu.RegisterOnContextClose(() => { UpdateMouseCoords(Mouse.GetPosition(parentGrid), false, false); });

            // Saves the window size so Uninit can restore it, then forces the main window to 800 ×
            // 600.
            mPreviousWindowSize = Application.Current.MainWindow.RenderSize;

            Application.Current.MainWindow.Width = MapViewSize.Width;
            Application.Current.MainWindow.Height = MapViewSize.Height;
        }

        void IMapView.Uninit()
        {
            Application.Current.MainWindow.Width = mPreviousWindowSize.Width;
            Application.Current.MainWindow.Height = mPreviousWindowSize.Height;
        }

        private bool IsCursorObject(object sender)
        {
            return (sender is CursorImage);
        }

        /// <summary>
        /// Explicit cast, so a model that is not a MapModel throws InvalidCastException.
        /// </summary>
        void IMapView.SetModel(IModel model)
        {
            mModel = (MapModel)model;
        }

        void IMapView.UpdateMap(List<MapModel.ChunkData> dirtyChunks)
        {
            using (new ProfileBlock("MapView Update"))
            {
                // Runs first so the grid has enough cells and existing tiles are already shifted
                // to the new lowest coordinates before new tiles are placed.
                ResizeGrid();
                foreach (MapModel.ChunkData c in dirtyChunks)
                {
                    // A tile's cell is its chunk coordinate minus the lowest chunk coordinate. For
                    // example, chunk X 2 with LowestX −3 goes to column 5.
                    int column = c.Pos.X - mModel.LowestX;
                    int row = c.Pos.Z - mModel.LowestZ;
                    Image image = null;
                    if (!mChunkImages.TryGetValue(c.Pos, out image))
                    {
                        image = AddNewChunkImage(column, row, c.Pos);
                    }
                    image.Source = PopulateColorArray(mModel.getColorsAsInts(c));
                }
            }
        }

        /// <summary>
        /// Children.Clear removes tiles and markers but leaves the column and row definitions. The
        /// marker containers are added back so players stay on the map, and the tile cache is
        /// emptied so a later update places new tiles.
        /// </summary>
        void IMapView.ResetMap()
        {
            parentGrid.Children.Clear();
            mChunkImages.Clear();
            foreach (KeyValuePair<string, CursorObject> player in mPlayerControls)
            {
                parentGrid.Children.Add(player.Value.mParent);
            }
        }

        void IMapView.RegisterOnHeightChanged(Action<int> onHeightChanged)
        {
            mOnHeightChanged += onHeightChanged;
        }

        void IMapView.RegisterOnCoordinatesChanged(Action<Vec3> callback)
        {
            mOnCoordsChange += callback;
        }

        void IMapView.RegisterOnNoCoordinates(Action callback)
        {
            mOnNoCoords += callback;
        }

        /// <summary>
        /// Pans to the player once and records the ID.
        /// </summary>
        private void FollowPlayer(string followPlayerId)
        {
            mFollowPlayerID = followPlayerId;
            PanToPlayer(followPlayerId);
        }

        private void OnRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The target is read before the menu handles the click, so the menu can tell whether a
            // marker was right-clicked.
            IInputElement target = e.Device.Target;

            // Forced so coordinates still update even though the menu may already be open.
            UpdateMouseCoords(e.GetPosition(parentGrid), false, true);
            mContextMenu.OnRightClick(mGrid, target, e);
        }

        private Action mTeleportAll = () => { };

        private void OnContextMenuButtonClick(string clickedOn, object sender)
        {
            if (clickedOn == mContextTeleportAllName)
            {
                mTeleportAll();
                return;
            }

            if (clickedOn == mContextFollowPlayerName)
            {
                // Follow only works when the click came from a marker icon. Clicks with any other
                // sender are ignored.
                CursorImage cursorImage = sender as CursorImage;
                if (cursorImage != null)
                {
                    FollowPlayer(cursorImage.PlayerID);
                }
            }
        }

        void IMapView.UpdatePlayers(Dictionary<string, MapModel.PlayerData> playerList, List<string> removedPlayers, List<string> addedPlayers)
        {
            // Syncs added and removed markers first, so mPlayerControls has an entry for every
            // known ID. The indexer below throws KeyNotFoundException for an ID in playerList that
            // is neither known nor in addedPlayers.
            UpdatePlayers(playerList, removedPlayers, addedPlayers);

            foreach (var pair in playerList)
            {
                //This is in minecraft map space, need to project this into our map space which is constrained by our backing image size.
                Vec3 PlayerPosInWorldSpace = pair.Value.Pos;

                var parent = mPlayerControls[pair.Key].mParent;
                var icon = mPlayerControls[pair.Key].mCursorImage;

                //Convert PlayerPos to Location on map
                PlayerPosInWorldSpace.X = (PlayerPosInWorldSpace.X / mModel.MapWidth - mModel.getLastLowestWorldX()) * mModel.ImageWidth;
                PlayerPosInWorldSpace.Z = (PlayerPosInWorldSpace.Z / mModel.MapHeight - mModel.getLastLowestWorldZ()) * mModel.ImageHeight;
                //Center Icon on MapGridSpace

                TranslateTransform translateTransform = ZoomBorder.GetTranslateTransform(parent);
                // Centers the container horizontally. Vertically it also subtracts half the icon
                // height, so the icon in row 1 sits on the position rather than the container's
                // middle.
                translateTransform.X = PlayerPosInWorldSpace.X - (parent.RenderSize.Width / 2);
                translateTransform.Y = PlayerPosInWorldSpace.Z - ((parent.RenderSize.Height / 2) + (icon.RenderSize.Height / 2));

                //Rotate to correct direction    
                RotateTransform rotateTransform = ZoomBorder.GetRotateTransform(icon);
                // Rotates about the icon's own center, so the icon turns in place. A rotation of
                // 90 gives an angle of −90.
                rotateTransform.CenterX = (icon.RenderSize.Width / 2);
                rotateTransform.CenterY = (icon.RenderSize.Height / 2);
                rotateTransform.Angle = pair.Value.Rotation - 180;
                // Markers of players outside the Overworld are hidden but kept, so they reappear
                // without being recreated.
                parent.Visibility = (pair.Value.Dimension == MCDimension.Overworld) ? Visibility.Visible : Visibility.Hidden;

                UpdatePlayerCursorScale(mPlayerControls[pair.Key], mBorder.UnitSize);

                // Forces layout so that RenderSize, which the transforms above depend on, is
                // current on the next update.
                parent.InvalidateVisual();
                parent.UpdateLayout();
            }
        }

        void IMapView.RegisterOnRosterDrop(Action<string> onRosterDrop)
        {
            mOnRosterDrop += onRosterDrop;
        }

        void IMapView.PanToPlayer(string playerID)
        {
            PanToPlayer(playerID);
        }

        public void PanToPlayer(string playerID)
        {
            if (mPlayerControls.ContainsKey(playerID))
            {
                Grid grid = mPlayerControls[playerID].mParent;
                // Converts the container's origin into ZoomBorder coordinates and asks the border
                // to move there. An unknown ID is only logged.
                mBorder.child_MoveTo(grid.TranslatePoint(new Point(0, 0), mBorder), false);
            }
            else
            {
                CompanionApp.CompanionApp.Get().Platform.DebugLog("Error in PanToPlayer: Could Not find player Id " + playerID);
            }
        }

        /// <summary>
        /// Keeps markers roughly constant on screen by scaling them inversely to zoom, within the
        /// range [0.1, 20]. UnitSize 0.5 gives 0.1/0.5 = 0.2. UnitSize 2 gives 0.05, which is
        /// clamped to 0.1. UnitSize 0.001 gives 100, which is clamped to 20. The scale center
        /// matches the vertical offset in UpdatePlayers, so scaling keeps the icon on the player's
        /// spot.
        /// </summary>
        private void UpdatePlayerCursorScale(CursorObject cursor, double relativeScale)
        {
            Grid grid = cursor.mParent;
            Image icon = cursor.mCursorImage;
            ScaleTransform scaleTransform = ZoomBorder.GetScaleTransform(grid);
            scaleTransform.CenterX = (grid.RenderSize.Width / 2);
            scaleTransform.CenterY = ((grid.RenderSize.Height / 2) + (icon.RenderSize.Height / 2));
            scaleTransform.ScaleX = (MapView.mStartCursorScale / relativeScale);
            scaleTransform.ScaleY = (MapView.mStartCursorScale / relativeScale);
            scaleTransform.ScaleX = scaleTransform.ScaleX.Clamp(MapView.mStartCursorScale, 20);
            scaleTransform.ScaleY = scaleTransform.ScaleY.Clamp(MapView.mStartCursorScale, 20);
        }

        private void OnMapZoomChanged(double relativeScale)
        {
            // Uses mBorder.UnitSize for every marker rather than the value passed in.
            foreach (CursorObject playerObj in mPlayerControls.Values)
            {
                UpdatePlayerCursorScale(playerObj, mBorder.UnitSize);
            }
        }

        /// <summary>
        /// Sets up the starting GridColumns × GridRows cells, each the size of one tile image.
        /// </summary>
        private void InitializeGrid()
        {
            int gridColumns = MapModel.GridColumns;
            int gridRows = MapModel.GridRows;
            int imageWidth = mModel.ImageWidth;
            int imageHeight = mModel.ImageHeight;

            parentGrid.HorizontalAlignment = HorizontalAlignment.Center;
            parentGrid.VerticalAlignment = VerticalAlignment.Center;
            parentGrid.Background = Brushes.Transparent;
            parentGrid.SnapsToDevicePixels = true;

            // The helper takes rows before columns.
            AddGridColumnsAndRows(parentGrid, imageWidth, imageHeight, gridRows, gridColumns);
        }

        /// <summary>
        /// Shows how far the lowest chunk index has moved since the grid was last sized. LowestX −5
        /// with LastLowestX −3 gives −2.
        /// </summary>
        private int GetExtentOffsetX()
        {
            return mModel.LowestX - mModel.LastLowestX;
        }

        private int GetExtentOffsetZ()
        {
            return mModel.LowestZ - mModel.LastLowestZ;
        }

        private void ResizeGrid()
        {
            using (new ProfileBlock("Resize Grid"))
            {
                if (mModel.GetGridSizeIsDirty())
                {
                    if (mModel.GetGridExtentsIsDirty())
                    {
                        // When the lowest chunk decreases, existing tiles move right or down by
                        // the same amount. With an offset of −2, column 0 becomes column 2.
                        foreach (var pair in mChunkImages)
                        {
                            Image image = pair.Value;
                            int column = Grid.GetColumn(image);
                            int row = Grid.GetRow(image);
                            Grid.SetColumn(image, column - GetExtentOffsetX());
                            Grid.SetRow(image, row - GetExtentOffsetZ());
                        }
                    }

                    // New cells are only appended, so shifted tiles and new low-coordinate tiles
                    // rely on these extra columns and rows.
                    AddGridColumnsAndRows(parentGrid, mModel.ImageWidth, mModel.ImageHeight, mModel.AddGridRows, mModel.AddGridColumns);

                    TranslateTransform transform = mBorder.GetChildTransform();
                    ScaleTransform childScale = mBorder.GetChildScale();
                    // Pans the content by the same shift, in screen units, so the visible map does
                    // not jump. An offset of −2 with 64-pixel tiles at scale 1 moves the transform
                    // by −128.
                    transform.X = transform.X + (GetExtentOffsetX() * mModel.ImageWidth * childScale.ScaleX);
                    transform.Y = transform.Y + (GetExtentOffsetZ() * mModel.ImageHeight * childScale.ScaleY);

                    // These calls come last because the offsets above are computed from the
                    // model's current values.
                    mModel.ResetGridExtentsIsDirty();
                    mModel.UpdateGridSize();
                }
            }
        }

        /// <summary>
        /// Appends fixed-pixel cells and never removes any. A count of zero adds nothing.
        /// </summary>
        private void AddGridColumnsAndRows(Grid grid, int width, int height, int rows, int columns)
        {
            for (int i = 0; i < columns; i++)
            {
                ColumnDefinition columnDefinition = new ColumnDefinition();
                columnDefinition.Width = new GridLength(width);
                grid.ColumnDefinitions.Add(columnDefinition);
            }

            for (int j = 0; j < rows; j++)
            {
                RowDefinition rowDefinition = new RowDefinition();
                rowDefinition.Height = new GridLength(height);
                grid.RowDefinitions.Add(rowDefinition);
            }
        }

        private Image AddNewChunkImage(int x, int y, MapModel.WorldPos pos)
        {
            Image image = new Image();
            image.Stretch = Stretch.Fill;
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            image.Visibility = Visibility.Visible;
            Grid.SetColumn(image, x);
            Grid.SetRow(image, y);
            // A new tile starts transparent and fades to full opacity over one second.
            image.Opacity = 0.0f;
            DoubleAnimation doubleAnimation = new DoubleAnimation(1f, TimeSpan.FromSeconds(1.0f));
            image.BeginAnimation(UIElement.OpacityProperty, doubleAnimation);
            parentGrid.Children.Add(image);
            // Dictionary.Add throws on a duplicate position, so callers check mChunkImages first.
            mChunkImages.Add(pos, image);
            return image;
        }

        private CursorObject CreateNewPlayerCursor(MapModel.PlayerData player, System.Windows.Media.Color color)
        {
            CursorImage playerIconImage = CreatePlayerIconImage(color);
            playerIconImage.PlayerID = player.ID;
            Grid icon = CreatePlayerIcon(parentGrid, color, playerIconImage);
            AddPlayerLabel(icon, player, color);
            return new CursorObject(icon, playerIconImage, player.ID);
        }

        /// <summary>
        /// Handles removals before additions. Unknown removed IDs are ignored. Added IDs that are
        /// missing from playerData or already have a marker are skipped, so duplicates never create
        /// a second marker.
        /// </summary>
        private void UpdatePlayers(Dictionary<string, MapModel.PlayerData> playerData, List<string> removedPlayers, List<string> addedPlayers)
        {
            foreach (string id in removedPlayers)
            {
                CursorObject player = null;
                if (mPlayerControls.TryGetValue(id, out player))
                {
                    parentGrid.Children.Remove(player.mParent);
                    mPlayerControls.Remove(id);
                }
            }

            foreach (string id in addedPlayers)
            {
                MapModel.PlayerData player;
                if (playerData.TryGetValue(id, out player) && !mPlayerControls.ContainsKey(player.ID))
                {
                    ColorVal pixelColor = CompanionApp.Utilities.getPixelColorFor(player.Color);
                    CursorObject cursorObj = CreateNewPlayerCursor(player, System.Windows.Media.Color.FromArgb(pixelColor.A, pixelColor.R, pixelColor.G, pixelColor.B));
                    // Applies the current zoom right away so a new marker does not appear at the
                    // wrong size.
                    UpdatePlayerCursorScale(cursorObj, mBorder.UnitSize);
                    mPlayerControls.Add(player.ID, cursorObj);
                }
            }
        }

        /// <summary>
        /// Builds a one-column, two-row container: the label goes in row 0 and the icon in row 1.
        /// RenderSize is zero before layout, so these scale centers stay 0 until
        /// UpdatePlayerCursorScale recomputes them. The starting scale of 0.1 equals
        /// mStartCursorScale. A ZIndex of 1 keeps markers above tiles, which keep the default of 0.
        /// </summary>
        private Grid CreatePlayerIcon(Grid parent, System.Windows.Media.Color color, Image icon)
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < 2; i++)
            {
                RowDefinition rowDefinition = new RowDefinition();
                grid.RowDefinitions.Add(rowDefinition);
            }
            grid.Children.Add(icon);

            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(new RotateTransform());
            ScaleTransform scaleTransform = new ScaleTransform();
            transformGroup.Children.Add(scaleTransform);
            transformGroup.Children.Add(new TranslateTransform());
            grid.RenderTransform = transformGroup;

            scaleTransform.CenterX = (grid.RenderSize.Width / 2);
            scaleTransform.CenterY = (icon.RenderSize.Height / 2);
            scaleTransform.ScaleX = 0.1d;
            scaleTransform.ScaleY = 0.1d;

            Panel.SetZIndex(grid, 1);
            parent.Children.Add(grid);

            return grid;
        }

        private void AddPlayerLabel(Grid icon, MapModel.PlayerData player, System.Windows.Media.Color color)
        {
            Grid grid = new Grid();
            grid.ClipToBounds = false;
            Canvas canvas = new Canvas();
            canvas.ClipToBounds = false;
            canvas.HorizontalAlignment = HorizontalAlignment.Center;
            canvas.VerticalAlignment = VerticalAlignment.Center;
            TextBlock textBlock = new TextBlock();
            // A Canvas does not size itself to its children, so its size is bound to the text's
            // actual size. This lets the centered canvas take up the label's real width and center
            // it above the icon.
            Binding widthBinding = new Binding("ActualWidth");
            widthBinding.Source = textBlock;
            Binding heightBinding = new Binding("ActualHeight");
            heightBinding.Source = textBlock;
            BindingOperations.SetBinding(canvas, FrameworkElement.WidthProperty, widthBinding);
            BindingOperations.SetBinding(canvas, FrameworkElement.HeightProperty, heightBinding);
            textBlock.Text = player.Name;
            textBlock.Background = mSemiTransparentBlack;
            textBlock.Foreground = new System.Windows.Media.SolidColorBrush(color);
            textBlock.FontWeight = FontWeights.Bold;
            // The large font is shrunk along with the whole marker by its scale transform.
            textBlock.FontSize = 150;
            textBlock.HorizontalAlignment = HorizontalAlignment.Center;
            textBlock.ClipToBounds = false;
            canvas.Children.Add(textBlock);
            grid.Children.Add(canvas);
            Grid.SetColumn(grid, 0);
            Grid.SetRow(grid, 0);
            icon.Children.Add(grid);
        }

        private void InitializeMap()
        {
            // Must run before any chunk bitmap is built, because PopulateColorArray uses the rect
            // and stride set there.
            CalculateMapImageProperties();
            mBorder.Child = parentGrid;
        }

        /// <summary>
        /// Builds a new bitmap for each chunk, with one int per Bgra32 pixel. Map must hold at
        /// least MapWidth × MapHeight values, or WritePixels throws.
        /// </summary>
        private WriteableBitmap PopulateColorArray(int[] Map)
        {
            int mapWidth = mModel.MapWidth;
            int mapHeight = mModel.MapHeight;
            WriteableBitmap writeableBitmap = new WriteableBitmap(mapWidth, mapHeight, mapWidth, mapHeight, PixelFormats.Bgra32, null);
            writeableBitmap.WritePixels(_rect, Map, _stride, 0);
            return writeableBitmap;
        }

        private void CalculateMapImageProperties()
        {
            int mapWidth = mModel.MapWidth;
            int mapHeight = mModel.MapHeight;
            mMapImage = new WriteableBitmap(mapWidth, mapHeight, mapWidth, mapHeight, PixelFormats.Bgra32, null);
            _rect = new Int32Rect(0, 0, mMapImage.PixelWidth, mMapImage.PixelHeight);
            // Bgra32 has 32 bits per pixel, so (32 + 7) / 8 = 4 bytes. A width of 16 gives a
            // stride of 64.
            _bytesPerPixel = (mMapImage.Format.BitsPerPixel + 7) / 8;
            _stride = mMapImage.PixelWidth * _bytesPerPixel;
            _arraySize = _stride * mMapImage.PixelHeight;
            _colorArray = new byte[_arraySize];
        }

        private void HeightSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            NewSliderVal = e.NewValue;
        }

        private void HeightSlider_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Fires when the drag ends, with the value truncated to an int.
            mOnHeightChanged((int)NewSliderVal);
        }

        private Size mPreviousWindowSize;
        private static readonly Size MapViewSize = new Size(800, 600);
        private const float mStartCursorScale = 0.1f;

        /// <summary>
        /// Returns without reporting anything while the context menu is open, unless forced.
        /// Reports no coordinates when the mouse is off the map and not dragging. Also returns
        /// while the grid holds mouse capture.
        /// </summary>
        private void UpdateMouseCoords(System.Windows.Point p, bool isDragging, bool force = false)
        {
            // Forced when the context menu is used so coordinates don't disappear
            if (!force && mContextMenu.isOpen())
            {
                return;
            }

            if (!isDragging && !parentGrid.IsMouseOver)
            {
                mOnNoCoords();
                return;
            }
            
            // If we are dragging and have the mouse captured by the zoom border
            if (parentGrid.IsMouseCaptured)
            {
                return;
            }

            int mapWidth = mModel.MapWidth;
            int mapHeight = mModel.MapHeight;
            Vec3 mousePos = default(Vec3);
            // Reverses the projection in UpdatePlayers. ImageWidth 64 over MapWidth 16 is 4 pixels
            // per block, so p.X 100 is block 25. Adding lowest chunk −2 × 16 gives −7.
            mousePos.X = (int)(p.X / (mModel.ImageWidth / (double)mapWidth)) + mModel.getLastLowestWorldX() * mapWidth;
            mousePos.Z = (int)(p.Y / (mModel.ImageHeight / (double)mapHeight)) + mModel.getLastLowestWorldZ() * mapHeight;

            // Y is taken from the model's height at that block rather than from the cursor.
            int HeightAtBlock = mModel.GetYForBlock(new CompanionApp.MapModel.WorldPos((int)mousePos.X, (int)mousePos.Z));
            mousePos.Y = HeightAtBlock;
            mOnCoordsChange(mousePos);
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            UpdateMouseCoords(e.GetPosition(parentGrid), false, false);
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Coordinates stay visible while the menu is open, so they still match the spot that
            // was right-clicked.
            if (!mContextMenu.isOpen())
            {
                mOnNoCoords();
            }
        }

        private void OnDragOver(object sender, System.Windows.DragEventArgs e)
        {
            // Passes dragging so coordinates still show while a roster entry is dragged over the
            // map.
            UpdateMouseCoords(e.GetPosition(parentGrid), true);
        }

        private void OnDrop(object sender, System.Windows.DragEventArgs e)
        {
            try
            {
                // Only PlayerRosterDrag payloads trigger the callback. A COMException while
                // reading the data is swallowed, so the drop does nothing.
                PlayerRosterDrag rosterDropData = e.Data.GetData(typeof(PlayerRosterDrag)) as PlayerRosterDrag;
                if (rosterDropData != null)
                {
                    mOnRosterDrop(rosterDropData.PlayerID);
                }
            }
            catch(System.Runtime.InteropServices.COMException)
            { }
        }

        private void OnLeftMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any left click stops following.
            mFollowPlayerID = "";
        }
    }

    public static class Helper
    {
        /// <summary>
        /// Returns min below the range, max above it, and otherwise the value. For example,
        /// 25.Clamp(0.1, 20) returns 20.
        /// </summary>
        public static T Clamp<T>(this T val, T min, T max) where T : IComparable<T>
        {
            if (val.CompareTo(min) < 0)
            {
                return min;
            }
            if (val.CompareTo(max) > 0)
            {
                return max;
            }
            return val;
        }
    }
}
