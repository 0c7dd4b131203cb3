// Interface kinds a device may be reached by; every link here is TCP (DEVICE_INTERFACE_IP).
namespace IDTechSDK
{
    public enum DEVICE_INTERFACE_Types
    {
        DEVICE_INTERFACE_IP = 0,
        COMM,
        DEVICE_INTERFACE_BLUETOOTH_LE,
        DEVICE_INTERFACE_HID,
        DEVICE_INTERFACE_OTG,
        DEVICE_INTERFACE_USB,
        DEVICE_INTERFACE_USB_HID,
        IDT_UART_INTERFACE,
        IDT_USB_INTERFACE,
    }
}
