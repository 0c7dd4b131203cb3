/*
 * Declares part of a partial class with a shared lock object and a private record of byte,
 * length-range, text-line and signature fields.
 */
using System;

namespace Augusta_pin
{
    public partial class IDTech_pin
    {
        public IDTech_pin()
        {
        }
        // init static members
        static object dictLock = new object();


        private class SecureMessage
        {
            public byte function;
            public Int32 minLen;
            public Int32 maxLen;
            public string line1;
            public string line2;
            public byte[] signature;
        };
    }
}
