// Receives the keys entered on a ten-key pad of the display.
namespace IDTechSDK
{
    public delegate void tenKeyCallback(string screenName, string keys);
}
