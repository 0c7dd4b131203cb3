/*
 * Part of IDTech_pin: a shared static lock object and a private holder type for a message's
 * fields.
 */
namespace UniMag_pin
{
    public partial class IDTech_pin
    {
		public IDTech_pin()
		{

        }

        /// <summary>
        /// Static, so all IDTech_pin instances share this one lock object.
        /// </summary>
        static object dictLock = new object();

        private class SecureMessage
        {
            public byte function;
            public int minLen;
            public int maxLen;
            public string line1;
            public string line2;
            public byte[] signature;

            public SecureMessage()
            {

            }
        }
    }
}
