/*
 * Server list view contract. Callers push add, remove and update calls for both external servers
 * and ServerFinder servers. The view reports a selection as a string and a remove click as an
 * ExternalServer, and shows connection progress with a status and message.
 */
using System;

namespace CompanionApp
{
    public interface IServerListView : IView
    {
        void AddExternalServer(ServerListModel.ExternalServerStatus external);
        void RemoveExternalServer(ServerListModel.ExternalServerStatus external);
        void UpdateExternalServer(ServerListModel.ExternalServerStatus external);

        void AddServer(ServerFinder.Server server);
        void RemoveServer(ServerFinder.Server server);
        void UpdateServer(ServerFinder.Server server);

        void RegisterOnServerSelect(Action<string> callback);
        void RegisterOnRemoveExternalServerClick(Action<ExternalServersFile.ExternalServer> callback);

        void ShowConnectProgress(ServerFinder.ConnectStatus status, string message);
    }
}
