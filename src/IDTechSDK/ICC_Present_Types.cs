// Whether a chip was detected on a card.
namespace IDTechSDK
{
    public enum ICC_Present_Types
    {
        ICC_NOT_Present = 0,
        ICC_Present,
        ICC_No_Value_From_Device,
    }
}
