/*
 * Asks the game's time of day every few seconds and hands each answer to the clock view.
 */
using System.Timers;

namespace CompanionApp
{
    /// <summary>
    /// Sends a low-priority daytime request once at Init and then on a 5000 ms timer; answers reach
    /// the clock view only while it is set.
    /// </summary>
    public class ClockController : ViewController
    {
        private const int sIntervalMilliseconds = 5000;
        private IClockView mClockView;
        private Timer mTimer;

        public void Init(IClockView clockView, MCAPISubscriber subscriber, RootViewController root)
        {
            base.Init(clockView, root);
            mClockView = clockView;
            subscriber.OnTimeResponse += (response, request) => mClockView?.OnTimeResponse(response, request);
            // Called directly with null arguments, which RequestTime ignores, so a time is asked
            // at Init itself and not only when the timer fires.
            RequestTime(null, null);
            mTimer = Utilities.ConstructTimer(RequestTime, sIntervalMilliseconds);
        }

        public override void UnInit()
        {
            mTimer.Dispose();
            mClockView = null;
            base.UnInit();
        }

        private void RequestTime(object sender, ElapsedEventArgs e)
        {
            MCMessage.Send(new TimeRequest(MCTimeType.Daytime), MCRequestPriority.Low);
        }
    }
}
