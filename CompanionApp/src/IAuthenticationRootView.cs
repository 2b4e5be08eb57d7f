/*
 * Sign-in screen contract: a login button callback and a status display keyed by LoginStatus.
 */
using System;

namespace CompanionApp
{
    public interface IAuthenticationRootView : IRootView
    {
        void RegisterLoginButton(Action callback);
        void ShowStatus(AuthenticationViewController.LoginStatus status, string message);
    }
}
