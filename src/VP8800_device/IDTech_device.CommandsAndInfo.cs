/*
 * Builds vendor command frames, sends them through the static IDTechComm link and turns each reply
 * into a RETURN_CODE plus optional payload. Three reply shapes are handled: a short reply led by
 * ACK 0x06 or NAK 0x15, where a NAK carries a two-byte error code; a framed reply, whose status
 * byte sits at offset 11 (12 when byte 8 is 0x33 or 0x34) and whose payload starts at offset 14 or
 * 15; and a single 0x00 byte, mapped to RETURN_CODE_EMV_TIMEOUT. Some calls set shared static
 * state in IDT_Device, or switch the connection's burst and poll modes before a transaction
 * starts.
 */
using System;
using System.Collections.Generic;//For Dictionary
using System.Text; //For Stringbuilder class
using IDTechSDK;//Add reference to the SDK IDTechSDK.dll

namespace VP8800_device
{
    public partial class IDTech_device
    {
        /// <summary>
        /// Builds the request with Common.grsiP4Command, then reuses the data array as the receive
        /// buffer, so the request payload must be read before sendCommand replaces it. A timeout of
        /// zero or less uses sendCommand's default wait. With noResponse set, success is returned
        /// once the send completes and the reply is not examined. On a framed reply with a zero
        /// status byte, response receives every byte from offset 14 (15 when shifted) to the end of
        /// the buffer; on a nonzero status, response is left unchanged.
        /// </summary>
        public static RETURN_CODE device_sendVivoCommandP4_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool noResponse)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] commandBytes = new byte[] { 0x00 };
            commandBytes = Common.grsiP4Command(command, subCommand, data);
            // A frame shorter than two bytes means the builder could not encode the request, so
            // nothing is sent.
            if (commandBytes == null || commandBytes.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            // noResponse() is called before the send so that the link does not wait for a reply to
            // this command.
            if (noResponse)
                IDTechComm.noResponse();
            if (timeout > 0)
                rc = IDTechComm.sendCommand(commandBytes, ref data, true, timeout);
            else
                rc = IDTechComm.sendCommand(commandBytes, ref data, true);
            if (noResponse) 
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;
            else if (data == null)
                return RETURN_CODE.RETURN_CODE_RECEIVE_FAIL;
            else if (data.Length > 0 && (data[0] == 0x06 || data[0] == 0x15)) //either ASCII ACK or NAK
            {
                // Any bytes after the ACK or NAK byte are handed back, even when the call then
                // fails with a NAK code.
                if (data.Length > 1)
                {
                    response = new byte[data.Length - 1];
                    Array.Copy(data, 1, response, 0, response.Length);
                }
                // The NAK code is read big-endian from the two bytes after 0x15, e.g. 15 00 0A
                // gives 0x000A. A bare ACK, or a NAK with fewer than two following bytes, returns
                // the send result unchanged.
                if(data.Length > 2 && data[0] == 0x15)
                    return (RETURN_CODE)(data[1] * 256 + data[2]);
                else
                    return rc;
            }
            else if (data.Length == 1 && data[0] == 0x00)
            {
                // A single 0x00 byte is the link's marker for no reply within the wait.
                return RETURN_CODE.RETURN_CODE_EMV_TIMEOUT;
            }
            // Byte 8 equal to 0x33 or 0x34 moves the later fields one byte to the right, so the
            // status is read at 12 and the payload starts at 15 instead of 11 and 14.
            int indexAdj = 0;
            if (data.Length > 8)
            {
                if (data[8] == 0x33 || data[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }
            // The error is only checked when the reply is longer than 12 bytes; getIDGError gets
            // the command byte at 9 and the status byte.
            if (data != null && data.Length > 12 && data[(11 + indexAdj)] != 0x00)
                return Common.getIDGError(data[9], data[(11 + indexAdj)]);
            else
            {
                // This also runs for framed replies of 12 bytes or fewer, so the reply must hold
                // at least 14 (or 15) bytes for the copy length to be non-negative.
                response = new byte[data.Length - (14 + indexAdj)];
                Array.Copy(data, (14 + indexAdj), response, 0, response.Length);
            }
            return rc;
        }

        /// <summary>
        /// Passes a zero timeout, which keeps sendCommand's default wait, and always expects a
        /// reply.
        /// </summary>
        public static RETURN_CODE device_sendVivoCommandP4(byte command, byte subCommand, byte[] data, ref byte[] response)
        {
            return device_sendVivoCommandP4_ext(command, subCommand, data, ref response, 0, false);
        }

        /// <summary>
        /// Same defaults as the P4 wrapper: default wait and a reply expected.
        /// </summary>
        public static RETURN_CODE device_sendVivoCommandP3(byte command, byte subCommand, byte[] data, ref byte[] response)
        {
            return device_sendVivoCommandP3_ext(command, subCommand, data, ref response, 0, false);
        }
        /// <summary>
        /// Follows the same send-and-parse sequence as device_sendVivoCommandP4_ext, differing only
        /// in how the frame is built.
        /// </summary>
        public static RETURN_CODE device_sendVivoCommandP3_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool noResponse)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] commandBytes = new byte[] { 0x00 };

            // The payload is passed to the builder only when it has bytes; null or empty data uses
            // the builder overload with no payload.
            if (data != null && data.Length != 0)
            {
                commandBytes = Common.grsiP3Command(command, subCommand, data);
            }
            else
            {
                commandBytes = Common.grsiP3Command(command, subCommand);
            }

            if (commandBytes == null || commandBytes.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            if (noResponse)
                IDTechComm.noResponse();
            if (timeout > 0)
                rc = IDTechComm.sendCommand(commandBytes, ref data, true, timeout);
            else
                rc = IDTechComm.sendCommand(commandBytes, ref data, true);
            if (noResponse)
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;
            else if (data == null)
                return RETURN_CODE.RETURN_CODE_RECEIVE_FAIL;
            else if (data.Length > 0 && (data[0] == 0x06 || data[0] == 0x15))
            {
                if (data.Length > 1)
                {
                    response = new byte[data.Length - 1];
                    Array.Copy(data, 1, response, 0, response.Length);
                }
                if (data.Length > 2 && data[0] == 0x15)
                    return (RETURN_CODE)(data[1] * 256 + data[2]);
                else
                    return rc;
            }
            else if (data.Length == 1 && data[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_EMV_TIMEOUT;
            }
            int indexAdj = 0;
            if (data.Length > 8)
            {
                if (data[8] == 0x33 || data[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }
            if (data != null && data.Length > 12 && data[(11 + indexAdj)] != 0x00)
                return Common.getIDGError(data[9], data[(11 + indexAdj)]);
            else
            {
                response = new byte[data.Length - (14 + indexAdj)];
                Array.Copy(data, (14 + indexAdj), response, 0, response.Length);
            }
            return rc;
        }

        /// <summary>
        /// Sends 75 46 01 01 followed by 01 to enable or 00 to disable. Success needs a reply whose
        /// first byte is 0x06; a 3- or 6-byte NAK yields its big-endian code, and anything else
        /// yields RETURN_CODE_BAD_RESPONSE.
        /// </summary>
        public static RETURN_CODE device_controlBeeperEnable(bool turnOn)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };
            byte[] command = new byte[] { 0x00 };
            command = new byte[] { 0x75, 0x46, 0x01, 0x01, (byte)(turnOn ? 0x01 : 0x00) };
            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            rc = IDTechComm.sendCommand(command, ref response, true);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;
            else if (response[0] != 0x06)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == 0x15)
                    return (RETURN_CODE)((response[1] << 8) + response[2]);
                return RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
            }
            return rc;
        }

        /// <summary>
        /// Frequency must be 1000–20000 and duration 1–65525; out-of-range values return
        /// RETURN_CODE_PARAMETERS before anything is sent.
        /// </summary>
        public static RETURN_CODE device_controlBeep(int index, int frequency, int duration)
        {

            if (frequency < 1000 || frequency > 20000)
                return RETURN_CODE.RETURN_CODE_PARAMETERS;

            if (duration < 1 || duration > 65525)
                return RETURN_CODE.RETURN_CODE_PARAMETERS;

            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };
            byte[] command = new byte[] { 0x00 };
            // index is written as two hex digits, so it should fit in 0–255. Frequency and
            // duration become four hex digits each, e.g. 2000 and 100 give the text "07D00064".
            // That text is sent as the bytes Common.EncodeStringToBytes produces for it, not as
            // four raw value bytes.
            command = Common.getByteArray("75460102" + index.ToString("X2") + Common.getHexStringFromBytes(Common.EncodeStringToBytes(frequency.ToString("X4") + duration.ToString("X4"))));
            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            // While the connection is listening for an EMV transaction, the command is passed to
            // that session through insertCommand instead of starting a separate exchange with
            // sendCommand.
            if (Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).isListeningForEMV())
                rc = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).insertCommand(command, ref response);
            else
                rc = IDTechComm.sendCommand(command, ref response, true);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;
            else if (response[0] != 0x06)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == 0x15)
                    return (RETURN_CODE)((response[1] << 8) + response[2]);
                return RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
            }
            return rc;
        }

        /// <summary>
        /// controlMode fills one byte and interval two big-endian bytes, e.g. interval 500 becomes
        /// 01 F4. Unlike the beep values, these are sent as raw bytes.
        /// </summary>
        public static RETURN_CODE device_controlLED_ICC(int controlMode, int interval)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };
            byte[] command = new byte[] { 0x00 };
            command = Common.getByteArray("75460103" + controlMode.ToString("X2") + interval.ToString("X4"));
            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            
            // Uses the same routing as device_controlBeep: insertCommand while an EMV transaction
            // is being listened for, otherwise sendCommand.
            if (Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).isListeningForEMV())
                rc = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).insertCommand(command, ref response);
            else
                rc = IDTechComm.sendCommand(command, ref response, true);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;
            else if (response[0] != 0x06)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == 0x15)
                    return (RETURN_CODE)((response[1] << 8) + response[2]);
                return RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
            }
            return rc;
        }



        /// <summary>
        /// On an ACK reply, tlv receives everything from offset 4 onward, so the first four reply
        /// bytes are never returned. The reply must hold at least four bytes.
        /// </summary>
        public static RETURN_CODE device_terminalInfo(ref byte[] tlv)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };
            byte[] command = new byte[] { 0x00 };
            command = Common.getByteArray("78460A");
            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            rc = IDTechComm.sendCommand(command, ref response, true);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;
            else if (response[0] != 0x06)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == 0x15)
                    return (RETURN_CODE)((response[1] << 8) + response[2]);
                return RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
            }
            tlv = new byte[response.Length - 4];
            Array.Copy(response, 4, tlv, 0, tlv.Length);
            return rc;
        }


        /// <summary>
        /// Copies the six bytes after the ACK into status. Byte 3 of those six, equal to 1, sets
        /// the shared IDT_Device.isCheckDataKeyExist flag; any other value clears it. The reply
        /// must hold at least seven bytes.
        /// </summary>
        public static RETURN_CODE device_getKeyStatus(ref byte[] status)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };   
            byte[] command = new byte[] { 0x00 };
            command = Common.getByteArray("78460B");
            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            rc = IDTechComm.sendCommand(command, ref response, true);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;
            else if (response[0] != 0x06)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == 0x15)
                    return (RETURN_CODE)((response[1] << 8) + response[2]);
                return RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
            }
            status = new byte[6];
            Array.Copy(response, 1, status, 0, 6);
            if (status[3] == 1)
                IDT_Device.isCheckDataKeyExist = true;
            else
                IDT_Device.isCheckDataKeyExist = false;
            return rc;
        }


        /// <summary>
        /// Returns the whole reply after the ACK byte and scans it for one key entry to update
        /// IDT_Device.isCheckDataKeyExist.
        /// </summary>
        public static RETURN_CODE device_getKeyStatus_new(ref byte[] status)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };
            byte[] command = new byte[] { 0x00 };
            command = Common.getByteArray("784625");

            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            rc = IDTechComm.sendCommand(command, ref response, true);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;
            else if (response[0] != 0x06)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == 0x15)
                    return (RETURN_CODE)((response[1] << 8) + response[2]);
                return RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
            }

            //0539137      05           39 13                                     7      04 7e 10                                  7      32 75 20                                  7     15        <ACK>        
            //   keyStatus   key_type           key_current_len     key_status   key_type          key_current_len      key_status   key_type         key_current_len      key_status
            status = new byte[response.Length - 1];
            Array.Copy(response, 1, status, 0, response.Length - 1);

            // The key count is little-endian, low byte first: status bytes 02 00 give two keys.
            short numOfkeys = (short)((((status[1] << 8) & 0xFF00) | status[0]));

            // Each entry is four bytes starting at offset 2: type, length low, length high, state.
            // For 05 10 00 01, the entry has type 0x05 and length 0x0010 with state 1, so the flag
            // is set. A later matching entry overrides an earlier one, and with no match the flag
            // keeps its previous value.
            for (int i = 0; i < numOfkeys; i++)
            {
                if (status[2 + i * 4] == 0x05 && ((short)((status[2 + i * 4 + 2] << 8) & 0xFF00) | status[2 + i * 4 + 1]) == 0x10)
                {
                    if (status[2 + i * 4 + 3] == 1)
                    {
                        IDT_Device.isCheckDataKeyExist = true;
                    }
                    else
                    {
                        IDT_Device.isCheckDataKeyExist = false;
                    }
                }
            }

            return rc;
        }


        /// <summary>
        /// Sends 78 46 72 01 and checks only for an ACK; it returns no data.
        /// </summary>
        public static RETURN_CODE device_enterStopMode()
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };
            byte[] command = new byte[] { 0x00 };
            command = Common.getByteArray("78467201");
            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            rc = IDTechComm.sendCommand(command, ref response, true);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;
            else if (response[0] != 0x06)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == 0x15)
                    return (RETURN_CODE)((response[1] << 8) + response[2]);
                return RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
            }

            return rc;
        }

        /// <summary>
        /// time is written as four hex digits, so 300 is sent as 01 2C. Values above 65535 produce
        /// extra digits and lengthen the frame.
        /// </summary>
        public static RETURN_CODE device_setSleepModeTime(int time)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };
            byte[] command = new byte[] { 0x00 };
            command = Common.getByteArray("784671" + time.ToString("X4"));
            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            rc = IDTechComm.sendCommand(command, ref response, true);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;
            else if (response[0] != 0x06)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == 0x15)
                    return (RETURN_CODE)((response[1] << 8) + response[2]);
                return RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
            }

            return rc;
        }

        /// <summary>
        /// An empty ip is replaced by the stored IDT_Device._ip, while null is passed through as
        /// is. Without a connection for that device and connection type, RETURN_CODE_NODEVICE is
        /// returned. The reboot itself runs on the instance that classDict returns for the address.
        /// </summary>
        public static RETURN_CODE device_rebootDevice(string ip = "")
        {
            if (ip != null && ip.Length == 0)
                ip = IDT_Device._ip;
            IDTechComm curComm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (curComm == null)
                return RETURN_CODE.RETURN_CODE_NODEVICE;

            return classDict(ip).device_rebootDevice(ip, curComm);
        }

        /// <summary>
        /// Sends the reboot frame with a 3000 ms wait, checks the reply for a single 0x00 byte or a
        /// framed error, and then rebuilds the device list.
        /// </summary>
        private RETURN_CODE device_rebootDevice(string ip, IDTechComm comm)
        {
            RETURN_CODE rc;
            byte[] response = new byte[] { 0x00 };
            byte[] command;
            command = Common.grsiP2Command(0x77, 0x05, null);
            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            rc = comm.executeCommand(command, ref response, true, 3000);
            
            // The reply must not be null here, because Length is read before the later null check.
            if (response.Length == 1 && response[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_EMV_TIMEOUT;
            }
            int indexAdj = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }
            if (response != null && response.Length > 12 && response[(11 + indexAdj)] != 0x00)
                return Common.getIDGError(response[9], response[(11 + indexAdj)]);

            // After the reboot command, every open device is closed, the code waits 3000 ms, and
            // discovery runs again, so connections closed by the restart are reopened. Callers
            // should not reuse device handles obtained before this call.
            Profile.closeAllDevices();
            Common.pause(3000);
            Profile.discoverDevice();
            return rc;
        }



        /// <summary>
        /// Computes the LRC only if calcLRC is set, uses the default wait and expects a reply.
        /// </summary>
        public static RETURN_CODE device_sendDataCommand(string cmd, bool calcLRC, ref byte[] response)
        {

            return device_sendDataCommand_ext(cmd, calcLRC, ref response, 0, false);
        }

        /// <summary>
        /// protocol must be 0–4. Value 1 wraps the text with Common.makeCommand and value 2 with
        /// Common.makeCommandITP; values 0, 3 and 4 send it unchanged. The LRC is never added on
        /// this path.
        /// </summary>
        public static RETURN_CODE device_sendRawCommand(string cmd, int protocol, ref byte[] response, int timeout, bool noResponse)
        {
            if (protocol < 0 || protocol > 4)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (protocol == 1)
                cmd = Common.makeCommand(cmd);
            if (protocol == 2)
                cmd = Common.makeCommandITP(cmd);
            return device_sendDataCommand_ext(cmd, false, ref response, timeout, noResponse);
        }

        /// <summary>
        /// cmd is a hex string converted to bytes with Common.getByteArray. response is set only
        /// when the reply passes every check; on any error return it keeps its previous value.
        /// </summary>
        public static RETURN_CODE device_sendDataCommand_ext(string cmd, bool calcLRC, ref byte[] response, int timeout, bool noResponse)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] rbytes = new byte[] { 0x00 };   //command response
            byte[] command = new byte[] { 0x00 };

            // A null or empty command returns RETURN_CODE_BAD_RESPONSE, not a parameter error.
            if (cmd == null || cmd.Length == 0)
                return RETURN_CODE.RETURN_CODE_BAD_RESPONSE;

            command = Common.getByteArray(cmd);

            if (command == null || command.Length < 1)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            if (noResponse)
                IDTechComm.noResponse();
            if (timeout > 0)
                rc = IDTechComm.sendCommand(command, ref rbytes, calcLRC, timeout);
            else
                rc = IDTechComm.sendCommand(command, ref rbytes, calcLRC);
            if (noResponse)
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;
            else if (IDTechComm.inRKI)
            {
                if (rbytes.Length == 3 && rbytes[0] == 0x15)
                {
                    return (RETURN_CODE)((rbytes[1] << 8) + rbytes[2]);
                }
                else if (rbytes.Length < 4 || rbytes[3] != 0x06)
                {
                    if (rbytes.Length == 6 && rbytes[3] == 0x15)
                        return (RETURN_CODE)((rbytes[4] << 8) + rbytes[5]);
                    else if (rbytes.Length == 2 && rbytes[0] == 0x15)
                        return (RETURN_CODE)(0xBA80 + rbytes[1]);
                    return RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
                }
                return rc;
            }
            else if (rbytes.Length == 1 && rbytes[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_EMV_TIMEOUT;
            }
            else if (rbytes[0] == 0x56)
            {
                // A reply beginning with 0x56 is parsed as a framed reply; a nonzero status
                // returns the mapped error, otherwise the whole frame is returned as response.
                int indexAdj = 0;
                if (rbytes.Length > 8)
                {
                    if (rbytes[8] == 0x33 || rbytes[8] == 0x34)
                    {
                        indexAdj = 1;
                    }
                }
                if (rbytes != null && rbytes.Length > 12 && rbytes[(11 + indexAdj)] != 0x00)
                    return Common.getIDGError(rbytes[9], rbytes[(11 + indexAdj)]);
                rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            else if (rbytes[0] != 0x06 && rbytes[0] != 0x02)
            {

                if ((rbytes.Length == 3 || rbytes.Length == 6) && rbytes[0] == 0x15)
                    return (RETURN_CODE)((rbytes[1] << 8) + rbytes[2]);
                else if (rbytes.Length == 2 && rbytes[0] == 0x15)
                    return (RETURN_CODE)(0xBA80 + rbytes[1]);

                return RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
            }

            response = rbytes;

            return rc;
        }


        /// <summary>
        /// The frame is taskID, 0x46, the functionID bytes and then data, sent with an LRC and a
        /// 10000 ms wait. functionID must not be null.
        /// </summary>
        public static RETURN_CODE device_sendMacDataCommand(byte taskID, byte[] functionID, byte[] data, bool macData, ref byte[] response)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] rbytes = new byte[] { 0x00 };  //command response
            byte[] command = new byte[] { 0x00 };

            byte[] commandData = new byte[1 + 1 + functionID.Length];
            commandData[0] = taskID;
            commandData[1] = 0x46;
            Array.Copy(functionID, 0, commandData, 2, functionID.Length);
            
            bool lrc = true;
            command = Common.getByteArray(Common.getHexStringFromBytes(commandData) + Common.getHexStringFromBytes(data));
            // A MAC'd command ends with the CRC-16 of the rest as its check value.
            if (macData)
                command = Common.getByteArray(Common.getHexStringFromBytes(command) + Common.crc16(command, 0, command.Length).ToString("X4"));

            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;

            rc = IDTechComm.sendCommand(command, ref rbytes, lrc, 10000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;
            else if (rbytes[0] != 0x06)
            {
                // Error mapping matches device_sendDataCommand_ext: 3- or 6-byte NAKs give a
                // 16-bit code, and 2-byte NAKs map into the 0xBA80 range.
                if ((rbytes.Length == 3 || rbytes.Length == 6) && rbytes[0] == 0x15)
                    return (RETURN_CODE)((rbytes[1] << 8) + rbytes[2]);
                else if (rbytes.Length == 2 && rbytes[0] == 0x15)
                    return (RETURN_CODE)(0xBA80 + rbytes[1]);

                return RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
            }

            response = rbytes;

            return rc;
        }

        /// <summary>
        /// Starts a transaction and returns once the start frame is sent, so the result arrives
        /// later through the connection's EMV event handling. timeout is in seconds, 1–255, and is
        /// used both for the listen wait (multiplied by 1000 to milliseconds) and inside the frame.
        /// </summary>
        public static RETURN_CODE device_activateTransaction(int timeout, byte[] tags, byte[] options, bool isFastEMV = false)
        {
            if (timeout < 1 || timeout > 255)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] rbytes = new byte[] { 0x00 };   //command response
            byte[] command = new byte[] { 0x00 };
            bool lrc = false;
            bool noResponse = false;

            // The fast-EMV setting is applied before any check, so it stays changed even when a
            // later parameter check fails.
            IDTechComm.setFastEMV(isFastEMV);

            if (options == null)
            {
                //set default EMV options
                options = new byte[] { 0x07, 0x00, 0x00, 0x00 };
            }

            if (options.Length != 4)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            // options[3] equal to 0x01 selects no-response mode, which skips the mode changes
            // below and stops waiting for additional data once the send is done.
            if (options[3] == 0x01)
                noResponse = true;

            IDTechComm.setListenTimeout(timeout * 1000);
            IDT_Device._timeout = timeout;

            if (tags == null)
                tags = new byte[0];
            Dictionary<String, String> parsedTags = Common.processTLVUnencrypted(tags, false);

            IDTechComm comm;
            comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            // Burst mode and auto-poll are switched off before the transaction starts. bypassCheck
            // is set before each switch so that those calls can run.
            if (!noResponse)
            {
                if (comm != null)
                {
                    if (comm.burstMode)
                    {
                        IDT_Device.bypassCheck = true;
                        device_setBurstMode(0);
                    }
                    if (comm.autoPoll)
                    {
                        IDT_Device.bypassCheck = true;
                        device_setPollMode(1);
                    }
                }
                IDTechComm.possibleResponse();
            }
            //Function ID: 0205
            command = Common.grsiP2Command(0x02, 0x05, Common.getByteArray((timeout.ToString("X4")) + Common.getHexStringFromBytes(options) + Common.getHexStringFromBytes(Common.encodeTags(parsedTags))));

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            // The send waits only 500 ms; a timeout on that wait counts as success, since later
            // data is handled by the listener.
            rc = IDTechComm.sendCommand(command, ref rbytes, lrc, 500);
            if (rc == RETURN_CODE.RETURN_CODE_EMV_TIMEOUT)
                rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            int indexAdj = 0;
            if (rbytes.Length > 8)
            {
                if (rbytes[8] == 0x33 || rbytes[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }
            // The immediate error check runs only on unshifted frames. A nonzero status other than
            // 0x63 stops the wait for additional data and returns the mapped error.
            if (indexAdj == 0 && rbytes.Length > 11 + indexAdj && rbytes[(11 + indexAdj)] != 0x00 && rbytes[(11 + indexAdj)] != 0x63) //EMV Cancelled
            {
                IDTechComm.cancelWaitForAdditionalData();
                return Common.getIDGError(rbytes[9], rbytes[11]);
            }
            if (noResponse)
                IDTechComm.cancelWaitForAdditionalData();
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            IDTechComm idtComm;
            idtComm = IDTechComm.currentComm();
            // emvEvent is set on the current connection only when a response is expected.
            if (idtComm != null && !noResponse)
                idtComm.emvEvent = true;

            return rc;
        }

        /// <summary>
        /// The caller must pass type already sized: exactly type.Length bytes are copied from reply
        /// offset 17, and the reply must reach that far. The send result is returned unchanged when
        /// the status byte is zero.
        /// </summary>
        public static RETURN_CODE device_getProductType(ref byte[] type)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };
            byte[] command = new byte[] { 0x00 };
            command = Common.grsiP2Command(0x09, 0x01);
            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            rc = IDTechComm.sendCommand(command, ref response, true);

            if (response.Length == 1 && response[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_EMV_TIMEOUT;
            }
            int indexAdj = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }

            // Unlike device_sendVivoCommandP4_ext, there is no length guard here, so the reply
            // must hold at least 12 bytes (13 when shifted).
            if (response[(11 + indexAdj)] != 0x00)
                return Common.getIDGError(response[9], response[(11 + indexAdj)]);

            Array.Copy(response, 17, type, 0, type.Length);
            return rc;
        }



        /// <summary>
        /// Same parsing as device_getProductType, differing only in the sub-command 0x02, and it
        /// has the same precondition that type is pre-sized.
        /// </summary>
        public static RETURN_CODE device_getProcessorType(ref byte[] type)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };
            byte[] command = new byte[] { 0x00 };
            command = Common.grsiP2Command(0x09, 0x02);
            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            rc = IDTechComm.sendCommand(command, ref response, true);

            if (response.Length == 1 && response[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_EMV_TIMEOUT;
            }
            int indexAdj = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }

            if (response[(11 + indexAdj)] != 0x00)
                return Common.getIDGError(response[9], response[(11 + indexAdj)]);

            Array.Copy(response, 17, type, 0, type.Length);
            return rc;
        }


        /// <summary>
        /// Payload length is big-endian at bytes 12–13, and the payload starts at 14 without
        /// applying the shift. Each byte is written as two hex digits and read back as one char
        /// with that code, so bytes 0x41 0x42 give "AB".
        /// </summary>
        public static RETURN_CODE device_getHardwareInfor(ref String ascii)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };
            byte[] command = new byte[] { 0x00 };
            command = Common.grsiP2Command(0x09, 0x14);

            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            rc = IDTechComm.sendCommand(command, ref response, true);

            if (response.Length == 1 && response[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_EMV_TIMEOUT;
            }
            int indexAdj = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }

            if (response[(11 + indexAdj)] != 0x00)
                return Common.getIDGError(response[9], response[(11 + indexAdj)]);

            byte[] ba = new byte[response[13] + response[12] * 256];

            Array.Copy(response, 14, ba, 0, ba.Length);

            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
           
            String hexStr = hex.ToString();
            ascii = String.Empty;
            for (int i = 0; i < hexStr.Length; i += 2)
            {
                char c = Convert.ToChar(Convert.ToUInt32(hexStr.Substring(i, 2), 16));
                ascii = ascii + c.ToString();
            }

            return rc;
        }


        /// <summary>
        /// Returns the payload as lowercase hex with no separators, e.g. bytes 1A 2B give "1a2b".
        /// An empty payload gives an empty string.
        /// </summary>
        public static RETURN_CODE device_getUIDofMCU(ref String uid)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };
            byte[] command = new byte[] { 0x00 };
            command = Common.grsiP2Command(0x29, 0x17);
            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            rc = IDTechComm.sendCommand(command, ref response, true);

            if (response.Length == 1 && response[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_EMV_TIMEOUT;
            }
            int indexAdj = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }

            if (response[(11 + indexAdj)] != 0x00)
                return Common.getIDGError(response[9], response[(11 + indexAdj)]);

            byte[] ba = new byte[response[13] + response[12] * 256];

            Array.Copy(response, 14, ba, 0, ba.Length);

            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);

            uid = hex.ToString();

            return rc;

        }


        /// <summary>
        /// Same length read and byte-to-char conversion as device_getHardwareInfor, differing only
        /// in sub-command 0x20.
        /// </summary>
        public static RETURN_CODE device_getModuleVer(ref String moduleVer)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };
            byte[] command = new byte[] { 0x00 };
            command = Common.grsiP2Command(0x09, 0x20);

            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            rc = IDTechComm.sendCommand(command, ref response, true);

            if (response.Length == 1 && response[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_EMV_TIMEOUT;
            }
            int indexAdj = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }

            if (response[(11 + indexAdj)] != 0x00)
                return Common.getIDGError(response[9], response[(11 + indexAdj)]);

            byte[] ba = new byte[response[13] + response[12] * 256];

            Array.Copy(response, 14, ba, 0, ba.Length);

            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);

            String hexStr = hex.ToString();
            moduleVer = String.Empty;
            for (int i = 0; i < hexStr.Length; i += 2)
            {
                char c = Convert.ToChar(Convert.ToUInt32(hexStr.Substring(i, 2), 16));
                moduleVer = moduleVer + c.ToString();
            }

            return rc;
        }

        /// <summary>
        /// Returns the payload as lowercase hex, like device_getUIDofMCU.
        /// </summary>
        public static RETURN_CODE device_getUsbBootLoader(ref String bootLoader)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };
            byte[] command = new byte[] { 0x00 };
            command = Common.grsiP2Command(0x29, 0x04);

            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            rc = IDTechComm.sendCommand(command, ref response, true);

            if (response.Length == 1 && response[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_EMV_TIMEOUT;
            }
            int indexAdj = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }

            if (response[(11 + indexAdj)] != 0x00)
                return Common.getIDGError(response[9], response[(11 + indexAdj)]);

            byte[] ba = new byte[response[13] + response[12] * 256];

            Array.Copy(response, 14, ba, 0, ba.Length);

            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);

            bootLoader = hex.ToString();

            return rc;
        }

        /// <summary>
        /// Reads a plain-format reply, not a framed one. The value is stored only when the reply
        /// has an ACK and at least seven bytes.
        /// </summary>
        public static RETURN_CODE device_getRemoteKeyInjectionTO(ref int timeout)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };
            byte[] command = new byte[] { 0x00 };
            command = Common.getByteArray("78520101");

            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            rc = IDTechComm.sendCommand(command, ref response, true);

            if (response.Length == 1 && response[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_EMV_TIMEOUT;
            }
            // The review reply is 06 78 01 01 02 TH TL: the timeout is big-endian at 5 and 6.
            if (response[0] != 0x06 || response.Length < 7)
            {
                if ((response.Length == 3 || response.Length == 6) && response[0] == 0x15)
                    return (RETURN_CODE)((response[1] << 8) + response[2]);
                return RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
            }
            // Bytes 00 78 give 120.
            timeout = response[5] * 256 + response[6];

            return rc;
        }

        /// <summary>
        /// tlv is sized from the big-endian length at bytes 12–13 and filled from offset 14, with
        /// no shift applied; a zero length returns an empty array.
        /// </summary>
        public static RETURN_CODE device_getCashTranRiskPara(ref byte[] tlv)
        {
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] response = new byte[] { 0x00 };
            byte[] command = new byte[] { 0x00 };
            command = Common.grsiP2Command(0x03, 0x10);
            if (command == null || command.Length < 2)
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            rc = IDTechComm.sendCommand(command, ref response, true);

            if (response.Length == 1 && response[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_EMV_TIMEOUT;
            }
            int indexAdj = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }

            if (response[(11 + indexAdj)] != 0x00)
                return Common.getIDGError(response[9], response[(11 + indexAdj)]);

            tlv = new byte[response[13] + response[12] * 256];
            Array.Copy(response, 14, tlv, 0, tlv.Length);

            return rc;
        }
    }
}
