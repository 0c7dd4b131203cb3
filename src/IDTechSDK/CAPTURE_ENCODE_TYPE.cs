// Encoding of a swiped card (the card-encode-type byte).
namespace IDTechSDK
{
    public enum CAPTURE_ENCODE_TYPE
    {
        ISOABA = 0,
        AAMVA = 1,
        Other = 3,
        Raw = 4,
        Euro = 5,
    }
}
