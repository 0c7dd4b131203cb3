/*
 * Declares a static lock object and a private holder for a function code, length bounds, two text
 * lines and a signature.
 */
namespace K100_pin
{
    using IDTechSDK;

    public partial class IDTech_pin
    {
        /// <summary>
        /// Being static, this single lock object is shared by every IDTech_pin instance.
        /// </summary>
        private static object dictLock = new object();

        private class SecureMessage
        {
            public byte function;
            public int minLen;
            public int maxLen;
            public string line1;
            public string line2;
            public byte[] signature;
        }
    }
}
