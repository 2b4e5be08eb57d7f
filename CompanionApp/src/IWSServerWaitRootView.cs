/*
 * Waiting-for-connection screen contract: it shows the command text and the connect state, and
 * asks a callback whether exit may go ahead.
 */
using System;

namespace CompanionApp
{
    public interface IWSServerWaitRootView : IRootView
    {
        void SetWaitCommandText(string text);
        void ShowConnectState(WSServerWaitRootController.ConnectState state, string message);
        void RegisterOnExitButton(Func<bool> shouldExit);
    }
}
