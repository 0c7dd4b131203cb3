/*
 * Wraps contactless-reader commands as static methods that each build a request with
 * Common.grsiP2Command from a command byte, a subcommand byte and an optional payload, then send
 * it through IDTechComm.sendCommand. Most replies are read the same way: a single 0x00 byte means
 * timeout, byte 8 decides whether later fields shift by one, a non-zero status at byte 11 plus
 * that shift becomes an error through Common.getIDGError, and any payload starts at byte 14 plus
 * the shift. The transaction start and cancel methods also change shared static state in
 * IDTechComm and IDT_Device (listen timeout, emvEvent, forceOnline, poll and burst modes) and
 * treat a send timeout as an accepted start whose result arrives later. The KIII variants use the
 * separate sendCommandKIII path and reset the USB bus first. Some results are built in two steps,
 * such as the CAPK list, which first reads the RIDs and then asks for each RID's key indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics;
using System.Globalization;
using System.Reflection;

using IDTechSDK;
namespace VendIII_ctls
{
    /// <summary>
    /// A class with no fields. Apart from DLL_Version, each method returns a RETURN_CODE and hands
    /// back any data through ref parameters or an array the caller supplies, so callers should
    /// always check the code before reading that data.
    /// </summary>
    public class IDTech_ctls
    {
        public static string DLL_Version()
        {
            string Name = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string VersionNum = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return String.Format("{0}, Version {1}\r\n", Name, VersionNum);
        }
        /// <summary>
        /// Asks the reader to delete the application entry for one AID, using command 4, subcommand
        /// 4. A null or empty AID is rejected before anything is sent.
        /// </summary>
        public static RETURN_CODE ctls_removeApplicationData(byte[] AID)
        {
            if (AID == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (AID.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            byte[] response = new byte[1];

            byte[] command = new byte[1];
            // The payload is 9F06, then the AID length as two hex digits, then the AID bytes. A
            // 7-byte AID gives 9F 06 07 followed by its seven bytes. The length fits one byte only
            // while the AID is at most 255 bytes.
            command = Common.grsiP2Command(4, 4, Common.getByteArray("9F06" + AID.Length.ToString("X2") + Common.getHexStringFromBytes(AID)));

            // A built command shorter than two bytes is taken as a failed build. Nothing is sent
            // and ERR_OTHER is returned.
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            // response is passed by ref so sendCommand can replace the one-byte placeholder with
            // the full reply frame.
            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // Even when sendCommand reports success, a reply that is just one 0x00 byte is
            // reported as a timeout.
            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            // devoffset is 0 or 1 and is added to every later header index, so it must be settled
            // before the status or payload is read.
            int devoffset = 0;

            // When byte 8 is 0x33 or 0x34, the status, length and payload fields sit one byte
            // later than in other frames.
            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            // Only replies longer than 12 bytes carry a status byte that can be checked. A
            // non-zero status is turned into an error code by getIDGError, together with byte 9 of
            // the reply.
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            // At this point rt can only be DO_SUCCESS, because every other send result has already
            // been returned.
            return rt;
        }
        /// <summary>
        /// Passes the online authorisation result to the reader with command 0x03, subcommand 0x08.
        /// The caller's TLV is sent as given, with no parsing or length check.
        /// </summary>
        public static RETURN_CODE ctls_displayOnlineAuthResult(bool isOK, byte[] TLV)
        {
            byte[] response = new byte[1];

            byte[] command = new byte[1];
            // The first payload byte is 00 when isOK is true and 01 otherwise. For example, isOK
            // false with a two-byte TLV gives a three-byte payload: 01 and then those two bytes.
            command = Common.grsiP2Command(0x03, 0x08, Common.getByteArray((isOK ? "00" : "01") + Common.getHexStringFromBytes(TLV)));

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // A lone 0x00 byte counts as a timeout here, in the same way as in the other setters.
            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            // A non-zero status byte, read after the optional one-byte shift, ends the call with
            // the mapped error.
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            return rt;
        }
        /// <summary>
        /// Deletes one CA public key chosen by a 6-byte identifier, using command 0xD0, subcommand
        /// 4. Each record from ctls_retrieveCAPKList has this same six-byte shape, five RID bytes
        /// and then one index, so a record can be passed straight in.
        /// </summary>
        public static RETURN_CODE ctls_removeCAPK(byte[] capk)
        {
            if (capk == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (capk.Length != 6)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            byte[] response = new byte[1];
            byte[] command = new byte[1];
            // The six identifier bytes are the whole payload and are sent unchanged.
            command = Common.grsiP2Command(0xD0, 4, capk);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // A single zero byte from sendCommand is reported as a timeout.
            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            // The one-byte shift is chosen from byte 8 before the status is read.
            int devoffset = 0;
            
            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            return rt;
        }
        /// <summary>
        /// Clears every CA public key with one command (0xD0, subcommand 5) and no payload, so the
        /// caller does not need to remove keys one at a time with ctls_removeCAPK.
        /// </summary>
        public static RETURN_CODE ctls_removeAllCAPK()
        {
            byte[] response = new byte[] { 0x01 };
            byte[] command = new byte[1];
            command = Common.grsiP2Command(0xD0, 5);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // A lone 0x00 reply byte is reported as a timeout, as in the other calls.
            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;
           
            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            // A non-zero status byte returns the mapped error and not rt.
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }
            return rt;
        }
        /// <summary>
        /// Reads every configuration group (command 0x03, subcommand 0x07). The reply can span up
        /// to twelve frames; each frame's payload is cut out, the payloads are joined, the result
        /// is split into groups by Common.processTLVByFFE4, and each group's unencrypted tags are
        /// re-encoded into one entry of response.
        /// </summary>
        public static RETURN_CODE ctls_getAllConfigurationGroups(ref byte[][] response)
        {
            byte[] result = new byte[1];

            byte[] command = new byte[1];
            command = Common.grsiP2Command(0x03, 0x07);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            // The first frame may take up to 10000 ms. Each later frame read through
            // readAdditionalData gets 1000 ms.
            RETURN_CODE rt = IDTechComm.sendCommand(command, ref result, true, 10000);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }


            if (result.Length == 1 && result[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            // devoffset comes from the first frame only and is then used to strip the header of
            // every later frame as well.
            int devoffset = 0;

            if (result.Length > 8)
            {//vivopay support
                if ((result[8] == (byte)0x33) || result[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((result != null) && (result.Length > 12))
            {
                if (result[11 + devoffset] != 0)
                {
                    return Common.getIDGError(result[9], result[11 + devoffset]);
                }
            }


            // The frame header of 14 bytes plus the shift is dropped, and only the payload is
            // kept.
            byte[] response1 = new byte[result.Length - (14 + devoffset)];
            Array.Copy(result, 14 + devoffset, response1, 0, response1.Length);
            // result is reset to an empty array before each readAdditionalData call. An empty
            // array afterwards therefore means no further frame came, and each later block then
            // does nothing.
            result = new byte[0];
            IDTechComm.readAdditionalData(ref result, 1000);

            // The eleven extra buffers start empty, so frames that never arrive add zero bytes to
            // the joined data.
            byte[] response2 = new byte[0];
            byte[] response3 = new byte[0];
            byte[] response4 = new byte[0];
            byte[] response5 = new byte[0];
            byte[] response6 = new byte[0];
            byte[] response7 = new byte[0];
            byte[] response8 = new byte[0];
            byte[] response9 = new byte[0];
            byte[] response10 = new byte[0];
            byte[] response11 = new byte[0];
            byte[] response12 = new byte[0];

            

            // The same strip-and-read-next step repeats once per frame. With the first frame and
            // response2 to response12, at most twelve frames are collected and any later frame is
            // not read.
            if (result.Length != 0)
            {
                response2 = new byte[result.Length - (14 + devoffset)];
                Array.Copy(result, 14 + devoffset, response2, 0, response2.Length);
                result = new byte[0];
                IDTechComm.readAdditionalData(ref result, 1000);
            }
            
            if (result.Length != 0)
            {
                response3 = new byte[result.Length - (14 + devoffset)];
                Array.Copy(result, 14 + devoffset, response3, 0, response3.Length);
                result = new byte[0];
                IDTechComm.readAdditionalData(ref result, 1000);
            }
            


            
            if (result.Length != 0)
            {
                response4 = new byte[result.Length - (14 + devoffset)];
                Array.Copy(result, 14 + devoffset, response4, 0, response4.Length);
                result = new byte[0];
                IDTechComm.readAdditionalData(ref result, 1000);
            }
            


            
            if (result.Length != 0)
            {
                response5 = new byte[result.Length - (14 + devoffset)];
                Array.Copy(result, 14 + devoffset, response5, 0, response5.Length);
                result = new byte[0];
                IDTechComm.readAdditionalData(ref result, 1000);
            }
            


            
            if (result.Length != 0)
            {
                response6 = new byte[result.Length - (14 + devoffset)];
                Array.Copy(result, 14 + devoffset, response6, 0, response6.Length);
                result = new byte[0];
                IDTechComm.readAdditionalData(ref result, 1000);
            }
            


            
            if (result.Length != 0)
            {
                response7 = new byte[result.Length - (14 + devoffset)];
                Array.Copy(result, 14 + devoffset, response7, 0, response7.Length);
                result = new byte[0];
                IDTechComm.readAdditionalData(ref result, 1000);
            }
            


            
            if (result.Length != 0)
            {
                response8 = new byte[result.Length - (14 + devoffset)];
                Array.Copy(result, 14 + devoffset, response8, 0, response8.Length);
                result = new byte[0];
                IDTechComm.readAdditionalData(ref result, 1000);
            }
            


            
            if (result.Length != 0)
            {
                response9 = new byte[result.Length - (14 + devoffset)];
                Array.Copy(result, 14 + devoffset, response9, 0, response9.Length);
                result = new byte[0];
                IDTechComm.readAdditionalData(ref result, 1000);
            }
            


            
            if (result.Length != 0)
            {
                response10 = new byte[result.Length - (14 + devoffset)];
                Array.Copy(result, 14 + devoffset, response10, 0, response10.Length);
                result = new byte[0];
                IDTechComm.readAdditionalData(ref result, 1000);
            }
            


            
            if (result.Length != 0)
            {
                response11 = new byte[result.Length - (14 + devoffset)];
                Array.Copy(result, 14 + devoffset, response11, 0, response11.Length);
                result = new byte[0];
                IDTechComm.readAdditionalData(ref result, 1000);
            }
            


            
            // The twelfth frame is stripped like the others, but no further read follows it.
            if (result.Length != 0)
            {
                response12 = new byte[result.Length - (14 + devoffset)];
                Array.Copy(result, 14 + devoffset, response12, 0, response12.Length);

            }
            

            
            // The combined buffer is exactly the sum of the twelve payload lengths. For example,
            // payloads of 200, 150 and 0 bytes give a 350-byte buffer.
            byte[] vResponse = new byte[response1.Length
                + response2.Length
                + response3.Length
                + response4.Length
                + response5.Length
                + response6.Length
                + response7.Length
                + response8.Length
                + response9.Length
                + response10.Length
                + response11.Length
                + response12.Length];




            // combinedOffset advances by each payload length, so the payloads sit back to back in
            // frame order with no gaps.
            int combinedOffset = 0;
            Array.Copy(response1, 0, vResponse, combinedOffset, response1.Length);
            combinedOffset += response1.Length;

            Array.Copy(response2, 0, vResponse, combinedOffset, response2.Length);
            combinedOffset += response2.Length;

            Array.Copy(response3, 0, vResponse, combinedOffset, response3.Length);
            combinedOffset += response3.Length;

            Array.Copy(response4, 0, vResponse, combinedOffset, response4.Length);
            combinedOffset += response4.Length;

            Array.Copy(response5, 0, vResponse, combinedOffset, response5.Length);
            combinedOffset += response5.Length;

            Array.Copy(response6, 0, vResponse, combinedOffset, response6.Length);
            combinedOffset += response6.Length;

            Array.Copy(response7, 0, vResponse, combinedOffset, response7.Length);
            combinedOffset += response7.Length;

            Array.Copy(response8, 0, vResponse, combinedOffset, response8.Length);
            combinedOffset += response8.Length;

            Array.Copy(response9, 0, vResponse, combinedOffset, response9.Length);
            combinedOffset += response9.Length;

            Array.Copy(response10, 0, vResponse, combinedOffset, response10.Length);
            combinedOffset += response10.Length;

            Array.Copy(response11, 0, vResponse, combinedOffset, response11.Length);
            combinedOffset += response11.Length;

            Array.Copy(response12, 0, vResponse, combinedOffset, response12.Length);



            // processTLVByFFE4 returns one dictionary per group. Each one is keyed by section
            // name, and the code reads only the "unencrypted" section.
            Dictionary<string, Dictionary<string, string>>[] tagGroups = Common.processTLVByFFE4(vResponse);
            if (tagGroups.Count() > 0)
            {

                // The array gets one slot per group, but configOffset moves only for groups that
                // have an unencrypted section. Groups without one leave null slots at the end of
                // the array.
                response = new byte[tagGroups.Count()][];

                int configOffset = 0;
                foreach (Dictionary<string, Dictionary<string, string>> tags in tagGroups)
                {
                    Dictionary<string, string> unencryptedTags = null;
                    if (tags.TryGetValue("unencrypted", out unencryptedTags))
                    {
                        response[configOffset++] = Common.encodeTags(unencryptedTags);
                    }
                }
            }

            // If no groups are parsed, response is left exactly as the caller passed it.
            return rt;

        }
        /// <summary>
        /// Sends a balance update with command 0x03, subcommand 0x03. authCode, date and time are
        /// each optional; when one is given it must be exactly 6, 3 and 3 bytes long.
        /// </summary>
        public static RETURN_CODE ctls_updateBalance(byte statusCode, byte[] authCode, byte[] date, byte[] time)
        {
            if (authCode != null)
            {
                if (authCode.Length != 6)
                {
                    return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
                }
            }
            if (date != null)
            {
                if (date.Length != 3)
                {
                    return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
                }
            }
            if (time != null)
            {
                if (time.Length != 3)
                {
                    return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
                }
            }

            // The status code is always the first payload byte; for example, 0x01 becomes "01".
            string tlv = Common.getHexStringFromBytes(new byte[] { statusCode });

            if (authCode != null)
            {
                // The optional fields are added in a fixed order: the authCode after E30006, the
                // date after 9A03, and the time after 9F2103. For example, status 0x01 with only
                // time bytes 01 02 03 gives 01 9F 21 03 01 02 03.
                tlv += "E30006" + Common.getHexStringFromBytes(authCode);
            }
            if (date != null)
            {
                tlv += "9A03" + Common.getHexStringFromBytes(date);
            }
            if (time != null)
            {
                tlv += "9F2103" + Common.getHexStringFromBytes(time);
            }

            // The built payload array is also used as the reply buffer, and sendCommand replaces
            // it by ref.
            byte[] response = Common.getByteArray(tlv);

            byte[] command = new byte[1];
            command = Common.grsiP2Command(0x03, 0x03, response);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            // This command waits up to 2000 ms for its reply.
            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true, 2000);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            // Success is returned explicitly once no error status is found in the reply.
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// Takes a non-null, non-empty AID and builds a TLV request from it.
        /// </summary>
        private static RETURN_CODE ctls_retrieveApplicationDataVP8800(byte[] AID, ref byte[] tlv)
        {
            if (AID == null || AID.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            // The length byte starts out as the placeholder 00 and is set on the next line.
            byte[] response = Common.getByteArray("9F0600" + Common.getHexStringFromBytes(AID) + "DFEE4F0101");
            // Byte 2 follows the 9F 06 tag bytes, so it holds the AID length. For example, a
            // 5-byte AID sets it to 0x05.
            response[2] = (byte)AID.Length;

            byte[] command = new byte[1];

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true, 2000);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            tlv = new byte[response.Length - (14 + devoffset)];
            Array.Copy(response, 14 + devoffset, tlv, 0, tlv.Length);

            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }
        /// <summary>
        /// The AID is not sent to the reader. The method asks for all application data with command
        /// 0x03, subcommand 5, the same request ctls_retrieveAIDList uses, and then searches the
        /// groups itself. If nothing matches, it still returns success and leaves tlv as the caller
        /// passed it.
        /// </summary>
        public static RETURN_CODE ctls_retrieveApplicationData(byte[] AID, ref byte[] tlv)
        {
            byte[] response = new byte[1];

            byte[] command = new byte[1];
            command = Common.grsiP2Command(0x03, 5);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            // The full application list may take up to 2000 ms.
            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true, 2000);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            // The payload after the 14-byte header plus the shift is split into groups by FFE4.
            byte[] response1 = new byte[response.Length - (14 + devoffset)];
            Array.Copy(response, 14 + devoffset, response1, 0, response1.Length);
            Dictionary<string, Dictionary<string, string>>[] tagGroups = Common.processTLVByFFE4(response1);


            if (tagGroups.Count() > 0)
            {
                foreach (Dictionary<string, Dictionary<string, string>> tags in tagGroups)
                {
                    Dictionary<string, string> unencryptedTags = null;
                    if (tags.TryGetValue("unencrypted", out unencryptedTags))
                    {
                        string groupID = null;
                        // When a group has FFE7, groups whose value is 2 are skipped. A null value
                        // is treated as "00", and the value is read as hex, so "02" gives 2.
                        if (unencryptedTags.TryGetValue("FFE7", out groupID))
                        {
                            if (groupID == null)
                            {
                                groupID = "00";
                            }
                            if (Convert.ToInt32(groupID, 16) != 2)
                            {
                                string appID = null;
                                if (unencryptedTags.TryGetValue("9F06", out appID))
                                {
                                    // Both AIDs are compared as upper-case hex strings, so the
                                    // letter case of the stored tag does not matter. The first
                                    // matching group wins, and its unencrypted tags are re-encoded
                                    // into tlv.
                                    if (appID.ToUpper().Equals(Common.getHexStringFromBytes(AID).ToUpper()))
                                    {
                                        tlv = Common.encodeTags(unencryptedTags);
                                        return rt;
                                    }
                                }

                            }
                        }
                        else
                        {
                            // Groups without FFE7 are matched on the AID alone, with no group
                            // filter.
                            string appID = null;
                            if (unencryptedTags.TryGetValue("9F06", out appID))
                            {
                                if (appID.ToUpper().Equals(Common.getHexStringFromBytes(AID).ToUpper()))
                                {
                                    tlv = Common.encodeTags(unencryptedTags);
                                    return rt;
                                }
                            }
                        }
                    }
                }
            }

            return rt;
        }
        /// <summary>
        /// Builds a list of AID entries from the same full application dump
        /// ctls_retrieveApplicationData reads. Each kept entry is a small TLV of the group number
        /// and the AID, and the array is trimmed to the entries kept.
        /// </summary>
        public static RETURN_CODE ctls_retrieveAIDList(ref byte[][] response)
        {
            byte[] result = new byte[1];

            byte[] command = new byte[1];
            command = Common.grsiP2Command(0x03, 5);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            // The list request waits up to 2000 ms.
            RETURN_CODE rt = IDTechComm.sendCommand(command, ref result, true, 2000);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }


            if (result.Length == 1 && result[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (result.Length > 8)
            {//vivopay support
                if ((result[8] == (byte)0x33) || result[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((result != null) && (result.Length > 12))
            {
                if (result[11 + devoffset] != 0)
                {
                    return Common.getIDGError(result[9], result[11 + devoffset]);
                }
            }

            // The frame header is cut off, and the rest is grouped by the FFE4 tag.
            byte[] response1 = new byte[result.Length - (14 + devoffset)];
            Array.Copy(result, 14 + devoffset, response1, 0, response1.Length);


            Dictionary<string, Dictionary<string, string>>[] tagGroups = Common.processTLVByFFE4(response1);

            if (tagGroups.Count() > 0)
            {


                // The array is first sized for every group and trimmed after the loop.
                response = new byte[tagGroups.Count()][];

                int configOffset = 0;

                foreach (Dictionary<string, Dictionary<string, string>> tags in tagGroups)
                {
                    Dictionary<string, string> unencryptedTags = null;
                    if (tags.TryGetValue("unencrypted", out unencryptedTags))
                    {
                        string groupID = null;
                        // TryGetValue sets gType to null when FFE6 is absent, replacing the "00"
                        // default. That is why gType is set back to "00" before each parse below.
                        string gType = "00";
                        unencryptedTags.TryGetValue("FFE6", out gType);

                        if (unencryptedTags.TryGetValue("FFE7", out groupID))
                        {
                            if (groupID == null)
                            {
                                groupID = "00";
                            }
                            // FFE7 is read as hex; for example, "01" gives 1.
                            int groupIDInt = Convert.ToInt32(groupID, 16);

                            if (gType == null)
                            {
                                gType = "00";
                            }
                            int gTypeInt = Convert.ToInt32(gType, 16);

                            
                            // In the FFE7 branch, only group 1 is kept, and only when its FFE6
                            // value is not 128 (0x80).
                            if (groupIDInt == 1 && gTypeInt != 128)
                            {
                                string appID = null;
                                if (unencryptedTags.TryGetValue("9F06", out appID))
                                {
                                    // groupID is reused here to hold the FFE4 value that is
                                    // written into the entry.
                                    unencryptedTags.TryGetValue("FFE4", out groupID);
                                    // The entry bytes are FF E4 01, then the group byte, then 9F
                                    // 06 with a placeholder length, then the AID bytes.
                                    byte[] aid = Common.getByteArray("FFE401" + groupID + "9F0600" + appID);
                                    // Index 6 is the placeholder length byte, set from the hex AID
                                    // length. A 14-character AID string gives 7.
                                    aid[6] = (byte)(appID.Length / 2);
                                    response[configOffset++] = aid;
                                }
                            }
                        }
                        else
                        {
                            // Groups without FFE7 are kept whenever they have 9F06 and FFE6 is not
                            // 128, whatever their group number.
                            string appID = null;
                            if (gType == null)
                            {
                                gType = "00";
                            }
                            int gTypeInt = Convert.ToInt32(gType, 16);

                            if (unencryptedTags.TryGetValue("9F06", out appID) && gTypeInt != 128)
                            {
                                unencryptedTags.TryGetValue("FFE4", out groupID);
                                byte[] aid = Common.getByteArray("FFE401" + groupID + "9F0600" + appID);
                                aid[6] = (byte)(appID.Length / 2);
                                response[configOffset++] = aid;
                                
                            }
                        }
                    }
                }


                // The result is copied down to the kept entries so no null slots are returned. For
                // example, five groups with three kept give an array of length 3.
                byte[][] temp = new byte[configOffset][];

                for (int d = 0; d < configOffset; d++)
                {
                    temp[d] = response[d];
                }

                response = new byte[configOffset][];

                for (int d = 0; d < configOffset; d++)
                {
                    response[d] = temp[d];
                }

            }

            // When no groups are parsed, the caller's array is left unchanged.
            return rt;
        }
        /// <summary>
        /// Stores one application's TLV with command 4, subcommand 2. Only a null or empty TLV is
        /// rejected; the contents are not parsed.
        /// </summary>
        public static RETURN_CODE ctls_setApplicationData(byte[] tlv)
        {
            if (tlv == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (tlv.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            byte[] response = new byte[1];

            byte[] command = new byte[1];
            // The hex round trip only produces a byte-for-byte copy of tlv for the payload.
            command = Common.grsiP2Command(4, 2, Common.getByteArray(Common.getHexStringFromBytes(tlv)));

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            // This write waits up to 5000 ms.
            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true, 5000);
            
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            return rt;
        }
        /// <summary>
        /// Stores a configuration group's TLV with command 4, subcommand 3. It works like
        /// ctls_setApplicationData, including the 5000 ms wait.
        /// </summary>
        public static RETURN_CODE ctls_setConfigurationGroup(byte[] tlv)
        {
            if (tlv == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (tlv.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            byte[] response = new byte[1];

            byte[] command = new byte[1];
            command = Common.grsiP2Command(4, 3, Common.getByteArray(Common.getHexStringFromBytes(tlv)));

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true, 5000);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }
            return rt;
        }
        /// <summary>
        /// Writes terminal data with command 4, subcommand 0. The TLV is parsed first only to
        /// reject input that gives no tags; the caller's original bytes are then sent as the
        /// payload.
        /// </summary>
        public static RETURN_CODE ctls_setTerminalData(byte[] tlv)
        {
            if (tlv == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (tlv.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            byte[] response = new byte[1];


            byte[] command = new byte[1];
            // A null or empty tag map means the bytes do not form usable TLV, and nothing is sent.
            Dictionary<string, string> tags = Common.processTLVUnencrypted(tlv, false);
            if (tags == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (tags.Count == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            command = Common.grsiP2Command(4, 0, tlv);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            return rt;
        }
        /// <summary>
        /// Loads a CA public key with command 0xD0, subcommand 3. At least 34 bytes are required,
        /// because bytes 32 and 33 are swapped before sending.
        /// </summary>
        public static RETURN_CODE ctls_setCAPK(byte[] key)
        {
            if (key == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (key.Length < 34)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            byte[] response = new byte[1];

            byte[] command = new byte[1];
            // The swap is made in the caller's own array, which stays swapped after the call.
            // Passing the same array to a second call would send the bytes in their first order
            // again.
            byte t = key[33];
            key[33] = key[32];
            key[32] = t;

            command = Common.grsiP2Command(0xd0, 3, key);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }


            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            return rt;
        }
        /// <summary>
        /// Reads one CA public key by its 6-byte identifier with command 0xD0, subcommand 1, and
        /// returns the reply payload in key.
        /// </summary>
        public static RETURN_CODE ctls_retrieveCAPK(byte[] capk, ref byte[] key)
        {
            if (capk == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (capk.Length != 6)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            byte[] response = new byte[1];
            byte[] command = new byte[1];
            command = Common.grsiP2Command(0xD0, 1, capk);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            // key is the whole payload after the header and its shift.
            key = new byte[response.Length - (14 + devoffset)];
            Array.Copy(response, 14 + devoffset, key, 0, key.Length);

            // Bytes 26 and 27 of the returned key are swapped before it is handed back.
            byte t = key[26];
            key[26] = key[27];
            key[27] = t;

            return rt;
        }
        /// <summary>
        /// Asks for the key indexes stored under one 5-byte RID, using command 0xD0, subcommand 7.
        /// indexes is replaced only on the success path.
        /// </summary>
        private static RETURN_CODE ctls_retrieveCAPKRIDIndexes(byte[] RID, ref byte[] indexes)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];

            if (RID == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (RID.Length != 5)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            command = Common.grsiP2Command(0xD0, 7, RID);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            // A reply of 19 bytes or fewer has no indexes, so an empty array is returned.
            if (response.Length > 19)
            {
                // The big-endian length field counts the five RID bytes that come before the
                // indexes, so 5 is subtracted. For example, length bytes 00 08 give 3 indexes,
                // read from byte 19 plus the shift.
                int indexCount = response[12 + devoffset] * 256 + response[13 + devoffset] - 5;
                // A negative count, or one longer than the bytes actually received, is reported as
                // ERR_OTHER and nothing is copied.
                if (indexCount < 0 || indexCount > response.Length - (19 + devoffset))
                {
                    return RETURN_CODE.RETURN_CODE_ERR_OTHER;
                }
                indexes = new byte[indexCount];
                for (int d = 0; d < indexes.Length; d++)
                {
                    indexes[d] = response[d + 14 + devoffset + 5];
                }
            }
            else
            {
                indexes = new byte[0];
            }

            return rt;
        }

        /// <summary>
        /// Reads the RIDs of all stored CA keys with command 0xD0, subcommand 6.
        /// ctls_retrieveCAPKList reads the returned payload five bytes at a time.
        /// </summary>
        private static RETURN_CODE ctls_retrieveCAPKRIDList(ref byte[] keys)
        {
            byte[] response = new byte[] { 0x01 };
            byte[] command = new byte[1];
            command = Common.grsiP2Command(0xD0, 6);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            // The payload after the header is the concatenated RID list.
            keys = new byte[response.Length - (14 + devoffset)];
            Array.Copy(response, 14 + devoffset, keys, 0, keys.Length);

            return rt;
        }

        /// <summary>
        /// Builds the full list of stored key identifiers as six-byte records: five RID bytes and
        /// then one key index. It first reads the RID list, then queries each RID's indexes.
        /// </summary>
        public static RETURN_CODE ctls_retrieveCAPKList(ref byte[] keys)
        {
            byte[] ridList = null;

            RETURN_CODE rt = ctls_retrieveCAPKRIDList(ref ridList);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // The 1000-byte buffer holds at most 166 complete six-byte records.
            byte[] records = new byte[1000];
            int recordOffset = 0;
            for (int d = 0; d < ridList.Length; d += 5)
            {
                byte[] rid = { ridList[d], ridList[d + 1], ridList[d + 2], ridList[d + 3], ridList[d + 4] };
                byte[] ridIndexes = null;
                // Waits 700 ms before each per-RID query, so a list of n RIDs takes at least n
                // times 700 ms.
                Common.pause(700);
                rt = ctls_retrieveCAPKRIDIndexes(rid, ref ridIndexes);
                // If one RID query fails, the whole call ends with that error and no partial list
                // is returned.
                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    return rt;
                }

                // One record is written per index. For example, a RID with indexes 01 and 05 gives
                // two records, the RID followed by 01 and the RID followed by 05.
                for (int e = 0; e < ridIndexes.Length; e++)
                {
                    records[recordOffset++] = rid[0];
                    records[recordOffset++] = rid[1];
                    records[recordOffset++] = rid[2];
                    records[recordOffset++] = rid[3];
                    records[recordOffset++] = rid[4];
                    records[recordOffset++] = ridIndexes[e];
                }

            }

            // Only the part of the buffer that was filled is copied out.
            keys = new byte[recordOffset];
            for (int d = 0; d < keys.Length; d++)
            {
                keys[d] = records[d];
            }

            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// Deletes a configuration group with command 4, subcommand 5. The payload is FF E4 01 and
        /// then the group number as one byte; group 3 gives FF E4 01 03. Group numbers from 0 to
        /// 255 fit that one byte.
        /// </summary>
        public static RETURN_CODE ctls_removeConfigurationGroup(int group)
        {
            byte[] response = new byte[1];

            byte[] command = new byte[1];
            command = Common.grsiP2Command(4, 5, Common.getByteArray("FFE401" + group.ToString("X2")));

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }


            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            return rt;
        }
        /// <summary>
        /// Resets a configuration group with command 0x04, subcommand 0x06, using the same FF E4 01
        /// group payload as ctls_removeConfigurationGroup.
        /// </summary>
        public static RETURN_CODE ctls_resetConfigurationGroup(int group)
        {
            byte[] response = new byte[1];

            byte[] command = new byte[1];
            command = Common.grsiP2Command(0x04, 0x06, Common.getByteArray("FFE401" + group.ToString("X2")));
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }


            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }
            return rt;
        }
        /// <summary>
        /// Sends a 16-byte key with command 0x2C, subcommand 0x42. Any other length, or null, is
        /// rejected before sending.
        /// </summary>
        public static RETURN_CODE fls_authentication(byte[] key)
        {

            byte[] response = new byte[1];


            byte[] command = new byte[1];
            if (key == null || key.Length != 16)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            command = Common.grsiP2Command(0x2C, 0x42, key);
            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            return rt;
        }
        /// <summary>
        /// Reads the listed blocks with command 0x2C, subcommand 0x43 and returns the reply payload
        /// in blocks. For example, blocks {4, 5} give the payload 02 00 04 05.
        /// </summary>
        public static RETURN_CODE fls_readWithMac(byte[] blockList, ref byte[] blocks)
        {

            byte[] response = new byte[blockList.Length + 2];
            byte[] command = new byte[1];
            // The block count, a reserved byte, then the block numbers.
            response[0] = (byte)blockList.Length;
            Array.Copy(blockList, 0, response, 2, blockList.Length);
            command = Common.grsiP2Command(0x2C, 0x43, response);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            // The request payload array is also used as the reply buffer and is replaced by
            // sendCommand.
            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }
            // The blocks read and their MAC follow the header.
            blocks = new byte[response.Length - (14 + devoffset)];
            Array.Copy(response, 14 + devoffset, blocks, 0, blocks.Length);

            return rt;
        }

        /// <summary>
        /// Writes one block with command 0x2C, subcommand 0x44, using the block number followed by
        /// the data as payload. response is a caller-owned output array, not a ref, so its length
        /// limits what is returned.
        /// </summary>
        public static RETURN_CODE fls_writeWithMac(byte blockNum, byte[] blockData, byte[] response)
        {

            byte[] command = new byte[1];
            byte[] reply = new byte[1];
            command = Common.grsiP2Command(0x2C, 0x44, Common.getByteArray(blockNum.ToString("X2") + Common.getHexStringFromBytes(blockData)));

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref reply, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (reply.Length == 1 && reply[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (reply.Length > 8)
            {//vivopay support
                if ((reply[8] == (byte)0x33) || reply[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((reply != null) && (reply.Length > 12))
            {
                if (reply[11 + devoffset] != 0)
                {
                    return Common.getIDGError(reply[9], reply[11 + devoffset]);
                }
            }
            // The MAC the card gave for the written block goes to the caller's array.
            if (response != null)
            {
                // At most the shorter of the caller's array and the reply payload is copied. For
                // example, a 4-byte array and an 8-byte payload receive the first 4 bytes. A null
                // array receives nothing.
                Array.Copy(reply, 14 + devoffset, response, 0, Math.Min(response.Length, reply.Length - (14 + devoffset)));
            }

            return rt;
        }

        /// <summary>
        /// Sends a block read request with command 0x2C, subcommand 0x45. Only the status is
        /// checked, and no block data is returned to the caller.
        /// </summary>
        public static RETURN_CODE fls_read(byte[] blockList)
        {

            byte[] response = new byte[1];
            byte[] command = new byte[1];
            // Each block number is prefixed with 0x80 after a fixed header and a count byte. For
            // example, blocks {1, 2} add 02, 80 01 and 80 02.
            command = Common.grsiP2Command(0x2C, 0x45, Common.getByteArray("06010B00" + blockList.Length.ToString("X2") + string.Concat(blockList.Select(b => "80" + b.ToString("X2")))));

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            return rt;
        }

        /// <summary>
        /// Uses the same command and subcommand as fls_read, with a different fixed header. The
        /// same 0x80-prefixed block list is followed by the block data.
        /// </summary>
        public static RETURN_CODE fls_write(byte[] blockList, byte[] blockData)
        {

            byte[] response = new byte[1];
            byte[] command = new byte[1];
            command = Common.grsiP2Command(0x2C, 0x45, Common.getByteArray("08010900" + blockList.Length.ToString("X2") + string.Concat(blockList.Select(b => "80" + b.ToString("X2"))) + Common.getHexStringFromBytes(blockData)));

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            return rt;
        }
        /// <summary>
        /// Reads one configuration group with command 0x03, subcommand 6, using the same FF E4 01
        /// group payload as the remove and reset calls. tlv receives exactly the number of bytes
        /// given by the reply's length field.
        /// </summary>
        public static RETURN_CODE ctls_getConfigurationGroup(int group, ref byte[] tlv)
        {
            byte[] response = new byte[1];

            byte[] command = new byte[1];
            command = Common.grsiP2Command(0x03, 6, Common.getByteArray("FFE401" + group.ToString("X2")));
            int dataLength;

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }


            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if ((response != null) && (response.Length > 12))
            {
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }
            }

            // A reply too short to hold the header is ERR_OTHER, not a timeout.
            if (response.Length < 14 + devoffset)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
            // The length is big-endian in bytes 12 and 13 plus the shift. For example, 01 2C gives
            // 300.
            dataLength = response[13 + devoffset] + response[12 + devoffset] * 256;
            // A length larger than the bytes actually received is rejected so the copy cannot read
            // past the reply.
            if (dataLength > response.Length - (14 + devoffset))
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            tlv = new byte[dataLength];
            Array.Copy(response, 14 + devoffset, tlv, 0, tlv.Length);

            return rt;
        }
        /// <summary>
        /// Reads all terminal data with command 0x03, subcommand 2. Unlike the other calls, the
        /// length is checked before the status, so a short reply gives ERR_OTHER before any status
        /// is read.
        /// </summary>
        public static RETURN_CODE ctls_retrieveTerminalData(ref byte[] tlv)
        {
            byte[] response = new byte[1];
            byte[] command = new byte[1];
            command = Common.grsiP2Command(0x03, 2);

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (response.Length == 1 && response[0] == (byte)0x00)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }


            int devoffset = 0;

            if (response.Length > 8)
            {//vivopay support
                if ((response[8] == (byte)0x33) || response[8] == (byte)0x34)
                {
                    devoffset = 1;
                }
            }
            if (response.Length < 14 + devoffset)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }
                if (response[11 + devoffset] != 0)
                {
                    return Common.getIDGError(response[9], response[11 + devoffset]);
                }

            // The big-endian length field decides how much of the payload goes into tlv.
            int dataLength = response[13 + devoffset] + response[12 + devoffset] * 256;
            if (dataLength > response.Length - (14 + devoffset))
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            tlv = new byte[dataLength];
            Array.Copy(response, 14 + devoffset, tlv, 0, tlv.Length);

            return rt;
        }


        /// <summary>
        /// Sends a fixed six-byte frame directly, without grsiP2Command. The last byte is 01 to
        /// enable and 00 to disable, and the reply is judged by its first byte, not by the usual
        /// header.
        /// </summary>
        public static RETURN_CODE ctls_enableL2Application(bool enable)
        {
            byte[] command = new byte[1];


            byte[] response = new byte[1];
            command = new byte[] { 0x72, 0x53, 0x01, 0x2A, 0x01, (byte)(enable ? 0x01 : 0x00) };

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(command, ref response, true);


            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }



            // Any first byte other than 0x06 is a failure. 0x15 frames carry an error code, and
            // everything else gives FAILED.
            if (response[0] != (byte)0x06)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == (byte)0x15)
                {
                    // Three- and six-byte replies carry a 16-bit code in bytes 1 and 2. For
                    // example, 15 12 34 gives code 0x1234.
                    return (RETURN_CODE)((response[1] << 8) + (response[2]));
                }
                if (response.Length == 2 && response[0] == 0x15)
                {
                    // A two-byte reply is mapped into the 0xBB00 range. For example, 15 05 gives
                    // 0xBB05.
                    return (RETURN_CODE)(0xBB00 + (response[1]));
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }
            return rt;
        }
        /// <summary>
        /// Starts a contactless read with command 0x02, subcommand 0x01. The send is expected to
        /// time out while the card result comes later, so ERR_TIMEDOUT here counts as success. The
        /// shared static state is updated before sending.
        /// </summary>
        public static RETURN_CODE ctls_activateTransaction(int timeout, byte[] tags, bool forceOnline, bool isFastEMV = false)
        {
            // The timeout is in seconds and is sent as a single byte, so only 1 to 255 is
            // accepted.
            if (timeout < 1 || timeout > 255)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            IDTechComm.setFastEMV(isFastEMV);
            IDTechComm comm = IDTechComm.currentComm();


            byte[] response = new byte[1];

            byte[] command = new byte[1];
            bool force = false;
            // The listen timeout is one second shorter than the reader's timeout. For example, 30
            // seconds gives 29000 ms.
            IDTechComm.setListenTimeout((timeout - 1) * 1000);
            // forceOnline reaches the device only through this static field; it is never put in
            // the command payload.
            IDT_Device._forceOnline = forceOnline;
            IDT_Device._timeout = timeout;

            if (tags == null)
            {
                tags = new byte[0];
            }
            // Null tags become an empty array. The tags are then parsed and re-encoded, so only
            // tags the parser accepts are sent.
            Dictionary<string, string> tagDescriptors = Common.processTLVUnencrypted(tags, false);

            IDTechComm icomm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());

            // When the active profile is in burst or auto-poll mode, the device is switched to
            // burst mode 0x00 or poll mode 0x01 first, with bypassCheck set before each change.
            if (icomm != null)
            {
                if (icomm.burstMode)
                {
                    IDT_Device.bypassCheck = true;
                    IDT_Device.sharedController.device_setBurstMode((byte)0x00);
                }
                if (icomm.autoPoll)
                {
                    IDT_Device.bypassCheck = true;
                    IDT_Device.sharedController.device_setPollMode((byte)0x01);
                }
            }



            // possibleResponse is called before the command goes out.
            IDTechComm.possibleResponse();

            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            // The payload is the timeout as one hex byte, then the encoded tags. For example, 30
            // seconds becomes 1E.
            command = Common.grsiP2Command(0x02, 0x01, Common.getByteArray(timeout.ToString("X2") + Common.getHexStringFromBytes(Common.encodeTags(tagDescriptors))));

                if (command.Length < 2)
                {
                    return RETURN_CODE.RETURN_CODE_ERR_OTHER;
                }

            // Waits only 500 ms, which is much shorter than the transaction, so a running
            // transaction normally shows up as ERR_TIMEDOUT.
            rt = IDTechComm.sendCommand(command, ref response, force, 500);
                if (rt == RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT) { //Async command
                    rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                } else {
                    // Where the error status sits depends on byte 8: byte 11 in 0x32 frames and
                    // byte 12 in 0x33 or 0x34 frames, the same one-byte shift used elsewhere.
                    if ((response.Length > 11) && response[11] != 0 && response[8] == 0x32) {
                        // The wait for later data is cancelled before an error is returned, so no
                        // transaction data is expected after a rejected start.
                        IDTechComm.cancelWaitForAdditionalData();
                        return Common.getIDGError(response[9], response[11]);
                    }
                    if ((response.Length > 12) && response[12] != 0) {
                        if (response[8] == 0x33 || response[8] == 0x34) {
                            IDTechComm.cancelWaitForAdditionalData();
                            return Common.getIDGError(response[9], response[12]);
                        }
                    }
                }

                if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                    return rt;
                }

            // emvEvent is set only after the start has been accepted or has timed out as expected.
            if (comm != null)
            {
                comm.emvEvent = true;
            }

                return rt;
        }
        /// <summary>
        /// Starts a transaction through the KIII send path. The timeout argument is replaced by 200
        /// (sent as C8), and the caller's tags are sent as given without parsing. None of the
        /// shared timeout or forceOnline state is changed here.
        /// </summary>
        public static RETURN_CODE ctls_activateTransactionKIII(int timeout, byte[] tags, bool forceOnline)
        {

            byte[] response = new byte[1];
            byte[] command = new byte[1];
            bool force = false;
            timeout = 200;

            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            command = Common.grsiP2Command(0x02, 0x01, Common.getByteArray(timeout.ToString("X2") + Common.getHexStringFromBytes(tags)));

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }



            // The USB bus is reset before each KIII start command is sent.
            IDTechComm.forceResetUSBBusKIII();
            // As in the main path, a 500 ms timeout means the transaction is running, and an error
            // status ends the wait for more data.
            rt = IDTechComm.sendCommandKIII(command, ref response, force, 500);
            if (rt == RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT)
            { //Async command
                rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            else
            {
                if ((response.Length > 11) && response[11] != 0 && response[8] == 0x32)
                {
                    IDTechComm.cancelWaitForAdditionalDataKIII();
                    return Common.getIDGError(response[9], response[11]);
                }
                if ((response.Length > 12) && response[12] != 0)
                {
                    if (response[8] == 0x33 || response[8] == 0x34)
                    {
                        IDTechComm.cancelWaitForAdditionalDataKIII();
                        return Common.getIDGError(response[9], response[12]);
                    }
                }
            }

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            return rt;
        }

        /// <summary>
        /// Starts a transaction with amounts and a type. 9F02, 9F03 and 9C are added only when the
        /// caller's tags do not already hold them, and the rest follows ctls_activateTransaction.
        /// </summary>
        public static RETURN_CODE ctls_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline, bool isFastEMV = false)
        {

            // Amounts must be between 0 and 9999999999.99999, and the timeout between 1 and 255
            // seconds, before any state is changed.
            if (amount < 0.0 || amount > 9999999999.99999)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (amtOther < 0.0 || amtOther > 9999999999.99999)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (timeout < 1 || timeout > 255)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            IDTechComm.setFastEMV(isFastEMV);
            IDTechComm comm = IDTechComm.currentComm();

            byte[] response = new byte[1];

            byte[] command = new byte[1];
            bool force = false;
            IDTechComm.setListenTimeout((timeout - 1) * 1000);
            IDT_Device._forceOnline = forceOnline;
            IDT_Device._timeout = timeout;

            if (tags == null)
            {
                tags = new byte[0];
            }
            Dictionary<string, string> tagDescriptors = Common.processTLVUnencrypted(tags, false);

            //Handle Amount

            string desc;
            // A 9F02 already in the caller's tags wins, and amount is then ignored.
            if (!tagDescriptors.TryGetValue("9F02", out desc)) {
                //Format Amount
                char[] exponentChars = new char[exponent];
                // The invariant culture keeps '.' as the decimal separator whatever the machine's
                // locale.
                string[] splitAmnt = amount.ToString(CultureInfo.InvariantCulture).Split('.');
                char[] afterAmnt = new char[0];
                if (splitAmnt.Length == 2) {
                    afterAmnt = splitAmnt[1].ToCharArray();
                }
                char[] beforeAmnt = splitAmnt[0].ToCharArray();
                for (int l = 0; l < exponent; l++) {
                    exponentChars[l] = '0';
                }
                int lCount = exponentChars.Length;
                // Fraction digits beyond the exponent are dropped, not rounded. For example, 1.239
                // with exponent 2 becomes 123.
                if (afterAmnt.Length < lCount) {
                    lCount = afterAmnt.Length;
                }
                for (int l = 0; l < lCount; l++) {
                    exponentChars[l] = afterAmnt[l];
                }
                char[] chars = new char[12];
                for (int l = 0; l < chars.Length; l++) {
                    chars[l] = '0';
                }
                int i = 0;
                // The integer digits are right-aligned in front of the exponent digits. For
                // example, 12.5 with exponent 2 gives integer digits 12 and fraction digits 50, so
                // the result is "000000001250".
                int offset = 12 - beforeAmnt.Length - exponentChars.Length;
                while (i < beforeAmnt.Length) {
                    chars[offset++] = beforeAmnt[i++];
                }
                i = 0;
                offset = 12 - exponentChars.Length;
                while (i < exponentChars.Length) {
                    chars[offset++] = exponentChars[i++];
                }
                tagDescriptors.Add("9F02", new string(chars));
            }

            //Handle Amount Other
            if (!tagDescriptors.TryGetValue("9F03", out desc)) {
                //Format Amount Other
                char[] exponentChars = new char[exponent];
                // The second amount is formatted the same way into 9F03; for example, 0 gives
                // "000000000000".
                string[] splitAmnt = amtOther.ToString(CultureInfo.InvariantCulture).Split('.');
                char[] afterAmnt = new char[0];
                if (splitAmnt.Length == 2) {
                    afterAmnt = splitAmnt[1].ToCharArray();
                }
                char[] beforeAmnt = splitAmnt[0].ToCharArray();
                for (int l = 0; l < exponent; l++) {
                    exponentChars[l] = '0';
                }
                int lCount = exponentChars.Length;
                if (afterAmnt.Length < lCount) {
                    lCount = afterAmnt.Length;
                }
                for (int l = 0; l < lCount; l++) {
                    exponentChars[l] = afterAmnt[l];
                }
                char[] chars = new char[12];
                for (int l = 0; l < chars.Length; l++) {
                    chars[l] = '0';
                }
                int i = 0;
                int offset = 12 - beforeAmnt.Length - exponentChars.Length;
                while (i < beforeAmnt.Length) {
                    chars[offset++] = beforeAmnt[i++];
                }
                i = 0;
                offset = 12 - exponentChars.Length;
                while (i < exponentChars.Length) {
                    chars[offset++] = exponentChars[i++];
                }

                tagDescriptors.Add("9F03", new string(chars));
            }

            //Handle Type
            if (!tagDescriptors.TryGetValue("9C", out desc))
            {
                // The type becomes two hex digits; for example, 32 gives "20".
                tagDescriptors.Add("9C", type.ToString("X2"));
            }

            Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());


            IDTechComm.possibleResponse();


            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            command = Common.grsiP2Command(0x02, 0x01, Common.getByteArray(timeout.ToString("X2") + Common.getHexStringFromBytes(Common.encodeTags(tagDescriptors))));

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

            // emvEvent is set before sending, and each failure path below clears it again. It
            // therefore stays true only when the start is accepted.
            if (comm != null)
            {
                comm.emvEvent = true;
            }

            // A 500 ms wait that ends in ERR_TIMEDOUT is the normal sign that the transaction is
            // now running.
            rt = IDTechComm.sendCommand(command, ref response, force, 500);
            if (rt == RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT)
            { //Async command
                rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            else
            {
                if ((response.Length > 11) && response[11] != 0 && response[8] == 0x32)
                {
                    if (comm != null)
                    {
                        comm.emvEvent = false;
                    }

                    // The pending wait for transaction data is dropped before the error is
                    // returned.
                    IDTechComm.cancelWaitForAdditionalData();

                    return Common.getIDGError(response[9], response[11]);
                }
                if ((response.Length > 12) && response[12] != 0)
                {
                    if (response[8] == 0x33 || response[8] == 0x34)
                    {
                        if (comm != null)
                        {
                            comm.emvEvent = false;
                        }

                        IDTechComm.cancelWaitForAdditionalData();
                        return Common.getIDGError(response[9], response[12]);
                    }
                }
            }

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                if (comm != null)
                {
                    comm.emvEvent = false;
                }

                return rt;
            }

            if (comm != null)
            {
                comm.emvEvent = true;
            }

            return rt;
        }
        /// <summary>
        /// Starts a transaction through the KIII path. The timeout is replaced by 200, and unlike
        /// ctls_startTransaction, the amounts and type always overwrite any 9F02, 9F03 or 9C in the
        /// caller's tags.
        /// </summary>
        public static RETURN_CODE ctls_startTransactionKIII(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline)
        {

            byte[] response = new byte[1];
            byte[] command = new byte[1];
            bool force = false;
            timeout = 200;

            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            // The amounts, in units of the exponent, and the type go in as 9F02, 9F03 and 9C
            // beside the caller's tags.
            Dictionary<string, string> tagDescriptors = Common.processTLVUnencrypted(tags, false);
            // The amount is scaled by 10 to the exponent and rounded to a 12-digit integer. For
            // example, 12.5 with exponent 2 gives "000000001250", and 1.239 gives 123.9, which
            // rounds to 124.
            tagDescriptors["9F02"] = ((long)Math.Round(amount * Math.Pow(10, exponent))).ToString("D12");
            tagDescriptors["9F03"] = ((long)Math.Round(amtOther * Math.Pow(10, exponent))).ToString("D12");
            tagDescriptors["9C"] = type.ToString("X2");
            command = Common.grsiP2Command(0x02, 0x01, Common.getByteArray(timeout.ToString("X2") + Common.getHexStringFromBytes(Common.encodeTags(tagDescriptors))));

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }


            // The USB bus is reset first, as in the other KIII start.
            IDTechComm.forceResetUSBBusKIII();
            rt = IDTechComm.sendCommandKIII(command, ref response, force, 500);
            if (rt == RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT)
            { //Async command
                rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            else
            {
                if ((response.Length > 11) && response[11] != 0 && response[8] == 0x32)
                {
                    IDTechComm.cancelWaitForAdditionalDataKIII();
                    return Common.getIDGError(response[9], response[11]);
                }
                if ((response.Length > 12) && response[12] != 0)
                {
                    if (response[8] == 0x33 || response[8] == 0x34)
                    {
                        IDTechComm.cancelWaitForAdditionalDataKIII();
                        return Common.getIDGError(response[9], response[12]);
                    }
                }
            }

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            return rt;

        }
        /// <summary>
        /// Cancels a running transaction. It first calls transactionCancel and clears emvEvent,
        /// then pauses listening on the current connection before sending command 5, subcommand 1.
        /// </summary>
        public static RETURN_CODE ctls_cancelTransaction()
        {
            IDTechComm.transactionCancel();
            IDTechComm comm = IDTechComm.currentComm();

            if (comm != null)
            {
                if (comm.emvEvent)
                {
                    comm.emvEvent = false;
                }
            }

            // Listening is paused here, and the send, error and normal paths after it each call
            // resumeListen before returning.
            Profile.pauseListen(comm);

            byte[] response = new byte[1];

            byte[] command = new byte[1];
            bool force = false;
            command = Common.grsiP2Command(5, 1);

            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            if (command.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_OTHER;
            }

                // The send result is discarded, so the cancel counts as successful unless the
                // reply itself carries an error status.
                rt = IDTechComm.sendCommand(command, ref response, force, 500);
            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                // Error statuses are found the same way as in the start calls: byte 11 in 0x32
                // frames and byte 12 in 0x33 or 0x34 frames.
                if ((response.Length > 11) && response[11] != 0 && response[8] == 0x32)
                {
                    Profile.resumeListen(comm);
                    IDTechComm.cancelWaitForAdditionalData();
                    return Common.getIDGError(response[9], response[11]);
                }
                if ((response.Length > 12) && response[12] != 0)
                {
                    if (response[8] == 0x33 || response[8] == 0x34)
                    {
                        Profile.resumeListen(comm);
                        IDTechComm.cancelWaitForAdditionalData();
                        return Common.getIDGError(response[9], response[12]);
                    }
                }

            // The TransactionCancelled callback is sent before listening resumes.
            IDT_Device.sendCallback(DeviceState.TransactionCancelled, null, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS);

            Profile.resumeListen(comm);

            return rt;
        }
        /// <summary>
        /// Cancels through the KIII path. emvEvent is cleared, but there is no pause or resume and
        /// no callback.
        /// </summary>
        public static RETURN_CODE ctls_cancelTransactionKIII()
        {
            IDTechComm comm = IDTechComm.currentComm();
            IDTechComm.transactionCancelKIII();
            if (comm != null)
            {
                if (comm.emvEvent)
                {
                    comm.emvEvent = false;
                }
            }

            byte[] response = new byte[1];

            byte[] command = new byte[1];
            bool force = false;

            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            command = Common.grsiP2Command(0x05, 0x01);

                if (command.Length < 2)
                {
                    return RETURN_CODE.RETURN_CODE_ERR_OTHER;
                }

                rt = IDTechComm.sendCommandKIII(command, ref response, force, 1000);
                if (rt == RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT)
                {
                    // On a timeout the cancel is sent once more, with another 1000 ms wait, and
                    // the second result is returned.
                    rt = IDTechComm.sendCommandKIII(command, ref response, force, 1000);
                }


            return rt;
        }
    }
}
