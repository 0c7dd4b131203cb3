/*
 * Exposes the reader's EMV configuration and transaction commands as static methods; most of them
 * build a byte frame, send it with IDTechComm.sendCommand and turn the reply into a RETURN_CODE,
 * handing any data back through ref parameters. Frames built from hex strings starting 72 46 are
 * answered with 0x06 (ACK) or 0x15 (NAK) in byte 0 and carry their data from byte 9. Frames built
 * by Common.grsiP2Command are answered in a layout with a status byte at index 11 and data from
 * index 14, both moved one place when byte 8 is 0x33 or 0x34. A transaction runs as
 * emv_startTransaction or emv_activateTransaction, then emv_authenticateTransaction, then
 * emv_completeTransaction, and emv_cancelTransaction can end it at any point. These calls share
 * state: IDTechComm.emvEvent and processingEMV on the connection objects, and IDT_Device statics
 * such as _forceOnline and _timeout, which the start methods store and authenticate reads back.
 */
using IDTechSDK;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SpectrumPro_emv
{
    public class IDTech_emv
    {
        /// <summary>
        /// Holds DateTime.Now from the last time a start, activate, authenticate or complete
        /// command was sent without a transport error.
        /// </summary>
        private static DateTime emvStart;

        /// <summary>
        /// Returns the version of this dll.
        /// </summary>
        /// <returns>The version of this dll as a string.</returns>
        public static string DLL_Version()
        {
            //Get dll product and version number
            string productName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            // Both values come from the version resource of the assembly file that contains this
            // class, read from the same path. The result is the product name, ", Version ", the
            // file version and a trailing CRLF.
            string versionNumber = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            //Return string with dll product and version number
            return String.Format("{0}, Version {1}\r\n", productName, versionNumber);
        }

        //command templates:
        //get ID (method commandId):
        // 72 46 87 01 00 00 
        public static RETURN_CODE emv_getTerminalID(ref string response)
        {
            // res is passed by ref to sendCommand and read afterwards as the device reply, so its
            // one-byte starting value is only a placeholder. The same pattern is used in every
            // sending method below.
            byte[] res = new byte[1];
            byte[] command = new byte[1];

            // A fixed six-byte frame: the command bytes 72 46, subcommand 87 01, and a two-byte
            // data length of zero, low byte first.
            command = Common.getByteArray("724687010000");
            // Any command shorter than two bytes is refused with RETURN_CODE_ERR_OTHER before
            // anything is sent. The same guard follows every command build in this class.
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            // A transport failure is returned as it stands, before any byte of the reply is
            // examined.
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            // Byte 0 of a 72 46 reply is 0x06 (ASCII ACK) on success. Any other first byte, or a
            // reply shorter than two bytes, takes the error path.
            if (res[0] != 0x06 || res.Length < 2)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    // For a NAK (0x15) reply of 3, 6 or 7 bytes, bytes 1 and 2 form the error
                    // code, high byte first: 15 F0 02 yields 0xF002. Any other length or first
                    // byte falls through to RETURN_CODE_FAILED.
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                // Covers a non-ACK reply that does not have one of the NAK shapes handled above.
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // Byte 7 holds the ID length and the ID starts at byte 9, so the reply must hold at
            // least 9 + res[7] bytes. With res[7] = 8, a 17-byte reply is the smallest accepted.
            if (res.Length < 9 || res.Length - 9 < res[7])
                return RETURN_CODE.RETURN_CODE_FAILED;

            byte[] resultTlv = new byte[res[7]];
            Array.Copy(res, 9, resultTlv, 0, resultTlv.Length);
            // Only the counted bytes are decoded, as UTF-8. The ref string is left untouched on
            // every error path.
            response = Encoding.UTF8.GetString(resultTlv);

            // At this point err can only be RETURN_CODE_DO_SUCCESS, because every failure returned
            // earlier.
            return err;
        }

        //command templates:
        //get emv kernel check value (method commandId, cc):
        // 72 46 09 cc 00 00
        public static RETURN_CODE emv_getEMVKernelCheckValue(ref string response)
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];

            // Selector byte 01 follows subcommand 09. emv_getEMVConfigurationCheckValue sends the
            // same frame with 02 in that position.
            command = Common.getByteArray("724609010000");
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            if (res[0] != 0x06 || res.Length < 2)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }
            // No length field is read here. Everything after byte 8 is the value, so a 13-byte
            // reply yields 4 bytes.
            int ofs = 8;
            byte[] resultTlv = new byte[res.Length - 1 - ofs];
            for (int i = 0; i < res.Length - 1 - ofs; i++)
                resultTlv[i] = res[i + ofs + 1];
            // The check value is returned as a hex string built from the raw bytes, not as decoded
            // text.
            response = Common.getHexStringFromBytes(resultTlv);

            return err;
        }


        //command templates:
        //get emv configuration check value (method commandId, dd):
        // 72 46 09 dd 00 00
        public static RETURN_CODE emv_getEMVConfigurationCheckValue(ref string response)
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];

            // Same exchange and parsing as emv_getEMVKernelCheckValue, differing only in selector
            // byte 02.
            command = Common.getByteArray("724609020000");
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            if (res[0] != 0x06 || res.Length < 2)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }
            // As in the kernel check value, every byte from index 9 to the end of the reply is
            // taken.
            int ofs = 8;
            byte[] resultTlv = new byte[res.Length - 1 - ofs];
            for (int i = 0; i < res.Length - 1 - ofs; i++)
                resultTlv[i] = res[i + ofs + 1];
            response = Common.getHexStringFromBytes(resultTlv);

            return err;
        }


        //command templates:
        //get emv kernel version (method commandId, cc):
        // 72 46 08 cc 00 00
        public static RETURN_CODE emv_getEMVKernelVersion(ref string response)
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];

            // Subcommand 08 with selector 02 and a zero data length. The reply carries a one-byte
            // length at index 7 and the text from index 9.
            command = Common.getByteArray("724608020000");
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            if (res[0] != 0x06 || res.Length < 2)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // Same bound as emv_getTerminalID: the declared length in byte 7 must fit in the bytes
            // after index 8.
            if (res.Length < 9 || res.Length - 9 < res[7])
                return RETURN_CODE.RETURN_CODE_FAILED;

            byte[] resultTlv = new byte[res[7]];
            Array.Copy(res, 9, resultTlv, 0, resultTlv.Length);
            // Decoded as ASCII, whereas emv_getTerminalID uses UTF-8. Under .NET's ASCII encoding,
            // any byte above 0x7F becomes '?'.
            response = Encoding.ASCII.GetString(resultTlv);

            return err;
        }

        private static RETURN_CODE ctls_removeApplicationData(byte[] AID)
        {
            // A null or empty AID is rejected with RETURN_CODE_ERR_INVALID_PARAMETER before any
            // command is built.
            if (AID == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (AID.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }

            // In the IDG-style reply, a single zero byte is read as a device timeout. See
            // emv_removeCAPKIDG for the rest of this layout.
            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }

            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }

            return err;
        }

        //command templates:
        //remove data (method commandId, name):
        // 72 46 01 02 tttt nn 00 aa
        public static RETURN_CODE emv_removeApplicationData(byte[] AID)
        {
            // The AID must be non-null and non-empty. Its content is not otherwise checked.
            if (AID == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (AID.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            byte[] cmdPart = Common.getByteArray("72460102");
            // The data part is the AID length as one hex byte, a 00 byte, then the AID, so a
            // 7-byte AID starts 07 00. The single length byte is correct only for AIDs of up to
            // 255 bytes.
            byte[] ccdPart = Common.getByteArray(AID.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(AID));
            // commandLength receives the 72 46 01 02 header and the data part, and command is read
            // back through the ref parameter to be sent.
            IDT_Device.sharedController.commandLength(cmdPart, ccdPart, ref command);
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // Removal and set commands only check for the ACK. No data is read from a successful
            // reply.
            return err;
        }


        /// <summary>
        /// Removes a single key through the grsiP2Command path rather than a 72 46 frame. capk must
        /// be exactly six bytes.
        /// </summary>
        public static RETURN_CODE emv_removeCAPKIDG(byte[] capk)
        {
            if (capk == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // Only a length of exactly six is accepted, unlike emv_removeCAPK, which takes any
            // non-empty array.
            if (capk.Length != 6)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // The payload is the byte 02 followed by the six capk bytes, seven bytes in all, sent
            // under the command bytes D0 24.
            command = Common.grsiP2Command(0xD0, 0x24, Common.getByteArray("02" + Common.getHexStringFromBytes(capk)));
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                // A reply of exactly one zero byte is treated as a timeout and is not parsed
                // further.
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }

            // When byte 8 is 0x33 or 0x34, ofsIDG moves every later field one place right. With
            // ofsIDG = 1, the status byte is read from index 12 instead of 11.
            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            // The status byte is checked only when the reply is longer than 12 bytes. Shorter
            // replies skip the check and count as success.
            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                // A nonzero status is turned into a RETURN_CODE by Common.getIDGError, together
                // with the byte at index 9.
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }

            return err;
        }


        //command templates:
        //remove data (method commandId, CAPK):
        // 72 46 04 02 tttt 06 00 rid key
        public static RETURN_CODE emv_removeCAPK(byte[] capk)
        {
            // Only null and empty input is refused. The key bytes pass to the device without a
            // length or layout check.
            if (capk == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (capk.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            byte[] cmdPart = Common.getByteArray("72460402");
            // capk becomes the data part exactly as given, so the caller supplies every byte that
            // follows the 72 46 04 02 header.
            IDT_Device.sharedController.commandLength(cmdPart, capk, ref command);
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return err;
        }

        //command templates:
        //remove CRL (method commandId, list):
        // 72 46 85 02 tttt nn 00 rid key serialnumber
        public static RETURN_CODE emv_removeCRL(byte[] crlList)
        {
            // The CRL list must be non-null and non-empty. Its entries are not validated here.
            if (crlList == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (crlList.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            byte[] cmdPart = Common.getByteArray("72468502");
            // Like emv_removeApplicationData, this writes the length as one hex byte plus 00. A
            // 9-byte list gives 09 00, and the encoding holds only for lists of up to 255 bytes.
            byte[] ccdPart = Common.getByteArray(crlList.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(crlList));
            IDT_Device.sharedController.commandLength(cmdPart, ccdPart, ref command);
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return err;
        }

        //command templates:
        //remove CRL (method commandId, list):
        // 72 46 85 04 00 00
        public static RETURN_CODE emv_removeAllCRL()
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];


            // A fixed frame with subcommand 85 04 and zero data length. Success depends only on
            // the ACK byte.
            command = Common.getByteArray("724685040000");
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // Reached only after an ACK, so err still holds the successful transport result.
            return err;
        }

        public static RETURN_CODE emv_removeTransactionAmountLog()
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // Built with grsiP2Command using 0x60 and 0x0F and no payload. The reply is read in
            // the IDG layout described at emv_removeCAPKIDG.
            command = Common.grsiP2Command(0x60, 0x0F);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }

            // A one-byte zero reply again means a timeout in this layout.
            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }

            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }

            return err;
        }

        //command templates:
        //remove terminal data (method commandId, tag):
        // 72 46 02 02 tttt00
        public static RETURN_CODE emv_removeTerminalData()
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];

            // Subcommand 02 02 with a zero data length carries no tag list, so no particular tags
            // are named in the request.
            command = Common.getByteArray("724602020000");
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return err;
        }

        //Remove All CAPKs IDG
        private static RETURN_CODE emv_removeAllCAPKIDG()
        {
            byte[] res = { 0x02 };

            byte[] command = new byte[1];
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }

            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }

            return err;
        }

        //command templates:
        //remove CAPK (method commandId):
        // 72 46 04 04 00 00
        public static RETURN_CODE emv_removeAllCAPK()
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // Subcommand 04 04 with a zero data length and no key selector. Only the ACK is
            // checked.
            command = Common.getByteArray("724604040000");
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return err;
        }

        //command templates:
        //remove data (method commandId, name):
        // 72 46 01 04 00 00
        public static RETURN_CODE emv_removeAllApplicationData()
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];

            // Subcommand 01 04 with a zero data length and no AID. The reply is read only for ACK
            // or NAK.
            command = Common.getByteArray("724601040000");
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return err;
        }

        //command templates:
        //Retrieve AID List (method commandId):
        // 72 46 03 01 xxxx 00 00

        private static RETURN_CODE emv_retrieveAIDListIDG(ref byte[][] response)
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true, 2000);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }

            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }

            // The TLV payload starts at index 14, or 15 when ofsIDG is 1, and runs to the end of
            // the reply.
            byte[] resultTlv = new byte[res.Length - (14 + ofsIDG)];
            Array.Copy(res, 14 + ofsIDG, resultTlv, 0, resultTlv.Length);

            // processTLVByFFE4 splits the payload into groups. Each group's "unencrypted" entry
            // maps tag names to hex string values, and those are the only entries read below.
            Dictionary<string, Dictionary<string, string>>[] aids = Common.processTLVByFFE4(resultTlv);
            // When no groups come back, response keeps whatever array the caller passed in.
            if (aids.Count() > 0)
            {
                response = new byte[aids.Count()][];
                int j = 0;
                foreach (Dictionary<string, Dictionary<string, string>> aid in aids)
                {
                    Dictionary<string, string> unencryptedTags = null;
                    // Groups without an "unencrypted" entry, an FFE7 tag or a 9F06 tag are skipped
                    // and leave no slot behind.
                    if (aid.TryGetValue("unencrypted", out unencryptedTags))
                    {
                        String groupID = null;
                        if (unencryptedTags.TryGetValue("FFE7", out groupID))
                        {
                            // A null FFE7 value is read as 00, which fails the group check below.
                            if (groupID == null)
                                groupID = "00";
                            // Only groups whose FFE7 value parses as hex 2 are kept.
                            if (Convert.ToInt32(groupID, 16) == 2)
                            {
                                String AID = null;
                                // 9F06 holds the AID as a hex string, two characters per byte.
                                if (unencryptedTags.TryGetValue("9F06", out AID))
                                {
                                    String FFE4 = null;
                                    unencryptedTags.TryGetValue("FFE4", out FFE4);
                                    // The record is rebuilt as FFE4 01 with the group value, then
                                    // tag 9F06 with a placeholder length byte and the AID. Index 6
                                    // lands on that placeholder only when the FFE4 value is a
                                    // single byte.
                                    byte[] applicationData = Common.getByteArray("FFE401" + FFE4 + "9F0600" + AID);
                                    // The placeholder is set to the AID's byte count, half its hex
                                    // length, so a 14-character AID string gives 7.
                                    applicationData[6] = (byte)(AID.Length / 2);
                                    response[j++] = applicationData;
                                }
                            }
                        }
                    }
                }


                // j counts the kept groups. The array sized for every group is cut to its first j
                // entries, so dropped groups leave no null slots.
                byte[][] resp = new byte[j][];
                for (int i = 0; i < j; i++)
                    resp[i] = response[i];
                response = new byte[j][];
                for (int i = 0; i < j; i++)
                    response[i] = resp[i];
            }

            return err;
        }

        /// <summary>
        /// Reads the AID list through the 72 46 path and returns each AID as its own byte array.
        /// </summary>
        public static RETURN_CODE emv_retrieveAIDList(ref byte[][] response)
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // Subcommand 03 01 with a zero data length. No filter is sent.
            command = Common.getByteArray("724603010000");
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06 || res.Length < 2)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // Byte 9 holds the entry count and entries begin at index 11, so 11 bytes is the
            // shortest reply accepted.
            if (res.Length < 11)
                return RETURN_CODE.RETURN_CODE_FAILED;

            // response is sized from the count before any entry is checked. On a truncated reply,
            // the caller gets a partly filled array together with RETURN_CODE_FAILED.
            response = new byte[res[9]][];
            int ofs = 11;
            for (int i = 0; i < res[9]; i++)
            {
                // Each entry needs at least its length byte and the byte that follows it.
                if (ofs + 2 > res.Length)
                    return RETURN_CODE.RETURN_CODE_FAILED;
                // Entry layout: a length byte, one byte that is not read, then that many AID
                // bytes. With res[11] = 7, the AID is res[13] through res[19] and the next entry
                // starts at index 20.
                response[i] = new byte[res[ofs++]];
                ofs++; //skip unknown
                // Stops with RETURN_CODE_FAILED if the declared AID length runs past the end of
                // the reply.
                if (ofs + response[i].Length > res.Length)
                    return RETURN_CODE.RETURN_CODE_FAILED;
                for (int j = 0; j < response[i].Length; j++)
                {
                    response[i][j] = res[ofs++];
                }
            }

            return err;
        }

        //command templates:
        //retrieve result (method commandId, tags):
        // 72 46 07 01 xxxx nntttt 00 nn tt00
        public static RETURN_CODE emv_retrieveTransactionResult(byte[] tags, ref IDTTransactionData tlv)
        {
            // tags must name at least one tag. It is sent as raw bytes and not parsed here.
            if (tags == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (tags.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // length counts the two-byte tag count field plus the tag bytes. Both fields are
            // written as one hex byte plus 00, so tags must be at most 253 bytes.
            int length = tags.Length + 2;
            // For three tag bytes the frame is 72 46 07 01 05 00 03 00 followed by the tags.
            command = Common.getByteArray("72460701" + length.ToString("X2") + "00" + tags.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(tags));
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);



            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:
            byte[] data = null;
            if (res[0] != 0x06 || res.Length < 2)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            int ofs = 8;
            // No length field is used: every byte after index 8 is tag data, so a 30-byte reply
            // yields 21 bytes.
            data = new byte[res.Length - 1 - ofs];
            Array.Copy(res, 1 + ofs, data, 0, data.Length);


            // tlv is replaced with a fresh IDTTransactionData before parsing, so nothing from the
            // caller's object carries over.
            tlv = new IDTTransactionData();

            if (data == null)
            {
                return err;
            }

            // When IDT_Device.allowEncrypt is set, every byte is XORed with 0x55 before parsing.
            // XORing again with the same value gives back the received bytes.
            if (IDT_Device.allowEncrypt)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = (byte)(data[i] ^ 0x55);
                }
            }


            // processTLVStream fills the new tlv object from the tag data.
            Common.processTLVStream(data, ref tlv, true);

            // Both raw buffers are zeroed after parsing, so only the parsed tlv object keeps the
            // transaction values.
            Array.Clear(res, 0, res.Length);
            Array.Clear(data, 0, data.Length);

            return err;
        }


        //command templates:
        //set data (method commandId, name):
        // 72 46 01 03 tttt00 nn 00 yyyy mm dd nn 00 aabbcc
        public static RETURN_CODE emv_setApplicationData(byte[] name, byte[] tlv)
        {
            if (name == null || tlv == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // Both the name and the TLV must be non-empty. A missing one is a parameter error, not
            // a device error.
            if (name.Length == 0 || tlv.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // The TLV is parsed only to count its tags. The count goes into the frame, while the
            // original bytes are sent unchanged. An unparsable or tagless TLV is refused as an
            // invalid parameter.
            Dictionary<string, string> dict = Common.processTLVUnencrypted(tlv, false);
            if (dict == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (dict.Count == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            byte[] cmdPart = Common.getByteArray("72460103");
            // Data part: the name length and 00, the name, the tag count and 00, then the TLV. A
            // 7-byte name with a five-tag TLV starts 07 00, name, 05 00.
            byte[] ccdPart = Common.getByteArray(name.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(name) +
                dict.Count.ToString("X2") + "00" + Common.getHexStringFromBytes(tlv));
            // The header and data part go to commandLength, which supplies the final command
            // through the ref parameter.
            IDT_Device.sharedController.commandLength(cmdPart, ccdPart, ref command);
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true, 2000);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return err;
        }

        //command templates:
        //set ID (method commandId, cc):
        // 72 46 87 03 tttt8761 30xxxxxxxx
        public static RETURN_CODE emv_setTerminalID(string terminalID)
        {
            if (terminalID == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // The terminal ID must be exactly eight characters. No padding or trimming is done.
            if(terminalID.Length != 8)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            byte[] cmdPart = Common.getByteArray("72468703");
            // Converted with .NET's ASCII encoding, so any character outside ASCII is sent as '?'.
            byte[] ccdPart = System.Text.Encoding.ASCII.GetBytes(terminalID);
            IDT_Device.sharedController.commandLength(cmdPart, ccdPart, ref command);
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return err;
        }

        //command templates:
        //get config (method commandId, cc):
        // 72 46 88 01 00 00
        public static RETURN_CODE emv_getTerminalMajorConfiguration(ref int configuration)
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // Subcommand 88 01 with a zero data length. The answer is a single byte inside the
            // reply.
            command = Common.getByteArray("724688010000");
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06 || res.Length < 2)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // Byte 7 holds the setting as an ASCII digit, so 0x35 becomes 5. This inverts the 0x30
            // offset used by emv_setTerminalMajorConfiguration.
            configuration = res[7] - 0x30;

            return err;
        }


        //command templates:
        //set config (method commandId, cc):
        // 72 46 88 03 21 01 30 cc
        public static RETURN_CODE emv_setTerminalMajorConfiguration(int configuration)
        {
            // Only 1 through 0x17 (23) are accepted. Zero and negative values are refused.
            if (configuration < 0x1 || configuration > 0x17)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = { (byte)configuration };
            byte[] command = new byte[1];
            byte[] cmdPart = Common.getByteArray("72468803");
            // Data part: 01 00, then the setting byte.
            byte[] ccdPart = { 0x01, 0x00, 0x00 };
            // The setting is offset by 0x30: 5 is sent as 0x35 and 23 as 0x47. The getter
            // subtracts 0x30 again.
            ccdPart[2] = (byte)(0x30 + configuration);

            IDT_Device.sharedController.commandLength(cmdPart, ccdPart, ref command);
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return err;
        }

        //Remove all CRL IDG
        private static RETURN_CODE emv_removeAllCRLIDG()
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }

            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }


            return err;
        }

        //Remove CRL IDG
        private static RETURN_CODE emv_removeCRLIDG(byte[] crl)
        {
            if (crl == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // Accepts a CRL entry of either 6 or 9 bytes. emv_setCRLIDG accepts only 9.
            if (crl.Length != 9 && crl.Length != 6)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }

            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }


            return err;
        }

        /// <summary>
        /// Adds one 12-byte exception entry through grsiP2Command with 0x84 0x09, reading the reply
        /// in the IDG layout.
        /// </summary>
        public static RETURN_CODE emv_setException(byte[] exception)
        {
            if (exception == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // Exactly 12 bytes are required, the same size emv_removeException takes.
            if (exception.Length != 12)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // The entry is the whole payload. There is no length prefix beyond what grsiP2Command
            // adds.
            command = Common.grsiP2Command(0x84, 0x09, exception);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                // As in the other IDG replies, a lone zero byte means a timeout.
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }

            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }


            return err;
        }

        public static RETURN_CODE emv_removeException(byte[] exception)
        {
            if (exception == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (exception.Length != 12)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // Same entry size and layout as emv_setException, sent with 0x0A instead of 0x09.
            command = Common.grsiP2Command(0x84, 0x0A, exception);
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }

            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }


            return err;
        }

        public static RETURN_CODE emv_removeAllExceptions()
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // 0x84 0x0B with no payload. No entry is named.
            command = Common.grsiP2Command(0x84, 0x0B);
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }

            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }


            return err;
        }

        private static RETURN_CODE emv_setCRLIDG(byte[] crl)
        {
            if (crl == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // Exactly nine bytes are accepted here.
            if (crl.Length != 9)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }

            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }

            return err;
        }

        //command templates:
        //retrieve exception list (method commandId, cc):
        // 72 46 86 02 xxxx 00 00
        public static RETURN_CODE emv_retrieveExceptionList(ref byte[] list)
        {
            // res first serves as the four-byte payload 30 00 00 00 for grsiP2Command, and is then
            // reused by ref for the reply.
            byte[] res = { 0x30, 0x00, 0x00, 0x00 };
            byte[] command = new byte[1];
            // Sent with 0x84 0x0C, next to the 0x09, 0x0A and 0x0B exception commands above.
            command = Common.grsiP2Command(0x84, 0x0C, res);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }
            //Check for header and NAK error, as error may not conform to spec.
            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }


            //IDG
            if (res[11] != 0)
            {
                return Common.getIDGError(res[9], res[11]);
            }
            // The list is copied only when the reply is longer than 36 bytes plus the offset.
            // Otherwise list keeps the caller's value and success is still returned.
            if (res.Length > 36 + ofsIDG)
            {
                // The list runs from index 26 (27 with the offset) to the end of the reply.
                list = new byte[res.Length - (26 + ofsIDG)];
                Array.Copy(res, 26 + ofsIDG, list, 0, list.Length);
            }

            return err;
        }

        private static RETURN_CODE emv_retrieveCRLListIDG(ref byte[] record)
        {
            byte[] res = { 0x30, 0x00, 0x00, 0x00 };
            byte[] command = new byte[1];

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }
            //Check for header and NAK error, as error may not conform to spec.
            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }


            // The record is copied from index 26 plus the offset, but only when the reply is
            // longer than 30 bytes plus the offset.
            if (res.Length > 30 + ofsIDG)
            {
                record = new byte[res.Length - (26 + ofsIDG)];
                Array.Copy(res, 26 + ofsIDG, record, 0, record.Length);
            }

            return err;
        }

        public static RETURN_CODE emv_getTransactionLogRecord(ref byte[] record, ref int remaining)
        {
            // Two payload bytes, 01 80, are sent with 0x84 0x02, and res is then reused for the
            // reply.
            byte[] res = { 0x1, 0x80 };
            byte[] command = new byte[1];
            // The reply is read in the IDG layout, with the record and a remaining count further
            // in.
            command = Common.grsiP2Command(0x84, 0x02, res);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }
            //Check for header and NAK error, as error may not conform to spec.
            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }


            // remaining is reset before the length check. A reply of 100 bytes or fewer, plus the
            // offset, therefore reports no remaining records and leaves record as passed in.
            remaining = 0;
            // The record and the remaining count are read only from replies longer than 100 bytes
            // plus the offset.
            if (res.Length > 100 + ofsIDG)
            {

                record = new byte[res.Length - 26];
                Array.Copy(res, 26 + ofsIDG, record, 0, record.Length);
                // remaining is a four-byte big-endian count at indexes 18 to 21 plus the offset.
                // The bytes 00 00 01 02 give 258.
                remaining = res[21 + ofsIDG] + res[20 + ofsIDG] * 256 + res[19 + ofsIDG] * 65536 + res[18 + ofsIDG] * 16777216;
            }

            return err;
        }

        public static RETURN_CODE emv_getCRLStatus(ref byte[] status)
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // 0x84 0x03 with no payload. The status is whatever follows the IDG header.
            command = Common.grsiP2Command(0x84, 0x03);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }
            //Check for header and NAK error, as error may not conform to spec.
            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }


            // status is every byte from index 14 (15 with the offset) to the end. A 20-byte reply
            // without the offset gives 6 bytes.
            status = new byte[res.Length - (14 + ofsIDG)];
            Array.Copy(res, 14 + ofsIDG, status, 0, status.Length);

            return err;
        }

        public static RETURN_CODE emv_getTransactionLogStatus(ref byte[] status)
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // Same parsing as emv_getCRLStatus, sent with 0x84 0x00.
            command = Common.grsiP2Command(0x84, 0x00);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }
            //Check for header and NAK error, as error may not conform to spec.
            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }

            status = new byte[res.Length - (14 + ofsIDG)];
            Array.Copy(res, 14 + ofsIDG, status, 0, status.Length);

            return err;
        }

        public static RETURN_CODE emv_getExemptionLogStatus(ref byte[] status)
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // Same parsing as emv_getCRLStatus, sent with 0x84 0x08.
            command = Common.grsiP2Command(0x84, 0x08);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }
            //Check for header and NAK error, as error may not conform to spec.
            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }

            status = new byte[res.Length - (14 + ofsIDG)];
            Array.Copy(res, 14 + ofsIDG, status, 0, status.Length);

            return err;
        }

        public static RETURN_CODE emv_clearTransactionLog()
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];

            // Subcommand 0A 02 with a zero data length. It is answered in the ACK/NAK form, not
            // the IDG form.
            command = Common.getByteArray("72460A020000");
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return err;
        }

        //command templates:
        //set terminal data (method commandId, tlv):
        // 72 46 020 3 tttt00 nn 00 yyyy mm dd nn 00 aabbcc
        public static RETURN_CODE emv_setTerminalData(byte[] tlv)
        {
            if (tlv == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (tlv.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // As in emv_setApplicationData, the TLV is parsed only to count its tags and must
            // contain at least one.
            Dictionary<string, string> dict = Common.processTLVUnencrypted(tlv, false);
            if (dict == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (dict.Count == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            byte[] cmdPart = Common.getByteArray("72460203");
            // Data part: the tag count as one hex byte, 00, then the TLV bytes unchanged. A
            // three-tag TLV starts 03 00.
            byte[] ccdPart = Common.getByteArray(dict.Count.ToString("X2") + "00" + Common.getHexStringFromBytes(tlv));
            IDT_Device.sharedController.commandLength(cmdPart, ccdPart, ref command);
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return err;
        }

        //For IDG
        private static RETURN_CODE emv_setCAPKIDG(byte[] key)
        {
            if (key == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // Key data shorter than 33 bytes is refused. Longer data is accepted without further
            // checks.
            if (key.Length < 33)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }

            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }

            return err;
        }

        //command templates:
        //set key (method commandId, keys):
        // 72 46 04 03 tttt 06 00 rid index hash mod exp 00000201 00
        public static RETURN_CODE emv_setCAPK(byte[] key)
        {
            if (key == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (key.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            byte[] cmdPart = Common.getByteArray("72460403");
            // key becomes the data part as given, so its layout after the 72 46 04 03 header is
            // entirely the caller's.
            IDT_Device.sharedController.commandLength(cmdPart, key, ref command);
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return err;
        }

        //command templates:
        //set CRL (method commandId, list):
        // 72 46 85 03 tttt nn 00 rid key serialnumber
        public static RETURN_CODE emv_setCRL(byte[] list)
        {
            if (list == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (list.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // The list length is split into two bytes, low first. A 300-byte list (0x012C) gives
            // 2C 01.
            int iSize = list.Length;
            int iSizeLow = iSize & 0xFF;
            int iSizeHigh = (iSize >> 8) & 0xFF;
            byte[] cmdPart = Common.getByteArray("72468503");
            // Unlike emv_removeCRL, which writes one length byte plus 00, this two-byte length
            // holds for lists up to 65535 bytes.
            byte[] ccdPart = Common.getByteArray(iSizeLow.ToString("X2") + iSizeHigh.ToString("X2") + Common.getHexStringFromBytes(list));
            IDT_Device.sharedController.commandLength(cmdPart, ccdPart, ref command);
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return err;
        }

        //Retrieve application data IDG
        private static RETURN_CODE emv_retrieveApplicationDataVP8800(byte[] AID, ref byte[] tlv)
        {
            // The AID must be non-null and non-empty.
            if (AID == null || AID.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            // The payload is tag 9F06 with a placeholder length, the AID, then the bytes DF EE 4F
            // 01 02.
            byte[] res = Common.getByteArray("9F0600" + Common.getHexStringFromBytes(AID) + "DFEE4F0102");
            // Index 2 is the placeholder after 9F06. It is set to the AID length, so a 7-byte AID
            // gives 07.
            res[2] = (byte)AID.Length;
            byte[] command = new byte[1];
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true, 2000);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }
            //Check for header and NAK error, as error may not conform to spec.
            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }

            tlv = new byte[res.Length - (14 + ofsIDG)];
            Array.Copy(res, 14 + ofsIDG, tlv, 0, tlv.Length);

            // Success is returned as a constant rather than taken from err, which can only be
            // success at this point.
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        //command templates:
        //get data (method commandId, name):
        // 72 46 01 01 tttt nn nn 00 aa42 0F xxxx //aa=AID byte 42 is EMV DF42. 0F is 15 bytes AID length. xxxx is AID
        public static RETURN_CODE emv_retrieveApplicationData(byte[] AID, ref byte[] tlv)
        {
            if (AID == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (AID.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // len counts the two-byte AID length field plus the AID.
            int len = AID.Length + 2;
            // For a 7-byte AID the frame is 72 46 01 01 09 00 07 00 followed by the AID. Both
            // lengths are single bytes plus 00, so the AID must be at most 253 bytes.
            command = Common.getByteArray("72460101" + len.ToString("X2") + "00" + AID.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(AID));
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06 || res.Length < 2)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // The TLV length is two bytes at indexes 7 and 8, low byte first: 2C 01 means 300. The
            // reply must hold that many bytes after index 8.
            if (res.Length < 9 || res.Length - 9 < res[7] + res[8] * 256)
                return RETURN_CODE.RETURN_CODE_FAILED;

            // Only the counted bytes are copied. Any bytes after them in the reply are ignored.
            tlv = new byte[res[7] + res[8] * 256];
            Array.Copy(res, 9, tlv, 0, tlv.Length);

            return err;
        }

        //Retrieved capk
        private static RETURN_CODE emv_retrieveCAPKIDG(byte[] capk, ref byte[] key)
        {
            if (capk == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (capk.Length != 6)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }

            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }

            // key is every byte from index 14 (15 with the offset) to the end of the reply.
            key = new byte[res.Length - (14 + ofsIDG)];
            Array.Copy(res, 14 + ofsIDG, key, 0, key.Length);

            // The bytes at indexes 26 and 27 of the returned key trade places, so the reply must
            // give at least 28 key bytes.
            byte temp = key[26];
            key[26] = key[27];
            key[27] = temp;


            return err;
        }

        //command templates:
        //retrieve keys (method commandId, keys):
        // 72 46 04 01 xxxx 06 00 rid index
        public static RETURN_CODE emv_retrieveCAPK(byte[] capk, ref byte[] key)
        {
            if (capk == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (capk.Length != 6)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // The data part is the length 06 00 followed by the six capk bytes, so the frame is 12
            // bytes long.
            command = Common.getByteArray("724604010600" + Common.getHexStringFromBytes(capk));
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06 || res.Length < 2)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // The key length is two bytes at 7 and 8, low byte first, and the key starts at byte
            // 9.
            if (res.Length < 9 || res.Length - 9 < res[7] + res[8] * 256)
                return RETURN_CODE.RETURN_CODE_FAILED;

            key = new byte[res[7] + res[8] * 256];
            Array.Copy(res, 9, key, 0, key.Length);

            return err;
        }

        private static RETURN_CODE ctls_retrieveCAPKRIDIndexes(byte[] RID, ref byte[] indexes)
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            if (RID == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // The RID must be exactly five bytes.
            if (RID.Length != 5)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:
            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }

            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }


            if (res[11] != 0)
            {
                return Common.getIDGError(res[9], res[11]);
            }

            // Bytes 12 and 13 plus the offset hold a big-endian length that includes the five RID
            // bytes ahead of the indexes. A length of 00 08 gives three index bytes, copied from
            // index 19 plus the offset.
            indexes = new byte[res[12 + ofsIDG] * 256 + res[13 + ofsIDG] - 5];
            // Indexes are copied only when the reply is longer than 19 bytes plus the offset.
            if (res.Length > 19 + ofsIDG)
            {
                for (int i = 0; i < indexes.Length; i++)
                    indexes[i] = res[i + 14 + ofsIDG + 5];
            }
            else
            {
                // A reply too short to hold any index yields an empty array, not null.
                indexes = new byte[0];
            }

            return err;
        }

        private static RETURN_CODE ctls_retrieveCAPKRIDList(ref byte[] keys)
        {
            byte[] res = { 0x02 };
            byte[] command = new byte[1];

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res.Length == 1 && res[0] == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }

            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }

            // keys is filled from index 14 plus the offset to the end of the reply.
            keys = new byte[res.Length - 14];
            Array.Copy(res, 14 + ofsIDG, keys, 0, keys.Length);

            return err;
        }

        private static RETURN_CODE emv_retrieveCAPKListIDG(ref byte[] keys)
        {
            return RETURN_CODE.RETURN_CODE_ERR_OTHER;
        }

        //command templates:
        //retrieve CAPK list (method commandId):
        // 72 46 04 05 xxxx 00 00
        public static RETURN_CODE emv_retrieveCAPKList(ref byte[] keys)
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // Subcommand 04 05 with a zero data length. The reply carries a two-byte length and
            // then the list.
            command = Common.getByteArray("724604050000");
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06 || res.Length < 2)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // Same two-byte length rule as emv_retrieveApplicationData: low byte at index 7, high
            // byte at index 8, data from index 9.
            if (res.Length < 9 || res.Length - 9 < res[7] + res[8] * 256)
                return RETURN_CODE.RETURN_CODE_FAILED;

            keys = new byte[res[7] + res[8] * 256];
            Array.Copy(res, 9, keys, 0, keys.Length);

            return err;
        }

        //command templates:
        //retrieve CRL list (method commandId):
        // 72 46 85 01 xxxx 00 00
        public static RETURN_CODE emv_retrieveCRLList(ref byte[] list)
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            command = Common.getByteArray("724685010000");
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06 || res.Length < 2)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }
            // No length field is read. The list is every byte from index 9 to the end of the
            // reply.
            int ofs = 9;
            list = new byte[res.Length - ofs];
            for (int i = 0; i < list.Length; i++)
                list[i] = res[i + ofs];

            return err;
        }

        //command templates:
        //retrieve tag (method commandId, tag):
        // 72 46 02 01 xxxx 00 nn tttt
        public static RETURN_CODE emv_retrieveTerminalData(ref byte[] tlv)
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            command = Common.getByteArray("724602010000");
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06 || res.Length < 2)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }
            // Like emv_retrieveCRLList, the terminal TLV is every byte from index 9 onward,
            // returned unparsed.
            int ofs = 9;
            tlv = new byte[res.Length - ofs];
            for (int i = 0; i < tlv.Length; i++)
                tlv[i] = res[i + ofs];

            return err;
        }

        //command templates:
        //cancel transaction (method commandId):
        // 72 46 06 00

        public static RETURN_CODE emv_cancelTransaction()
        {
            // The connection is captured before the cancel so that the same object is paused and
            // later resumed.
            IDTechComm comm = IDTechComm.currentComm();
            // Local cancellation is signalled before anything is sent to the reader.
            IDTechComm.transactionCancel();
            // emvEvent is cleared ahead of the cancel command, so this connection no longer has it
            // set while the cancel exchange runs.
            if (comm != null && comm.emvEvent == true)
                comm.emvEvent = false;
            // Listening is paused around the exchange. Every exit after this point calls
            // resumeListen again.
            Profile.pauseListen(comm);

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            command = Common.getByteArray("7246060000");
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            // A 200-unit pause via Common.pause comes before the first send.
            Common.pause(200);
            // On a transport failure the frame is sent once more after another pause. If the
            // second try also fails, listening resumes and that error is returned.
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                // Only one retry is made. There is no loop.
                Common.pause(200);
                err = IDTechComm.sendCommand(command, ref res, true);
            }
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                // Restores listening before returning the transport error, so a failed cancel does
                // not leave the connection paused.
                Profile.resumeListen(comm);
                return err;
            }
            //response:
            if (res[0] != 0x06)
            {
                // Listening is resumed at the start of the non-ACK path, before any of its
                // returns.
                Profile.resumeListen(comm);
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                // A two-byte NAK carries a single error byte that is added to 0xBA00, so 15 05
                // gives 0xBA05.
                if (res.Length == 2)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)0xBA00 + res[1];
                }
                // For any other non-ACK reply, resumeListen is called again, then a 200-unit
                // pause, then cancelKIII, before RETURN_CODE_FAILED is returned.
                Profile.resumeListen(comm);
                Common.pause(200);
                IDT_Device.cancelKIII();
                return RETURN_CODE.RETURN_CODE_FAILED;
            }
            // After an ACK, cancelKIII is always called, whichever way the cancel was started.
            IDT_Device.cancelKIII();
            // The TransactionCancelled callback is sent only when IDT_Device._cancelEMV is not
            // set.
            if (!IDT_Device._cancelEMV)
            {
                IDT_Device.sendCallback(DeviceState.TransactionCancelled, null, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
            }
            // The flag is reset each time, so it suppresses only one callback.
            IDT_Device._cancelEMV = false;
            // processingEMV is cleared on the connection Profile returns for the current device
            // type and connection type. That object may differ from comm.
            IDTechComm comm2 = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            if (comm2 != null)
            {
                comm2.processingEMV = false;
            }
            // Listening resumes, then a final 200-unit pause runs before returning.
            Profile.resumeListen(comm);
            Common.pause(200);

            return err;
        }

        //command templates:
        //continue transaction (method commandId, result, pinblock):
        // 72 46 06 x 00
        public static RETURN_CODE emv_continueTransactionForCV(int result, byte[] pinblock)
        {
            // result must be 0 through 4.
            if (result < 0 || result > 4)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // When result is 0 and a PIN block is supplied, it must be exactly eight bytes.
            if (result == 0 && pinblock != null && pinblock.Length != 8)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] command = new byte[1];
            // The payload is the result byte alone, or the result byte followed by the eight PIN
            // block bytes.
            byte[] res = { (byte)result };
            // An empty PIN block array is treated the same as null and sends only the result byte.
            if (pinblock != null && pinblock.Length != 0)
            {
                if (pinblock.Length != 8)
                    return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
                res = new byte[9] { (byte)result, pinblock[0], pinblock[1], pinblock[2], pinblock[3], pinblock[4], pinblock[5], pinblock[6], pinblock[7] };
            }
            // Sent with grsiP2Command using 0x02 and 0x07.
            command = Common.grsiP2Command(0x02, 0x07, res);
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            // The call passes false and 500 where other methods pass true, so the reply handling
            // below differs from the rest of the class.
            err = IDTechComm.sendCommand(command, ref res, false, 500);
            if (err == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                // On success the reply goes to IDTech_parse as KIOSK_IV data and is then zeroed.
                // emvEvent is not set on this path.
                if (res != null)
                {
                    new IDTech_parse().processReceivedData(IDT_DEVICE_Types.IDT_DEVICE_KIOSK_IV, res, IDTechComm.currentComm());
                    Array.Clear(res, 0, res.Length);
                }
                if (res != null && IDT_Device.clearArrays)
                    Array.Clear(res, 0, res.Length);
                return err;
            }
            // A timeout is treated as success here, so the method goes on to the status check and
            // sets emvEvent.
            if (err == RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT)
                err = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            // Same IDG offset and status rule as emv_removeCAPKIDG, applied to the reply.
            int ofsIDG = 0;
            if (res.Length > 8 && (res[8] == 0x33 || res[8] == 0x34))
                ofsIDG = 1;

            if (res != null && res.Length > 12 && res[11 + ofsIDG] != 0)
            {
                return Common.getIDGError(res[9], res[11 + ofsIDG]);
            }


            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }

            // emvEvent is set on the current connection only when no device error was found.
            IDTechComm comm = IDTechComm.currentComm();
            if (comm != null)
                comm.emvEvent = true;

            return err;
        }


        //command templates:
        //start transaction (method commandId, amount, amountOther, exponent, type, timeout, tags):
        // 72 46 05 01 xxxx 39 amt yyyy amtOther zz type 00 dddd tttt 00 nntttt 00 nn tt aa
        public static RETURN_CODE emv_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline, bool isFastEMV = false)
        {
            // Both amounts must lie between 0 and 9999999999.99999. Negative amounts are refused.
            if (amount < 0.0 || amount > 9999999999.99999)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (amtOther < 0.0 || amtOther > 9999999999.99999)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            // The fast-EMV choice is stored on IDTechComm before anything else is set up.
            IDTechComm.setFastEMV(isFastEMV);

            // emvEvent is set on the current connection before sending. The failure path below
            // clears it again.
            IDTechComm comm0 = IDTechComm.currentComm();
            if (comm0 != null)
                comm0.emvEvent = true;
            byte[] res = new byte[1];
            byte[] command = new byte[1];

            // The listen timeout is the transaction timeout plus five, times 1000, so 30 gives
            // 35000.
            IDTechComm.setListenTimeout((timeout + 5) * 1000);

            // These two statics are read later by emv_authenticateTransaction for its online flag
            // and timeout.
            IDT_Device._forceOnline = forceOnline;
            IDT_Device._timeout = timeout;

            // The fallback flag is the first data byte of the frame: 01 when
            // IDT_Device._allowFallback is set, otherwise 00.
            string af = IDT_Device._allowFallback ? "01" : "00";
            // processingEMV is set on the connection Profile returns for the current device and
            // connection type. It is cleared again if sending fails.
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            if (comm != null)
                comm.processingEMV = true;

            string insertTimeoutHex = Common.getTimeout(timeout);
            string transactionTimeoutHex = Common.getTimeout(timeout);

            // Null tags are treated as an empty TLV, so the defaults below supply every required
            // field.
            if (tags == null)
                tags = new byte[0];
            // Caller tags are parsed into a tag-to-hex-value map. The defaults below are added
            // only for tags the caller did not supply.
            Dictionary<string, string> tagDescriptors = Common.processTLVUnencrypted(tags, false);
            string testTag;
            // Tag 9F02 is built from amount only when the caller has not given it.
            if (!tagDescriptors.TryGetValue("9F02", out testTag))
            {
                char[] delimiters = { '.' };
                // The invariant culture guarantees a '.' separator. The split gives the integer
                // digits and, if present, the fraction digits.
                string[] amt = amount.ToString(CultureInfo.InvariantCulture).Split(delimiters);
                char[] expPart = new char[0];
                if (amt.Length == 2)
                    expPart = amt[1].ToCharArray();
                // The fraction is padded with zeros or cut to exactly exponent digits. With
                // exponent 2, "5" becomes "50" and "239" becomes "23", so extra digits are
                // truncated, not rounded.
                char[] dataPart = new char[exponent];
                char[] integerPart = amt[0].ToCharArray();
                for (int i = 0; i < exponent; i++)
                    dataPart[i] = '0';
                // length is the smaller of exponent and the number of fraction digits available,
                // so no index runs past either array.
                int length = dataPart.Length;
                if (expPart.Length < length)
                    length = expPart.Length;
                for (int i = 0; i < length; i++)
                    dataPart[i] = expPart[i];
                // The value is a fixed 12 digits, so the integer digits plus exponent must not
                // exceed 12.
                char[] digits = new char[12];
                for (int i = 0; i < digits.Length; i++)
                    digits[i] = '0';
                // The integer digits are placed directly before the fraction. For 12.5 with
                // exponent 2, "12" goes to indexes 8 and 9 and "50" to 10 and 11, giving
                // 000000001250.
                int ctr = 0, j = 12 - integerPart.Length - dataPart.Length;
                while (ctr < integerPart.Length)
                    digits[j++] = integerPart[ctr++];
                ctr = 0;
                j = 12 - dataPart.Length;
                while (ctr < dataPart.Length)
                    digits[j++] = dataPart[ctr++];
                // The 12 decimal digits are stored as the hex value of 9F02, which encodes them as
                // six bytes.
                tagDescriptors.Add("9F02", new string(digits));
            }
            // Tag 9F03 is built from amtOther by the same procedure, again only when the caller
            // has not given it.
            if (!tagDescriptors.TryGetValue("9F03", out testTag))
            {
                char[] delimiters = { '.' };
                string[] otherAmt = amtOther.ToString(CultureInfo.InvariantCulture).Split(delimiters);
                char[] otherExpPart = new char[0];
                if (otherAmt.Length == 2)
                    otherExpPart = otherAmt[1].ToCharArray();
                char[] otherDataPart = new char[exponent];
                char[] otherIntegerPart = otherAmt[0].ToCharArray();
                for (int i = 0; i < exponent; i++)
                    otherDataPart[i] = '0';
                int length = otherDataPart.Length;
                if (otherExpPart.Length < length)
                    length = otherExpPart.Length;
                for (int i = 0; i < length; i++)
                    otherDataPart[i] = otherExpPart[i];
                char[] digits = new char[12];
                for (int i = 0; i < digits.Length; i++)
                    digits[i] = '0';
                int ctr = 0, j = 12 - otherIntegerPart.Length - otherDataPart.Length;
                while (ctr < otherIntegerPart.Length)
                    digits[j++] = otherIntegerPart[ctr++];
                ctr = 0;
                j = 12 - otherDataPart.Length;
                while (ctr < otherDataPart.Length)
                    digits[j++] = otherDataPart[ctr++];
                tagDescriptors.Add("9F03", new string(digits));
            }
            // Tag 9C defaults to type as two hex digits, so 0 gives 00 and 0x20 gives 20.
            if (!tagDescriptors.TryGetValue("9C", out testTag))
            {
                tagDescriptors.Add("9C", type.ToString("X2"));
            }

            // With automatic authentication on, tag DFEF1F is added unless the caller gave it. It
            // is 01 followed by 01 when forceOnline is set, or 00 otherwise.
            if (IDT_Device._autoAuthenticate)
            {
                string onlineFlag = "00";
                if (forceOnline)
                {
                    onlineFlag = "01";
                }
                // A caller-supplied DFEF1F wins over the computed one.
                if (!tagDescriptors.TryGetValue("DFEF1F", out testTag))
                {
                    tagDescriptors.Add("DFEF1F", "01" + onlineFlag);
                }
            }

            // The map, defaults included, is turned back into TLV bytes. Those bytes are what the
            // length fields count.
            byte[] encodedTags = Common.encodeTags(tagDescriptors);

            // IDTechComm.noResponse and waitForAdditionalData are both called before sendCommand
            // here, as in the activate, authenticate and complete methods.
            IDTechComm.noResponse();

            int iSize = encodedTags.Length;
            int iSizeLow = iSize & 0xFF;
            int iSizeHigh = (iSize >> 8) & 0xFF;

            // The 7 counts the fallback byte, two bytes for each of the two timeouts, and the two
            // tag-length bytes. Twenty bytes of tags give 27, sent as 1B 00.
            int totalsize = iSize + 7;

            // Both timeouts default to timeout as two bytes, low first, so 30 gives 1E 00.
            byte[] insertTimeoutBytes = { (byte)(timeout & 0xFF), (byte)((timeout >> 8) & 0xFF) };
            byte[] transactionTimeoutBytes = { (byte)(timeout & 0xFF), (byte)((timeout >> 8) & 0xFF) };

            // If any of IDT_Device's removal, insert or transaction timeouts is nonzero, the
            // insert and transaction values replace the default. They may themselves be zero.
            if (IDT_Device.removalTimeout + IDT_Device.insertTimeout + IDT_Device.transactionTimeout > 0)
            {
                insertTimeoutBytes = new byte[] { (byte)(IDT_Device.insertTimeout & 0xFF), (byte)((IDT_Device.insertTimeout >> 8) & 0xFF) };
                transactionTimeoutBytes = new byte[] { (byte)(IDT_Device.transactionTimeout & 0xFF), (byte)((IDT_Device.transactionTimeout >> 8) & 0xFF) };
            }

            insertTimeoutHex = Common.getHexStringFromBytes(insertTimeoutBytes);
            transactionTimeoutHex = Common.getHexStringFromBytes(transactionTimeoutBytes);

            int totalsizeLow = totalsize & 0xFF;
            int totalsizeHigh = (totalsize >> 8) & 0xFF;
            // Frame layout: 72 46 05 01, total length (low, high), fallback flag, insert timeout,
            // transaction timeout, tag length (low, high), then the tags.
            command = Common.getByteArray("72460501" + totalsizeLow.ToString("X2") + totalsizeHigh.ToString("X2") + af + insertTimeoutHex + transactionTimeoutHex + iSizeLow.ToString("X2") + iSizeHigh.ToString("X2") + Common.getHexStringFromBytes(encodedTags));
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            // waitForAdditionalData is called after the frame is built and before it is sent.
            IDTechComm.waitForAdditionalData();

            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            // On a transport failure, processingEMV and emvEvent are cleared and listening is
            // resumed, so the connection does not stay marked as mid-transaction.
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                if (comm != null)
                    comm.processingEMV = false;
                Profile.resumeListen(comm0);

                if (comm0 != null)
                    comm0.emvEvent = false;

                return err;
            }

            // emvStart is recorded only once the device has accepted the start.
            emvStart = DateTime.Now;

            if (comm0 != null)
                comm0.emvEvent = true;

            // After a successful send, the same start parameters are passed on to
            // IDT_Device.startKIII.
            IDT_Device.startKIII(amount, amtOther, exponent, type, timeout, tags, forceOnline);
            return err;
        }


        //command templates:
        //start transaction (method commandId, amount, amountOther, exponent, type, timeout, tags):
        // 72 46 05 01 xxxx 39 01 iiii xxxx xxxx 0 dddd tttt 00 nntttt 00 nn tt aa
        public static RETURN_CODE emv_activateTransaction(int timeout, byte[] tags, bool forceOnline, bool isFastEMV = false)
        {
            IDTechComm.setFastEMV(isFastEMV);

            IDTechComm comm0 = IDTechComm.currentComm();
            if (comm0 != null)
                comm0.emvEvent = true;
            byte[] res = new byte[1];
            byte[] command = new byte[1];

            IDTechComm.setListenTimeout((timeout + 5) * 1000);

            IDT_Device._forceOnline = forceOnline;
            IDT_Device._timeout = timeout;

            string af = IDT_Device._allowFallback ? "01" : "00";
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            if (comm != null)
                comm.processingEMV = true;

            string insertTimeoutHex = Common.getTimeout(timeout);
            string transactionTimeoutHex = Common.getTimeout(timeout);

            if (tags == null)
                tags = new byte[0];
            // Unlike emv_startTransaction, no amount, other amount or transaction type default is
            // added. Only DFEF1F may be added below.
            Dictionary<string, string> tagDescriptors = Common.processTLVUnencrypted(tags, false);
            string testTag;

            // Same DFEF1F rule as emv_startTransaction: added only with automatic authentication
            // on and only if the caller did not give it.
            if (IDT_Device._autoAuthenticate)
            {
                string onlineFlag = "00";
                if (forceOnline)
                {
                    onlineFlag = "01";
                }
                if (!tagDescriptors.TryGetValue("DFEF1F", out testTag))
                {
                    tagDescriptors.Add("DFEF1F", "01" + onlineFlag);
                }
            }

            byte[] encodedTags = Common.encodeTags(tagDescriptors);

            IDTechComm.noResponse();

            int iSize = encodedTags.Length;
            int iSizeLow = iSize & 0xFF;
            int iSizeHigh = (iSize >> 8) & 0xFF;

            // The same frame size rule as emv_startTransaction: tag bytes plus seven header data
            // bytes.
            int totalsize = iSize + 7;

            byte[] insertTimeoutBytes = { (byte)(timeout & 0xFF), (byte)((timeout >> 8) & 0xFF) };
            byte[] transactionTimeoutBytes = { (byte)(timeout & 0xFF), (byte)((timeout >> 8) & 0xFF) };

            if (IDT_Device.removalTimeout + IDT_Device.insertTimeout + IDT_Device.transactionTimeout > 0)
            {
                insertTimeoutBytes = new byte[] { (byte)(IDT_Device.insertTimeout & 0xFF), (byte)((IDT_Device.insertTimeout >> 8) & 0xFF) };
                transactionTimeoutBytes = new byte[] { (byte)(IDT_Device.transactionTimeout & 0xFF), (byte)((IDT_Device.transactionTimeout >> 8) & 0xFF) };
            }

            insertTimeoutHex = Common.getHexStringFromBytes(insertTimeoutBytes);
            transactionTimeoutHex = Common.getHexStringFromBytes(transactionTimeoutBytes);

            int totalsizeLow = totalsize & 0xFF;
            int totalsizeHigh = (totalsize >> 8) & 0xFF;
            command = Common.getByteArray("72460501" + totalsizeLow.ToString("X2") + totalsizeHigh.ToString("X2") + af + insertTimeoutHex + transactionTimeoutHex + iSizeLow.ToString("X2") + iSizeHigh.ToString("X2") + Common.getHexStringFromBytes(encodedTags));
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            IDTechComm.waitForAdditionalData();

            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                if (comm != null)
                    comm.processingEMV = false;
                Profile.resumeListen(comm0);

                if (comm0 != null)
                    comm0.emvEvent = false;

                return err;
            }

            emvStart = DateTime.Now;

            if (comm0 != null)
                comm0.emvEvent = true;

            // On success, the parameters are handed to IDT_Device.activateKIII rather than
            // startKIII.
            IDT_Device.activateKIII(timeout, tags, forceOnline);
            return err;
        }

        public static RETURN_CODE emv_callbackResponseLCD(EMV_LCD_DISPLAY_MODE type, byte selection)
        {
            byte[] command = new byte[1];
            StringBuilder value = new StringBuilder();

            // The selection and the display mode's integer value are each written as two hex
            // digits.
            string selectionHex = (selection).ToString("X2");
            // A CANCEL reply is the length 01 00 followed by the mode byte. Any other reply is the
            // length 04 00, the mode byte, 01 00 and the selection, so selection 3 ends in 01 00
            // 03.
            string typeHex = ((int)type).ToString("X2");

            //Send response
            if (type == EMV_LCD_DISPLAY_MODE.CANCEL)
                value.Append("0100" + typeHex);
            else //Response
                value.Append("0400" + typeHex + "0100" + selectionHex);

            //Send command
            command = Common.getByteArray("067246B0" + value.ToString());
            // The frame is 06 72 46 B0 followed by the payload. It does not go through
            // sendCommand.
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            // The connection is looked up from IDT_Device._deviceType and _connectionType and used
            // without a null check.
            IDTechComm comm = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType);
            comm.pauseEMVListen();
            // The frame is written directly between pauseEMVListen and resumeEMVListen. No reply
            // is read, and the data-sent callback reports the frame.
            comm.usb_com_Write(command);
            IDT_Device.sendDataSentCallback(comm.getDeviceType(), command, comm.IP);
            comm.resumeEMVListen();

            // Success is returned once the write call completes, whatever the reader does with the
            // frame.
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        public static RETURN_CODE emv_callbackResponsePIN(EMV_PIN_MODE type, byte[] KSN, byte[] PIN)
        {
            byte[] command = new byte[1];

            // A PIN is required unless the mode is CANCEL.
            if (type != EMV_PIN_MODE.CANCEL)
            {
                if (PIN == null)
                    return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
                if (PIN.Length == 0)
                    return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            StringBuilder value = new StringBuilder();

            // l is the byte count of everything after the two length bytes, written as one hex
            // byte plus 00, so it must stay under 256.
            int l = 0;
            int typeValue = (int)type;
            // A cancel sends the length 01 00 and a single 00 byte.
            if (type == EMV_PIN_MODE.CANCEL)
            {
                value.Append("010000");
            }
            else if (type == EMV_PIN_MODE.OFFLINE_PIN)
            {
                // Offline PIN: the mode byte, two zero bytes, the two-byte PIN length and the PIN.
                // A 4-byte PIN gives l = 9, sent as 09 00.
                l = 5 + PIN.Length;
                value.Append(l.ToString("X2") + "00");
                value.Append(typeValue.ToString("X2"));
                value.Append("0000");
                value.Append(PIN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(PIN));
            }

            else
            {
                // Other modes: the mode byte, the KSN with its two-byte length, then the PIN with
                // its two-byte length. A 10-byte KSN and an 8-byte PIN give 23, sent as 17 00. KSN
                // must be non-null here.
                l = 3 + KSN.Length + 2 + PIN.Length;
                value.Append(l.ToString("X2") + "00");
                value.Append(typeValue.ToString("X2"));
                value.Append(KSN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(KSN));
                value.Append(PIN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(PIN));
            }
            // The frame is 72 49 02 06 followed by the payload, written directly like the LCD
            // response.
            command = Common.getByteArray("72490206" + value.ToString());
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            // The same direct-write sequence as emv_callbackResponseLCD: pause EMV listening,
            // write, report, resume.
            IDTechComm comm = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType);
            comm.pauseEMVListen();
            comm.usb_com_Write(command);
            IDT_Device.sendDataSentCallback(comm.getDeviceType(), command, comm.IP);
            comm.resumeEMVListen();

            // Success reflects only that the write call returned. No reply is awaited.
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }


        //command templates:
        //Response id MSR card(method commandId, MSR):
        // 72 49 03 06 xxxx (DATA UP TO 255) Standard Response
        public static RETURN_CODE emv_callbackResponseMSR(byte[] MSR) 
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            StringBuilder value = new StringBuilder();

            // MSR must be non-null. Its length is sent as two bytes, low first, so 300 bytes give
            // 2C 01.
            int iMSRsize = MSR.Length;
            byte iSizeHigh = (byte)((iMSRsize >> 8) & 0xFF);
            byte iSizeLow = (byte)(iMSRsize & 0xFF);

            value.Append(iSizeLow.ToString("X2"));
            value.Append(iSizeHigh.ToString("X2"));
            value.Append(Common.getHexStringFromBytes(MSR));

            // Frame: 72 49 03 06, the two length bytes, then the MSR data.
            command = Common.getByteArray("72490306" + value.ToString());
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return err;
            }
            //response:

            if (res[0] != 0x06)
            {
                //Check for header and NAK error, as error may not conform to spec.
                if (res.Length == 3 || res.Length == 6 || res.Length == 7)
                {
                    if (res[0] == 0x15)
                        return (RETURN_CODE)(res[1] << 8) + res[2];
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // After an ACK, the reply is passed through Common.makeCommand and the result is
            // handed to the connection's parser.
            byte[] realAck = Common.makeCommand(res);

            // In results longer than 10 bytes, a 0x11 at index 5 is changed to 0x07 before
            // parsing.
            if (realAck.Length > 10)
            {
                if (realAck[5] == 0x11)
                {
                    realAck[5] = 0x07; //Convert ACK back to callback. 
                }
            }
            // Both parse calls use the connection from the current device type and connection
            // type, without a null check.
            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).parseData(realAck);
           
            // A fixed frame from a hex constant is passed to parserEMVCallback after the
            // acknowledgement has been parsed.
            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).parserEMVCallback(Common.getByteArray("02150049720110000300000200454e030081231c02000000b21403"));
            
            return err;
        }


        //command templates:
        //authenticate (method commandId, template):
        // 72 46 05 x 00
        public static RETURN_CODE emv_authenticateTransaction(byte[] updatedTLV)
        {
            // With automatic authentication on and stored tags present, a copy of
            // IDT_Device._autoAuthenticateTags replaces whatever TLV the caller passed.
            if (IDT_Device._autoAuthenticate && IDT_Device._autoAuthenticateTags != null)
            {
                updatedTLV = new byte[IDT_Device._autoAuthenticateTags.Length];
                Array.Copy(IDT_Device._autoAuthenticateTags, updatedTLV, updatedTLV.Length);
            }

            // Two lookups are made: emvEvent is set on IDTechComm's current connection, and
            // processingEMV on the one Profile returns for the device and connection type.
            IDTechComm comm0 = IDTechComm.currentComm();
            if (comm0 != null)
                comm0.emvEvent = true;

            byte[] res = new byte[1];
            byte[] command = new byte[1];
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            if (comm != null)
                comm.processingEMV = true;

            // A null TLV is sent as zero-length data. It is not refused.
            if (updatedTLV == null)
                updatedTLV = new byte[0];
            IDTechComm.waitForAdditionalData();

            // The online flag and timeout come from the values emv_startTransaction or
            // emv_activateTransaction last stored, so this call depends on one of them running
            // first.
            string onlineFlag = IDT_Device._forceOnline ? "01" : "00";
            string timeAuth = Common.getTimeout(IDT_Device._timeout);

            IDTechComm.noResponse();

            int iSize = updatedTLV.Length;
            int iSizeLow = iSize & 0xFF;
            int iSizeHigh = (iSize >> 8) & 0xFF;

            // The 5 counts the online flag, the timeout field and the two length bytes. A 10-byte
            // TLV gives 15, sent as 0F 00.
            int totalsize = iSize + 5;
            int totalsizeLow = totalsize & 0xFF;
            int totalsizeHigh = (totalsize >> 8) & 0xFF;

            // Frame: 72 46 05 02, total length (low, high), online flag, timeout, TLV length (low,
            // high), then the TLV.
            command = Common.getByteArray("72460502" + totalsizeLow.ToString("X2") + totalsizeHigh.ToString("X2") + onlineFlag + timeAuth + iSizeLow.ToString("X2") + iSizeHigh.ToString("X2") + Common.getHexStringFromBytes(updatedTLV));

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            // EMV listening on the device's connection is paused before sending. This method does
            // not resume it on success.
            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).pauseEMVListen();

            IDTechComm.waitForAdditionalData();

            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);

            // On a transport failure, processingEMV is cleared and listening resumes on the
            // current connection.
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                if (comm != null)
                    comm.processingEMV = false;
                Profile.resumeListen(comm0);
                return err;
            }

            // The start time is refreshed once the authenticate command is accepted.
            emvStart = DateTime.Now;

            if (comm0 != null)
                comm0.emvEvent = true;

            return err;
        }

        //command templates:
        //complete transaction (method commandId, authcode, iad, script, error, tlv):
        // 72 46 05 03 zz xxxx 9107 iiiiiiiiiiiiiiiiiiiiiiiiiiii 93 ssss cccccccccc DFEF510101 EMVSTATUS
        public static RETURN_CODE emv_completeTransaction(bool commError, byte[] authCode, byte[] iad, byte[] tlvScripts, byte[] tlv)
        {
            byte[] res = new byte[1];
            byte[] command = new byte[1];
            // processingEMV is set before the completion data is assembled and is cleared only if
            // sending fails.
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            if (comm != null)
                comm.processingEMV = true;
            
            // The first data byte is 00 when commError is set and 01 when it is not.
            string acc = commError ? "00" : "01";
            string tlvData = "";
            string authCodeData = "";
            string IADData = "";
            string ScriptData = "";

            // With a communication error, the auth code, issuer authentication data and scripts
            // are all left out, and only the extra TLV is sent.
            if (!commError)
            {
                // The auth code becomes tag 8A with a one-byte length. A 2-byte code gives 8A 02
                // and the code.
                if (authCode != null)
                    authCodeData = "8A" + authCode.Length.ToString("X2") + Common.getHexStringFromBytes(authCode);
                if (iad != null)
                    IADData = "91" + iad.Length.ToString("X2") + Common.getHexStringFromBytes(iad);
                // The issuer data becomes tag 91 with a one-byte length, while the script bytes
                // are appended as given, with no tag added.
                if (tlvScripts != null)
                    ScriptData = Common.getHexStringFromBytes(tlvScripts);
            }

            // The extra TLV is converted to upper-case hex so the text search below matches
            // regardless of case.
            if (tlv != null)
                tlvData = Common.getHexStringFromBytes(tlv).ToUpper();

            // If DFEF510101 occurs in the hex text, IDT_Device._bypassCompletion is set and every
            // occurrence is removed before sending.
            if ((tlvData.Contains("DFEF510101")))
            {
                IDT_Device._bypassCompletion = true;
                tlvData = tlvData.Replace("DFEF510101", "");
            }

            // Data order in the frame is auth code, issuer data, scripts, then the remaining TLV.
            string completionData = authCodeData +
                IADData +
                ScriptData +
                tlvData;

            // noResponse and waitForAdditionalData run before the send, in the same order as in
            // the start methods.
            IDTechComm.noResponse();


            // completionData is hex, so half its length gives bytes, plus 1 for the flag byte.
            // Example: "8A021234" is 4 bytes, so the length field is 5, sent as 05 00.
            int iSize = completionData.Length / 2 + 1;
            int iSizeLow = iSize & 0xFF;
            int iSizeHigh = (iSize >> 8) & 0xFF;

            // Frame: 72 46 05 03, the two length bytes, the flag byte, then the completion data.
            command = Common.getByteArray("72460503" + iSizeLow.ToString("X2") + iSizeHigh.ToString("X2") + acc + completionData);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            // EMV listening is paused on the device's connection before sending, as in
            // emv_authenticateTransaction.
            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).pauseEMVListen();

            IDTechComm.waitForAdditionalData();

            RETURN_CODE err = IDTechComm.sendCommand(command, ref res, true);
            // The current connection is looked up after the send. It is the one resumed on failure
            // and flagged on success.
            IDTechComm comm0 = IDTechComm.currentComm();
            // On a transport failure, processingEMV is cleared and listening resumes. The error is
            // returned without touching emvStart.
            if (err != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                if (comm != null)
                    comm.processingEMV = false;
                Profile.resumeListen(comm0);
                return err;
            }

            // The start time is refreshed only after the completion frame is accepted, matching
            // the other transaction steps.
            emvStart = DateTime.Now;

            if (comm0 != null)
                comm0.emvEvent = true;

            return err;
        }
    }
}
