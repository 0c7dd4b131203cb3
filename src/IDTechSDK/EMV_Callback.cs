// A prompt the reader sends during an EMV transaction (LCD, PIN or MSR request).
namespace IDTechSDK
{
    public class EMV_Callback
    {
        public int callbackType;
        public byte[] data;
    }
}
