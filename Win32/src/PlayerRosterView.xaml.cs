/*
 * Lists the players by name in their colour, muted ones in italics. Each entry's context menu
 * pans the map to the player, starts a tell in the chat box, or toggles the player's mute, and an
 * entry dragged with the left button carries a PlayerRosterDrag onto the map.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CompanionApp;
using CompanionApp.Properties;

namespace Win32
{
    public partial class PlayerRosterView : UserControl, IPlayerRosterView
    {
        /// <summary>
        /// Set only by Init; until then the menu actions that use these do nothing, through the
        /// null-conditional calls.
        /// </summary>
        private IMapView mMapView;
        private IChatMessageSenderView mChatMessageView;
        /// <summary>
        /// A no-op by default, so the mute entry works before a callback is registered; registered
        /// callbacks are chained with +=.
        /// </summary>
        private Action<string> mOnToggleMute = (name) => { };
        /// <summary>
        /// Maps a player ID to its list entry, so updates touch existing entries instead of
        /// rebuilding the list.
        /// </summary>
        private Dictionary<string, ListBoxItem> mItems = new Dictionary<string, ListBoxItem>();

        public PlayerRosterView()
        {
            InitializeComponent();
        }

        void IPlayerRosterView.Init(IMapView mapView, IChatMessageSenderView chatMessageView)
        {
            mMapView = mapView;
            mChatMessageView = chatMessageView;
        }

        void IPlayerRosterView.RegisterToggleMute(Action<string> callback)
        {
            mOnToggleMute += callback;
        }

        /// <summary>
        /// Works in three passes: removals first, then adding an empty entry for each new ID not
        /// already present, then filling every known entry from playerData. An added player missing
        /// from playerData stays as a blank entry, and a playerData entry without a list entry is
        /// skipped.
        /// </summary>
        void IPlayerRosterView.UpdatePlayers(Dictionary<string, PlayerRosterModel.RosterPlayer> playerData,
            List<PlayerRosterModel.RosterPlayer> removedPlayers, List<PlayerRosterModel.RosterPlayer> addedPlayers)
        {
            foreach (PlayerRosterModel.RosterPlayer player in removedPlayers)
            {
                if (mItems.TryGetValue(player.ID, out ListBoxItem item))
                {
                    mList.Items.Remove(item);
                    mItems.Remove(player.ID);
                }
            }

            foreach (PlayerRosterModel.RosterPlayer player in addedPlayers)
            {
                if (!mItems.ContainsKey(player.ID))
                {
                    // Each entry gets its own menu, but the menu holds no player; the player is
                    // found when an item is clicked.
                    ListBoxItem item = new ListBoxItem() { ContextMenu = CreateContextMenu() };
                    mItems.Add(player.ID, item);
                    mList.Items.Add(item);
                }
            }

            foreach (PlayerRosterModel.RosterPlayer player in playerData.Values)
            {
                if (mItems.TryGetValue(player.ID, out ListBoxItem item))
                {
                    // The player's colour is turned into RGB and shown fully opaque, whatever
                    // alpha the colour value has.
                    ColorVal color = Utilities.getPixelColorFor(player.Color);
                    // The Tag carries the current player object, which the context menu and the
                    // drag both read.
                    item.Tag = player;
                    item.Content = player.Name;
                    item.Foreground = new SolidColorBrush(Color.FromArgb(255, color.R, color.G, color.B));
                    item.FontStyle = player.Muted ? FontStyles.Italic : FontStyles.Normal;
                }
            }
        }

        private ContextMenu CreateContextMenu()
        {
            ContextMenu menu = new ContextMenu();
            menu.Items.Add(CreateMenuItem(Loc.context_roster_panto, player => mMapView?.PanToPlayer(player.ID)));
            menu.Items.Add(CreateMenuItem(Loc.context_roster_tell, player => mChatMessageView?.StartTell(player.Name)));
            menu.Items.Add(CreateMenuItem(Loc.context_roster_togglemute, player => mOnToggleMute(player.Name)));
            return menu;
        }

        private MenuItem CreateMenuItem(string header, Action<PlayerRosterModel.RosterPlayer> onClick)
        {
            MenuItem menuItem = new MenuItem() { Header = header };
            menuItem.Click += (sender, e) =>
            {
                // The clicked item's parent is the menu built in CreateContextMenu. Its
                // PlacementTarget is the entry it was opened on, so the action always sees the
                // data from the latest update.
                ContextMenu menu = (ContextMenu)((MenuItem)sender).Parent;
                if ((menu.PlacementTarget as ListBoxItem)?.Tag is PlayerRosterModel.RosterPlayer player)
                {
                    onClick(player);
                }
            };
            return menuItem;
        }

        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts on any move while the left button is held, with no minimum distance.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            // Walks up from the element under the pointer to its ListBoxItem; a move over empty
            // list space gives null and starts nothing.
            ListBoxItem item = ItemsControl.ContainerFromElement(mList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item?.Tag is PlayerRosterModel.RosterPlayer player)
            {
                // The payload is keyed by the PlayerRosterDrag type, so a drop target reads it
                // with that same type.
                DataObject data = new DataObject(typeof(PlayerRosterDrag), new PlayerRosterDrag() { PlayerID = player.ID });
                // In WPF DoDragDrop does not return until the drop ends or is cancelled.
                DragDrop.DoDragDrop(item, data, DragDropEffects.Move);
            }
        }
    }
}
