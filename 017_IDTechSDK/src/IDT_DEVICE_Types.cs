// Device families; the modules name the first ones, the rest are one per module family.
namespace IDTechSDK
{
    public enum IDT_DEVICE_Types
    {
        IDT_DEVICE_VP8800rkis = 0,
        IDT_DEVICE_VP8800rkiew,
        IDT_DYNAMAX_4102SH_emvUSB,
        IDT_DEVICE_DYNAMAGXvivopay,
        IDT_DEVICE_KIOSK_IV,
        IDT_DEVICE_KIOSK_IV_TEE,
        IDT_DEVICE_KIOSK_V,
        IDT_DEVICE_MAGNESAFE,
        IDT_DEVICE_SECUREKEY_AUGUSTA,
        IDT_DEVICE_NEO2,
        IDT_DEVICE_VENDIII,
        IDT_DEVICE_MINISMARTII,
        IDT_DEVICE_UNIPAYIV,
        IDT_DEVICE_KIOSK_III,
        IDT_DEVICE_UNIMAG,
        IDT_DEVICE_AUGUSTA_KB,
        IDT_DEVICE_UNIPAY,
        IDT_DEVICE_ELRADEX,
        IDT_DEVICE_ZENNERIO,
        IDT_DEVICE_CM100,
        IDT_DEVICE_BTMAG,
        IDT_DEVICE_L100,
        IDT_DEVICE_K100,
    }
}
