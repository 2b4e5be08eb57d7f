/*
 * Builds and maintains the server list as rows in one ItemsControl. Fixed header labels split
 * saved external servers from LAN-found servers. Rows are keyed by hostname in
 * UpdateableControlsMap, so later status updates can rewrite a row's labels and status dot in
 * place. RemoveServer drops both the row and its map entry. Double-clicks and remove clicks are
 * reported through registered callbacks, and a separate overlay shows connection progress, an OK
 * button and an update link according to the connect status.
 */
using CompanionApp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Win32
{
    public partial class ServerListView : UserControl, IServerListView
    {
        /// <summary>
        /// List row buttons carry their server object, so a click handler can recover which server
        /// was chosen from the sender alone.
        /// </summary>
        public class ServerButton : Button
        {
            public ServerFinder.Server Server { get; set; }
        }

        public class ExternalServerButton : Button
        {
            public ServerListModel.ExternalServerStatus ExternalServer { get; set; }
        }

        public class RemoveExternalServerButton : ExternalServerButton
        {
            /// <summary>
            /// Holds the whole row grid, so a confirmed remove can delete the row from mList rather
            /// than just the button.
            /// </summary>
            public object TopmostParent { get; set; }
        }

        public class ServerGrid : Grid
        {
            /// <summary>
            /// Serves as the key that RemoveServer matches rows against; it equals the key used in
            /// UpdateableControlsMap.
            /// </summary>
            public string HostName { get; set; } = "";
        }

        /// <summary>
        /// Keeps references to the labels and dot of one row. LAN rows set only PlayerCount, while
        /// external rows set all three, so UpdateExternalServer applies only to controls built for
        /// external rows.
        /// </summary>
        private class UpdateableControls
        {
            public Label PlayerCount { get; set; }
            public Label NetworkName { get; set; }
            public Image ActiveBlip { get; set; }

            public void UpdateServer(int playerCount, int maxPlayerCount)
            {
                PlayerCount.Content = CreatePlayerCountString(playerCount, maxPlayerCount);
            }

            public void UpdateExternalServer(int playerCount, int maxPlayerCount, string messageOfTheDay, bool active)
            {
                PlayerCount.Content = CreatePlayerCountString(playerCount, maxPlayerCount);
                NetworkName.Content = messageOfTheDay;
                ActiveBlip.Source = CreateServerStatusBlipBitmapImage(active);
            }
        }

        private Action<string> mOnSelect = (string b) => { };
        private Action<ExternalServersFile.ExternalServer> mOnRemoveClick = (ExternalServersFile.ExternalServer b) => { };

        /// <summary>
        /// Keyed by hostname. Dictionary.Add throws on a repeated key, so the external-row path
        /// clears an existing entry first.
        /// </summary>
        private Dictionary<string, UpdateableControls> UpdateableControlsMap = new Dictionary<string, UpdateableControls>();

        public ServerListView()
        {
            InitializeComponent();
            // Index 0 holds the saved-servers header and index 1 holds the LAN header. External
            // rows are inserted at index 1, so they sit between the two headers, newest first, and
            // LAN rows are appended after the LAN header.
            mList.Items.Add(CreateListLabel(CompanionApp.Properties.Loc.serverlist_servers));
            mList.Items.Add(CreateListLabel(CompanionApp.Properties.Loc.serverlist_lan));
            mOkText.Text = CompanionApp.Properties.Loc.ui_ok;
        }

        void IServerListView.AddExternalServer(ServerListModel.ExternalServerStatus external) { mList.Items.Insert(1, CreateExternalServerItem(external)); }
        void IServerListView.RemoveExternalServer(ServerListModel.ExternalServerStatus external) { RemoveServer(external.Server.Hostname); }
        void IServerListView.UpdateExternalServer(ServerListModel.ExternalServerStatus external)
        {
            // An update for a hostname with no row is silently ignored. The network name passes
            // through Utilities.StringTruncate with a limit of 30 before it replaces the row's
            // second line.
            if (UpdateableControlsMap.TryGetValue(external.Server.Hostname, out UpdateableControls map))
                map.UpdateExternalServer(external.Players, external.MaxPlayers, Utilities.StringTruncate(external.NetworkName, 30), external.Active);
        }

        /// <summary>
        /// Inserting at Count appends, which keeps LAN rows below the LAN header.
        /// </summary>
        void IServerListView.AddServer(ServerFinder.Server server) { mList.Items.Insert(mList.Items.Count, CreateServerItem(server)); }
        void IServerListView.RemoveServer(ServerFinder.Server server) { RemoveServer(server.Hostname); }
        void IServerListView.UpdateServer(ServerFinder.Server server)
        {
            UpdateableControls map;
            if (UpdateableControlsMap.TryGetValue(server.Hostname, out map))
                map.UpdateServer(server.Players, server.MaxPlayers);
        }

        void IServerListView.RegisterOnServerSelect(Action<string> callback) { mOnSelect += callback; }
        void IServerListView.RegisterOnRemoveExternalServerClick(Action<ExternalServersFile.ExternalServer> callback) { mOnRemoveClick += callback; }

        /// <summary>
        /// Overlay visibility follows the status. AppOutOfDate, ClientOutOfDate and ServerOutOfDate
        /// show both the OK button and the update link. TimeOut, Unspecified, UserDisconnect,
        /// FailedToRequest, Rejected and FailedGetInfo show OK only. Any other status shows the
        /// message with neither, so the overlay cannot be dismissed until a later call shows OK.
        /// </summary>
        void IServerListView.ShowConnectProgress(ServerFinder.ConnectStatus status, string message)
        {
            Visibility okDisplay = Visibility.Hidden;
            switch (status)
            {
                case ServerFinder.ConnectStatus.FailedToRequest:
                case ServerFinder.ConnectStatus.Rejected:
                case ServerFinder.ConnectStatus.FailedGetInfo:
                case ServerFinder.ConnectStatus.TimeOut:
                case ServerFinder.ConnectStatus.Unspecified:
                case ServerFinder.ConnectStatus.UserDisconnect:
                case ServerFinder.ConnectStatus.AppOutOfDate:
                case ServerFinder.ConnectStatus.ClientOutOfDate:
                case ServerFinder.ConnectStatus.ServerOutOfDate:
                    okDisplay = Visibility.Visible;
                    break;
            }

            Visibility urlDisplay = Visibility.Hidden;
            switch (status)
            {
                case ServerFinder.ConnectStatus.AppOutOfDate:
                case ServerFinder.ConnectStatus.ClientOutOfDate:
                case ServerFinder.ConnectStatus.ServerOutOfDate:
                    urlDisplay = Visibility.Visible;
                    break;
            }

            // The overlay stays visible across calls until ConnectionStatusOkayButton_Click hides
            // it.
            mConnectionStatusGrid.Visibility = Visibility.Visible;
            mStatusText.Text = message;
            mOk.Visibility = okDisplay;
            mDownloadLinkBlock.Visibility = urlDisplay;
        }

        /// <summary>
        /// Matches items whose exact type is ServerGrid, so the header labels are never touched.
        /// Every row with that hostname is removed, whether LAN or external, along with its map
        /// entry. Matches are collected first because removing from Items during the foreach would
        /// invalidate the enumeration.
        /// </summary>
        private void RemoveServer(string hostname)
        {
            List<object> objectsToRemove = new List<object>();

            foreach (object o in mList.Items)
            {
                if (o.GetType() == typeof(ServerGrid))
                {
                    ServerGrid grid = (o as ServerGrid);
                    if (grid.HostName == hostname)
                    {
                        objectsToRemove.Add(o);
                        UpdateableControlsMap.Remove(grid.HostName);
                    }
                }
            }

            foreach (object o in objectsToRemove)
                mList.Items.Remove(o);
        }

        /// <summary>
        /// For example, 3 players of 10 gives "3/10".
        /// </summary>
        private static string CreatePlayerCountString(int playerCount, int maxPlayerCount)
        {
            return playerCount + "/" + maxPlayerCount;
        }

        private MinecraftLabel CreateNewMinecraftLabel(string content, Color textColor)
        {
            return new MinecraftLabel() { Content = content, Foreground = new SolidColorBrush(textColor) };
        }

        /// <summary>
        /// Builds the shared row layout: a title line and a gray second line on the left, and the
        /// caller's rightSidePanel on the right. serverName is replaced by the new second-line
        /// label, so the caller can keep it for later updates. The title gets " - v" plus the
        /// version when one is given, so "Lobby" with "1.2" becomes "Lobby - v1.2" and an empty
        /// version leaves "Lobby".
        /// </summary>
        private ServerGrid CreateGenericServerItem(string hostName, string name, string appversion, string ip, ref StackPanel rightSidePanel, ref MinecraftLabel serverName)
        {
            ServerGrid result = new ServerGrid() { HostName = hostName, Height = 80, HorizontalAlignment = HorizontalAlignment.Stretch };

            StackPanel labelPanel = new StackPanel();
            labelPanel.HorizontalAlignment = HorizontalAlignment.Left;
            labelPanel.VerticalAlignment = VerticalAlignment.Stretch;
            labelPanel.Orientation = Orientation.Vertical;

            MinecraftLabel serverHostName = CreateNewMinecraftLabel(name + (appversion.Count() > 0 ? " - v" + appversion : ""), Colors.White);
            serverHostName.HorizontalAlignment = HorizontalAlignment.Left;
            serverHostName.IsHitTestVisible = false;

            serverName = CreateNewMinecraftLabel(ip, Color.FromArgb(0xFF, 0x90, 0x8E, 0x90));
            serverName.IsHitTestVisible = false;
            serverName.HorizontalAlignment = HorizontalAlignment.Left;

            labelPanel.Children.Add(serverHostName);
            labelPanel.Children.Add(serverName);

            rightSidePanel.HorizontalAlignment = HorizontalAlignment.Right;
            rightSidePanel.VerticalAlignment = VerticalAlignment.Center;
            rightSidePanel.Orientation = Orientation.Horizontal;
            // Right-to-left flow puts the first child added at the far right edge.
            rightSidePanel.FlowDirection = FlowDirection.RightToLeft;

            result.Children.Add(labelPanel);
            result.Children.Add(rightSidePanel);
            return result;
        }

        /// <summary>
        /// LAN rows use the hostname as the second line and have no status dot or remove button. A
        /// hostname that already has a map entry makes Add throw.
        /// </summary>
        private ServerGrid CreateServerItem(ServerFinder.Server server)
        {
            StackPanel rightSidePanel = new StackPanel();
            MinecraftLabel serverName = new MinecraftLabel();
            var grid = CreateGenericServerItem(server.Hostname, server.Name, server.AppVersion, server.Hostname, ref rightSidePanel, ref serverName);

            MinecraftLabel playerCount = CreateNewMinecraftLabel(CreatePlayerCountString(server.Players, server.MaxPlayers), Colors.White);
            playerCount.VerticalAlignment = VerticalAlignment.Center;
            playerCount.IsHitTestVisible = false;
            rightSidePanel.Children.Add(playerCount);

            ServerButton clickButton = new ServerButton();
            // The full-row button sits behind the labels, which ignore hit testing, so a
            // double-click anywhere on the row reaches it.
            Panel.SetZIndex(clickButton, -1);
            clickButton.MouseDoubleClick += ServerItemSelected;
            clickButton.Server = server;
            clickButton.Background = new SolidColorBrush(Color.FromArgb(0xFF, 67, 67, 67));
            grid.Children.Add(clickButton);
            grid.AllowDrop = false;

            UpdateableControls controls = new UpdateableControls();
            controls.PlayerCount = playerCount;
            UpdateableControlsMap.Add(server.Hostname, controls);

            return grid;
        }

        static BitmapImage CreateServerStatusBlipBitmapImage(bool active)
        {
            Uri iconUri;
            if(active)
                iconUri = new Uri("/ClassroomMode;component/Images/GreenDot.png", UriKind.Relative);
            else
                iconUri = new Uri("/ClassroomMode;component/Images/RedDot.png", UriKind.Relative);
            return new BitmapImage(iconUri);
        }

        /// <summary>
        /// Nearest-neighbor scaling keeps the small dot image sharp at 15 pixels.
        /// </summary>
        private Image CreateServerStatusDotImage(bool active)
        {
            Image dot = new Image();
            dot.Source = CreateServerStatusBlipBitmapImage(active);
            RenderOptions.SetBitmapScalingMode(dot, BitmapScalingMode.NearestNeighbor);
            dot.Margin = new Thickness(10);
            dot.Width = dot.Height = 15;
            dot.IsHitTestVisible = false;
            return dot;
        }

        /// <summary>
        /// Stacks a transparent button under an image that ignores hit testing, so clicks on the
        /// icon reach the button.
        /// </summary>
        private Grid CreateRemoveExternalServerButton(ServerListModel.ExternalServerStatus server, Grid result)
        {
            Grid removeGrid = new Grid();

            RemoveExternalServerButton removeButton = new RemoveExternalServerButton();
            removeButton.TopmostParent = result;
            removeButton.ExternalServer = server;
            removeButton.Click += RemoveExternalServerItemSelected;
            removeButton.Background = new SolidColorBrush(Colors.Transparent);
            removeButton.BorderBrush = new SolidColorBrush(Colors.Transparent);
            removeGrid.Children.Add(removeButton);

            Uri iconUri = new Uri("/ClassroomMode;component/Images/RedX.png", UriKind.Relative);
            Image imageSource = new Image();
            BitmapImage buttonImage = new BitmapImage(iconUri);
            RenderOptions.SetBitmapScalingMode(imageSource, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetEdgeMode(imageSource, EdgeMode.Unspecified);
            imageSource.Source = buttonImage;
            Panel.SetZIndex(imageSource, 1);
            imageSource.Margin = new Thickness(20);
            imageSource.IsHitTestVisible = false;
            removeGrid.Children.Add(imageSource);

            return removeGrid;
        }

        /// <summary>
        /// The dialog defaults to No, and any answer other than Yes leaves the list unchanged. The
        /// callback hands the server back through RemoveExternalServer, which takes the row and its
        /// map entry out, so the Remove after it finds nothing.
        /// </summary>
        private void RemoveExternalServerItemSelected(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show(CompanionApp.Properties.Loc.ui_areyousure, CompanionApp.Properties.Loc.serverlist_removeServer, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
                return;

            var item = (sender as RemoveExternalServerButton).TopmostParent;
            var external = (sender as RemoveExternalServerButton).ExternalServer;
            mOnRemoveClick.Invoke(external.Server);
            mList.Items.Remove(item);
        }

        /// <summary>
        /// The second line first shows the localized locating text, and UpdateExternalServer later
        /// replaces it with the network name. Because the panel flows right to left, the remove
        /// button ends up rightmost, then the status dot, then the player count.
        /// </summary>
        private ServerGrid CreateExternalServerItem(ServerListModel.ExternalServerStatus server)
        {
            StackPanel rightSidePanel = new StackPanel();
            MinecraftLabel serverName = new MinecraftLabel();
            var result = CreateGenericServerItem(server.Server.Hostname, server.Server.ServerName, server.AppVersion, CompanionApp.Properties.Loc.serverlist_locating, ref rightSidePanel, ref serverName);

            Grid removeGrid = CreateRemoveExternalServerButton(server, result);
            rightSidePanel.Children.Add(removeGrid);

            Image dot = CreateServerStatusDotImage(server.Active);
            rightSidePanel.Children.Add(dot);

            MinecraftLabel playerCount;
            // With a MaxPlayers of 0 or less, the count shows "???" until an update supplies real
            // numbers.
            if (server.MaxPlayers > 0)
                playerCount = CreateNewMinecraftLabel(CreatePlayerCountString(server.Players, server.MaxPlayers), Colors.White);
            else
                playerCount = CreateNewMinecraftLabel("???", Colors.White);
            playerCount.VerticalAlignment = VerticalAlignment.Center;
            playerCount.IsHitTestVisible = false;
            rightSidePanel.Children.Add(playerCount);

            ExternalServerButton button = new ExternalServerButton();
            Panel.SetZIndex(button, -1);
            button.ExternalServer = server;
            button.AllowDrop = false;
            button.MouseDoubleClick += ExternalServerItemSelected;
            button.Background = new SolidColorBrush(Color.FromArgb(0xFF, 67, 67, 67));

            result.Children.Add(button);
            result.AllowDrop = false;

            UpdateableControls controls = new UpdateableControls();
            controls.ActiveBlip = dot;
            controls.PlayerCount = playerCount;
            controls.NetworkName = serverName;
            // Any row already keyed by this hostname, LAN or external, is removed first. The new
            // grid is not in mList yet, so it survives, and the following Add cannot hit a
            // duplicate key.
            if(UpdateableControlsMap.TryGetValue(server.Server.Hostname, out _))
                RemoveServer(server.Server.Hostname);
            UpdateableControlsMap.Add(server.Server.Hostname, controls);

            return result;
        }

        private MinecraftLabel CreateListLabel(string text)
        {
            return new MinecraftLabel()
            {
                HorizontalContentAlignment = HorizontalAlignment.Left,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Content = text,
                Foreground = new SolidColorBrush(Colors.White),
                Focusable = false
            };
        }

        private void ServerItemSelected(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            mOnSelect((sender as ServerButton).Server.Hostname);
        }

        private void ExternalServerItemSelected(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            mOnSelect((sender as ExternalServerButton).ExternalServer.Server.Hostname);
        }

        private void ConnectionStatusOkayButton_Click(object sender, RoutedEventArgs e)
        {
            mConnectionStatusGrid.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Opens the link's address through the shell, and marks the event handled so no further
        /// navigation handling runs.
        /// </summary>
        private void DownloadLinkRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
