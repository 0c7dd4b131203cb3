// Called when no swipe arrived in time.
namespace IDTechSDK
{
    public delegate void TimeoutCallback();
}
