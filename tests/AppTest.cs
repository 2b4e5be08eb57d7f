/*
 * Base of the tests that run the program as its window does: a platform of the test's own, the
 * app set as the process-wide instance and initialised on the main thread, and everything shut
 * down after the test.
 */
using System;
using System.Collections.Generic;
using System.Threading;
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
            // The next test starts only once this app's close has called back, its close
            // telemetry sent.
            var closed = new ManualResetEventSlim(App == null);
            try
            {
                Platform.Run(() => App?.UnInit(closed.Set));
                closed.Wait(TimeSpan.FromSeconds(10));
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
