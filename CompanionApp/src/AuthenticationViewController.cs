/*
 * Runs the login on Init and again on the view's button: the directory login, then the sign-in to
 * the classroom service, which tells the user's role. Each failure shows its text with the button;
 * only a teacher goes on, to the server list. View calls happen on the main thread.
 */
using CompanionApp.Properties;

namespace CompanionApp
{
    public class AuthenticationViewController : ViewController
    {
        public enum LoginStatus
        {
            PendingLogin,
            Validated,
            Failed,
            NotAllowed,
        }

        private IAuthenticationRootView mAuthenticationView;

        public override void Init(IView view, RootViewController root)
        {
            base.Init(view, root);
            mAuthenticationView = view as IAuthenticationRootView;
            mAuthenticationView.RegisterLoginButton(Login);
            Login();
        }

        public override void UnInit()
        {
            mAuthenticationView = null;
            base.UnInit();
        }

        private ClassroomMode App { get { return CompanionApp.Get() as ClassroomMode; } }

        private void Login()
        {
            ShowStatus(LoginStatus.PendingLogin, Loc.ad_status_loggingin);
            App.Credentials.ADAuthenticator.BeginADLogin((identityToken, accessToken, success) =>
            {
                App.Platform.CallOnMainThread(() => OnADLogin(identityToken, accessToken, success));
            });
        }

        private async void OnADLogin(string identityToken, string accessToken, bool success)
        {
            if (!success)
            {
                ShowStatus(LoginStatus.Failed, Loc.ad_status_loginfailed);
                return;
            }

            ShowStatus(LoginStatus.PendingLogin, Loc.ad_status_servicelogin);
            ClassroomMode app = App;
            bool signedIn = await app.Credentials.PopulateCredentials(accessToken, identityToken);
            app.Platform.CallOnMainThread(() => OnSignedIn(signedIn));
        }

        private void OnSignedIn(bool signedIn)
        {
            if (!signedIn)
            {
                ShowStatus(LoginStatus.Failed, Loc.ad_status_serviceloginfailed);
            }
            else if (App.Credentials.Role != RoleChecker.Role.Teacher)
            {
                ShowStatus(LoginStatus.NotAllowed, Loc.ad_status_notallowed);
            }
            else if (mAuthenticationView != null)
            {
                ShowStatus(LoginStatus.Validated, "");
                CompanionApp.Get().ReplaceController(new ServerListRootController(App.Platform.isURILaunched()));
            }
        }

        /// <summary>
        /// Does nothing once the screen has been left.
        /// </summary>
        private void ShowStatus(LoginStatus status, string message)
        {
            mAuthenticationView?.ShowStatus(status, message);
        }
    }
}
