using System;
using System.Runtime.CompilerServices;

namespace VP8800_pin {
    public partial class IDTech_pin {
        public IDTech_pin() {
        }
        /// <summary>
        /// Static, so every IDTech_pin instance shares this one lock object.
        /// </summary>
        static Object dictLock = new object();
        /// <summary>
        /// Private nested type, so only IDTech_pin's own code can create or read it.
        /// </summary>
        private class SecureMessage {
            public byte function;
            public int minLen;
            public int maxLen;
            public string line1;
            public string line2;
            public byte[] signature;
        }
    }
}
