/*
 * Declares part of the IDTech_pin class: an empty constructor, one lock object shared by all
 * instances, and a private nested record type.
 */
using System.Timers;
using System.Security.Cryptography;
using System.IO.Ports;
using IDTechSDK;

namespace MiniSmartII_pin
{
    public partial class IDTech_pin
    {
        public IDTech_pin()
        {
        }
    	private static object dictLock = new object();
        /// <summary>
        /// Plain field holder with no constructor or checks, so every field starts at zero or null
        /// until set.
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
