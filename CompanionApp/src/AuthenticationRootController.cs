/*
 * The sign-in screen. Each Init builds the sign-in view and hands it to an
 * AuthenticationViewController, which starts the login at once.
 */
namespace CompanionApp
{
    public class AuthenticationRootController : RootViewController
    {
        private AuthenticationViewController mAuthenticationController = new AuthenticationViewController();

        public override void Init()
        {
            mAuthenticationController.Init(CreateRootView(RootViewType.AuthenticationRootView), this);
        }

        public override void UnInit()
        {
            mAuthenticationController.UnInit();
        }
    }
}
