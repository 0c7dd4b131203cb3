/*
 * Holds one part of a partial class: an empty constructor, one static object shared by every
 * instance, and a private nested type grouping a function byte, length bounds, two text lines and
 * a byte array.
 */
using IDTechSDK;
using System.Timers;

namespace SpectrumPro_pin
{
    public partial class IDTech_pin
    {
        public IDTech_pin()
        {
        }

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
