/*
 * Declares a partial class holding one static lock object and a private nested type that bundles
 * message fields.
 */
using System.IO.Ports;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Dynamic;

namespace ZenneRio
{
    public partial class IDTech_pin
    {
        //constructors
        public IDTech_pin()
        {
            
        }
        /// <summary>
        /// Static, so every instance shares this one lock object.
        /// </summary>
        static object dictLock = new object();
        /// <summary>
        /// Holds fields only; nothing here checks minLen against maxLen.
        /// </summary>
        private class SecureMessage
        {
            public byte function;
            public int minLen;
            public int maxLen;
            public string line1;
            public string line2;
            public byte[] signature;
        };
        
    }
}
