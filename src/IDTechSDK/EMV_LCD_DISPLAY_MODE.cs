// Answers to an LCD prompt of the reader during an EMV transaction.
namespace IDTechSDK
{
    public enum EMV_LCD_DISPLAY_MODE
    {
        CANCEL = 0,
        MENU = 1,
    }
}
