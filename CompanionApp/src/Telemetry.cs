/*
 * Reports the end of a session to the classroom service. It never throws and gives up after a few
 * seconds, since the window closes only once it returns.
 */
using System;
using System.Threading.Tasks;

namespace CompanionApp
{
    public class Telemetry
    {
        public async Task fireClose(int activeSeconds, RoleChecker.Role role)
        {
            CompanionApp app = CompanionApp.Get();
            var body = new
            {
                @event = "close",
                activeSeconds,
                role = role.ToString(),
                appName = app.AppName,
                version = app.Version,
                os = app.Platform.GetOSVersion(),
            };
            await RoleChecker.Post("/telemetry", body, TimeSpan.FromSeconds(5));
        }
    }
}
