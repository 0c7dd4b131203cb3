/*
 * Declares a private nested class in the partial IDTech_pin class that holds a byte function
 * value, two length bounds, two text lines and a signature byte array.
 */
using System.CodeDom.Compiler;
using System.Security.Policy;
using System.Reflection.Emit;
using IDTechSDK;
using System.Runtime;
using System.Security.Cryptography;

namespace CM100_pin
{
    public partial class IDTech_pin
    {
        private class SecureMessage
        {
            public byte function;
            public int minLen;
            public int maxLen;
            public string line1;
            public string line2;
            public byte[] signature;
        }
        /// <summary>
        /// Static, so a single lock object is shared by every IDTech_pin instance.
        /// </summary>
        private static object dictLock = new object();
    }
}
