/*
 * Part of a partial class: one static lock object and a private record holding a function code,
 * length bounds, two text lines and a signature.
 */
using System;

namespace Elradex
{
    public partial class IDTech_pin
    {
        public IDTech_pin()
        {
        }

        /// <summary>
        /// Because this is static, every instance shares this one lock object.
        /// </summary>
        private static object dictLock = new object();
        private class SecureMessage
        {
            public byte function;
            public int minLen;
            public int maxLen;
            public string line1;
            public string line2;
            public Byte[] signature;
        }
    }
}
