/*
 * Test screen contract. Each Register method hooks one button to a callback: opening the map,
 * server list, sign-in or WebSocket wait screens, running test commands or telemetry, or printing
 * outstanding items and outstanding telemetry.
 */
using System;

namespace CompanionApp
{
    public interface ITestRootView : IRootView
    {
        void RegisterOnMapButton(Action callback);
        void RegisterOnTestCommandsButton(Action callback);
        void RegisterOnPrintOutstanding(Action callback);
        void RegisterOnPrintOutstandingTelemetry(Action callback);
        void RegisterOnTestTelemetryButton(Action callback);
        void RegisterOnServerListButton(Action callback);
        void RegisterOnAuthenticationButton(Action callback);
        void RegisterOnWSServerWaitButton(Action callback);
    }
}
