// Receives a press of a button on the display.
namespace IDTechSDK
{
    public delegate void buttonCallback(ushort screenID, ushort objectID, string screenName, string objectName, bool isLongPress);
}
