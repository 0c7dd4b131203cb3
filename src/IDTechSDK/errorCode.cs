// Texts for result codes, used in logs and key-injection reports.
using System;

namespace IDTechSDK
{
    public static class errorCode
    {
        /// <summary>
        /// The name of a known code; a device's own code (a NAK code or IDG status) is given as hex.
        /// </summary>
        public static string getErrorString(RETURN_CODE code)
        {
            if (Enum.IsDefined(typeof(RETURN_CODE), code))
            {
                return code.ToString();
            }
            if ((int)code >= 0x0300 && (int)code <= 0x03FF)
            {
                return "IDG status 0x" + ((int)code - 0x0300).ToString("X2");
            }
            return "Device error 0x" + ((int)code).ToString("X4");
        }
    }
}
