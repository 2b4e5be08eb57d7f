/*
 * Clock display contract that is updated with each time response together with its request.
 */
namespace CompanionApp
{
    public interface IClockView : IView
    {
        // We got a response to a time request
        void OnTimeResponse(TimeResponse response, TimeRequest request);
    }
}
