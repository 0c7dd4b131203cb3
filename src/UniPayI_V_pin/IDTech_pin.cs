/*
 * Declares part of a partial class with an empty constructor, one static object and a nested
 * private data holder.
 */
using IDTechSDK;

namespace UniPayI_V_pin
{
    public partial class IDTech_pin
    {
        public IDTech_pin()
        {
        }

        /// <summary>
        /// Static, so every IDTech_pin instance shares this one object.
        /// </summary>
        private static object dictLock = new object();

        /// <summary>
        /// Plain field container with no logic; fields keep their default values (0 or null) until
        /// set.
        /// </summary>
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
