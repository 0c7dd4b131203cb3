// Device families the modules and the link name.
namespace IDTechSDK
{
    public enum IDT_DEVICE_Types
    {
        /// <summary>
        /// Members are numbered from 0 in declaration order; IDT_Device routes calls by comparing
        /// against KIOSK_IV, KIOSK_IV_TEE, KIOSK_V, NEO2 and MINISMARTII, so renaming those changes
        /// routing.
        /// </summary>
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
    }
}
