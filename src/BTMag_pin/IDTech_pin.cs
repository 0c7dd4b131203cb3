/*
 * Declares part of IDTech_pin: an empty constructor, one static lock object and a private nested
 * holder of message fields.
 */
using System;

namespace BTMag_pin
{
    public partial class IDTech_pin
    {
        public IDTech_pin()
        {
        }
        /// <summary>
        /// Being static, this one lock object is shared by every instance of the class.
        /// </summary>
        private static object dictLock = new object();
        private class SecureMessage
        {

            public byte function;
            public int minLen, maxLen;
            public String line1, line2;
            public byte[] signature;
        }
    }
    

}
