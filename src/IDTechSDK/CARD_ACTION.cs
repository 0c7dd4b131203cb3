// Card actions reported through the application callback.
namespace IDTechSDK
{
    public enum CARD_ACTION : byte
    {
        CARD_SWIPED = 0x01,
    }
}
