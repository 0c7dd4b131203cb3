// First byte of an NGA reply body.
namespace IDTechSDK
{
    public enum DEV_STATUS : byte
    {
        ACK = 0x06,
        NAK = 0x15,
    }
}
