/*
 * Base for the controller of one screen. CompanionApp calls Init when the screen comes to the top
 * of the stack, again after a pop returns to it, and UnInit when it leaves the top.
 */
namespace CompanionApp
{
    public class RootViewController
    {
        public virtual void Init()
        {
        }

        public virtual void UnInit()
        {
        }

        /// <summary>
        /// Builds the screen's view through the platform's view factory.
        /// </summary>
        protected IRootView CreateRootView(RootViewType viewType)
        {
            return CompanionApp.Get().Platform.GetViewFactory().CreateView(viewType);
        }
    }
}
