/*
 * Runs a device's certificate, secure-mode and key-loading commands, and runs a remote key
 * injection exchange that passes their results to an HTTP host as XML. Each ws_ device method
 * builds one command and sends it with IDTechComm.sendCommand. It turns the reply into a
 * RETURN_CODE, either with an ACK/NAK check or from a status byte at a fixed position in a framed
 * reply. ws_processRKI_TWS copies a twsRecord into static fields and gets a token through
 * tokenURL, getRKIToken and getDataPowerToken. It then starts a background worker that alternates
 * device calls with postXMLData posts through the PEDI, PEDK and PEDV stages. parseXML2 stores
 * each host reply in shared static x-fields that the next stage reads, so the stages must run in
 * order, and two exchanges at once would overwrite each other's values.
 */
namespace NEO2_ws
{
    using System.ComponentModel;
    using System.Text;
 
    using IDTechSDK;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.Serialization.Json;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using System.IO.Ports;

    /// <summary>
    /// Only static members: the token cache, the record copy and the parsed host fields are shared
    /// by every caller in the process.
    /// </summary>
    public class IDTech_ws
    {
        /// <summary>
        /// Reads the product name and file version from the version resource of the executing
        /// assembly and returns them as "name, Version x" followed by CR LF.
        /// </summary>
        public static string DLL_Version()
        {
            string dllname = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string dllversion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            return(String.Format("{0}, Version {1}\r\n", dllname, dllversion));
        }


        #region "External Interface"


        /// <summary>
        /// Sends command 79 46 01 with a 120000 timeout. It succeeds only when the reply is an ACK
        /// followed by at least one more byte. The same ACK/NAK check as acknowledged is written
        /// out inline here.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_initializeDevice()
        {
            // sendData and rs start as one-byte placeholders: sendData is replaced by the built
            // command, and sendCommand fills rs through ref.
            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];

            // The command is built as hex text. If the conversion gives fewer than two bytes, the
            // method returns COMMAND_UNAVAILABLE and nothing is sent.
            sendData = Common.getByteArray("794601");
            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            // A transport-level failure from sendCommand is returned unchanged, before any reply
            // byte is read.
            result = IDTechComm.sendCommand(sendData, ref rs, true, 120000, "");

            if (result != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                // Not Connected.
                return result;
            }

            // rs[0] is read before the length test, so the reply must hold at least one byte. A
            // lone ACK of length 1 still takes this branch, because a second byte is required.
            if ((rs[0] != 0x06) || (rs.Length < 2))
            {
                // Only NAK replies of exactly 3, 6 or 7 bytes carry an error code, read big-endian
                // from bytes 1 and 2. For example, the reply 15 01 02 gives code 0x0102. Any other
                // shape is reported as DO_CONNECTION.
                if (((rs.Length == 3) || (rs.Length == 6) || (rs.Length == 7)) && (rs[0] == 0x15))
                    return (RETURN_CODE)((rs[1] << 8) + rs[2]);

                return RETURN_CODE.RETURN_CODE_DO_CONNECTION;
            }

            return result;
        }

        /// <summary>
        /// Same request and reply handling as ws_initializeDevice, with the third command byte 02
        /// and the same 120000 timeout.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_ValidateCertificateTree()
        {
            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];

            sendData = Common.getByteArray("794602");
            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            result = IDTechComm.sendCommand(sendData, ref rs, true, 120000, "");

            if (result != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                // Not Connected.
                return result;
            }

            if ((rs[0] != 0x06) || (rs.Length < 2))
            {
                if (((rs.Length == 3) || (rs.Length == 6) || (rs.Length == 7)) && (rs[0] == 0x15))
                    return (RETURN_CODE)((rs[1] << 8) + rs[2]);

                return RETURN_CODE.RETURN_CODE_DO_CONNECTION;
            }

            return result;
        }

        /// <summary>
        /// Writes a serial number of exactly 10 characters. Null or any other length is rejected
        /// before anything is built or sent.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_setSerialNumber(string serialNumber)
        {
            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];
            if (serialNumber == null)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;
            if (serialNumber.Length != 10)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;

            // Each character is ASCII-encoded and appended as two hex digits. A 10-character
            // serial gives 20 hex digits after the 794603 prefix, so 13 bytes in all.
            sendData = Common.getByteArray("794603" + Common.getHexStringFromBytes(Encoding.ASCII.GetBytes(serialNumber)));
            // The timeout is 3000, shorter than the initialization commands. The reply check that
            // follows is the usual ACK-plus-data test.
            result = IDTechComm.sendCommand(sendData, ref rs, true, 3000, "");
            if (result != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                // Not Connected.
                return result;
            }

            if ((rs[0] != 0x06) || (rs.Length < 2))
            {
                if (((rs.Length == 3) || (rs.Length == 6) || (rs.Length == 7)) && (rs[0] == 0x15))
                    return (RETURN_CODE)((rs[1] << 8) + rs[2]);
                return RETURN_CODE.RETURN_CODE_DO_CONNECTION;
            }

            return result;
        }
        #region Certificate Commands

        /// <summary>
        /// Loads a named certificate. Both name and dataDER must be non-empty, and dataDER is
        /// placed into the hex command text unchanged, so it must already be hex digits.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_loadSSLCert(string name, string dataDER)
        {
            if (name == null || dataDER == null)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;
            if (name.Length == 0 || dataDER.Length == 0)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;

            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];

            // Layout: 79 46 10, the name's ASCII bytes, a 00 terminator, then the certificate
            // bytes. For name "ca" the text reads 794610 6361 00 followed by dataDER.
            sendData = Common.getByteArray("794610" + Common.getHexStringFromBytes(Encoding.ASCII.GetBytes(name)) + "00" + dataDER);
            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            // This sendCommand overload takes no timeout argument. The reply goes through
            // acknowledged, so an ACK with data is required.
            result = IDTechComm.sendCommand(sendData, ref rs, true, "");

            return acknowledged(result, rs);
        }

        /// <summary>
        /// Removes the named certificate with the third command byte 11, followed by the name's
        /// ASCII bytes in hex. Unlike ws_loadSSLCert, no 00 terminator is added.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_deleteSSLCert(string name)
        {
            if (name == null)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;
            if (name.Length == 0)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;

            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];

            sendData = Common.getByteArray("794611" + Common.getHexStringFromBytes(Encoding.ASCII.GetBytes(name)));
            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            result = IDTechComm.sendCommand(sendData, ref rs, true, "");

            return acknowledged(result, rs);
        }

        /// <summary>
        /// Same frame as ws_deleteSSLCert with the third command byte 12. Only a non-empty name is
        /// accepted.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_revokeSSLCert(string name)
        {
            if (name == null)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;
            if (name.Length == 0)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;

            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];

            sendData = Common.getByteArray("794612" + Common.getHexStringFromBytes(Encoding.ASCII.GetBytes(name)));
            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            result = IDTechComm.sendCommand(sendData, ref rs, true, "");

            return acknowledged(result, rs);
        }

        /// <summary>
        /// Writes type only on success. On any failure, type keeps whatever value the caller passed
        /// in.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_getCertChainType(ref int type)
        {
            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];

            // No parameters: the command is just the three prefix bytes.
            sendData = Common.getByteArray("794613");
            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            result = acknowledged(IDTechComm.sendCommand(sendData, ref rs, true, ""), rs);
            // The reply is the ACK and the type of the certificate chain.
            if (result == RETURN_CODE.RETURN_CODE_SUCCESS)
                type = rs[1];
            return result;
        }

        /// <summary>
        /// Sends a root certificate with its signature. name, dataDER and signature must all be
        /// non-empty, and dataDER and signature go into the hex text unchanged.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_updateRootCertificate(string name, string dataDER, string signature)
        {
            if (name == null || dataDER == null || signature == null)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;
            if (name.Length == 0 || dataDER.Length == 0 || signature.Length == 0)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;

            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];

            // The certificate's byte length is half its hex-digit count, sent low byte first. For
            // example, 1200 hex digits are 600 bytes; 600 % 256 = 0x58 and 600 / 256 = 0x02,
            // giving "5802". The signature follows the certificate with no length of its own.
            sendData = Common.getByteArray("794614" + Common.getHexStringFromBytes(Encoding.ASCII.GetBytes(name)) + "00" + (dataDER.Length / 2 % 256).ToString("X2") + (dataDER.Length / 2 / 256).ToString("X2") + dataDER + signature);
            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            result = IDTechComm.sendCommand(sendData, ref rs, true, "");

            return acknowledged(result, rs);
        }

        /// <summary>
        /// csr must be an object the caller created. Its csr array is replaced with the reply on
        /// success and left untouched on failure.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_requestCSR(ref RequestCSR csr)
        {
            if (csr == null)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;

            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];

            sendData = Common.getByteArray("794620");
            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            result = acknowledged(IDTechComm.sendCommand(sendData, ref rs, true, ""), rs);
            // The reply is the ACK and the certificate signing request.
            if (result == RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                // Everything after the leading ACK byte is copied, so a 200-byte reply yields a
                // 199-byte csr.csr.
                csr.csr = new byte[rs.Length - 1];
                Array.Copy(rs, 1, csr.csr, 0, csr.csr.Length);
            }
            return result;
        }

        /// <summary>
        /// Fetches two blobs, each with a length prefix, in one reply with a 10000 timeout. encCSR
        /// and signCSR are assigned only after the ACK check passes.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_getCSR(ref Byte[] encCSR, ref Byte[] signCSR)
        {
            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];

            sendData = Common.getByteArray("794621");
            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            result = IDTechComm.sendCommand(sendData, ref rs, true, 10000, "");

            if (result != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                // Not Connected.
                return result;
            }

            if ((rs[0] != 0x06) || (rs.Length < 2))
            {
                if (((rs.Length == 3) || (rs.Length == 6) || (rs.Length == 7)) && (rs[0] == 0x15))
                    return (RETURN_CODE)((rs[1] << 8) + rs[2]);
                return RETURN_CODE.RETURN_CODE_DO_CONNECTION;
            }
            // Both lengths are two bytes, low byte first. The first length is at bytes 6 and 7 and
            // its data starts at byte 8; bytes 1 to 5 are skipped. With rs[6]=0x10 and rs[7]=0x01,
            // encCSR is 272 bytes and fills bytes 8 to 279.
            encCSR = new byte[rs[6] + rs[7] * 256];
            // The second length follows the first blob. In the 272-byte example it is read from
            // bytes 280 and 281, and its data is copied from byte 282, which is 10 +
            // encCSR.Length.
            signCSR = new byte[rs[8 + encCSR.Length] + rs[9 + encCSR.Length] * 256];
            Array.Copy(rs, 8, encCSR, 0, encCSR.Length);
            Array.Copy(rs, (10 + encCSR.Length), signCSR, 0, signCSR.Length);
            return result;
        }
        #endregion Certificate Commands
        /// <summary>
        /// The result of an NGA command whose reply must be an ACK with data: the transport's
        /// error, the code of a NAK, or DO_CONNECTION for anything else.
        /// </summary>
        private static IDTechSDK.RETURN_CODE acknowledged(RETURN_CODE result, byte[] rs)
        {
            if (result != RETURN_CODE.RETURN_CODE_SUCCESS)
                return result;
            // Same order of checks as the inline copies: rs must hold at least one byte, and a
            // bare one-byte ACK falls through to DO_CONNECTION.
            if ((rs[0] != 0x06) || (rs.Length < 2))
            {
                // A 3-byte NAK such as 15 00 0A yields code 0x000A; a 4- or 5-byte NAK does not
                // carry a code.
                if (((rs.Length == 3) || (rs.Length == 6) || (rs.Length == 7)) && (rs[0] == 0x15))
                    return (RETURN_CODE)((rs[1] << 8) + rs[2]);
                return RETURN_CODE.RETURN_CODE_DO_CONNECTION;
            }
            return result;
        }

        #region Secure Mode Commands
        /// <summary>
        /// Sends two certificates in one framed command built by Common.grsiP2Command(0x92, 0x01);
        /// each must be at least 10 bytes. Success means sendCommand succeeded and the reply's
        /// status byte, when present, is zero.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_sendCertificates(byte[] certCEK, byte[] certCSK)
        {
            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];
            if (certCEK == null)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;
            if (certCEK.Length < 10)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;
            if (certCSK == null)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;
            if (certCSK.Length < 10)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;

            int CEKLen = certCEK.Length;
            int CSKLen = certCSK.Length;
            // Each certificate gets a big-endian two-byte length prefix. For a 300-byte CEK and a
            // 280-byte CSK the payload is 01 2C, the CEK, 01 18, the CSK: 4 + 300 + 280 = 584
            // bytes.
            sendData = new byte[4 + CEKLen + CSKLen];

            sendData[0] = (Byte)((CEKLen >> 8) & 0xff);
            sendData[1] = (Byte)(CEKLen & 0xff);
            Array.Copy(certCEK, 0, sendData, 2, CEKLen);
            sendData[2 + CEKLen] = (Byte)((CSKLen >> 8) & 0xff);
            sendData[3 + CEKLen] = (Byte)(CSKLen & 0xff);
            Array.Copy(certCSK, 0, sendData, 4 + CEKLen, CSKLen);

            // grsiP2Command wraps the payload for 0x92, 0x01. A result shorter than two bytes is
            // reported as COMMAND_UNAVAILABLE.
            sendData = Common.grsiP2Command(0x92, 0x01, sendData);

            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            // The timeout is 30000. The reply is checked by byte position, not by the ACK test
            // used for the 79 46 commands.
            result = IDTechComm.sendCommand(sendData, ref rs, true, 30000, "");
            if (result != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                // Not Connected.
                return result;
            }
            // A reply of a single zero byte is treated as a send failure.
            if (rs.Length == 1 && rs[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_SEND_DATA_ERROR;
            }
            // When byte 8 is 0x33 or 0x34, the status and data sit one byte later, so exOffset
            // moves every later index by one.
            int exOffset = 0;
            if (rs.Length > 8)
            {
                if (rs[8] == 0x33 || rs[8] == 0x34)
                {
                    exOffset = 1;
                }
            }

            // Only replies longer than 12 bytes are status-checked. A non-zero status at byte 11
            // (12 when shifted) becomes Common.getIDGError(rs[9], status). A shorter reply counts
            // as success.
            if (rs != null && rs.Length > 12)
            {
                if ((rs[(11 + exOffset)] != (Byte)0x00))
                {
                    return Common.getIDGError(rs[9], rs[(11 + exOffset)]);
                }
            }




            return result;
        }
        /// <summary>
        /// Reads a certificate from the device with framed command 0x92, 0x00 and a 20000 timeout.
        /// The reply checks are the same as in ws_sendCertificates.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_getCertificate(ref byte[] certCSK)
        {
            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];

            // No payload, so the two-argument form of grsiP2Command is used.
            sendData = Common.grsiP2Command(0x92, 0x00);

            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            result = IDTechComm.sendCommand(sendData, ref rs, true, 20000, "");
            if (result != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                // Not Connected.
                return result;
            }
            if (rs.Length == 1 && rs[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_SEND_DATA_ERROR;
            }
            int exOffset = 0;
            if (rs.Length > 8)
            {
                if (rs[8] == 0x33 || rs[8] == 0x34)
                {
                    exOffset = 1;
                }
            }

            if (rs != null && rs.Length > 12)
            {
                if ((rs[(11 + exOffset)] != (Byte)0x00))
                {
                    return Common.getIDGError(rs[9], rs[(11 + exOffset)]);
                }
            }
            // The certificate is everything from byte 14 (15 when shifted) to the end, so the
            // reply must be at least that long. For example, a 300-byte unshifted reply gives 286
            // bytes. certCSK is set only when every check above passes.
            certCSK = new byte[rs.Length - (14 + exOffset)];
            Array.Copy(rs, 14 + exOffset, certCSK, 0, certCSK.Length);


            return result;
        }
        /// <summary>
        /// Unlike the framed 0x92 commands, this one uses the 79 46 22 hex prefix and the ACK/NAK
        /// reply check. cert must be at least 10 bytes.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_sendCertificate(byte[] cert)
        {
            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];

            if (cert == null)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;
            if (cert.Length < 10)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;

            sendData = Common.getByteArray("794622" + Common.getHexStringFromBytes(cert));
            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            result = IDTechComm.sendCommand(sendData, ref rs, true, "");
            if (result != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                // Not Connected.
                return result;
            }

            if ((rs[0] != 0x06) || (rs.Length < 2))
            {
                if (((rs.Length == 3) || (rs.Length == 6) || (rs.Length == 7)) && (rs[0] == 0x15))
                    return (RETURN_CODE)((rs[1] << 8) + rs[2]);
                return RETURN_CODE.RETURN_CODE_DO_CONNECTION;
            }

            return result;
        }
        /// <summary>
        /// Never contacts the device. It always sets errorMessage on the caller's object and
        /// returns COMMAND_UNAVAILABLE, so sign must not be null.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_signCSR(ref SigningRequest sign)
        {
            RETURN_CODE result = RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;
            sign.errorMessage = "Command not available for this device";
            return result;

        }
        /// <summary>
        /// Sends the host nonce with framed command 0x92, 0x02 and splits the reply data into a key
        /// count, the device nonce and a signature. The output refs are written only when every
        /// reply check passes.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_keyRequest(byte[] nonceH, ref int keys, ref byte[] sign1, ref byte[] nonceD)
        {
            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;


            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];
            if (nonceH == null)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;

            // nonceH is the whole payload, sent without a length prefix.
            sendData = Common.grsiP2Command(0x92, 0x02, nonceH);
            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            result = IDTechComm.sendCommand(sendData, ref rs, true, 10000, "");
            if (result != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                // Not Connected.
                return result;
            }
            if (rs.Length == 1 && rs[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_SEND_DATA_ERROR;
            }
            int exOffset = 0;
            if (rs.Length > 8)
            {
                if (rs[8] == 0x33 || rs[8] == 0x34)
                {
                    exOffset = 1;
                }
            }

            if (rs != null && rs.Length > 12)
            {
                if ((rs[(11 + exOffset)] != (Byte)0x00))
                {
                    return Common.getIDGError(rs[9], rs[(11 + exOffset)]);
                }
            }
            // The reply data starts at byte 14 (15 when shifted), as in ws_getCertificate.
            byte[] certData = new byte[rs.Length - (14 + exOffset)];
            Array.Copy(rs, 14 + exOffset, certData, 0, certData.Length);
            int offset = 0;


            // certData holds three fields, each with a two-byte big-endian length. The first field
            // is copied into certCEK only to learn its length; its first byte, at offset 2 of
            // certData, also becomes keys.
            byte[] certCEK = new byte[certData[1] + certData[0] * 256];
            offset = certCEK.Length;
            // Worked layout: 00 01 05 | 00 20 + 32 bytes | 01 00 + 256 bytes. This gives a 1-byte
            // first field and keys = 5. nonceD is 32 bytes, with its length at offsets 3–4 and
            // data from 5. sign1 is 256 bytes, with its length at 37–38 and data from 39.
            nonceD = new byte[certData[3 + offset] + certData[2 + offset] * 256];
            offset = offset + nonceD.Length;
            sign1 = new byte[certData[5 + offset] + certData[4 + offset] * 256];
            Array.Copy(certData, 2, certCEK, 0, certCEK.Length);
            Array.Copy(certData, 4 + certCEK.Length, nonceD, 0, nonceD.Length);
            Array.Copy(certData, 6 + certCEK.Length + nonceD.Length, sign1, 0, sign1.Length);
            // ws_processRKI_TWS treats a zero key count as a failed request.
            keys = certData[2];
            if (certData.Length == 0)
            {
                result = RETURN_CODE.RETURN_CODE_BYTE_LEN_ERROR;
            }



            return result;
        }
        /// <summary>
        /// Loads the host's keys with framed command 0x92, 0x03. skt, ans1, nonceH and sign2 are
        /// read with no null checks, so none may be null. The reply is judged like the other 0x92
        /// commands.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_keyLoading(int keyRemain, bool success, byte[] skt, byte[] ans1, byte[] nonceH, byte[] sign2)
        {
            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];

            // The buffer is 14 bytes of header and lengths plus the four arrays. Bytes 0–1 are 00
            // 01, and byte 2 is keyRemain cut to one byte by the cast (300 would become 44). Bytes
            // 3–4 are 00 01, and byte 5 is 0x59 when success is true, otherwise 0x4E.
            sendData = new byte[14 + skt.Length + ans1.Length + nonceH.Length + sign2.Length];
            sendData[0] = 0x00;
            sendData[1] = 0x01;
            sendData[2] = (byte) keyRemain;
            sendData[3] = 0x00;
            sendData[4] = 0x01;
            sendData[5] = 0x4E;
            if (success)
                sendData[5] = 0x59;
            // Each array follows with a two-byte big-endian length: skt's length at 6–7 with data
            // from 8, then ans1's length right after skt, and so on. With a 16-byte skt, 48-byte
            // ans1, 32-byte nonceH and 256-byte sign2, the total is 14 + 352 = 366 bytes.
            sendData[7] = (byte)(skt.Length & 0xff);
            sendData[6] = (byte)((skt.Length >> 8) & 0xff);
            Array.Copy(skt, 0, sendData, 8, skt.Length);
            sendData[9 + skt.Length] = (byte)(ans1.Length & 0xff);
            sendData[8 + skt.Length] = (byte)((ans1.Length >> 8) & 0xff);
            Array.Copy(ans1, 0, sendData, 10 + skt.Length, ans1.Length);
            sendData[11 + skt.Length + ans1.Length] = (byte)(nonceH.Length & 0xff);
            sendData[10 + skt.Length + ans1.Length] = (byte)((nonceH.Length >> 8) & 0xff);
            Array.Copy(nonceH, 0, sendData, 12 + skt.Length + ans1.Length, nonceH.Length);
            sendData[13 + skt.Length + ans1.Length + nonceH.Length] = (byte)(sign2.Length & 0xff);
            sendData[12 + skt.Length + ans1.Length + nonceH.Length] = (byte)((sign2.Length >> 8) & 0xff);
            Array.Copy(sign2, 0, sendData, 14 + skt.Length + ans1.Length + nonceH.Length, sign2.Length);

            sendData = Common.grsiP2Command(0x92, 0x03, sendData);
            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            // The timeout is 30000, the same as ws_sendCertificates.
            result = IDTechComm.sendCommand(sendData, ref rs, true, 30000, "");
            if (result != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                // Not Connected.
                return result;
            }
            if (rs.Length == 1 && rs[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_SEND_DATA_ERROR;
            }
            int exOffset = 0;
            if (rs.Length > 8)
            {
                if (rs[8] == 0x33 || rs[8] == 0x34)
                {
                    exOffset = 1;
                }
            }

            if (rs != null && rs.Length > 12)
            {
                if ((rs[(11 + exOffset)] != (Byte)0x00))
                {
                    return Common.getIDGError(rs[9], rs[(11 + exOffset)]);
                }
            }
            return result;
        }
        /// <summary>
        /// Sends the host nonce with framed command 0x92, 0x04. It returns the key verification
        /// data, a fresh device nonce and a signature, each with a two-byte big-endian length
        /// prefix.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_verifyKeys(byte[] nonceH, ref byte[] KVS, ref byte[] nonceD, ref byte[] sign3)
        {
            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];

            if (nonceH == null)
                return RETURN_CODE.RETURN_CODE_INVALID_PARAMETER;
            

            // As in ws_keyRequest, nonceH is the whole payload.
            sendData = Common.grsiP2Command(0x92, 0x04, nonceH);
            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            result = IDTechComm.sendCommand(sendData, ref rs, true, 10000, "");
            if (result != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                // Not Connected.
                return result;
            }
            int exOffset = 0;
            if (rs.Length == 1 && rs[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_SEND_DATA_ERROR;
            }
            


            if (rs.Length > 8)
            {
                if (rs[8] == 0x33 || rs[8] == 0x34)
                {
                    exOffset = 1;
                }
            }

            if (rs != null && rs.Length > 12)
            {
                if ((rs[(11 + exOffset)] != (Byte)0x00))
                {
                    return Common.getIDGError(rs[9], rs[(11 + exOffset)]);
                }
            }
            // Adding 8 points the indexes below at the data after the status. With no shift, KVS's
            // length is in bytes 14–15 and its data starts at 16; the data starts where it does in
            // ws_keyRequest.
            exOffset = exOffset + 8;
            KVS = new byte[rs[7 +exOffset] + rs[6+exOffset] * 256];
            Array.Copy(rs, 8 + exOffset, KVS, 0, KVS.Length);
            // nonceD's length follows KVS directly. For a 20-byte KVS it is read from bytes 36–37
            // and its data copied from 38. sign3's length then follows nonceD the same way.
            nonceD = new byte[rs[9 + exOffset + KVS.Length] + rs[8 + exOffset + KVS.Length] * 256];
            Array.Copy(rs, 10 + exOffset + KVS.Length, nonceD, 0, nonceD.Length);
            sign3 = new byte[rs[11 + exOffset + KVS.Length + nonceD.Length] + rs[10 + exOffset + KVS.Length + nonceD.Length] * 256];
            Array.Copy(rs, 12 + exOffset + KVS.Length + nonceD.Length, sign3, 0, sign3.Length);
            return result;
        }
        /// <summary>
        /// Sets the loading mode with one parameter byte after 79 46 30: 01 when isAsymmetric is
        /// true, 00 otherwise. The reply must be an ACK with data.
        /// </summary>
        public static IDTechSDK.RETURN_CODE ws_initiateKeyLoading(bool isAsymmetric)
        {
            RETURN_CODE result = RETURN_CODE.RETURN_CODE_SUCCESS;

            byte[] rs;
            byte[] sendData = new byte[1];
            rs = new byte[1];

            sendData = Common.getByteArray("794630" + (isAsymmetric ? "01" : "00"));
            if (sendData.Length < 2)
                return RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE;

            result = IDTechComm.sendCommand(sendData, ref rs, true, 10000, "");
            if (result != RETURN_CODE.RETURN_CODE_SUCCESS)
            {
                // Not Connected.
                return result;
            }

            if ((rs[0] != 0x06) || (rs.Length < 2))
            {
                if (((rs.Length == 3) || (rs.Length == 6) || (rs.Length == 7)) && (rs[0] == 0x15))
                    return (RETURN_CODE)((rs[1] << 8) + rs[2]);
                return RETURN_CODE.RETURN_CODE_DO_CONNECTION;
            }

            return result;
        }
        #endregion Secure Mode Commands
  
        /// <summary>
        /// Copies of the twsRecord taken by ws_processRKI_TWS. The worker reads them after that
        /// method has returned, so a later call replaces them under any exchange still running.
        /// </summary>
        private static string kioskLocation = "", kioskNumber = "", remoteKeyInjectionURL = "";
        private static Int32 connectionTimeout = 0;
        private static string remoteKeyInjectionDiscoveryURL = "";
        /// <summary>
        /// These pick the token path. With only useToken set, getDataPowerToken's JSON request
        /// runs; with only useCSS set, getRKIToken's XML request runs. Both set, or neither, gives
        /// no token.
        /// </summary>
        private static bool useToken = false, useCSS = false;
        /// <summary>
        /// token starts as the record's token. parseXML2 overwrites it whenever a reply carries a
        /// Token element.
        /// </summary>
        private static string token = "", key = "";
        private static string application = "",applicationProfile="";
        private static string lastAccessToken = "";
        private static DateTime TokenExpiration = DateTime.Now;
        /// <summary>
        /// Holds the exception text from the last failure in getDataPowerToken; each call to that
        /// method clears it.
        /// </summary>
        private static string _lastdatapowertokenerror = "";
        /// <summary>
        /// Token endpoint found by tokenURL. Once it is non-empty, it is returned without asking
        /// the discovery URL again for the life of the process.
        /// </summary>
        private static string rkiurl="";
        /// <summary>
        /// Set by whichever token method last reached its request path. postXMLData reads it to
        /// choose the form of the Authorization header.
        /// </summary>
        private static bool isRKIToken = false;
        /// <summary>
        /// The x-fields hold the values parseXML2 took from the latest host reply. Each parse
        /// empties them all first, so they never mix two replies.
        /// </summary>
        private static string xSource = "";
        private static string xAmount = "";
        private static string xPAN = "";
        private static string xExp = "";
        private static string xTrack2 = "";
        private static string xKSN = "";
        private static string xTranCode = "";
        private static string xMethod = "";
        private static string xCardBrand = "";
        private static string xInvoice = "";
        private static string xMaskedPan = "";
        private static string xMaskedTrack = "";
        private static string xMerchantName = "";
        private static string xKioskLocation = "";
        private static string xKioskNumber = "";
        private static string xSimulate = "";
        private static bool xPANError = false;
        private static bool xAcctError = false;
        private static string xStage = "";
        private static string xE_Cert = "";
        private static string xS_Cert = "";
        private static string xNonceH = "";
        private static string xSign2 = "";
        private static string xSKT = "";
        private static string xEKS = "";
        private static string xTextResponse = "";
        private static string xNumKeys = "";
        private static string xUseToken = "";
        private static string xCmdStatus = "";
        private static string xFile = "";
        #endregion "External Interface"
        /// <summary>
        /// Finds the token endpoint by POSTing an empty body to the discovery URL and reading
        /// token_endpoint from the JSON reply. It returns the endpoint, or "" when the reply lacks
        /// it or the request fails. If the request stream can't be opened, it returns an RStream
        /// error text instead.
        /// </summary>
        private static string tokenURL(string myurl)
        {
            if (rkiurl != null)
            {
                if (rkiurl.Length>0)
                {
                    return(rkiurl);
                }
            }
            // ServicePointManager.SecurityProtocol is process-wide, so choosing TLS 1.2 here also
            // applies to every later web request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest webRequestTarget = (HttpWebRequest)WebRequest.Create(myurl);
            webRequestTarget.Accept = "application/json";

            string strResponseFromRCPO = "";

            webRequestTarget.Method = "POST";
            try
            {
                Stream targStream = webRequestTarget.GetRequestStream();
                targStream.Write(new byte[0], 0, 0);
                targStream.Close();
            }
            catch (WebException e)
            {
                return(rStreamError(e.Message));
            }
            try
            {
                HttpWebResponse webResponse;
                webResponse = (HttpWebResponse)webRequestTarget.GetResponse();
                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    strResponseFromRCPO = (new StreamReader(webResponse.GetResponseStream())).ReadToEnd();
                    // Closing the response frees its connection for the next request.
                    webResponse.Close();
                    // The Contains test skips JSON parsing for replies that can't hold the field.
                    if (strResponseFromRCPO.Contains("token_endpoint"))
                    {
                        // JsonReaderWriterFactory exposes the JSON as XML elements named after its
                        // keys, so the XPath //token_endpoint finds that key at any depth. The
                        // assignment inside the return caches the value in rkiurl.
                        using (XmlReader reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(strResponseFromRCPO), new XmlDictionaryReaderQuotas()))
                        {
                            XElement root = XElement.Load(reader);
                            return(rkiurl = root.XPathSelectElement("//token_endpoint").Value);
                        }
                    }
                    else
                    {
                        return("");
                    }
                }
            }
            catch (WebException)
            {
                return("");
            }
            return("");
        }
        /// <summary>
        /// Returns an IPv4 address of an interface that is up and of the given type, or "" when
        /// none is found. When several match, the last one enumerated wins, because each overwrites
        /// output.
        /// </summary>
        public static string GetLocalIPv4(NetworkInterfaceType _type)
        {
            string output = "";
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType == _type && item.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            output = ip.Address.ToString();
                        }
                    }
                }
            }
            return output;
        }
        /// <summary>
        /// Prefers a wired address and falls back to Wi-Fi; returns "" when neither has an IPv4
        /// address.
        /// </summary>
        public static string myIP()
        {
            string output = "";

            output = GetLocalIPv4(NetworkInterfaceType.Ethernet);
            if (output == null || output.Length == 0)
            {
                output = GetLocalIPv4(NetworkInterfaceType.Wireless80211);
            }
            return output;
        }

        #region "RKI"
        /// <summary>
        /// Gets an access token by POSTing client credentials as JSON. It returns the token, or
        /// null when the reply is too short to hold one, or "" on any other failure. Exception text
        /// is kept in _lastdatapowertokenerror.
        /// </summary>
        private static string getDataPowerToken(string destinationUrl, string clientID, string clientSecret, string scope, string deviceID, int timeout)
        {
            _lastdatapowertokenerror="";
            // The two token methods hand calls to each other. With only useCSS set this call goes
            // to getRKIToken, and getRKIToken sends only-useToken calls here. Each request path
            // therefore runs only in its own mode, and the handoff can't loop.
            if (useCSS == true && useToken == false)
            {
                return (getRKIToken(destinationUrl, clientID, clientSecret, scope, deviceID,timeout));
            }
            if (useCSS == true && useToken == true)
            {
                return ("");
            }
            if (useCSS == false && useToken == false)
            {
                return ("");
            }
            // Marks the bearer path for postXMLData before any validation, so even a rejected
            // request leaves isRKIToken false.
            isRKIToken = false;
            if (destinationUrl == null)
            {
                return "";
            }

            if (destinationUrl.Length == 0)
            {
                return "";
            }
            // Accepts only absolute http or https URLs, compared without regard to case.
            if (!destinationUrl.ToUpper().StartsWith("HTTP://"))
            {
                if (!destinationUrl.ToUpper().StartsWith("HTTPS://"))
                {
                    return "";
                }
            }
            if (clientID == null)
            {
                return "";
            }
            if (clientID.Length == 0)
            {
                return "";
            }
            if (clientSecret == null)
            {
                return "";
            }
            if (clientSecret.Length == 0)
            {
                return "";
            }

            HttpWebRequest webRequestTarget = (HttpWebRequest)WebRequest.Create(destinationUrl);
            StringBuilder strbXmlRequest = new StringBuilder();


            strbXmlRequest.Append("{");
            // From ws_processRKI_TWS the arguments arrive by position: the record's token is the
            // client id, key the secret and application the scope. myIP adds this machine's IPv4
            // address, or "" when it has none.
            strbXmlRequest.AppendFormat("\"grant_type\":\"client_credentials\",\"client_secret\": \"{0}\",\"client_id\": \"{1}\",\"scope\": \"{2}\",\"userType\":\"guest\",\"endUserAgentIP\":\"{3}\"",
                                        clientSecret,
                                        clientID,
                                        scope,
                                        myIP()
                );
            strbXmlRequest.Append("}");

            string strRequestxml = strbXmlRequest.ToString();
            // The JSON is sent as ASCII bytes, and ContentLength is set from that byte count.
            byte[] bytessRequestXml = new ASCIIEncoding().GetBytes(strRequestxml);
            webRequestTarget.ContentType = "application/json";
            webRequestTarget.Accept = "application/json";

            webRequestTarget.ContentLength = bytessRequestXml.Length;

            webRequestTarget.Method = "POST";
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                Stream targStream = webRequestTarget.GetRequestStream();
                targStream.Write(bytessRequestXml, 0, bytessRequestXml.Length);
                targStream.Close();
            }
            catch (Exception e)
            {
                _lastdatapowertokenerror = (e.InnerException != null) ? e.InnerException.ToString() : e.ToString();
                return "";
            }
            try
            {
                HttpWebResponse webResponse;
                webResponse = (HttpWebResponse)webRequestTarget.GetResponse();

                if (webResponse.StatusCode == HttpStatusCode.OK)
                {

                    string strResponseFromRCPO = (new StreamReader(webResponse.GetResponseStream())).ReadToEnd();
                    // Closing the response frees its connection for the next request.
                    webResponse.Close();
                    // The token is found by splitting on double quotes, not by parsing JSON.
                    // {"access_token":"abc","expires_in":300} splits into {, access_token, :, abc,
                    // ",", expires_in and :300}, so the value sits two parts after the key.
                    char[] mydelimiter = {'"'};
                    string[] parts = strResponseFromRCPO.Split(mydelimiter);
                    // Fewer than five parts can't hold a quoted key and value, so null is
                    // returned. ws_processRKI_TWS treats null and short tokens alike as
                    // TOKEN_ERROR.
                    if (parts.Length < 5)
                    {
                        return null;
                    }
                    // The key match ignores case. The loop stops three parts before the end, so a
                    // key in the last three parts is never examined.
                    for (int i = 0; i < parts.Length - 3; i++)
                    {
                        if (parts[i].ToUpper().Equals("ACCESS_TOKEN"))
                        {
                            return (parts[i + 2]);
                        }
                    }
                    return "";
                }
            }
            catch (Exception e)
            {
                _lastdatapowertokenerror = (e.InnerException != null) ? e.InnerException.ToString() : e.ToString();
                return "";
            }
            // Reached only for a response whose status is not OK but which did not throw.
            _lastdatapowertokenerror = "Data Power - No Token Issued ";
            return "";
        }

        /// <summary>
        /// Gets a session token by POSTing an authenticatedSessionRequest XML built from the
        /// record's application, profile, token and key. The reply goes through parseXML2, and the
        /// method returns the static token field rather than a value of its own.
        /// </summary>
        private static string getRKIToken(string destinationUrl, string token, string key, 
            string application, string applicationProfile, int timeout)
        {
            if (useCSS == false && useToken == true)
            {
                return (getDataPowerToken(destinationUrl, token, key, application, applicationProfile, timeout));
            }
            if (useCSS == true && useToken == true)
            {

                return ("");
            }
            if (useCSS == false && useToken == false)
            {
                return ("");
            }
            // Marks the session-token path. postXMLData then sends the token as the bare
            // Authorization value with an XML Accept header.
            isRKIToken = true;
            if (destinationUrl == null)
            {
                return "";
            }

            if (destinationUrl.Length == 0)
            {
                return "";
            }
            if (!destinationUrl.ToUpper().StartsWith("HTTP://"))
            {
                if (!destinationUrl.ToUpper().StartsWith("HTTPS://"))
                {
                    return "";
                }
            }
            if (token == null)
            {
                return "";
            }
            if (token.Length == 0)
            {
                return "";
            }
            if (key == null)
            {
                return "";
            }
            if (key.Length == 0)
            {
                return "";
            }

            if (application == null)
            {
                return "";
            }

            if (application.Length == 0)
            {
                return "";
            }
            if (applicationProfile == null)
            {
                return "";
            }
            if (applicationProfile.Length == 0)
            {
                return "";
            }

            HttpWebRequest webRequestTarget = (HttpWebRequest)WebRequest.Create(destinationUrl);
            StringBuilder strbXmlRequest = new StringBuilder();

            // Only application, applicationProfile, token and key vary; the other elements,
            // including source and version, are constant text.
            strbXmlRequest.Append("<authenticatedSessionRequest>");
            strbXmlRequest.Append("<application>");
            strbXmlRequest.Append(application);
            strbXmlRequest.Append("</application>");
            strbXmlRequest.Append("<applicationProfile>");
            strbXmlRequest.Append(applicationProfile);
            strbXmlRequest.Append("</applicationProfile>");
            strbXmlRequest.Append("<session/>");
            strbXmlRequest.Append("<token/>");
            strbXmlRequest.Append("<authenticationContext>");
            strbXmlRequest.Append("<method>Aspnet</method>");
            strbXmlRequest.Append("<id/>");
            strbXmlRequest.Append("<token>");
            strbXmlRequest.Append(token);
            strbXmlRequest.Append("</token>");
            strbXmlRequest.Append("<key>");
            strbXmlRequest.Append(key);
            strbXmlRequest.Append("</key>");
            strbXmlRequest.Append("<metadata/>");
            strbXmlRequest.Append("</authenticationContext>");
            strbXmlRequest.Append("<conversion>False</conversion>");
            strbXmlRequest.Append("<metadata/>");
            strbXmlRequest.Append("<source>10.0.75.1</source>");
            strbXmlRequest.Append("<version>5.0</version>");
            strbXmlRequest.Append("</authenticatedSessionRequest>");

            string strRequestxml = strbXmlRequest.ToString();
            byte[] bytessRequestXml = new ASCIIEncoding().GetBytes(strRequestxml);
            webRequestTarget.ContentType = "text/xml";
            webRequestTarget.Accept = "text/xml";

            webRequestTarget.ContentLength = bytessRequestXml.Length;

            webRequestTarget.Method = "POST";
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                Stream targStream = webRequestTarget.GetRequestStream();
                targStream.Write(bytessRequestXml, 0, bytessRequestXml.Length);
                targStream.Close();
            }
            catch (WebException)
            {
                return "";
            }
            try
            {
                HttpWebResponse webResponse;
                webResponse = (HttpWebResponse)webRequestTarget.GetResponse();

                if (webResponse.StatusCode == HttpStatusCode.OK)
                {

                    string strResponseFromRCPO = (new StreamReader(webResponse.GetResponseStream())).ReadToEnd();
                    // Closing the response frees its connection for the next request.
                    webResponse.Close();
                    // The reply must be XML. parseXML2 resets the x-fields, and a Token element
                    // anywhere in the reply replaces IDTech_ws.token. Without one, the field still
                    // holds the value copied from the record, and that value is returned.
                    parseXML2(strResponseFromRCPO);
                    return (IDTech_ws.token);
                }
            }
            catch (WebException)
            {
                return "";
            }
            return "";
        }

        /// <summary>
        /// Rewrites XML with indentation by copying it node by node. Only elements (by name), text,
        /// the declaration and processing instructions, comments and end tags are written.
        /// Attributes and other node kinds such as CDATA or whitespace are not carried over.
        /// </summary>
        private static string cleanXML(string xmlString)
        {
            StringBuilder sb = new StringBuilder();

            using (XmlReader reader = XmlReader.Create(new StringReader(xmlString)))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;


                using (XmlWriter writer = XmlWriter.Create(sb, settings))
                {
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                writer.WriteStartElement(reader.Name);
                                break;
                            case XmlNodeType.Text:
                                writer.WriteString(reader.Value);
                                break;
                            case XmlNodeType.XmlDeclaration:
                            case XmlNodeType.ProcessingInstruction:
                                // The XML declaration arrives as a node named xml and is written
                                // back through WriteProcessingInstruction.
                                writer.WriteProcessingInstruction(reader.Name, reader.Value);
                                break;
                            case XmlNodeType.Comment:
                                writer.WriteComment(reader.Value);
                                break;
                            case XmlNodeType.EndElement:
                                // WriteFullEndElement always writes a separate closing tag, so an
                                // element with content is never shortened to the <a/> form.
                                writer.WriteFullEndElement();
                                break;
                        }
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Wraps a message in the RStream shape that host replies use, with CmdStatus Error and
        /// ResponseOrigin Processor. Local failures can then be handled like a host reply:
        /// parseXML2 reads CmdStatus Error and TextResponse equal to the message.
        /// </summary>
        private static string rStreamError(string message)
        {
            StringBuilder strbXmlResponse = new StringBuilder();

            // build the XML string
            strbXmlResponse.AppendFormat("<RStream xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                                            "<CmdResponse>" +
                                            "<ResponseOrigin>Processor</ResponseOrigin>");

            strbXmlResponse.Append("<CmdStatus>");
            strbXmlResponse.Append("Error");
            strbXmlResponse.Append("</CmdStatus>" +
                                    "<TextResponse>");
            strbXmlResponse.Append(message);
            strbXmlResponse.Append("</TextResponse>" +
                                    "</CmdResponse>");
            strbXmlResponse.Append("</RStream>");


            return strbXmlResponse.ToString();
        }


        /// <summary>
        /// POSTs requestXml and returns the reply when it contains RStream. Otherwise it returns an
        /// RStream error wrapping the reply or the exception message. It returns null only when the
        /// status is not OK and no exception was thrown. Authorization must be non-null, since its
        /// Length is read.
        /// </summary>
        private static string postXMLData(string destinationUrl, string requestXml, int timeout, string Authorization)
        {

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            HttpWebRequest webRequestTarget = (HttpWebRequest)WebRequest.Create(destinationUrl);
            byte[] bytes;
            // The body is ASCII-encoded, and ContentLength is that byte count.
            bytes = System.Text.Encoding.ASCII.GetBytes(requestXml);
            // isRKIToken, set by the last token method that ran, picks the header form. A session
            // token is sent as the bare header value with Accept application/xml; a
            // client-credentials token goes after the word Bearer.
            if (isRKIToken == true)
            {
                if (Authorization.Length > 0)
                {
                    webRequestTarget.Headers.Add("Authorization", Authorization);
                }
                webRequestTarget.Accept = "application/xml";
            }
            else
            {
                if (Authorization.Length > 0)
                {
                    webRequestTarget.Headers.Add("Authorization", "Bearer  " + Authorization);
                }
            }
            string strResponseFromRCPO = "";
            webRequestTarget.ContentType = "text/xml; encoding='utf-8'";
            webRequestTarget.ContentLength = bytes.Length;
            webRequestTarget.Method = "POST";
            // Timeout is in milliseconds. ws_processRKI_TWS passes connectionTimeout * 1000, so a
            // record value of 30 allows 30000 ms.
            webRequestTarget.Timeout = timeout;

            try
            {

                Stream targStream = webRequestTarget.GetRequestStream();
                targStream.Write(bytes, 0, bytes.Length);
                targStream.Close();
            }
            catch (WebException e)
            {
                return (rStreamError(e.Message));
            }
            try
            {
                HttpWebResponse webResponse;
                webResponse = (HttpWebResponse)webRequestTarget.GetResponse();
                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    strResponseFromRCPO = (new StreamReader(webResponse.GetResponseStream())).ReadToEnd();
                    // Closing the response frees its connection for the next request.
                    webResponse.Close();
                    // A host reply without RStream in it is wrapped as an error. Callers that read
                    // CmdStatus then see Error and don't parse unrelated content.
                    if (strResponseFromRCPO.Contains("RStream"))
                    {
                        return (strResponseFromRCPO);
                    }
                    return (rStreamError(strResponseFromRCPO));
                }
            }
            catch (WebException e)
            {
                return (rStreamError(e.Message));
            }
            return null;
        }

        /// <summary>
        /// Starts a remote key injection exchange for the device reached through ip. The checks and
        /// token fetch run on the caller's thread and report failure as return codes. Once the
        /// background worker starts, the method returns SUCCESS, and the outcome arrives only as an
        /// RStream logged through IDT_Device.logXML with CmdStatus RKISUCCESS or RKIFAIL.
        /// </summary>
        public static RETURN_CODE ws_processRKI_TWS(twsRecord record, string ip)
        {
            string url;
            string theToken;
            if (record == null)
            {
                return (RETURN_CODE.RETURN_CODE_INVALID_PARAMETER);
            }
            // The record's fields are copied before any check, so even a call rejected below
            // replaces the values a running exchange reads.
            kioskLocation = record.kioskLocation;
            kioskNumber = record.kioskNumber;
            remoteKeyInjectionURL = record.remoteKeyInjectionURL;
            connectionTimeout = record.connectionTimeout;
            remoteKeyInjectionDiscoveryURL = record.remoteKeyInjectionDiscoveryURL;
            useToken = record.useToken;
            useCSS = record.useCSS;
            token = record.token;
            key = record.key;
            application = record.application;
            applicationProfile = record.applicationProfile;
            if (remoteKeyInjectionURL == null)
            {
                return (RETURN_CODE.RETURN_CODE_TERMINAL_INFORMATION_ERROR);
            }
            if (remoteKeyInjectionURL.Length < 5)
            {
                return (RETURN_CODE.RETURN_CODE_TERMINAL_INFORMATION_ERROR);
            }
            theToken = "";
            // A token is fetched only when a mode is set, from the endpoint tokenURL finds, with
            // the timeout multiplied by 1000. Any token shorter than 20 characters returns
            // TOKEN_ERROR. That includes "" from a failed request or from both modes being set.
            if (useToken == true || useCSS == true)
            {
                theToken = getRKIToken(tokenURL(remoteKeyInjectionDiscoveryURL), token, key,
                application, applicationProfile, connectionTimeout * 1000);
                if (theToken == null)
                {
                    return (RETURN_CODE.RETURN_CODE_TOKEN_ERROR);
                }
                if (theToken.Length < 20)
                {
                    return (RETURN_CODE.RETURN_CODE_TOKEN_ERROR);
                }
            }
            url = remoteKeyInjectionURL;
            if (url.ToUpper().StartsWith("HTTPS://") == false &&
                                url.ToUpper().StartsWith("HTTP://") == false)
            {
                return (RETURN_CODE.RETURN_CODE_TERMINAL_INFORMATION_ERROR);
            }
            Uri uri = null;
            try
            {
                uri = new Uri(url);
            }
            catch
            {
                return (RETURN_CODE.RETURN_CODE_TERMINAL_INFORMATION_ERROR);
            }
            string host = uri.Host;
            int port = uri.Port;
            string dllname = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string dllversion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            string ver = String.Format("{0}, Version {1}\r\n", dllname, dllversion);

            // The exchange runs on a BackgroundWorker so the caller is not blocked. On failure,
            // each step below logs an RKIFAIL RStream and returns.
            BackgroundWorker bg = new BackgroundWorker();
            bg.WorkerReportsProgress = true;
            bg.DoWork += delegate(System.Object o, DoWorkEventArgs args)
            {
                // comm is looked up by ip and may be null, so every write to rkiUpdate is guarded.
                // The flag is cleared on each exit path.
                IDTechComm comm = IDTechComm.currentComm(ip);
                if(comm != null)
                    comm.rkiUpdate = true;
                Common.pause(100);
                // The bus is reset between two short pauses before the first device call.
                IDTechComm.forceResetUSBBus();
                Common.pause(100);
                string serialResponse = null;
                if (comm != null)
                    comm.rkiUpdate = false;
                // rkiUpdate is cleared only around config_getSerialNumber and set again right
                // after it. A failed read is retried once after another bus reset.
                RETURN_CODE retCode = IDT_Device.SharedController.config_getSerialNumber(ref serialResponse, "");
                if (comm != null)
                    comm.rkiUpdate = true;
                if (retCode != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    IDTechComm.forceResetUSBBus();
                    if (comm != null)
                        comm.rkiUpdate = false;
                    retCode = IDT_Device.SharedController.config_getSerialNumber(ref serialResponse, "");
                    if (comm != null)
                        comm.rkiUpdate = true;
                    
                }
                if (retCode != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    IDTechComm.forceResetUSBBus();
                    // The code is shown in hex from its 16-bit value, followed by
                    // errorCode.getErrorString's text.
                    String rtndata = "RKI Start Failure getting serial number. Error Code: 0x" +
                                                            string.Format("{0:X}", (ushort)retCode) +
                                                            ": " + errorCode.getErrorString(retCode);

                    StringBuilder strbXmlResponse0 = new StringBuilder();
                    strbXmlResponse0.Append("<?xml version=\"1.0\"?>" +
                                            "<RStream>" +
                                            "<CmdResponse>" +
                                            "<ResponseOrigin>TWS</ResponseOrigin>");

                    strbXmlResponse0.Append("<CmdStatus>");
                    strbXmlResponse0.Append("RKIFAIL");
                    strbXmlResponse0.Append("</CmdStatus>" +
                                            "<TextResponse>");
                    strbXmlResponse0.Append(rtndata);
                    strbXmlResponse0.Append("</TextResponse>" +
                                            "</CmdResponse>");
                    strbXmlResponse0.Append("</RStream>");
                    if (comm != null)
                        comm.rkiUpdate = false;
                    // cleanXML indents the RStream before it is logged.
                    IDT_Device.logXML(IDTech_ws.cleanXML(strbXmlResponse0.ToString()));
                    return;
                }
                byte[] rs = null;
                
                String sendData2 = "5669564F7465636832001200000100B8CA";
                // The constant command is sent with a 15000 timeout. rs receives the reply, but
                // only the return code is checked; on failure the exchange ends before anything is
                // posted.
                retCode = IDT_Device.SharedController.device_sendDataCommand_ext(sendData2, false, ref rs, 15000, false);
                if (retCode != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    string rtndata = "RKI Start Failure setting secure mode. Error Code: 0x" +
                                                            string.Format("{0:X}", (ushort)retCode) +
                                                            ": " + errorCode.getErrorString(retCode);

                    StringBuilder strbXmlResponse0 = new StringBuilder();
                    strbXmlResponse0.Append("<?xml version=\"1.0\"?>" +
                                            "<RStream>" +
                                            "<CmdResponse>" +
                                            "<ResponseOrigin>TWS</ResponseOrigin>");

                    strbXmlResponse0.Append("<CmdStatus>");
                    strbXmlResponse0.Append("RKIFAIL");
                    strbXmlResponse0.Append("</CmdStatus>" +
                                            "<TextResponse>");
                    strbXmlResponse0.Append(rtndata);
                    strbXmlResponse0.Append("</TextResponse>" +
                                            "</CmdResponse>");
                    strbXmlResponse0.Append("</RStream>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(strbXmlResponse0.ToString()));
                    if (comm != null)
                        comm.rkiUpdate = false;
                    return;
                }
                // A missing serial is sent to the host as "unknown".
                if (serialResponse == null)
                {
                    serialResponse = "unknown";
                }
                byte[] certData = null;
                Common.pause(500);
                // From here on, each device step is tried twice, with a bus reset in between.
                retCode = IDTech_ws.ws_getCertificate(ref certData);
                if (retCode != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    IDTechComm.forceResetUSBBus();
                    retCode = ws_getCertificate(ref certData);
                }
                if (retCode != RETURN_CODE.RETURN_CODE_SUCCESS || certData == null)
                {
                    String rtndata = "RKI Start Failure getting certs. Error Code: 0x" +
                                                            string.Format("{0:X}", (ushort)retCode) +
                                                            ": " + errorCode.getErrorString(retCode);
                    // A null certificate that came with a success code gets its own message.
                    if (certData == null)
                    {
                        rtndata = "RKI Start Failure. CEK not valid";
                    }
                    StringBuilder strbXmlResponse0 = new StringBuilder();
                    strbXmlResponse0.Append("<?xml version=\"1.0\"?>" +
                                            "<RStream>" +
                                            "<CmdResponse>" +
                                            "<ResponseOrigin>TWS</ResponseOrigin>");

                    strbXmlResponse0.Append("<CmdStatus>");
                    strbXmlResponse0.Append("RKIFAIL");
                    strbXmlResponse0.Append("</CmdStatus>" +
                                            "<TextResponse>");
                    strbXmlResponse0.Append(rtndata);
                    strbXmlResponse0.Append("</TextResponse>" +
                                            "</CmdResponse>");
                    strbXmlResponse0.Append("</RStream>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(strbXmlResponse0.ToString()));
                    if (comm != null)
                        comm.rkiUpdate = false;
                    return;
                }
                // PEDI request. The record's kiosk number and location are included only when
                // non-empty, followed by the device certificate in hex and the serial after
                // Common.filterString.
                StringBuilder strbXmlResponse1 = new StringBuilder();

                strbXmlResponse1.Append("<?xml version=\"1.0\"?>" +
                                        "<TStream>" +
                                        "<Transaction>");
                if (kioskNumber.Length != 0)
                {
                    strbXmlResponse1.Append("<TerminalID>");
                    strbXmlResponse1.Append(kioskNumber);
                    strbXmlResponse1.Append("</TerminalID>");
                }
                if (kioskLocation.Length != 0)
                {
                    strbXmlResponse1.Append("<Location>");
                    strbXmlResponse1.Append(kioskLocation);
                    strbXmlResponse1.Append("</Location>");
                }

                strbXmlResponse1.Append("<TranCode>RKI</TranCode>");
                strbXmlResponse1.Append("<Stage>PEDI</Stage>");
                strbXmlResponse1.Append("<CSK_Cert>");
                strbXmlResponse1.Append(IDTechSDK.Common.getHexStringFromBytes(certData));
                strbXmlResponse1.Append("</CSK_Cert>");
                strbXmlResponse1.Append("<SN>");
                strbXmlResponse1.Append(IDTechSDK.Common.filterString(serialResponse));
                strbXmlResponse1.Append("</SN>");
                strbXmlResponse1.Append("</Transaction>" +
                                        "</TStream>");
                if (comm != null)
                    comm.rkiUpdate = true;
                string ret = "";
                string req = IDTech_ws.cleanXML(strbXmlResponse1.ToString());
                // The request is indented by cleanXML and posted with theToken as the
                // Authorization value.
                ret = IDTech_ws.postXMLData(url, req, connectionTimeout * 1000, theToken);
                Common.pause(1500);
                if (ret == null)
                {
                    ret = "";
                }
                // A reply that is null or under five characters is reported as No Response. Error
                // RStreams from postXMLData pass this test and are caught by the field checks
                // below.
                if (ret.Length < 5 || ret.StartsWith("ERROR"))
                {
                    if (ret.Length < 5)
                    {
                        ret = "No Response";
                    }
                    String rtndata = "PEDI Failed on Host.  " + ret;
                    StringBuilder strbXmlResponse0 = new StringBuilder();
                    strbXmlResponse0.Append("<?xml version=\"1.0\"?>" +
                                            "<RStream>" +
                                            "<CmdResponse>" +
                                            "<ResponseOrigin>TWS</ResponseOrigin>");

                    strbXmlResponse0.Append("<CmdStatus>");
                    strbXmlResponse0.Append("RKIFAIL");
                    strbXmlResponse0.Append("</CmdStatus>" +
                                            "<TextResponse>");
                    strbXmlResponse0.Append(rtndata);
                    strbXmlResponse0.Append("</TextResponse>" +
                                            "</CmdResponse>");
                    strbXmlResponse0.Append("</RStream>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(strbXmlResponse0.ToString()));
                    if (comm != null)
                        comm.rkiUpdate = false;
                    return;
                }
                IDTech_ws.parseXML2(ret);

                // The PEDI reply must supply E_Cert, S_Cert and NonceH, each at least five
                // characters. The first one missing sets the status to RKIFAIL and puts its name
                // before the host's TextResponse. An error RStream has none of them, so it fails
                // as E_Cert Data incomplete.
                if (xE_Cert.Length < 5)
                {
                    xCmdStatus = "RKIFAIL";
                    xTextResponse = "E_Cert Data incomplete. " + xTextResponse;
                }
                else if (xS_Cert.Length < 5)
                {
                    xCmdStatus = "RKIFAIL";
                    xTextResponse = "S_Cert Data incomplete. " + xTextResponse;
                }
                else if (xNonceH.Length < 5)
                {
                    xCmdStatus = "RKIFAIL";
                    xTextResponse = "NonceH Data incomplete. " + xTextResponse;
                }

                // RKIFAIL, whether set above or sent as the host's own CmdStatus, ends the
                // exchange. The message includes the host's Stage.
                if (xCmdStatus.ToUpper().Equals("RKIFAIL"))
                {
                    String rtndata = xStage + " Failed on Host.  " + xTextResponse;
                    StringBuilder strbXmlResponse0 = new StringBuilder();
                    strbXmlResponse0.Append("<?xml version=\"1.0\"?>" +
                                            "<RStream>" +
                                            "<CmdResponse>" +
                                            "<ResponseOrigin>TWS</ResponseOrigin>");

                    strbXmlResponse0.Append("<CmdStatus>");
                    strbXmlResponse0.Append("RKIFAIL");
                    strbXmlResponse0.Append("</CmdStatus>" +
                                            "<TextResponse>");
                    strbXmlResponse0.Append(rtndata);
                    strbXmlResponse0.Append("</TextResponse>" +
                                            "</CmdResponse>");
                    strbXmlResponse0.Append("</RStream>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(strbXmlResponse0.ToString()));
                    if (comm != null)
                        comm.rkiUpdate = false;
                    return;
                }
                Common.pause(500);
                // The host's hex certificates go to the device as bytes, E_Cert first and S_Cert
                // second.
                retCode = IDTech_ws.ws_sendCertificates(Common.getByteArray(xE_Cert), Common.getByteArray(xS_Cert));
                if (retCode != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    IDTechComm.forceResetUSBBus();
                    retCode = IDTech_ws.ws_sendCertificates(Common.getByteArray(xE_Cert), Common.getByteArray(xS_Cert));
                }
                // After a device failure, the host is sent a TStream with TranCode RKIFAIL and
                // Stage PEDK. Its reply is not examined.
                if (retCode != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    StringBuilder strbXmlResponse1a = new StringBuilder();

                    strbXmlResponse1a.Append("<?xml version=\"1.0\"?>" +
                                            "<TStream>" +
                                            "<Transaction>");
                    // TerminalID and Location from the record are added only when the last host
                    // reply had no KioskNumber or KioskLocation. parseXML2 emptied both before
                    // reading that reply.
                    if (xKioskNumber.Length == 0)
                    {
                        strbXmlResponse1a.Append("<TerminalID>");
                        strbXmlResponse1a.Append(kioskNumber);
                        strbXmlResponse1a.Append("</TerminalID>");
                    }
                    if (xKioskLocation.Length == 0)
                    {
                        strbXmlResponse1a.Append("<Location>");
                        strbXmlResponse1a.Append(kioskLocation);
                        strbXmlResponse1a.Append("</Location>");
                    }
                    strbXmlResponse1a.Append("<TranCode>RKIFAIL</TranCode>");
                    strbXmlResponse1a.Append("<Stage>PEDK</Stage>");
                    strbXmlResponse1a.Append("</Transaction>" +
                                            "</TStream>");
                     ret = "";
                     req = IDTech_ws.cleanXML(strbXmlResponse1a.ToString());
                    ret = IDTech_ws.postXMLData(url, req, connectionTimeout * 1000,theToken);

                    String rtndata = "RKI PEDK Failure sending certs. Error Code: 0x" +
                                                            string.Format("{0:X}", (ushort)retCode) +
                                                            ": " + errorCode.getErrorString(retCode);
                    StringBuilder strbXmlResponse0 = new StringBuilder();
                    strbXmlResponse0.Append("<?xml version=\"1.0\"?>" +
                                            "<RStream>" +
                                            "<CmdResponse>" +
                                            "<ResponseOrigin>TWS</ResponseOrigin>");

                    strbXmlResponse0.Append("<CmdStatus>");
                    strbXmlResponse0.Append("RKIFAIL");
                    strbXmlResponse0.Append("</CmdStatus>" +
                                            "<TextResponse>");
                    strbXmlResponse0.Append(rtndata);
                    strbXmlResponse0.Append("</TextResponse>" +
                                            "</CmdResponse>");
                    strbXmlResponse0.Append("</RStream>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(strbXmlResponse0.ToString()));
                    if (comm != null)
                        comm.rkiUpdate = false;
                    return;
                }
                int keys = 0;
                byte[] sign1 = null;
                byte[] nonceD = null;
                Common.pause(1500);
                // NonceH from the PEDI reply goes to the device, which returns the key count, its
                // own nonce and Sign1.
                retCode = IDTech_ws.ws_keyRequest(Common.getByteArray(xNonceH), ref keys, ref sign1, ref nonceD);
                if (retCode != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    IDTechComm.forceResetUSBBus();
                    retCode = IDTech_ws.ws_keyRequest(Common.getByteArray(xNonceH), ref keys, ref sign1, ref nonceD);
                }
                    // A key count of zero or a null nonce or signature counts as failure, even
                    // when the call returned success.
                    if (retCode != RETURN_CODE.RETURN_CODE_SUCCESS || sign1 == null || nonceD == null || keys == 0)
                {
                    StringBuilder strbXmlResponse2 = new StringBuilder();

                    strbXmlResponse2.Append("<?xml version=\"1.0\"?>" +
                                            "<TStream>" +
                                            "<Transaction>");
                    if (xKioskNumber.Length == 0)
                    {
                        strbXmlResponse2.Append("<TerminalID>");
                        strbXmlResponse2.Append(kioskNumber);
                        strbXmlResponse2.Append("</TerminalID>");
                    }
                    if (xKioskLocation.Length == 0)
                    {
                        strbXmlResponse2.Append("<Location>");
                        strbXmlResponse2.Append(kioskLocation);
                        strbXmlResponse2.Append("</Location>");
                    }
                    strbXmlResponse2.Append("<TranCode>RKIFAIL</TranCode>");
                    strbXmlResponse2.Append("<Stage>PEDK</Stage>");
                    strbXmlResponse2.Append("</Transaction>" +
                                            "</TStream>");
                     ret = "";
                     req = cleanXML(strbXmlResponse2.ToString());
                    ret = postXMLData(url, req, connectionTimeout * 1000, theToken);

                    String rtndata = "RKI PEDK Failure Key Request. Error Code: 0x" +
                                                            string.Format("{0:X}", (ushort)retCode) +
                                                            ": " + errorCode.getErrorString(retCode);
                    StringBuilder strbXmlResponse0 = new StringBuilder();
                    strbXmlResponse0.Append("<?xml version=\"1.0\"?>" +
                                            "<RStream>" +
                                            "<CmdResponse>" +
                                            "<ResponseOrigin>TWS</ResponseOrigin>");

                    strbXmlResponse0.Append("<CmdStatus>");
                    strbXmlResponse0.Append("RKIFAIL");
                    strbXmlResponse0.Append("</CmdStatus>" +
                                            "<TextResponse>");
                    strbXmlResponse0.Append(rtndata);
                    strbXmlResponse0.Append("</TextResponse>" +
                                            "</CmdResponse>");
                    strbXmlResponse0.Append("</RStream>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(strbXmlResponse0.ToString()));
                    if (comm != null)
                        comm.rkiUpdate = false;
                    return;
                }
                // PEDK request: Sign1 and nonceD in hex, and NumKeys as a decimal number.
                StringBuilder strbXmlResponse3 = new StringBuilder();

                strbXmlResponse3.Append("<?xml version=\"1.0\"?>" +
                                        "<TStream>" +
                                        "<Transaction>");
                if (xKioskNumber.Length == 0)
                {
                    strbXmlResponse3.Append("<TerminalID>");
                    strbXmlResponse3.Append(kioskNumber);
                    strbXmlResponse3.Append("</TerminalID>");
                }
                if (xKioskLocation.Length == 0)
                {
                    strbXmlResponse3.Append("<Location>");
                    strbXmlResponse3.Append(kioskLocation);
                    strbXmlResponse3.Append("</Location>");
                }
                strbXmlResponse3.Append("<TranCode>RKI</TranCode>");
                strbXmlResponse3.Append("<Stage>PEDK</Stage>");
                strbXmlResponse3.Append("<Sign1>");
                strbXmlResponse3.Append(IDTechSDK.Common.getHexStringFromBytes(sign1));
                strbXmlResponse3.Append("</Sign1>");
                strbXmlResponse3.Append("<NumKeys>");
                strbXmlResponse3.Append(keys.ToString());
                strbXmlResponse3.Append("</NumKeys>");
                strbXmlResponse3.Append("<NonceD>");
                strbXmlResponse3.Append(IDTechSDK.Common.getHexStringFromBytes(nonceD));
                strbXmlResponse3.Append("</NonceD>");
                strbXmlResponse3.Append("</Transaction>" +
                                        "</TStream>");
                ret = "";
                req = cleanXML(strbXmlResponse3.ToString());
                ret = postXMLData(url, req, connectionTimeout * 1000, theToken);

                // Only null or a reply starting with ERROR is rejected here. An error RStream is
                // caught by the field checks after parsing.
                if (ret == null || ret.StartsWith("ERROR"))
                {
                    String rtndata = "PEDK Failed on Host.  " + (ret ?? "No Response");
                    StringBuilder strbXmlResponse0 = new StringBuilder();
                    strbXmlResponse0.Append("<?xml version=\"1.0\"?>" +
                                            "<RStream>" +
                                            "<CmdResponse>" +
                                            "<ResponseOrigin>TWS</ResponseOrigin>");

                    strbXmlResponse0.Append("<CmdStatus>");
                    strbXmlResponse0.Append("RKIFAIL");
                    strbXmlResponse0.Append("</CmdStatus>" +
                                            "<TextResponse>");
                    strbXmlResponse0.Append(rtndata);
                    strbXmlResponse0.Append("</TextResponse>" +
                                            "</CmdResponse>");
                    strbXmlResponse0.Append("</RStream>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(strbXmlResponse0.ToString()));
                    if (comm != null)
                        comm.rkiUpdate = false;
                    return;
                }
                IDTech_ws.parseXML2(ret);

                // The PEDK reply must supply Sign2, SKT, EKS, NonceH and NumKeys. NonceH is read
                // again from this reply, replacing the value from PEDI for the steps that follow.
                if (xSign2.Length < 5)
                {
                    xCmdStatus = "RKIFAIL";
                    xTextResponse = "Sign2 Data incomplete. " + xTextResponse;
                }
                else if (xSKT.Length < 5)
                {
                    xCmdStatus = "RKIFAIL";
                    xTextResponse = "Session Key Token Data incomplete. " + xTextResponse;
                }
                else if (xEKS.Length < 5)
                {
                    xCmdStatus = "RKIFAIL";
                    xTextResponse = "Encryption Key Structure incomplete. " + xTextResponse;
                }
                else if (xNonceH.Length < 5)
                {
                    xCmdStatus = "RKIFAIL";
                    xTextResponse = "Nonce-Host Data incomplete. " + xTextResponse;
                }
                else if (xNumKeys.Length == 0)
                {
                    xCmdStatus = "RKIFAIL";
                    xTextResponse = "NumKeys Data incomplete. " + xTextResponse;
                }
                if (xCmdStatus.ToUpper().Equals("RKIFAIL"))
                {
                    String rtndata = xStage + " Failed on Host.  " + xTextResponse;
                    StringBuilder strbXmlResponse0 = new StringBuilder();
                    strbXmlResponse0.Append("<?xml version=\"1.0\"?>" +
                                            "<RStream>" +
                                            "<CmdResponse>" +
                                            "<ResponseOrigin>TWS</ResponseOrigin>");

                    strbXmlResponse0.Append("<CmdStatus>");
                    strbXmlResponse0.Append("RKIFAIL");
                    strbXmlResponse0.Append("</CmdStatus>" +
                                            "<TextResponse>");
                    strbXmlResponse0.Append(rtndata);
                    strbXmlResponse0.Append("</TextResponse>" +
                                            "</CmdResponse>");
                    strbXmlResponse0.Append("</RStream>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(strbXmlResponse0.ToString()));
                    if (comm != null)
                        comm.rkiUpdate = false;
                    return;
                }
                // NumKeys is converted with Convert.ToInt32, so a non-numeric value throws;
                // RunWorkerCompleted logs an exception raised in the worker. EKS is passed as
                // ans1, and this reply's NonceH as nonceH.
                retCode = IDTech_ws.ws_keyLoading(Convert.ToInt32(xNumKeys), true, Common.getByteArray(xSKT), Common.getByteArray(xEKS), Common.getByteArray(xNonceH), Common.getByteArray(xSign2));
                if (retCode != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    IDTechComm.forceResetUSBBus();
                    retCode = IDTech_ws.ws_keyLoading(Convert.ToInt32(xNumKeys), true, Common.getByteArray(xSKT), Common.getByteArray(xEKS), Common.getByteArray(xNonceH), Common.getByteArray(xSign2));
                }
                if (retCode != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    // A loading failure is reported to the host under Stage PEDV.
                    StringBuilder strbXmlResponse4 = new StringBuilder();

                    strbXmlResponse4.Append("<?xml version=\"1.0\"?>" +
                                            "<TStream>" +
                                            "<Transaction>");
                    if (xKioskNumber.Length == 0)
                    {
                        strbXmlResponse4.Append("<TerminalID>");
                        strbXmlResponse4.Append(kioskNumber);
                        strbXmlResponse4.Append("</TerminalID>");
                    }
                    if (xKioskLocation.Length == 0)
                    {
                        strbXmlResponse4.Append("<Location>");
                        strbXmlResponse4.Append(kioskLocation);
                        strbXmlResponse4.Append("</Location>");
                    }
                    strbXmlResponse4.Append("<TranCode>RKIFAIL</TranCode>");
                    strbXmlResponse4.Append("<Stage>PEDV</Stage>");
                    strbXmlResponse4.Append("</Transaction>" +
                                            "</TStream>");
                     ret = "";
                     req = cleanXML(strbXmlResponse4.ToString());
                    ret = postXMLData(url, req, connectionTimeout * 1000, theToken);

                    String rtndata = "RKI PEDV Failure Key Loading. Error Code: 0x" +
                                                            string.Format("{0:X}", (ushort)retCode) +
                                                            ": " + errorCode.getErrorString(retCode);
                    StringBuilder strbXmlResponse0 = new StringBuilder();
                    strbXmlResponse0.Append("<?xml version=\"1.0\"?>" +
                                            "<RStream>" +
                                            "<CmdResponse>" +
                                            "<ResponseOrigin>TWS</ResponseOrigin>");

                    strbXmlResponse0.Append("<CmdStatus>");
                    strbXmlResponse0.Append("RKIFAIL");
                    strbXmlResponse0.Append("</CmdStatus>" +
                                            "<TextResponse>");
                    strbXmlResponse0.Append(rtndata);
                    strbXmlResponse0.Append("</TextResponse>" +
                                            "</CmdResponse>");
                    strbXmlResponse0.Append("</RStream>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(strbXmlResponse0.ToString()));
                    if (comm != null)
                        comm.rkiUpdate = false;
                    return;
                }
                byte[] KVS = null;
                byte[] sign3 = null;
                // nonceD is cleared so the value from the key request can't pass the null check
                // after verification.
                nonceD = null;
                // Verification sends the PEDK reply's NonceH to the device and expects KVS, a new
                // device nonce and Sign3.
                retCode = IDTech_ws.ws_verifyKeys(Common.getByteArray(xNonceH), ref KVS, ref nonceD, ref sign3);
                if (retCode != RETURN_CODE.RETURN_CODE_SUCCESS)
                {
                    IDTechComm.forceResetUSBBus();
                    retCode = IDTech_ws.ws_verifyKeys(Common.getByteArray(xNonceH), ref KVS, ref nonceD, ref sign3);
                }
                if (retCode != RETURN_CODE.RETURN_CODE_SUCCESS || sign3 == null || nonceD == null || KVS == null)
                {
                    StringBuilder strbXmlResponse5 = new StringBuilder();

                    strbXmlResponse5.Append("<?xml version=\"1.0\"?>" +
                                            "<TStream>" +
                                            "<Transaction>");
                    if (xKioskNumber.Length == 0)
                    {
                        strbXmlResponse5.Append("<TerminalID>");
                        strbXmlResponse5.Append(kioskNumber);
                        strbXmlResponse5.Append("</TerminalID>");
                    }
                    if (xKioskLocation.Length == 0)
                    {
                        strbXmlResponse5.Append("<Location>");
                        strbXmlResponse5.Append(kioskLocation);
                        strbXmlResponse5.Append("</Location>");
                    }
                    strbXmlResponse5.Append("<TranCode>RKIFAIL</TranCode>");
                    strbXmlResponse5.Append("<Stage>PEDV</Stage>");
                    strbXmlResponse5.Append("</Transaction>" +
                                            "</TStream>");
                     ret = "";
                     req = cleanXML(strbXmlResponse5.ToString());
                    ret = postXMLData(url, req, connectionTimeout * 1000, theToken);

                    String rtndata = "RKI PEDK Failure Key Request. Error Code: 0x" +
                                                            string.Format("{0:X}", (ushort)retCode) +
                                                            ": " + errorCode.getErrorString(retCode);
                    StringBuilder strbXmlResponse0 = new StringBuilder();
                    strbXmlResponse0.Append("<?xml version=\"1.0\"?>" +
                                            "<RStream>" +
                                            "<CmdResponse>" +
                                            "<ResponseOrigin>TWS</ResponseOrigin>");

                    strbXmlResponse0.Append("<CmdStatus>");
                    strbXmlResponse0.Append("RKIFAIL");
                    strbXmlResponse0.Append("</CmdStatus>" +
                                            "<TextResponse>");
                    strbXmlResponse0.Append(rtndata);
                    strbXmlResponse0.Append("</TextResponse>" +
                                            "</CmdResponse>");
                    strbXmlResponse0.Append("</RStream>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(strbXmlResponse0.ToString()));
                    if (comm != null)
                        comm.rkiUpdate = false;
                    return;
                }
                // PEDV request: Sign3, KVS and the new nonceD, all in hex.
                StringBuilder strbXmlResponse6 = new StringBuilder();

                strbXmlResponse6.Append("<?xml version=\"1.0\"?>" +
                                        "<TStream>" +
                                        "<Transaction>");
                if (xKioskNumber.Length == 0)
                {
                    strbXmlResponse6.Append("<TerminalID>");
                    strbXmlResponse6.Append(kioskNumber);
                    strbXmlResponse6.Append("</TerminalID>");
                }
                if (xKioskLocation.Length == 0)
                {
                    strbXmlResponse6.Append("<Location>");
                    strbXmlResponse6.Append(kioskLocation);
                    strbXmlResponse6.Append("</Location>");
                }
                strbXmlResponse6.Append("<TranCode>RKI</TranCode>");
                strbXmlResponse6.Append("<Stage>PEDV</Stage>");
                strbXmlResponse6.Append("<Sign3>");
                strbXmlResponse6.Append(IDTechSDK.Common.getHexStringFromBytes(sign3));
                strbXmlResponse6.Append("</Sign3>");
                strbXmlResponse6.Append("<KVS>");
                strbXmlResponse6.Append(IDTechSDK.Common.getHexStringFromBytes(KVS));
                strbXmlResponse6.Append("</KVS>");
                strbXmlResponse6.Append("<NonceD>");
                strbXmlResponse6.Append(IDTechSDK.Common.getHexStringFromBytes(nonceD));
                strbXmlResponse6.Append("</NonceD>");
                strbXmlResponse6.Append("</Transaction>" +
                                        "</TStream>");
                ret = "";
                req = IDTech_ws.cleanXML(strbXmlResponse6.ToString());
                ret = IDTech_ws.postXMLData(url, req, connectionTimeout * 1000, theToken);
                if (ret == null || ret.StartsWith("ERROR"))
                {
                    String rtndata = "PEDV Failed on Host.  " + (ret ?? "No Response");
                    StringBuilder strbXmlResponse0 = new StringBuilder();
                    strbXmlResponse0.Append("<?xml version=\"1.0\"?>" +
                                            "<RStream>" +
                                            "<CmdResponse>" +
                                            "<ResponseOrigin>TWS</ResponseOrigin>");

                    strbXmlResponse0.Append("<CmdStatus>");
                    strbXmlResponse0.Append("RKIFAIL");
                    strbXmlResponse0.Append("</CmdStatus>" +
                                            "<TextResponse>");
                    strbXmlResponse0.Append(rtndata);
                    strbXmlResponse0.Append("</TextResponse>" +
                                            "</CmdResponse>");
                    strbXmlResponse0.Append("</RStream>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(strbXmlResponse0.ToString()));
                    if (comm != null)
                        comm.rkiUpdate = false;
                    return;
                }
                
                IDTech_ws.parseXML2(ret);
                // postXMLData hands on a failed post as an RStream whose CmdStatus is Error.
                if (xCmdStatus.ToUpper().Equals("RKIFAIL") || xCmdStatus.ToUpper().Equals("ERROR"))
                {
                    String rtndata = xStage + " Failed on Host.  " + xTextResponse;
                    StringBuilder strbXmlResponse0 = new StringBuilder();
                    strbXmlResponse0.Append("<?xml version=\"1.0\"?>" +
                                            "<RStream>" +
                                            "<CmdResponse>" +
                                            "<ResponseOrigin>TWS</ResponseOrigin>");

                    strbXmlResponse0.Append("<CmdStatus>");
                    strbXmlResponse0.Append("RKIFAIL");
                    strbXmlResponse0.Append("</CmdStatus>" +
                                            "<TextResponse>");
                    strbXmlResponse0.Append(rtndata);
                    strbXmlResponse0.Append("</TextResponse>" +
                                            "</CmdResponse>");
                    strbXmlResponse0.Append("</RStream>");
                    IDT_Device.logXML(IDTech_ws.cleanXML(strbXmlResponse0.ToString()));
                    if (comm != null)
                        comm.rkiUpdate = false;
                    return;
                }
                rs = null;
                // A second constant command is sent once the host accepts PEDV. Its result is not
                // checked, and success is logged either way.
                String sendData = "5669564F74656368320090070001019F95";
                IDT_Device.SharedController.device_sendDataCommand_ext(sendData, false, ref rs, 15000, false);
                StringBuilder strbXmlResponse7 = new StringBuilder();
                strbXmlResponse7.Append("<?xml version=\"1.0\"?>" +
                                        "<RStream>" +
                                        "<CmdResponse>" +
                                        "<ResponseOrigin>TWS</ResponseOrigin>");

                strbXmlResponse7.Append("<CmdStatus>");
                strbXmlResponse7.Append("RKISUCCESS");
                strbXmlResponse7.Append("</CmdStatus>" +
                                        "<TextResponse>");
                strbXmlResponse7.Append("RKI Completed Successfully");
                strbXmlResponse7.Append("</TextResponse>" +
                                        "</CmdResponse>" +
                                        "<TranResponse>");

                // The success RStream has a TranResponse with TerminalID and Location from the
                // record, under the same rule as the failure TStreams: only when the last reply
                // had no KioskNumber or KioskLocation.
                if (xKioskNumber.Length == 0)
                {
                    strbXmlResponse7.Append("<TerminalID>");
                    strbXmlResponse7.Append(kioskNumber);
                    strbXmlResponse7.Append("</TerminalID>");
                }
                else
                {
                    strbXmlResponse7 = strbXmlResponse7.Replace("KioskNumber>", "TerminalID>");
                }

                if (xKioskLocation.Length == 0)
                {
                    strbXmlResponse7.Append("<Location>");
                    strbXmlResponse7.Append(kioskLocation);
                    strbXmlResponse7.Append("</Location>");
                }
                else
                {
                    strbXmlResponse7 = strbXmlResponse7.Replace("KioskLocation>", "Location>");
                }

                strbXmlResponse7.Append("<TranCode>RKI</TranCode>");
                strbXmlResponse7.Append("</TranResponse>" +
                                        "</RStream>");
                 IDT_Device.logXML(IDTech_ws.cleanXML(strbXmlResponse7.ToString()));
                 if (comm != null)
                     comm.rkiUpdate = false;
            };

            //This event is fired after background work completes or is errored out or it cancelled by user
            bg.RunWorkerCompleted += (o, args) =>
            {
                // Work that ended in an exception is reported as a failure like any other.
                if (args.Error != null)
                {
                    // The worker's own exits are skipped when it throws, so rkiUpdate is cleared
                    // here in their place.
                    IDTechComm comm = IDTechComm.currentComm(ip);
                    if (comm != null)
                        comm.rkiUpdate = false;
                    // SecurityElement.Escape replaces <, >, &, and quote characters with entities,
                    // so the exception message can't break the logged XML.
                    IDT_Device.logXML(IDTech_ws.cleanXML("<?xml version=\"1.0\"?>" +
                                            "<RStream><CmdResponse><ResponseOrigin>TWS</ResponseOrigin><CmdStatus>RKIFAIL</CmdStatus>" +
                                            "<TextResponse>RKI Failure. " + System.Security.SecurityElement.Escape(args.Error.Message) + "</TextResponse>" +
                                            "</CmdResponse></RStream>"));
                }
            };

            //Called whenever someone calls ReportProgress method
            bg.ProgressChanged += (o, args) =>
            {
            };

            //call the long running work
            bg.RunWorkerAsync();

            return (RETURN_CODE.RETURN_CODE_SUCCESS);
        }

        /// <summary>
        /// Pulls known element values from an XML reply into the static x-fields with a flag state
        /// machine. An element name, compared upper-cased, sets foundFlag; the next text node is
        /// stored in the matching field and clears the flag. Nesting is ignored, so a name matches
        /// at any depth and a repeated element keeps its last value.
        /// </summary>
        private static void parseXML2(string xmlResponse)
        {
            //   Setting up variable to parse out the response from the processor.  
            xSource = "";
            xAmount = "";
            xPAN = "";
            xExp = "";
            xTrack2 = "";
            xKSN = "";
            xTranCode = "";
            xMethod = "";
            xCardBrand = "";
            xInvoice = "";
            xMaskedPan = "";
            xMaskedTrack = "";
            xPANError = false;
            xAcctError = false;
            xMerchantName = "";
            xKioskLocation = "";
            xKioskNumber = "";
            xSimulate = "";
            xStage = "";
            xE_Cert = "";
            xS_Cert = "";
            xNonceH = "";
            xSign2 = "";
            xSKT = "";
            xEKS = "";
            xTextResponse = "";
            xNumKeys = "";
            xUseToken = "";
            xCmdStatus = "";
            // All x-fields are emptied first, so a value absent from this reply reads as "" rather
            // than the previous reply's value. token is not among them.
            xFile = "";

            // 0 means no element is waiting for text; 1 to 28 name the fields in the order tested
            // below.
            int foundFlag = 0;

            using (XmlReader reader = XmlReader.Create(new StringReader(xmlResponse)))
            {
                while (reader.Read())
                {

                    switch (reader.NodeType)
                    {
                        // An unrecognized element leaves foundFlag as it was. So a matched element
                        // with no text hands its slot to the next text node, even one in another
                        // element: <Stage/><Other>abc</Other> sets xStage to abc.
                        case XmlNodeType.Element:
                            if (reader.Name.ToUpper().Equals("SOURCE"))
                            {
                                foundFlag = 1;
                            }
                            if (reader.Name.ToUpper().Equals("AMOUNT"))
                            {
                                foundFlag = 2;
                            }
                            if (reader.Name.ToUpper().Equals("ACCTNO"))
                            {
                                foundFlag = 3;
                            }
                            if (reader.Name.ToUpper().Equals("EXPDATE"))
                            {
                                foundFlag = 4;
                            }
                            if (reader.Name.ToUpper().Equals("ENCRYPTEDBLOCK"))
                            {
                                foundFlag = 5;
                            }
                            if (reader.Name.ToUpper().Equals("ENCRYPTEDKEY"))
                            {
                                foundFlag = 6;
                            }
                            if (reader.Name.ToUpper().Equals("TRANCODE"))
                            {
                                foundFlag = 7;
                            }
                            if (reader.Name.ToUpper().Equals("METHOD"))
                            {
                                foundFlag = 8;
                            }
                            if (reader.Name.ToUpper().Equals("INVOICENO"))
                            {
                                foundFlag = 9;
                            }
                            if (reader.Name.ToUpper().Equals("MASKEDPAN"))
                            {
                                foundFlag = 10;
                            }
                            if (reader.Name.ToUpper().Equals("MASKEDTRACK"))
                            {
                                foundFlag = 11;
                            }
                            if (reader.Name.ToUpper().Equals("MERCHANTNAME"))
                            {
                                foundFlag = 12;
                            }
                            if (reader.Name.ToUpper().Equals("KIOSKLOCATION"))
                            {
                                foundFlag = 13;
                            }
                            if (reader.Name.ToUpper().Equals("KIOSKNUMBER"))
                            {
                                foundFlag = 14;
                            }
                            if (reader.Name.ToUpper().Equals("SIMULATE"))
                            {
                                foundFlag = 15;
                            }
                            if (reader.Name.ToUpper().Equals("STAGE"))
                            {
                                foundFlag = 16;
                            }
                            if (reader.Name.ToUpper().Equals("E_CERT"))
                            {
                                foundFlag = 17;
                            }
                            if (reader.Name.ToUpper().Equals("S_CERT"))
                            {
                                foundFlag = 18;
                            }
                            if (reader.Name.ToUpper().Equals("NONCEH"))
                            {
                                foundFlag = 19;
                            }
                            if (reader.Name.ToUpper().Equals("SIGN2"))
                            {
                                foundFlag = 20;
                            }
                            if (reader.Name.ToUpper().Equals("SKT"))
                            {
                                foundFlag = 21;
                            }
                            if (reader.Name.ToUpper().Equals("EKS"))
                            {
                                foundFlag = 22;
                            }
                            if (reader.Name.ToUpper().Equals("TEXTRESPONSE"))
                            {
                                foundFlag = 23;
                            }
                            if (reader.Name.ToUpper().Equals("NUMKEYS"))
                            {
                                foundFlag = 24;
                            }
                            if (reader.Name.ToUpper().Equals("USETOKEN"))
                            {
                                foundFlag = 25;
                            }
                            if (reader.Name.ToUpper().Equals("CMDSTATUS"))
                            {
                                foundFlag = 26;
                            }
                            if (reader.Name.ToUpper().Equals("FILE"))
                            {
                                foundFlag = 27;
                            }
                            // TOKEN is the only match that writes a field outside the x-fields:
                            // the static token that getRKIToken returns.
                            if (reader.Name.ToUpper().Equals("TOKEN"))
                            {
                                foundFlag = 28;
                            }
                            break;
                        case XmlNodeType.XmlDeclaration:
                        case XmlNodeType.ProcessingInstruction:
                            break;
                        case XmlNodeType.Comment:
                            break;
                        // Only Text nodes are read. CDATA and whitespace nodes are separate node
                        // types, so a value inside CDATA is not captured.
                        case XmlNodeType.Text:
                            switch (foundFlag)
                            {
                                case 1:
                                    foundFlag = 0;
                                    xSource = reader.Value;
                                    break;
                                case 2:
                                    foundFlag = 0;
                                    xAmount = reader.Value;
                                    break;
                                case 3:
                                    foundFlag = 0;
                                    xPAN = reader.Value;
                                    break;
                                case 4:
                                    foundFlag = 0;
                                    xExp = reader.Value;
                                    break;
                                case 5:
                                    foundFlag = 0;
                                    xTrack2 = reader.Value;
                                    break;
                                case 6:
                                    foundFlag = 0;
                                    xKSN = reader.Value;
                                    break;
                                case 7:
                                    foundFlag = 0;
                                    xTranCode = reader.Value;
                                    break;
                                case 8:
                                    foundFlag = 0;
                                    xMethod = reader.Value;
                                    break;
                                case 9:
                                    foundFlag = 0;
                                    xInvoice = reader.Value;
                                    break;
                                case 10:
                                    foundFlag = 0;
                                    xMaskedPan = reader.Value;
                                    break;
                                case 11:
                                    foundFlag = 0;
                                    xMaskedTrack = reader.Value;
                                    break;
                                case 12:
                                    foundFlag = 0;
                                    xMerchantName = reader.Value;
                                    break;
                                case 13:
                                    foundFlag = 0;
                                    xKioskLocation = reader.Value;
                                    break;
                                case 14:
                                    foundFlag = 0;
                                    xKioskNumber = reader.Value;
                                    break;
                                case 15:
                                    foundFlag = 0;
                                    xSimulate = reader.Value;
                                    break;
                                case 16:
                                    foundFlag = 0;
                                    xStage = reader.Value;
                                    break;
                                case 17:
                                    foundFlag = 0;
                                    xE_Cert = reader.Value;
                                    break;
                                case 18:
                                    foundFlag = 0;
                                    xS_Cert = reader.Value;
                                    break;
                                case 19:
                                    foundFlag = 0;
                                    xNonceH = reader.Value;
                                    break;
                                case 20:
                                    foundFlag = 0;
                                    xSign2 = reader.Value;
                                    break;
                                case 21:
                                    foundFlag = 0;
                                    xSKT = reader.Value;
                                    break;
                                case 22:
                                    foundFlag = 0;
                                    xEKS = reader.Value;
                                    break;
                                case 23:
                                    foundFlag = 0;
                                    xTextResponse = reader.Value;
                                    break;
                                case 24:
                                    foundFlag = 0;
                                    xNumKeys = reader.Value;
                                    break;
                                case 25:
                                    foundFlag = 0;
                                    xUseToken = reader.Value;
                                    break;
                                case 26:
                                    foundFlag = 0;
                                    xCmdStatus = reader.Value;
                                    break;
                                case 27:
                                    foundFlag = 0;
                                    xFile = reader.Value;
                                    break;
                                case 28:
                                    foundFlag = 0;
                                    token = reader.Value;
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            break;
                    }


                }
            } 
        }
        #endregion "RKI"
    }
}
