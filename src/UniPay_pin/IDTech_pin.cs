/*
 * Declares part of a partial class with a shared lock object and a private nested class of plain
 * message fields.
 */
using System;

namespace UniPay_pin
{
    public partial class IDTech_pin
    {
        public IDTech_pin() { }

        /// <summary>
        /// Static, so every instance shares one lock.
        /// </summary>
        private static object dictLock = new Object();

        private class SecureMessage
        {
            public byte function = 0x00;
            public int minLen = 0;
            public int maxLen = 0;
            public string line1 = null;
            public string line2 = null;
            public byte[] signature = null;
        }


    }
}
