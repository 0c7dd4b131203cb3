/*
 * Declares part of a class with an empty constructor, one static lock object and a private nested
 * type grouping message fields.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Media;

namespace VendIII_pin
{
    public partial class IDTech_pin
    {
        public IDTech_pin()
        {
        }

        /// <summary>
        /// Static, so one lock object is shared by every instance of the class.
        /// </summary>
        private static Object dictLock = new Object();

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
