/*
 * Declares a single lock object shared by all instances, plus a private field-only type grouping a
 * byte, two integers, two strings and a byte array.
 */
using System.Security.Cryptography;
using IDTechSDK;

namespace L100_pin
{
    public partial class IDTech_pin
    {
        #region static variable
        /// <summary>
        /// Being static, every instance sees this same object, so locking on it excludes threads
        /// across all instances.
        /// </summary>
        static object dictLock = new object();
        #endregion
        
        #region internal class
        /// <summary>
        /// Fields start at default values (zero or null) until assigned.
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
        #endregion
    }
}
