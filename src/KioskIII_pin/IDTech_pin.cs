/*
 * Holds shared state for a partial class: one static lock object and a private record of message
 * fields.
 */
namespace KioskIII_pin
{
    public partial class IDTech_pin
    {
        private static object dictLock = new object();

        private class SecureMessage
        {
            /// <summary>
            /// Starts at zero; the other fields keep their type defaults until they are set.
            /// </summary>
            public byte function = 0;
            public int minLen;
            public int maxLen;
            public string line1;
            public string line2;
            public byte[] signature;
        }
    }
}
