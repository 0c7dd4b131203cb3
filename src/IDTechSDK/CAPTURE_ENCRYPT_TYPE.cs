// How a swipe was encrypted.
namespace IDTechSDK
{
    public enum CAPTURE_ENCRYPT_TYPE
    {
        Clear = 0,
        Encrypt_1Byte = 1,
        Encrypt_2Byte = 2,
    }
}
