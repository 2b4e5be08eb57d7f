/*
 * Base of the tests that run the program as its window does: a platform of the test's own, the
 * app set as the process-wide instance and initialised on the main thread, and everything shut
 * down after the test.
 */
using System;
using System.Collections.Generic;
using CompanionApp;

namespace CompanionApp.Tests
{
    public abstract class AppTest : IDisposable
    {
        protected TestPlatform Platform = new TestPlatform();
        protected CompanionApp App;
        protected List<IDisposable> Disposables = new List<IDisposable>();

        protected T StartApp<T>(T app) where T : CompanionApp
        {
            App = app;
            CompanionApp.Set(app);
            Platform.Run(() => app.Init());
            return app;
        }

        protected FakeGame ConnectGame(Action<FakeGame> setup = null)
        {
            FakeGame game = FakeGame.Connect(App.API.WebSocketPort, "127.0.0.1", setup);
            Disposables.Add(game);
            return game;
        }

        public virtual void Dispose()
        {
            try
            {
                Platform.Run(() => App?.UnInit(() => { }));
            }
            catch (TimeoutException)
            {
            }
            SharedConstants.ServiceUrl = "http://127.0.0.1:1";
            SharedConstants.UseAdal = true;
            foreach (IDisposable disposable in Disposables)
            {
                disposable.Dispose();
            }
            Platform.Dispose();
        }
    }
}
