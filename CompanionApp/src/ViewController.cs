/*
 * Base for child controllers: Init stores the view and owning root controller, and UnInit clears
 * both; mModel is not assigned here.
 */

namespace CompanionApp
{
    public class ViewController
    {
        protected IView mView;
        protected IModel mModel;
        protected RootViewController mRootController;

        public virtual void Init(IView view, RootViewController root)
        {
            mView = view;
            mRootController = root;
        }

        public virtual void UnInit()
        {
            mView = null;
            mRootController = null;
        }
    }
}
