/*
 * Main session screen contract. It owns the map, coordinates, roster, chat, clock and menu
 * sub-views and hands them out through getters so a controller can wire each one. It also shows a
 * disconnect error dialog, reports the dialog's OK click and the exit click, and displays the
 * world name.
 */
using System;

namespace CompanionApp
{
    public interface IDashboardRootView : IRootView
    {
        IMapView GetMapView();
        IMapCoordinatesView GetMapCoordinatesView();
        IPlayerRosterView GetRosterView();
        IChatBoxView GetChatBoxView();
        IChatMessageSenderView GetChatMessageSenderView();
        IClockView GetClockView();
        IHamburgerMenuView GetHamburgerMenuView();
        IHamburgerButtonView GetHamburgerMenuButtonView();

        // Show OK dialog with an error message
        void ShowDisconnectError(string error);

        // Register OK dialog response callback
        void RegisterDisconnectErrorOk(Action callback);

        // Register callback for exit click
        void RegisterExitClick(Action callback);

        // Set world name
        void SetWorldName(string newName);
    }
}
