// First byte of an NGA reply body, as byte constants.
namespace IDTechSDK
{
    public static class IDTECH_RESPONSE
    {
        public const byte IDTECH_RESPONSE_OK = 0x06;
        public const byte IDTECH_RESPONSE_NACK = 0x15;
    }
}
