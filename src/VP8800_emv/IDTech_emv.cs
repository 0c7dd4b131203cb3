using System;
using IDTechSDK;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Text;



namespace VP8800_emv
{
    /// <summary>
    /// Static helpers that frame each request with Common.grsiP2Command(command, sub-command[,
    /// data]) and exchange it through IDTechComm.sendCommand. Replies are read at fixed positions.
    /// When byte 8 is 0x33 or 0x34, every later field moves one byte right (check_offset = 1). The
    /// status byte sits at 11 + offset, and a nonzero value becomes a RETURN_CODE through
    /// Common.getIDGError together with byte 9. The data length is big-endian at 12..13 + offset,
    /// and data starts at 14 + offset. A one-byte reply of 0x00 is reported as COMMAND_ERR.
    /// </summary>
    public class IDTech_emv
    {
        /// <summary>
        /// Set to DateTime.Now whenever the authenticate or complete command passes the transport.
        /// </summary>
        private static DateTime emvStart;

        /// <summary>
        /// SDK Version
        /// </summary>
        /// <returns> string[ProductName Version] </returns>
        public static string DLL_Version()
        {
            string productName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string sdkVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return String.Format("{0}, Version {1}\r\n", productName, sdkVersion);
        }

        /// <summary>
        /// Retrieve terminal ID.  Consult PDF for format.
        /// Max Length of response is 9;
        /// </summary>
        /// <param name="response"> string[out] terminal ID</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_getTerminalID(ref string response)
        {
            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];
            command = Common.getByteArray("724687010000");
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if ((returnValue[0] != 0x06) || returnValue.Length < 2)
            {
                if (returnValue.Length == 3 || returnValue.Length == 6 || returnValue.Length == 7) //NACK {21+ErrorCode}
                {
                    if (returnValue[0] == 0x15)
                    {
                        // The error code combines bytes 1 and 2, high byte first. For example, 15
                        // F0 01 yields (RETURN_CODE)0xF001.
                        return (RETURN_CODE)((returnValue[1] << 8) + returnValue[2]);
                    }
                }
                return RETURN_CODE.ICC_DEAD;    //bad read. the length of the response is expected at least 2. ACK (6) and error code why?
            }

            // The payload length is taken from byte 7, and the text is copied from byte 9 and
            // decoded as UTF-8.
            byte[] subResponse = new byte[returnValue[7]];
            Array.Copy(returnValue, 9, subResponse, 0, subResponse.Length);
            response = Encoding.UTF8.GetString(subResponse);
            return rt;
        }

        /// <summary>
        /// Retrieve the EMV Kernel CheckSum Value.  Always 2 bytes SHA256TRUNC.
        /// </summary>
        /// <param name="response"> string[out] response.  </param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_getEMVKernelCheckValue(ref string response)
        {
            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x29, 0x08);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;


            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }


            // The status byte is checked only when the reply is longer than 12 bytes.
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            if (returnValue[11] != 0x00)
                return Common.getIDGError(returnValue[9], returnValue[11]);

            // The length is big-endian. For example, 00 02 copies two bytes, returned as four hex
            // characters.
            byte[] subResponse = new byte[returnValue[12 + check_offset] * 0x0100 + returnValue[13 + check_offset]];
            Array.Copy(returnValue, 14 + check_offset, subResponse, 0, subResponse.Length);
            response = Common.getHexStringFromBytes(subResponse);
            return rt;
        }


        /// <summary>
        /// Retrieve the EMV Configuration Checksum value.  Always 2 bytes SHA256TRUNC.
        /// </summary>
        /// <param name="response"> string[out] response.  </param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_getEMVConfigurationCheckValue(ref string response)
        {
            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x29, 0x09);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;


            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }

            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            byte[] subResponse = new byte[returnValue[12 + check_offset] * 0x0100 + returnValue[13 + check_offset]];
            Array.Copy(returnValue, 14 + check_offset, subResponse, 0, subResponse.Length);
            response = Common.getHexStringFromBytes(subResponse);
            return rt;
        }

        /// <summary>
        /// Retrieve the EMV Kernel Version.
        /// PURE SDK Version identifier:
        /// tetes020519f0b3
        /// -          -    ^
        /// 0          6   12
        /// </summary>
        /// <param name="response"> string[out] </param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_getEMVKernelVersion(ref string response)
        {
            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x29, 0x06);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }


            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            byte[] subResponse = new byte[returnValue[12 + check_offset] * 0x0100 + returnValue[13 + check_offset]];
            Array.Copy(returnValue, 14 + check_offset, subResponse, 0, subResponse.Length);
            // Version bytes are decoded as ASCII.
            response = Encoding.ASCII.GetString(subResponse);
            return rt;
        }

        static RETURN_CODE ctls_removeApplicationData(byte[] AID)
        {
            // A null or empty AID returns VALUE_ERR without contacting the device.
            if (AID == null) return RETURN_CODE.VALUE_ERR;
            if (AID.Length == 0) return RETURN_CODE.VALUE_ERR;

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            // The AID length is written as one byte. For example, a 7-byte AID gives 9F 06 07
            // <AID> DF EE 4F 01 02.
            command = Common.grsiP2Command(0x04, 0x04,
                Common.getByteArray(
                    "9F06" +
                    AID.Length.ToString("X2") +
                    Common.getHexStringFromBytes(AID) +
                    "DFEE4F0102"
                    ));

            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;


            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            return rt;
        }

        /// <summary>
        /// Remove Application Data.  SMC only.  
        /// </summary>
        /// <param name="AID"> byte[] AID for the desired app.</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_removeApplicationData(byte[] AID)
        {
            return ctls_removeApplicationData(AID);
        }

        /// <summary>
        /// Remove the CAPK for IDG from the device memory.
        /// </summary>
        /// <param name="capk"> bytes[] RID(5) + keyIndex(1)</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_removeCAPKIDG(byte[] capk)
        {
            if (capk == null) return RETURN_CODE.VALUE_ERR;
            if (capk.Length != 6) return RETURN_CODE.VALUE_ERR;

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            // The data is 02 followed by the 6-byte RID + index.
            byte[] tlv = new byte[] { 02, capk[0], capk[1], capk[2], capk[3], capk[4], capk[5] };
            command = Common.grsiP2Command(0xD0, 0x24, tlv);

            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            return rt;
        }

        /// <summary>
        /// Remove the CAPK from device memory.
        /// </summary>
        /// <param name="capk"> bytes[] RID(5) + keyindex(1) </param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_removeCAPK(byte[] capk)
        {
            return emv_removeCAPKIDG(capk);
        }



        /// <summary>
        ///Remove a CRL from device memory
        /// </summary>
        /// <param name="crlList">IDTech: unique RID(5)+RIndex(1)+snIndex(3)
        /// IDG Legacy: unique RID(5)+RIndex(1) </param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_removeCRL(byte[] crlList)
        {
            return emv_removeCRLIDG(crlList);

        }

        /// <summary>
        /// Remove all CRLs from device memory
        /// </summary>
        /// <param name=""> void</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_removeAllCRL()
        {
            return emv_removeAllCRLIDG();
        }

        /// <summary>
        /// Remove Transaction Amount Log
        /// </summary>
        /// <param name=""> void</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_removeTransactionAmountLog()
        {
            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x60, 0x0F);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }
            return rt;
        }

        /// <summary>
        /// Remove Terminal Data from device memory.
        /// </summary>
        /// <param name=""> void</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_removeTerminalData()
        {
            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x60, 0x05);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;


            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            return rt;
        }

        /// <summary>
        /// Remove all CAPK for IDG
        /// </summary>
        /// <param name=""> void</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        static RETURN_CODE emv_removeAllCAPKIDG()
        {
            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            byte[] tlv = new byte[] { 02 };
            command = Common.grsiP2Command(0xD0, 0x25, tlv);

            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }

            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            return rt;
        }

        /// <summary>
        /// Remove all CAPK.
        /// </summary>
        /// <param name=""> void</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_removeAllCAPK()
        {
            return emv_removeAllCAPKIDG();
        }


         /// <summary>
        /// Remove All Application Data.
        /// </summary>
        /// <param name=""> void</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_removeAllApplicationData()
        {

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];
            command = Common.getByteArray("724601040000");
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;


            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;


            if (returnValue[0] != 0x06)
            {
                if (returnValue.Length == 3 || returnValue.Length == 6 || returnValue.Length == 7) //NACK {21+ErrorCode}
                {
                    if (returnValue[0] == 0x15)
                    {
                        return (RETURN_CODE)((returnValue[1] << 8) + returnValue[2]);
                    }
                }
                return RETURN_CODE.ICC_DEAD;    //bad read. the length of the response is expected at least 2. ACK (6) and error code why?
            }
            return rt;
        }

        /// <summary>
        /// Lists the stored applications whose DFEE4F value is 02, each rebuilt as a DFEE2D + 9F06
        /// + DFEE4F TLV record.
        /// </summary>
        static RETURN_CODE emv_retrieveAIDListIDG(ref byte[][] response)
        {
            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x03, 0x05);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;


            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, 2000, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;


            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }

            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }


            // No length field is used here. Everything from 14 + offset to the end of the reply
            // goes to the FFE4 parser.
            byte[] subresponse = new byte[returnValue.Length - (14 + check_offset)];
            Array.Copy(returnValue, 14 + check_offset, subresponse, 0, subresponse.Length);

            Dictionary<string, Dictionary<string, string>>[] tagGroups = Common.processTLVByFFE4(subresponse);

            // An empty parse result leaves response exactly as the caller passed it.
            if (tagGroups.Count() > 0)
            {
                response = new byte[tagGroups.Count()][];
                int AID_count = 0;
                foreach (Dictionary<string, Dictionary<string, string>> tags in tagGroups)
                {
                    Dictionary<string, string> unencryptedTags = null;
                    if (tags.TryGetValue("unencrypted", out unencryptedTags))
                    {
                        string applicationKernelType = null;
                        if (unencryptedTags.TryGetValue("DFEE4F", out applicationKernelType))
                        {
                            // A DFEE4F entry that is present but null is read as 00, so the filter
                            // below drops it.
                            if (applicationKernelType == null)
                                applicationKernelType = "00";
                            if (Convert.ToInt32(applicationKernelType, 16) == 0x02)     //only applications meant for VP800 to allow contactless routing based on AID
                            {
                                string AIDValue = null;
                                if (unencryptedTags.TryGetValue("9F06", out AIDValue))
                                {
                                    unencryptedTags.TryGetValue("DFEE2D", out applicationKernelType);

                                    // Each entry is laid out as DF EE 2D 01 <kernel> 9F 06 <len>
                                    // <AID> DF EE 4F 01 02. The 00 placeholder lands at index 7
                                    // only because the DFEE2D value is one byte, as its declared
                                    // length 01 states.
                                    byte[] tempResponse = Common.getByteArray("DFEE2D01" + applicationKernelType + "9F0600" + AIDValue + "DFEE4F0102");
                                    // AIDValue is hex text with two characters per byte. For
                                    // example, a 14-character AID string gives length 7.
                                    tempResponse[7] = (byte)(AIDValue.Length / 2);
                                    response[AID_count++] = tempResponse;
                                }
                            }
                        }
                    }
                }

                // This trims the oversized array so that response holds exactly the AID_count
                // matched entries, or an empty array when none matched.
                byte[][] tempList = new byte[AID_count][];
                for (int x = 0; x < AID_count; x++)
                    tempList[x] = response[x];

                response = new byte[AID_count][];
                for (int x = 0; x < AID_count; x++)
                    response[x] = tempList[x];

            }

            return rt;
        }


        /// <summary>
        /// Retrieve the list of AID.  Consult the PDF for format.  Total length cannot exceed 2500 bytes.
        /// </summary>
        /// <param name="response"> byte[][][out] </param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_retrieveAIDList(ref byte[][] response)
        {
            return emv_retrieveAIDListIDG(ref response);
        }

        /// <summary>
        /// Retrieve the transaction results.  Consult the PDF for formatting.
        /// </summary>
        /// <param name="tags"> byte[](1..N)[in] list of requested tags </param>
        /// <param name="tlv"> IDTTransactionData[out] refer to struct for formatting </param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_retrieveTransactionResult(byte[] tags, ref IDTTransactionData tlv)
        {
            // At least one requested tag is required. A null or empty tags array returns VALUE_ERR
            // without contacting the device.
            if (tags == null) return RETURN_CODE.VALUE_ERR;
            if (tags.Length == 0) return RETURN_CODE.VALUE_ERR;

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x60, 0x13, tags);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;


            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;


            byte[] subresponse = null;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }

            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            // Transaction result data starts at 15 + offset, one byte later than the data of the
            // other replies read in this class.
            subresponse = new byte[returnValue.Length - (15 + check_offset)];
            Array.Copy(returnValue, 15 + check_offset, subresponse, 0, subresponse.Length);
            tlv = new IDTTransactionData();
            // When IDT_Device.allowEncrypt is set, every payload byte is XORed with 0x55 in place
            // before the TLV stream is parsed.
            if (subresponse != null && IDT_Device.allowEncrypt)
            {
                for (int i = 0; i < subresponse.Length; i++)
                    subresponse[i] = (byte)(subresponse[i] ^ (byte)(0x55));
            }

            Common.processTLVStream(subresponse, ref tlv, true);
            // The raw reply and the payload are both zeroed once processTLVStream has run.
            Array.Clear(returnValue, 0, returnValue.Length);
            Array.Clear(subresponse, 0, subresponse.Length);

            return rt;
        }


        /// <summary>
        /// Set Application Data (SMC Only)
        /// </summary>
        /// <param name="AID"> byte[] AID => keyname DFEE4F </param>
        /// <param name="tlv"> byte[] tlv: byte 0 length
        /// byte 1..n	string				value
        /// byte n+1..m	BER-TLV single dataset	list of tlvs  byte m+1 length  m..+1...  complete set of tlvs</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_setApplicationData(byte[] name, byte[] tlv)
        {
            return IDT_Device.sharedController.ctls_setApplicationData(tlv);
        }


        /// <summary>
        /// Set Terminal ID in the device.
        /// </summary>
        /// <param name="string terminalID"> string terminalID</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_setTerminalID(string terminalID)
        {
            if (terminalID == null) return RETURN_CODE.VALUE_ERR;
            // The terminal ID must be exactly 8 characters.
            if (terminalID.Length != 8) return RETURN_CODE.VALUE_ERR;

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];
            IDT_Device.sharedController.commandLength(Common.getByteArray("72468703"), Encoding.ASCII.GetBytes(terminalID), ref command);

            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if ((returnValue[0] != 0x06))
            {
                if (returnValue.Length == 3 || returnValue.Length == 6 || returnValue.Length == 7) //NACK {21+ErrorCode}
                {
                    if (returnValue[0] == 0x15)
                    {
                        return (RETURN_CODE)((returnValue[1] << 8) + returnValue[2]);
                    }
                }
                return RETURN_CODE.ICC_DEAD;    //bad read. the length of the response is expected at least 2. ACK (6) and error code why?
            }
            return rt;
        }

        /// <summary>
        /// Get the terminal maximum configuration value.
        /// </summary>
        /// <param name="configuration"> int configuration</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_getTerminalMajorConfiguration(ref Int32 configuration)
        {
            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];
            command = Common.getByteArray("724688010000");

            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue[0] != 0x06 || returnValue.Length < 8)
            {
                if (returnValue.Length == 3 || returnValue.Length == 6 || returnValue.Length == 7) //NACK {21+ErrorCode}
                {
                    if (returnValue[0] == 0x15)
                    {
                        return (RETURN_CODE)((returnValue[1] << 8) + returnValue[2]);
                    }
                }
                return RETURN_CODE.ICC_DEAD;
            }
            // Byte 7 is an ASCII digit; '5' (0x35) gives 5.
            configuration = returnValue[7] - 0x30;
            return rt;
        }


        /// <summary>
        /// Set the terminal maximum configuration value.
        /// </summary>
        /// <param name="configuration"> int configuration</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_setTerminalMajorConfiguration(Int32 configuration)
        {
            // The accepted configuration range is 1..23 inclusive.
            if (configuration < 1 || configuration > 23) return RETURN_CODE.VALUE_ERR;

            byte[] returnValue = new byte[] { (byte)configuration };
            byte[] command = new byte[1];
            IDT_Device.sharedController.commandLength(Common.getByteArray("72468803"), new byte[] { 0x01, 0x00, (byte)(0x30 + configuration) }, ref command);

            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue[0] != 0x06)
            {
                if (returnValue.Length == 3 || returnValue.Length == 6 || returnValue.Length == 7) //NACK {21+ErrorCode}
                {
                    if (returnValue[0] == 0x15)
                    {
                        return (RETURN_CODE)((returnValue[1] << 8) + returnValue[2]);
                    }
                }
                return RETURN_CODE.ICC_DEAD;    //bad read. the length of the response is expected at least 2. ACK (6) and error code why?
            }
            return rt;
        }


        /// <summary>
        /// Remove all CRL entries for IDG.
        /// </summary>
        /// <returns> void</returns>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        static RETURN_CODE emv_removeAllCRLIDG()
        {
            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x84, 0x06);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }
            return rt;
        }

        /// <summary>
        /// Remove a CRL for IDG
        /// </summary>
        /// <param name="exception"> byte[] IDTech:unique RID(5)+RIndex(1)+snIndex(3)
        /// IDG: unique RID(5)+RIndex(1)</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        static RETURN_CODE emv_removeCRLIDG(byte[] crl)
        {
            if (crl == null) return RETURN_CODE.VALUE_ERR;
            if (crl.Length != 9 && crl.Length != 6) return RETURN_CODE.VALUE_ERR;

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];
            // A 6-byte key (RID + index) uses sub-command 05. A 9-byte key, which adds the serial
            // number index, uses 0D.
            if (crl.Length == 6)
                command = Common.grsiP2Command(0x84, 0x05, crl);
            else
                command = Common.grsiP2Command(0x84, 0x0D, crl);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;


            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }
            return rt;
        }

        /// <summary>
        /// Set an exception.  A transaction will not be continuted upon a match of this type.  
        /// </summary>
        /// <param name="exception"> byte[2](12) exception type</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_setException(byte[] exception)
        {
            if (exception == null) return RETURN_CODE.VALUE_ERR;
            // An exception entry must be exactly 12 bytes, or VALUE_ERR is returned.
            if (exception.Length != 12) return RETURN_CODE.VALUE_ERR;

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x84, 0x09, exception);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }
            return rt;
        }


        /// <summary>
        /// Remove an exception
        /// </summary>
        /// <param name="exception"> byte[2](12) exception type</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_removeException(byte[] exception)
        {
            if (exception == null) return RETURN_CODE.VALUE_ERR;
            if (exception.Length != 12) return RETURN_CODE.VALUE_ERR;


            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x84, 0x0A, exception);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }
            return rt;
        }

        /// <summary>
        /// Remove all Exceptions from the device memory.
        /// </summary>
        /// <param name="exception"> void</param> 
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_removeAllExceptions()
        {

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x84, 0x0B);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;


            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }
            return rt;
        }

        /// <summary>
        /// Set a CRL entry in device memory for IDG.
        /// </summary>
        /// <param name="crl"> byte[9] unique RID(5)+RIndex(1)+snIndex(3)</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        static RETURN_CODE emv_setCRLIDG(byte[] crl)
        {
            if (crl == null) return RETURN_CODE.VALUE_ERR;
            // Exactly one 9-byte record is accepted. A longer list is rejected with VALUE_ERR.
            if (crl.Length != 9) return RETURN_CODE.VALUE_ERR;

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x84, 0x04, crl);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }
            return rt;
        }


        /// <summary>
        /// Retrieve the Exception List.  Exceptions cause a transaction declination.
        /// </summary>
        /// <param name="list"> byte[][out]list</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_retrieveExceptionList(ref byte[] list)
        {

            byte[] command_val = new byte[] { 0x30, 0x00, 0x00, 0x00 };

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x84, 0x0C, command_val);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;


            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }


            if (returnValue[11] != 0x00)
                return Common.getIDGError(returnValue[9], returnValue[11]);

            // list is filled only when the reply is longer than 36 + offset bytes, taking
            // everything from 26 + offset to the end. Shorter replies leave list unchanged and
            // still return SUCCESS.
            if (returnValue.Length > 36 + check_offset)
            {
                list = new byte[returnValue.Length - 26 - check_offset];
                Array.Copy(returnValue, 26 + check_offset, list, 0, list.Length);
            }

            return rt;
        }

        /// <summary>
        /// Retrieve the CRL List for IDG.
        /// </summary>
        /// <param name="record"> byte[](9) unique RID(5)+RIndex(1)+snIndex(3)</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        static RETURN_CODE emv_retrieveCRLListIDG(ref byte[] record)
        {
            byte[] command_val = new byte[] { 0x30, 0x00, 0x00, 0x00 };

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x84, 0x07, command_val);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            // record is filled only when the reply is longer than 30 + offset bytes, taking
            // everything from 26 + offset. Shorter replies leave it unchanged with SUCCESS.
            if (returnValue.Length > 30 + check_offset)
            {
                record = new byte[returnValue.Length - 26 - check_offset];
                Array.Copy(returnValue, 26 + check_offset, record, 0, record.Length);
            }

            return rt;
        }

        /// <summary>
        /// Get Transaction Logging Record from device memory.
        /// </summary>
        /// <param name="record"> byte[][out]record</param>
        ///  <param name="remaining"> int[out]remaining</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_getTransactionLogRecord(ref byte[] record, ref Int32 remaining)
        {

            byte[] command_val = new byte[] { 0x01, 0x80 };

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x84, 0x02, command_val);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;


            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            remaining = 0;
            // Record and remaining are filled only when the reply is longer than 100 + offset
            // bytes. Otherwise record keeps what the caller passed, remaining is 0, and SUCCESS is
            // still returned.
            if (returnValue.Length > 100 + check_offset)
            {
                record = new byte[returnValue.Length - 26 - check_offset];
                Array.Copy(returnValue, 26 + check_offset, record, 0, record.Length);
                // The remaining count is a 4-byte big-endian value at bytes 18..21 + offset. For
                // example, 00 00 01 2C gives 300.
                remaining = returnValue[21 + check_offset] + returnValue[20 + check_offset] * 0x100 + returnValue[19 + check_offset] * 0x010000 + returnValue[18 + check_offset] * 0x01000000;
            }

            return rt;
        }

        /// <summary>
        /// Retrieve the CRL Status.
        /// </summary>
        /// <param name="status"> byte[2] Status</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_getCRLStatus(ref byte[] status)
        {
            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x84, 0x03);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }

            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }
            // Status bytes run from 14 + offset to the end of the reply.
            status = new byte[returnValue.Length - (14 + check_offset)];
            Array.Copy(returnValue, 14 + check_offset, status, 0, status.Length);
            return rt;
        }

        /// <summary>
        /// Get the transaction Logging Status.
        /// </summary>
        /// <param name="status"> byte[2](14) status</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_getTransactionLogStatus(ref byte[] status)
        {
            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x84, 0x00);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;


            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }
            status = new byte[returnValue.Length - (14 + check_offset)];
            Array.Copy(returnValue, 14 + check_offset, status, 0, status.Length);
            return rt;
        }

        /// <summary>
        /// Get the exception Logging Status.
        /// </summary>
        /// <param name="status"> byte[2](12) status</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_getExemptionLogStatus(ref byte[] status)
        {
            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x84, 0x08);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            status = new byte[returnValue.Length - (14 + check_offset)];
            Array.Copy(returnValue, 14 + check_offset, status, 0, status.Length);
            return rt;
        }

        /// <summary>
        /// Clear Transaction Log.
        /// </summary>
        /// <param name=""> </param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_clearTransactionLog()
        {
            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x84, 0x01);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue[11 + check_offset] != 0x00)
                return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);

            if (returnValue[11] != 0x00)
                return Common.getIDGError(returnValue[9], returnValue[11]);

            return rt;
        }



        /// <summary>
        /// Set the Terminal Data.
        /// </summary>
        /// <param name="TAGS"> byte[](1..N) tlv variable length hex tags with either 1 or 2 byte tag lenth</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_setTerminalData(byte[] tlv)
        {
            if (tlv == null) return RETURN_CODE.VALUE_ERR;
            if (tlv.Length == 0) return RETURN_CODE.VALUE_ERR;

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            // tlv is parsed only to count its tags. A null or empty parse result returns
            // VALUE_ERR.
            Dictionary<string, string> subdict = Common.processTLVUnencrypted(tlv, false);
            if (subdict == null)
                return RETURN_CODE.VALUE_ERR;

            if (subdict.Count == 0)
                return RETURN_CODE.VALUE_ERR;

            // The payload is the number of entries parsed from tlv as one byte, a 00 byte, then
            // tlv unchanged. For example, three tags give 03 00 followed by the tlv bytes.
            command = Common.grsiP2Command(0x60, 0x06,
                Common.getByteArray(subdict.Count.ToString("X2") + "00" + Common.getHexStringFromBytes(tlv)));
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;


            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }
            return rt;
        }

        /// <summary>
        /// Set CAPK in device memory for IDG only.
        /// </summary>
        /// <param name="key"> byte[](6+33) RID(5)|+ Key Index(1)|RSA KeyModulus Length(2)|RSA Key Modulus(248)|RSAKey Exponent Length(2) |RSA Key Exponent(81)|checkSum(20)</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        static RETURN_CODE emv_setCAPKIDG(byte[] key)
        {
            if (key == null) return RETURN_CODE.VALUE_ERR;
            if (key.Length < 34) return RETURN_CODE.VALUE_ERR;

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            // The swap of bytes 32 and 33 is done in the caller's own key array, so the caller
            // sees those two bytes exchanged after the call. emv_retrieveCAPKIDG swaps bytes 26
            // and 27 of the key it returns.
            byte first = key[33];
            key[33] = key[32];
            key[32] = first;

            // Every CAPK command in this class puts the byte 0x02 before its data.
            byte[] tlv = new byte[key.Length + 1];
            tlv[0] = 0x02;
            Array.Copy(key, 0, tlv, 1, key.Length);
            command = Common.grsiP2Command(0xD0, 0x23, tlv);

            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }
            return rt;
        }

         /// <summary>
        /// Set the CAPK in device memory.
        /// </summary>
        /// <param name="key"> byte[](6+N)[in] RID(5)|+ Key Index(1)|Unencrypt tags</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_setCAPK(byte[] key)
        {
            return emv_setCAPKIDG(key);
        }



        /// <summary>
        /// Set the Certificate Revocation List (CRL).
        /// </summary>
        /// <param name="list"> byte[9 * n+] RID(5)+RIndex(1)+snIndex(3)</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_setCRL(byte[] list)
        {
            return emv_setCRLIDG(list);
        }
        /// <summary>
        /// Retrieve the Application Data
        /// Consult PDF for formatting
        /// </summary>
        /// <param name="AID"> byte[](5..16)[in] application identifier</param>
        /// <param name="tlv"> byte[][out] </param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        static RETURN_CODE emv_retrieveApplicationDataVP8800(byte[] AID, ref byte[] tlv)
        {
            if (AID == null || AID.Length == 0) return RETURN_CODE.VALUE_ERR;

            byte[] command_val = Common.getByteArray(
                "9F06" +
                "00" +
                Common.getHexStringFromBytes(AID) +
                "DFEE4F0102"
                );
            // Byte 2 is the 9F06 length placeholder. For example, a 7-byte AID gives 9F 06 07
            // <AID> DF EE 4F 01 02.
            command_val[2] = (byte)AID.Length;

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x03, 0x04, command_val);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;


            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, 2000, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            // Application data runs from 14 + offset to the end of the reply.
            tlv = new byte[returnValue.Length - (14 + check_offset)];
            Array.Copy(returnValue, 14 + check_offset, tlv, 0, tlv.Length);
            return RETURN_CODE.SUCCESS;
        }
        public static RETURN_CODE emv_retrieveApplicationData(byte[] AID, ref byte[] tlv)
        {
            return emv_retrieveApplicationDataVP8800(AID, ref tlv);
        }


        /// <summary>
        /// Retrieve the Certificate Authority Public Key for IDG
        /// </summary>
        /// <param name="capk"> byte[6] capk Identifier</param>
        /// <param name="key"> byte[][out]capk Key</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        static RETURN_CODE emv_retrieveCAPKIDG(byte[] capk, ref byte[] key)
        {
            if (capk == null) return RETURN_CODE.VALUE_ERR;
            if (capk.Length != 6) return RETURN_CODE.VALUE_ERR;

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            byte[] tlv = new byte[] { 02, capk[0], capk[1], capk[2], capk[3], capk[4], capk[5] };
            command = Common.grsiP2Command(0xD0, 0x21, tlv);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            // Key data runs from 14 + offset to the end of the reply. Bytes 26 and 27 are then
            // exchanged, so fewer than 28 key bytes throw IndexOutOfRangeException.
            key = new byte[returnValue.Length - 14 - check_offset];
            Array.Copy(returnValue, 14 + check_offset, key, 0, key.Length);


            byte first = key[26];
            key[26] = key[27];
            key[27] = first;

            return rt;
        }

        /// <summary>
        /// Retrieve the CAPK.
        /// </summary>
        /// <param name="capk"> byte[6+N][in]RID(5)+keyIndex(1)+0..N unencrypted tags</param>
        /// <param name="key"> byte[][out]key</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_retrieveCAPK(byte[] capk, ref byte[] key)
        {
            return emv_retrieveCAPKIDG(capk, ref key);
        }


        /// <summary>
        /// List the Certificate Authority Public Keys based upon the Registered ID.  Used for IDG
        /// </summary>
        /// <param name="RID"> byte[5] RID</param>
        /// <param name="indexes"> byte[ ][out] list of indexes</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        static RETURN_CODE ctls_retrieveCAPKRIDIndexes(byte[] RID, ref byte[] indexes)
        {

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            if (RID == null) return RETURN_CODE.VALUE_ERR;
            if (RID.Length != 5) return RETURN_CODE.VALUE_ERR;

            byte[] tlv = new byte[] { 02, RID[0], RID[1], RID[2], RID[3], RID[4] };

            command = Common.grsiP2Command(0xD0, 0x27, tlv);

            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            if (returnValue[11] != 0x00)
                return Common.getIDGError(returnValue[9], returnValue[11]);

            // The length field also counts the 5-byte RID echoed before the indexes. For example,
            // a length of 00 08 gives three index bytes, read from 19 + offset onward.
            indexes = new byte[returnValue[12 + check_offset] * 0x0100 + returnValue[13 + check_offset] - 5];

            // Replies no longer than 19 + offset bytes carry no index, so an empty array is
            // returned.
            if (returnValue.Length > 19 + check_offset)
            {

                for (int i = 0; i < indexes.Length; i++)
                    indexes[i] = returnValue[i + 14 + check_offset + RID.Length];
            }
            else
                indexes = new byte[0];

            return rt;
        }

        /// <summary>
        /// List the Certificate Authority Public Keys based only upon RID.  Used for IDG.
        /// </summary>
        /// <param name="keys"> byte[] keys</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        static RETURN_CODE ctls_retrieveCAPKRIDList(ref byte[] keys)
        {

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            byte[] tlv = new byte[] { 02 };

            command = Common.grsiP2Command(0xD0, 0x26, tlv);

            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }


            // keys receives the 5-byte RIDs back to back from 14 + offset, the layout
            // emv_retrieveCAPKListIDG steps through.
            keys = new byte[returnValue.Length - 14 - check_offset];
            Array.Copy(returnValue, 14 + check_offset, keys, 0, keys.Length);

            return rt;
        }


        /// <summary>
        /// List the Certificate Authority Public Keys for IDG.
        /// </summary>
        /// <param name="keys"> byte[] keys</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        static RETURN_CODE emv_retrieveCAPKListIDG(ref byte[] keys)
        {

            byte[] ridList = null;

            RETURN_CODE rt = ctls_retrieveCAPKRIDList(ref ridList);

            if (rt != RETURN_CODE.SUCCESS)
                return rt;


            // This is a fixed 1000-byte buffer with room for 166 six-byte RID + index entries (996
            // bytes). A 167th entry throws IndexOutOfRangeException.
            byte[] records = new byte[1000];
            int recordOffset = 0;
            for (int i = 0; i < ridList.Length; i += 5)
            {
                byte[] rid = new byte[] { ridList[i], ridList[i + 1], ridList[i + 2], ridList[i + 3], ridList[i + 4] };
                byte[] indexes = null;
                // Every per-RID query is preceded by Common.pause(700), so the call takes longer
                // for each RID the device reports.
                Common.pause(700);
                rt = ctls_retrieveCAPKRIDIndexes(rid, ref indexes);

                // Any per-RID failure aborts the whole listing, and keys is left as the caller
                // passed it.
                if (rt != RETURN_CODE.SUCCESS)
                    return rt;


                for (int j = 0; j < indexes.Length; j++)
                {
                    records[recordOffset++] = rid[0];
                    records[recordOffset++] = rid[1];
                    records[recordOffset++] = rid[2];
                    records[recordOffset++] = rid[3];
                    records[recordOffset++] = rid[4];
                    records[recordOffset++] = indexes[j];
                }
            }

            // Output is RID(5) + index(1) per key. For example, one RID with indexes 01 and 02
            // yields 12 bytes.
            keys = new byte[recordOffset];
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i] = records[i];
            }

            return RETURN_CODE.SUCCESS;
        }

        /// <summary>
        /// Get a list of the Certificate Authority Public Keys
        /// </summary>
        /// <param name="keys"> byte[][out] list of keys</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_retrieveCAPKList(ref byte[] keys)
        {
            return emv_retrieveCAPKListIDG(ref keys);
        }

        /// <summary>
        /// Get a list of all CRLs (Certificate Revocation List)
        /// May require multiple queries to get the complete set.
        /// Consult PDF for format.
        /// </summary>
        /// <param name="list"> byte[][out] CRL List</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_retrieveCRLList(ref byte[] list)
        {
            return emv_retrieveCRLListIDG(ref list);
        }

        /// <summary>
        /// Retrieve the Terminal Data.
        /// Consult the PDF for format.
        /// </summary>
        /// <param name="tlv"> byte[][out]tlv</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_retrieveTerminalData(ref byte[] tlv)
        {
            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];
            command = Common.grsiP2Command(0x60, 0x04);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;


            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;


            if (returnValue.Length == 1 && returnValue[0] == 0x00)
                return RETURN_CODE.COMMAND_ERR;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }

            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            // Terminal data starts at 16 + offset, two bytes after the usual data start.
            tlv = new byte[returnValue.Length - 16 - check_offset];
            Array.Copy(returnValue, 16 + check_offset, tlv, 0, tlv.Length);
            return rt;
        }


        /// <summary>
        /// Cancel the EMV Process.
        /// </summary>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_cancelTransaction()
        {
            IDTechComm comPort = IDTechComm.currentComm("");
            IDTechComm.transactionCancel("");

            if (comPort != null && comPort.emvEvent == true)
                comPort.emvEvent = false;



            Profile.pauseListen(comPort);

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            command = Common.grsiP2Command(0x05, 0x01);

            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;
            // A 200 pause precedes the cancel command, and a failed send is retried exactly once
            // after another 200 pause.
            Common.pause(200);

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");


            if (rt != RETURN_CODE.SUCCESS)
            {
                Common.pause(200);
                rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            }



            if (rt != RETURN_CODE.SUCCESS)
            {
                // On transport failure the listener paused above is resumed before returning.
                Profile.resumeListen(comPort);
                return rt;
            }

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            // The reply length is checked before the status byte is read, so a short reply skips
            // the status check.
            if (returnValue.Length > 11 + check_offset && returnValue[11 + check_offset] != 0x00)
            {

                IDTechComm.cancelWaitForAdditionalData("");
                // The transaction goes on, so its results must still reach the application.
                Profile.resumeListen(comPort);
                Common.pause(200);
                return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            // The EMVEvent callback is raised only when IDT_Device._cancelEMV is false. The flag
            // is reset right after, so it suppresses the callback for one cancel at most.
            if (IDT_Device._cancelEMV == false)
                IDT_Device.sendCallback(DeviceState.EMVEvent, null, null, null, RETURN_CODE.SUCCESS, "");

            IDT_Device._cancelEMV = false;
            // processingEMV is cleared on the comm returned by Profile.getComm, which need not be
            // the object captured as comPort.
            IDTechComm comPort2 = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), "");
            if (comPort2 != null)
            {
                comPort2.processingEMV = false;
            }

            Profile.resumeListen(comPort);
            Common.pause(200);

            return rt;

        }

        /// <summary>
        /// When Sredkey is enabled and attempting Plain CAM, either online encrypted pin, or plain MCM, 
        /// this is the method of continuing a transaction based upon user response to Event
        /// IDTDevice.EMVDataEvent.
        /// </summary>
        /// <param name="result"> int result: 0=>DUKPT; 1=>DUKPT+PIN; 2=>Plain no pin; 3=>plaintext w/ pin; 4=>minipurse</param>
        /// <param name="pinblock"> byte[8](0..8)[in] dukpt pinblock</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_continueTransactionForCV(Int32 result, byte[] pinblock)
        {
            // result must be 0..4, or VALUE_ERR is returned.
            if (result < 0 || result > 4)
                return RETURN_CODE.VALUE_ERR;

            if ((result == 0) && (pinblock != null) && pinblock.Length != 8)
                return RETURN_CODE.VALUE_ERR;

            byte[] returnValue = new byte[1];
            byte[] command = new byte[] { (byte)result };


            // Any non-empty pinblock must be exactly 8 bytes, whatever result is. A null or empty
            // pinblock sends only the result byte.
            if (pinblock != null && pinblock.Length != 0)
            {
                if (pinblock.Length != 8)
                    return RETURN_CODE.VALUE_ERR;

                command = new byte[] {
                    (byte)result,
                    pinblock[0],
                    pinblock[1],
                    pinblock[2],
                    pinblock[3],
                    pinblock[4],
                    pinblock[5],
                    pinblock[6],
                    pinblock[7]
                };
            }

            command = Common.grsiP2Command(0x02, 0x07, command);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            RETURN_CODE rt = RETURN_CODE.SUCCESS;



            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;




            // This send passes false and 500, unlike the configuration calls, which pass true.
            rt = IDTechComm.sendCommand(command, ref returnValue, false, 500, "");

            if (rt == RETURN_CODE.SUCCESS)
            {
                // On SUCCESS the reply is handed to IDTech_parse as data from
                // IDT_DYNAMAX_4102SH_emvUSB and then zeroed. emvEvent is not raised on this path.
                if (returnValue != null)
                {
                    (new IDTech_parse()).processReceivedData(IDT_DEVICE_Types.IDT_DYNAMAX_4102SH_emvUSB, returnValue, IDTechComm.currentComm(""));
                    Array.Clear(returnValue, 0, returnValue.Length);
                }

                if (returnValue != null && IDT_Device.clearArrays == true)
                    Array.Clear(returnValue, 0, returnValue.Length);

                return RETURN_CODE.SUCCESS;

            }

            if (rt == RETURN_CODE.COMMAND_ERR) //if response: 16 0003 51 0212
                rt = RETURN_CODE.SUCCESS;


            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue != null && returnValue.Length > 12)
            {
                if (returnValue[11 + check_offset] != 0x00)
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
            }

            if (rt != RETURN_CODE.SUCCESS)
            {
                return rt;
            }


            // emvEvent is raised only after the reply carried no device error.
            IDTechComm comPort = IDTechComm.currentComm("");
            if (comPort != null)
                comPort.emvEvent = true;

            return rt;
        }

        /// <summary>
        /// Start a transaction against a device.
        /// Consult EMV Specification if unsure of format.
        /// For EMVDataEvents, attempt conversion from byte[] to TLV using method IDTechSDK.Common.getTLVFromByteArray.
        /// </summary>
        /// <param name="amount"> double transactionamount</param> 
        /// <param name="amtOther"> double other associted amount</param> 
        /// <param name="exponent"> double exponent value</param> 
        /// <param name="type"> int type of transaction</param> 
        /// <param name="timeout"> int max timeout</param> 
        /// <param name="tags"> byte [] bytes of tlv</param>
        /// <param name="forceOnline"> boolean force the transaction online</param> 
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_startTransaction(
            double amount,
            double amtOther,
            int exponent,
            int type,
            int timeout,
            byte[] tags,
            bool forceOnline,
            bool isFastEMV = false)
        {
            // Both amounts must lie in 0 .. 9999999999.99 inclusive. Anything else returns
            // VALUE_ERR before any state is changed.
            if (amount < 0 || amount > 9999999999.99) return RETURN_CODE.VALUE_ERR;
            if (amtOther < 0 || amtOther > 9999999999.99) return RETURN_CODE.VALUE_ERR;

            // The fast EMV flag is set on the comm layer before the tags are parsed, so it remains
            // set even if parsing throws.
            IDTechComm.setFastEMV(isFastEMV, "");

            Dictionary<string, string> subdict = Common.processTLVUnencrypted(tags, false);
            if (forceOnline)
                subdict["DFEE0D"] = "01";

            return IDT_Device.sharedController.device_startTransaction(amount, amtOther, exponent, type,
                timeout, Common.encodeTags(subdict), new byte[] { 0x06, 0x00, 0x00, 0x00 }, isFastEMV, 0);
        }

          /// <summary>
        /// Activate the contactless native kernel based on RF field detection
        /// </summary>
        /// <param name="timeout"> int max timeout</param> 
        /// <param name="tags"> byte [] bytes of tlv</param>
        /// <param name="forceOnline"> boolean force the transaction online</param> 
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_activateTransaction(
            int timeout,
            byte[] tags,
            bool forceOnline,
            bool isFastEMV = false)
        {
            Dictionary<string, string> subdict = Common.processTLVUnencrypted(tags, false);
            if (forceOnline)
                subdict["DFEE0D"] = "01";

            return IDT_Device.sharedController.device_activateTransaction(timeout, Common.encodeTags(subdict), new byte[] { 0x06, 0x00, 0x00, 0x00 }, isFastEMV);
        }



        /// <summary>
        // This is used when the device requests to display an image/prompt.  Events handled are EMVLCDEvent and EMVLCDMenu.
        //   Can be used with source code regardless of the device selected.
        /// </summary>
        /// <param name="type"> EMV_LCD_DISPLAY_MODE</param>
        /// <param name="selection"> byte: for output & menu selections.  For menu, refer to event data. For Output, refer to LcdOutputs for supported types.</param>
        /// <returns> IDTechSDK.RETURN_CODE: Allowable return codes are success and IPAD_ERROR if display doesn't exist.</returns>
        public static RETURN_CODE emv_callbackResponseLCD(
                                                 EMV_LCD_DISPLAY_MODE type,
                                                 byte selection)
        {
            byte[] command = new byte[1];

            string selectionHex = selection.ToString("X2");
            string typeHex = ((int)type).ToString("X2");

            if (type == EMV_LCD_DISPLAY_MODE.CANCEL) //cancel carries no selection
                command = Common.grsiP2Command(0x61, 0x01,
                    Common.getByteArray(typeHex
                    ));
            else
                command = Common.grsiP2Command(0x61, 0x01,
                    Common.getByteArray(typeHex +
                    "0100" + selectionHex
                    ));

            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            // This is the same no-reply write as the PIN callback, and SUCCESS is returned once
            // the command is written.
            IDTechComm com = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "");
            com.pauseEMVListen();
            com.usb_com_Write(command);
            IDT_Device.sendDataSentCallback(com.getDeviceType(), command, com.IP);
            com.resumeEMVListen();

            return RETURN_CODE.SUCCESS;

        }

        /// <summary>
        /// This is used when the device requests pin entry (online or offline).  Event handled EMVPINEvent.
        /// Can be used with source code regardless of the devie selected.
        /// </summary> 
        /// <param name="typet"> EMV_PIN_MODE based upon the PINEvent data
        /// 0 = not needed
        /// 1 = DUKPT (if DUKPT KSN is provided from the device, must be supplied in the response).  Entire PIN block must be provided in response.
        /// 2 = LMK
        /// 3 = Offline Plaintext</param>
        /// <param name="KSN" param="in"> bytes[](0..n) KSN received from the Event.  Must be sent back in the response for DUKPT.</param>
        /// <param name="PIN" param="in"> bytes[](0..n) PIN (typically 8) with preceeding, length byte. Min 4, Max 12.</param>
        /// <returns> IDTechSDK.RETURN_CODE: allowable responses are SUCCESS and IPAD_ERROR if PIN Pad doesn't exist.</returns>
        public static RETURN_CODE emv_callbackResponsePIN(EMV_PIN_MODE type,
                    byte[] KSN,
                    byte[] PIN)
        {
            byte[] command = new byte[1];


            // Every mode other than NOT_NEEDED needs a non-empty PIN.
            if (type != EMV_PIN_MODE.NOT_NEEDED)
            {
                if (PIN == null)
                    return RETURN_CODE.VALUE_ERR;

                if (PIN.Length == 0)
                    return RETURN_CODE.VALUE_ERR;
            }

            StringBuilder str = new StringBuilder();


            int dataLength = 0;
            int typeValue = (int)type;
            if (type == EMV_PIN_MODE.NOT_NEEDED)
            {
                str.Append("0100" + "00");//mode
            }
            else if (type == EMV_PIN_MODE.OFFLINE_PLAINTEXT)
            {

                dataLength = 5 + PIN.Length;
                str.Append(dataLength.ToString("X2") + "00");
                str.Append(typeValue.ToString("X2"));//mode
                str.Append("00" + "00");//KSN
                str.Append(PIN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(PIN));
            }
            else if (KSN != null)
            {
                // KSN.Length is read here; without a KSN this form is not built, and the payload
                // sent below carries an empty KSN.
                dataLength = 3 + KSN.Length + 2 + PIN.Length;
                str.Append(dataLength.ToString("X2") + "00");
                str.Append(typeValue.ToString("X2"));//mode
                str.Append(KSN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(KSN));
                str.Append(PIN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(PIN));
            }

            command = Common.getByteArray("72490206" + str.ToString());

            str = new StringBuilder();
            // Sent payload is the mode byte, then KSN as length, 00, data (just 00 00 when KSN is
            // null or empty), then PIN as length, 00, data. For example, a 10-byte KSN and an
            // 8-byte PIN give 1 + 2 + 10 + 2 + 8 = 23 bytes. NOT_NEEDED sends the mode byte alone.
            str.Append(typeValue.ToString("X2"));
            if (type != EMV_PIN_MODE.NOT_NEEDED)
            {
                if (KSN == null)
                    str.Append("0000");
                else if (KSN.Length == 0)
                    str.Append("0000");
                else
                    str.Append(KSN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(KSN));

                str.Append(PIN.Length.ToString("X2") + "00" + Common.getHexStringFromBytes(PIN));
            }

            command = Common.getByteArray(str.ToString());
            command = Common.grsiP2Command(0x61, 0x02, command);

            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            // The command is written straight to the port without waiting for a reply, and EMV
            // listening is paused only around the write. SUCCESS therefore means only that the
            // command was written.
            IDTechComm com = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "");
            com.pauseEMVListen();
            com.usb_com_Write(command);
            IDT_Device.sendDataSentCallback(com.getDeviceType(), command, com.IP);
            com.resumeEMVListen();



            return RETURN_CODE.SUCCESS;
        }

        public static RETURN_CODE emv_callbackResponseMSR(byte[] MSR)
        {

            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            StringBuilder tlv = new StringBuilder();

            // The length is split into two bytes written low byte first. For example, a 300-byte
            // MSR gives 2C 01. Lengths above 65535 lose their upper bits.
            int val = MSR.Length;
            byte lMSB = (byte)((val >> 8) & 0xFF);
            byte lLSB = (byte)((val) & 0xFF);

            tlv.Append(lLSB.ToString("X2"));
            tlv.Append(lMSB.ToString("X2"));



            tlv.Append(Common.getHexStringFromBytes(MSR));


            byte[] res = Common.getByteArray("72490306" + tlv.ToString());
            command = Common.grsiP2Command(0x60, 0x11, res);
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;



            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS) return rt;

            rt = RETURN_CODE.SUCCESS;

            // The reply is rebuilt into a frame by Common.makeCommand. In frames longer than 10
            // bytes, a 0x11 at byte 5 is replaced with 0x07 before parseData sees it.
            byte[] sim = Common.makeCommand(returnValue);
            if (sim.Length > 10 && sim[5] == 0x11)
            {
                sim[5] = 0x07;
            }
            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").parseData(sim);

            // After the reply is parsed, a fixed frame is fed to parserEMVCallback.
            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").parserEMVCallback(Common.getByteArray(
                "02150049720110000300000200454e030081231c02000000b21403"
                ));


            return rt;

        }




        /// <summary>
        /// This is the 4th step.  It can be used regardless of personality selected.
        /// </summary>
        /// <param name="updateTLV"> byte[]: tlv containing information from the step before step 3.  Maximum length each tag sent is 248
        ///<br/>For essential tags see Terminal Integration Specification.</param>
        ///<returns> IDTechSDK.RETURN_CODE
        ///<br/> SUCCESS: response received from device.  Response should be parsed.  If the length reported is 4, but the emoah indicates 3 response bytes,
        ///          it is the equivalent of an approval.
        ///<br/> Additional Error Codes: parse common.h for list of available error codes.  Most likely causes are socket connection timeouts/ the wrong binaries being loaded.
        ///<br/>With parameters not in the allowed range, the sdk is designed to substitue defaults.
        ///</returns>
        public static RETURN_CODE emv_authenticateTransaction(byte[] updatedTLV)
        {

            // With auto-authenticate enabled and tags stored, the caller's updatedTLV is ignored
            // and a copy of IDT_Device._autoAuthenticateTags is sent instead.
            if (IDT_Device._autoAuthenticate && IDT_Device._autoAuthenticateTags != null)
            {
                updatedTLV = new byte[IDT_Device._autoAuthenticateTags.Length];
                Array.Copy(IDT_Device._autoAuthenticateTags, updatedTLV, updatedTLV.Length);
            }

            IDTechComm currentCom = IDTechComm.currentComm("");


            if (currentCom != null)
                currentCom.emvEvent = true;


            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            // processingEMV is set before sending and is cleared here only if the send fails.
            IDTechComm comPort = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), "");
            if (comPort != null)
                comPort.processingEMV = true;

            // A null TLV sends the command with an empty payload.
            if (updatedTLV == null)
                updatedTLV = new byte[0];

            IDTechComm.waitForAdditionalData(false, "");

            IDTechComm.possibleResponse("");

            command = Common.grsiP2Command(0x02, 0x10,
                Common.getByteArray(
                    Common.getHexStringFromBytes(updatedTLV)
                    ));
            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            IDTechComm com = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "");
            com.pauseEMVListen();
            IDTechComm.waitForAdditionalData(false, "");

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            if (rt != RETURN_CODE.SUCCESS)
            {
                if (comPort != null)
                    comPort.processingEMV = false;

                Profile.resumeListen(currentCom);
                return rt;
            }
            // emvStart records when the authenticate command passed the transport.
            emvStart = DateTime.Now;
            if (rt == RETURN_CODE.COMMAND_ERR)
                rt = RETURN_CODE.SUCCESS;

            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                // For replies marked 0x33 or 0x34 the status byte is one later. Replies long
                // enough to hold it have their status checked.
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;

                if (returnValue.Length > 11 + check_offset && returnValue[11 + check_offset] != 0x00)
                {

                    IDTechComm.cancelWaitForAdditionalData("");
                    return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);
                }
            }

            if (rt != RETURN_CODE.SUCCESS)
            {
                return rt;
            }

            if (currentCom != null)
                currentCom.emvEvent = true;

            return rt;
        }

        /// <summary>
        /// This is the Step 6/6: the completion of authenticateTransaction Step 5/6.
        /// This completes a transaction, is the final EMV step
        /// </summary>
        /// <param name="commError"> maps to tag 9F5B, true=>error, false=>good</param> 
        /// <param name="authCode"> bytes[](0.. N) authorization code upon response or transaction decline, not required but will be added, max 6</param> 
        /// <param name="iad"> bytes[](0.. N issuer additional data, not required, but typically returned as 8 bytes from the issuer</param>
        /// <param name="tlvScripts"> tlv, 71,72.. or 86 postissuance scripts.
        ///Tag(2bytes) + Length + ( Tag + Length + data )...+ Tag + Length + data
        ///
        ///Refer to the EMV specification for details.
        ///Relevant pages to use in conjunction with EMV specification 4.3:
        ///
        ///pages 523-528, Examples 19.21, 19.22.
        /// </param>
        /// <param name="tlv"> byte[](0 .. N): additional tags, API manual has info in the portion that regards emv 6/6, 
        /// terminal issue scripts:
        /// Formated as a list of bytes, length|tag.  e.g. byte[]=2->01 80.  To use a byte value > 127 (i.e 128), it should be cast as 
        /// (byte)128 (due to sign rules).
        ///
        /// Most likely to use is tag=8D (buildTLV).
        /// 
        /// Set cautiously, not all interchanges support multiple 8D entries.
        /// 
        /// Tag=9F5B is ignored
        /// NOTE: DFEF510101 is an extended version of forceCompleteTransaction on response 1046 to 3046.  Device will not complete the transaction until responding with this TLV tag.//
        ///</param>
        /// <returns> IDTechSDK.RETURN_CODE </returns>
        public static RETURN_CODE emv_completeTransaction(bool commError,
                    byte[] authCode,
                    byte[] iad,
                    byte[] tlvScripts,
                    byte[] tlv)
        {


            byte[] returnValue = new byte[1];
            byte[] command = new byte[1];

            IDTechComm com = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), "");
            if (com != null)
                com.processingEMV = true;

            string commErrorStr = (commError == true ? ("00") : ("01"));//success

            string tlvScriptsString = "";
            string authRespCodeString = "";
            string iadString = "";


            // With commError set, authCode, iad and tlvScripts are all left out, so the payload is
            // the single byte 01.
            if (!commError)
            {
                // The length is one byte. For example, a two-byte authorization code 30 30 becomes
                // 8A 02 30 30.
                if (authCode != null)
                    authRespCodeString = "8A" + authCode.Length.ToString("X2") + Common.getHexStringFromBytes(authCode);

                if (iad != null)
                    iadString = "91" + iad.Length.ToString("X2") + Common.getHexStringFromBytes(iad);


                if (tlvScripts != null)
                    tlvScriptsString = Common.getHexStringFromBytes(tlvScripts);
            }

            string tlvStr = "";

            if (tlv != null)
                tlvStr = Common.getHexStringFromBytes(tlv).ToUpper();

            // DFEF510101 anywhere in tlv sets IDT_Device._bypassCompletion. The hex is upper-cased
            // first, so the match does not depend on the letter case getHexStringFromBytes
            // produces.
            if (tlvStr.Contains("DFEF510101"))
            {
                IDT_Device._bypassCompletion = true;
                tlvStr = tlvStr.Replace("DFEF510101", "");
            }


            // The first payload byte is 01 for a communication error and 00 otherwise.
            commErrorStr = (commError == true ? ("01") : ("00"));
            // Payload order is fixed: the error byte, then the 8A element, then the 91 element,
            // then the scripts exactly as given, then the additional tags.
            returnValue = Common.getByteArray(
                       commErrorStr +
                       authRespCodeString +
                       iadString +
                       tlvScriptsString +
                       tlvStr

                       );
            command = Common.grsiP2Command(0x02, 0x06, returnValue);


            if (command.Length < 2) return RETURN_CODE.INCORRECT_COMMAND_ERR;

            Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").pauseEMVListen();

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref returnValue, true, "");
            IDTechComm comPort = IDTechComm.currentComm("");

            if (rt != RETURN_CODE.SUCCESS)
            {
                if (com != null)
                    com.processingEMV = false;

                Profile.resumeListen(comPort);
                return rt;
            }
            emvStart = DateTime.Now;

            IDTechComm.cancelWaitForAdditionalData("");
            // On SUCCESS the reply is parsed as IDT_DYNAMAX_4102SH_emvUSB data, zeroed, and
            // SUCCESS is returned directly.
            if (rt == RETURN_CODE.SUCCESS)
            {
                if (returnValue != null)
                {
                    (new IDTech_parse()).processReceivedData(IDT_DEVICE_Types.IDT_DYNAMAX_4102SH_emvUSB, returnValue, IDTechComm.currentComm(""));
                    Array.Clear(returnValue, 0, returnValue.Length);
                }

                return RETURN_CODE.SUCCESS;

            }

            if (rt == RETURN_CODE.COMMAND_ERR) //if response: 16 0003 51 0212
                rt = RETURN_CODE.SUCCESS;


            int check_offset = 0;
            if (returnValue.Length > 8)
            {
                if (returnValue[8] == 0x33 || returnValue[8] == 0x34)
                    check_offset = 1;
            }
            if (returnValue[11 + check_offset] != 0x00)
                return Common.getIDGError(returnValue[9], returnValue[11 + check_offset]);

            if (rt != RETURN_CODE.SUCCESS)
            {
                return rt;
            }


            if (comPort != null)
                comPort.emvEvent = true;

            return rt;
        }
    }
}
