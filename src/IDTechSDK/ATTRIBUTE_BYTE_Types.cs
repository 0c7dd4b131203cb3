// Bits of the attribute byte that leads an encrypted swipe.
namespace IDTechSDK
{
    public enum ATTRIBUTE_BYTE_Types : byte
    {
        _2Byte_Encrypt = 0x02,
        _16_Session = 0x10,
        _64_Key = 0x40,
        _128_IPAD_MASK = 0x80,
    }
}
