// Protocol families spoken by a device.
namespace IDTechSDK
{
    public enum DEVICE_PROTOCOL_Types
    {
        DEVICE_PROTOCOL_IDTECH = 0,
        DEVICE_PROTOCOL_VIVOTECH,
        IDTECH_MASTERPROTOCOL_UNENCRYPTED,
    }
}
