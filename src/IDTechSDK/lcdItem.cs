// An object on a screen of the NEO2 display, as the display reports it.
namespace IDTechSDK
{
    public class lcdItem
    {
        public string screenName;
        public string objectName;
        public ushort screenID;
        public ushort objectID;
        public ushort topLeftX;
        public ushort topLeftY;
        public ushort bottomRightX;
        public ushort bottomRightY;
    }
}
