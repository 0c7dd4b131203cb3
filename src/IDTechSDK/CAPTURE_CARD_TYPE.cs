// Kind of card a swipe came from.
namespace IDTechSDK
{
    public enum CAPTURE_CARD_TYPE
    {
        Unmake = 0,
    }
}
