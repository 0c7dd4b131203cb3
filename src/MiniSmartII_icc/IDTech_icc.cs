using System;
using System.Diagnostics;
using System.Reflection;

using IDTechSDK;

namespace MiniSmartII_icc {
    public class IDTech_icc {

        private const byte ACK = 0x06;
        private const byte NAK = 0x15;

        /// <summary>
        /// Returns "Product name, version\r\n"
        /// </summary>
        /// <returns></returns>
        public static string DLL_Version() {
            // Both values come from the version resource of the assembly file that holds this
            // class. The result is "ProductName, Version FileVersion" followed by CRLF.
            string _productName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string _fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            
            return string.Format("{0}, Version {1}\r\n", _productName, _fileVersion);
        }

        /// <summary>
        /// This function is used to turn on or turn off IC card interface power and get the ATR(Answer to reset) of IC card.
        /// </summary>
        /// <param name="ATR">IC Card Answer to Reset Response </param>
        /// <param name="interfaces">0 indicates contact smart card interface while 2 indicates contactless smart card interface.</param>
        /// <returns></returns>
        public static RETURN_CODE icc_powerOnICC(ref byte[] ATR, byte interfaces) {
            byte[] buffer = new byte[1];

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray("72466E");
            // A converted command shorter than two bytes is refused before anything is sent.
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            // Power-on is treated as successful only when an ACK is followed by at least one ATR
            // byte. A bare ACK counts as a failure.
            if (buffer[0] != ACK || buffer.Length < 2) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    // A NAK reply carries a two-byte error code, high byte first, which is
                    // returned as the RETURN_CODE. For example, the reply 0x15 0x01 0x23 gives
                    // 0x0123, which is 291. Any other non-ACK reply becomes RETURN_CODE_FAILED.
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // The ATR is the whole reply minus the leading ACK byte. For example, a 5-byte reply
            // gives a 4-byte ATR.
            ATR = new byte[buffer.Length - 1];
            Buffer.BlockCopy(buffer, 1, ATR, 0, ATR.Length);
            return rtn;
        }

        /// <summary>
        /// This function is used to get the CCID support mode.
        ///     While CCID interface mode is Serial CCID, you can
        ///         set field 7 of  reading characteristics to "0" for Interface switching mode or
        ///         set field 7 of  reading characteristics to "1" for Sequence mode.
        ///         CCID Sequence mode does not need device notification of smart card to trigger CCID command and CCID Sequence mode is faster than Interface switching mode in general.
        ///     While CCID firmware version is up to 1.07, you can set field 7 of  reading characteristics to "2" for USB Direct Mode and Bluetooth CCID Mode.
        ///         While CCID interface mode is USB CCID or BT CCID, only USB Direct Mode and Bluetooth CCID Mode workable.
        /// </summary>
        /// <param name="mode">
        ///     "0"= Interface Switching mode
        ///     "1"= Sequence mode.
        ///     "2"= For USB Direct Mode and Bluetooth CCID Mode
        /// </param>
        /// <returns></returns>
        public static RETURN_CODE icc_getReadingCharacteristics(ref string mode) {
            byte[] buffer = new byte[1];

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray("72520111");
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK || buffer.Length < 2) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // The mode is returned only when the reply is exactly 6 bytes long. Its last byte is
            // read back as a character, such as '1', which matches the ASCII digit that
            // icc_setReadingCharacteristics sends. Any other length leaves mode as the caller
            // passed it.
            if (buffer.Length == 6) {
                char[] ch = new char[1];
                ch[0] = (char)buffer[buffer.Length - 1];
                mode = new string(ch);
            }

            return rtn;
        }

        /// <summary>
        /// This function is used to set the CCID reading Characteristics.
        /// </summary>
        /// <param name="mode">0 indicates Interface Switching mode,1 indicates Sequence mode,2 indicates USB Direct Mode.</param>
        /// <returns></returns>
        public static RETURN_CODE icc_setReadingCharacteristics(int mode) {
            byte[] buffer = new byte[1];

            // Modes 0, 1 and 2 are the only ones accepted.
            if (mode < 0 || mode > 2) {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }

            byte[] cmd = new byte[1];
            // The mode goes out as an ASCII digit. The literal "3" plus the decimal digit of mode
            // forms one hex byte, so mode 1 gives "0131" and the last byte is 0x31, the character
            // '1'. This only works because mode is limited to 0..2 above, which keeps it to one
            // digit.
            cmd = Common.getByteArray("72530111" + "01" + "3" + mode);
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            // Only the first reply byte is checked here. A bare ACK counts as success.
            if (buffer[0] != ACK) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            bool burst = false;
            bool autopoll = false;

            // Mode 2 turns on both burst mode and auto-polling on the active connection. Modes 0
            // and 1 turn both off.
            if (mode == 2) {
                burst = true;
                autopoll = true;
            }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), "");
            if (comm != null) {
                comm.burstMode = burst;
                comm.autoPoll = autopoll;
            }
            // Listening is paused and then resumed after the connection flags change, so the
            // listener runs with the new burst and auto-poll settings.
            Profile.pauseListen(comm);
            Profile.resumeListen(comm);
            return rtn;
        }

        /// <summary>
        /// This function is used to close the power of the smart card interface.
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE icc_powerOffICC() {
            byte[] buffer = new byte[1];

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray("72464D");
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            // A bare ACK is enough for power-off to succeed. No data is expected after it.
            if (buffer[0] != ACK) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rtn;
        }


        /// <summary>
        /// This function is used to get the status of the IC card in auto polling application.
        /// </summary>
        /// <param name="status">For PIN pad based on 978 MCR, the skimming detection status is included.Please refer 5.2.8 </param>
        /// <param name="atr"></param>
        /// <returns></returns>
        public static RETURN_CODE icc_getICCStatus(ref byte[] status, ref byte[] atr) {
            byte[] buffer = new byte[1];

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray("724625");
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            // While the connection is listening for EMV, the command is inserted into the running
            // listener instead of being sent on its own. Otherwise it goes out as a plain send.
            if ((Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "")).isListeningForEMV()) {
                rtn = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").insertCommand(cmd, ref buffer, true);
            } else {
                rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            }

            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK || buffer.Length < 2) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }
            // The reply is the ACK, the card status byte and the ATR.
            status = new byte[] { buffer[1] };
            atr = new byte[buffer.Length - 2];
            Array.Copy(buffer, 2, atr, 0, atr.Length);

            return rtn;
        }

        /// <summary>
        /// This function is used to get the reader status of the IC card in auto polling application.
        /// </summary>
        /// <param name="status">For PIN pad based on 978 MCR, the skimming detection status is included.Please refer 5.2.8 </param>
        /// <returns></returns>
        public static RETURN_CODE icc_getICCReaderStatus(ref byte status) {
            byte[] buffer = new byte[1];

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray("724624");
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            // As in icc_getICCStatus, the command is inserted into the running EMV listener when
            // one is active. Otherwise it is sent directly.
            if ((Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "")).isListeningForEMV()) {
                rtn = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, "").insertCommand(cmd, ref buffer, true);
            } else {
                rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            }

            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if ((buffer[0] != ACK) || buffer.Length < 2) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            byte[] bMsg = new byte[buffer.Length - 1];
            for (int i = 0; i < buffer.Length - 1; i++)
                bMsg[i] = buffer[i + 1];

            // Only the first byte after the ACK is returned. Any further reply bytes are dropped.
            status = bMsg[0];
            return rtn;
        }

        /// <summary>
        /// This function is used to exchange APDU.
        /// </summary>
        /// <param name="c_APDU">APDU command </param>
        /// <param name="reData">reData = ACK + SW1 + SW2 + BERTLV Out </param>
        /// <returns></returns>
        public static RETURN_CODE icc_exchangeAPDU(string c_APDU, ref byte[] reData) {
            byte[] buffer = new byte[1];

            // A null or empty APDU is rejected before anything is sent. The hex text is appended
            // after the command prefix as it stands.
            if (c_APDU == null || c_APDU.Length == 0) {
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray("724641" + c_APDU);
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }
            // reData receives the whole reply, leading ACK included, so SW1 and SW2 start at index
            // 1.
            reData = buffer;
            return rtn;
        }

        /// <summary>
        /// This function is used to exchange encrypted APDU.
        /// </summary>
        /// <param name="c_APDU">APDU command </param>
        /// <param name="reData">reData = ACK + SW1 + SW2 + BERTLV Out </param>
        /// <returns></returns>
        public static RETURN_CODE icc_exchangeEncryptedAPDU(string c_APDU, ref byte[] reData) {
            byte[] buffer = new byte[1];

            // A null or empty APDU is rejected before anything is sent.
            if (c_APDU == null || c_APDU.Length == 0) {
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray("724663" + c_APDU);
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }
            // The whole reply is returned, with the ACK still at index 0.
            reData = buffer;
            return rtn;
        }

        /// <summary>
        /// This function is used to get the KSN information when exchange APDU by DUKPT mode.
        /// </summary>
        /// <param name="ksn">Key Serial Number </param>
        /// <returns></returns>
        public static RETURN_CODE icc_getAPDU_KSN(ref byte[] ksn) {
            byte[] buffer = new byte[1];

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray("724662");
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK || buffer.Length < 2) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            int length = buffer.Length;

            // ksn is set to 10 zero bytes before the length check. When the reply is not ACK plus
            // exactly 10 bytes, the caller gets that zeroed array together with
            // RETURN_CODE_ERR_CMD_RESPONSE.
            ksn = new byte[10];
            if (length - 1 != 10) {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_RESPONSE;
            }

            // Index 0 is the ACK, so reply bytes 1..10 map to ksn[0..9].
            for (int i = 1; i < length; i++)
                ksn[i - 1] = buffer[i];

            return rtn;
        }


        /// <summary>
        /// This function is used to get the expiry date option.
        /// If expiry date option is enable, all APDU commands will support expiry date check function.
        /// </summary>
        /// <param name="reData">reData = ACK, option : 0x00 = disable, 0x01 = enable </param>
        /// <returns></returns>
        public static RETURN_CODE icc_getExpiryDateOption(ref byte[] reData) {
            byte[] buffer = new byte[1];

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray("72520108");
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // The whole reply, ACK included, is handed back. The option byte is left for the
            // caller to pick out.
            reData = buffer;

            return rtn;
        }

        /// <summary>
        /// This function is used for setting the key type of ICC DUKPT. It is only available on Windows PC.
        /// The default key type is a data encryption key. 
        /// </summary>
        /// <param name="encryption">0indicates data encryption key,1indicates PIN encryption key.</param>
        /// <returns></returns>
        public static RETURN_CODE icc_setKeyTypeForICCDUKPT(byte encryption) {
            byte[] buffer = new byte[1];

            // Only 0x00 and 0x01 are accepted. Each one maps to its own complete command string,
            // and the two strings differ only in the final byte.
            if (encryption != 0x00 && encryption != 0x01) {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }

            string strKeyType;
            if (encryption == 0x00) {
                strKeyType = "725301010100";
            } else {
                strKeyType = "725301010101";
            }

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray(strKeyType);
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rtn;
        }

        /// <summary>
        /// /// This function is used to get the key type of ICC DUKPT.
        /// </summary>
        /// <param name="type">00h ¡V Data encryption key.
        ///                            01h ¡V PIN encryption key.</param>
        /// <returns></returns>
        public static RETURN_CODE icc_getKeyTypeForICCDUKPT(ref byte type) {
            byte[] buffer = new byte[1];

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray("72520101");
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK || buffer.Length < 2) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // The key type is taken from the byte at index 5 of the reply.
            type = buffer[5];

            return rtn;
        }

        /// <summary>
        ///  /// This function is used to get the key format of ICC DUKPT.
        /// </summary>
        /// <param name="format"></param>
        /// <returns></returns>
        public static RETURN_CODE icc_getKeyFormatForICCDUKPT(ref byte format) {
            byte[] buffer = new byte[1];

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray("72520102");
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK || buffer.Length < 2) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // The key format is taken from the byte at index 5 of the reply, the same position
            // icc_getKeyTypeForICCDUKPT uses.
            format = buffer[5];

            return rtn;
        }

        /// <summary>
        /// This function is used for setting the key format of ICC DUKPT. It is only available on Windows PC.
        /// The default key format is TDES format. 
        /// </summary>
        /// <param name="encryption">0 indicates TDES key format,1 indicates AES format.</param>
        /// <returns></returns>
        public static RETURN_CODE icc_setKeyFormatForICCDUKPT(byte encryption) {
            byte[] buffer = new byte[1];

            // Only 0x00 for TDES and 0x01 for AES are accepted. As with the key type, the last
            // byte of the command string carries the choice.
            if (encryption != 0x00 && encryption != 0x01) {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }

            string strKeyType;
            if (encryption == 0x00) {
                strKeyType = "725301020100";
            } else {
                strKeyType = "725301020101";
            }

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray(strKeyType);
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rtn;
        }


        /// <summary>
        ///  This function is used to set digits of the PAN to be visible as clear text data.
        /// </summary>
        /// <param name="prePan">Number of left most digits of the PAN to be visible as clear text. Valid value is from 0 to 6, default value is 6. </param>
        /// <param name="postPan">Number of right most digits of the PAN to be visible as clear text.Valid value is from 0 to 4, default value is 4.</param>
        /// <returns></returns>
        public static RETURN_CODE icc_setClearPANID(byte prePan, byte postPan) {
            byte[] buffer = new byte[1];

            // The ranges 0..6 and 0..4 follow the documented limits. Values outside them never
            // reach the device.
            if (prePan < 0 || prePan > 0x06) {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }
            if (postPan < 0 || postPan > 0x04) {
                return RETURN_CODE.RETURN_CODE_INVALID_INPUT;
            }

            byte[] cmd = new byte[1];
            // Each count is written as two hex digits. For example, prePan 6 and postPan 4 give
            // "...0604", and prePan 0 with postPan 0 gives "...0000".
            cmd = Common.getByteArray("7253012002" + prePan.ToString("X2") + postPan.ToString("X2"));
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rtn;
        }


        /// <summary>
        /// This function is used to get digits of the PAN to be visible as clear text data.
        /// </summary>
        /// <param name="prePan">the valid value is from 0 to 6.</param>
        /// <param name="postPan">the valid value is from 0 to 4.</param>
        /// <returns></returns>
        public static RETURN_CODE icc_getClearPANID(ref byte prePan, ref byte postPan) {
            byte[] buffer = new byte[1];

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray("72520120");
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK || buffer.Length < 2) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // The last two reply bytes are read as the leading and trailing clear-digit counts, in
            // that order.
            prePan = buffer[buffer.Length - 2];
            postPan = buffer[buffer.Length - 1];

            return rtn;
        }

        /// <summary>
        /// This function is used for setting on/off of ICC notification API.
        /// </summary>
        /// <param name="turnOn">true is to turn on, false is turn off.</param>
        /// <returns></returns>
        public static RETURN_CODE icc_setICCNotification(bool turnOn) {
            byte[] buffer = new byte[1];

            string strTurnOn = null;
            // Turning off sends 0xFF as the final byte and turning on sends 0x01. The value 0x00
            // is never sent.
            if (turnOn == false) {
                strTurnOn = "7253011001FF";
            } else {
                strTurnOn = "725301100101";
            }

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray(strTurnOn);
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rtn;
        }

        /// <summary>
        /// This function is used to enable the CCID reading feature.
        /// </summary>
        /// <param name="withNotification">true is to enable ICC notification.</param>
        /// <returns></returns>
        public static RETURN_CODE icc_enable(bool withNotification) {
            byte[] buffer = new byte[1];

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray(withNotification ? "725301110132" : "725301110131");

            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rtn;
        }

        /// <summary>
        /// This function is used to disable the CCID reading feature.
        /// If you disable CCID, you still get notification of removing cards.  
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE icc_disable() {
            byte[] buffer = new byte[1];

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray("725301110130");

            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rtn;
        }

        /// <summary>
        /// This function is used to get the status of CCID reading feature.
        /// </summary>
        /// <param name="enabled">true=on</param>
        /// <param name="withNotification">true=set notify</param>
        /// <returns></returns>
        public static RETURN_CODE icc_getFunctionStatus(ref bool enabled, ref bool withNotification) {
            byte[] buffer = new byte[1];

            byte[] cmd = new byte[1];
            cmd = Common.getByteArray("72520111");
            if (cmd.Length < 2) {
                return RETURN_CODE.RETURN_CODE_DO_FAIL;
            }

            RETURN_CODE rtn = IDTechComm.sendCommand(cmd, ref buffer, true, "");
            if (rtn != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                return rtn;
            }

            if (buffer[0] != ACK || buffer.Length < 2) {
                if (((buffer.Length == 3) || (buffer.Length == 6)) && (buffer[0] == NAK)) {
                    return (RETURN_CODE)((buffer[1] << 8) + buffer[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            // The byte at index 5 holds an ASCII digit, '0', '1' or '2', not a number. The checks
            // below compare it against characters.
            byte functionStatus = buffer[5];
            // For '0' only enabled is written, so withNotification keeps the caller's value. For
            // any value other than '0', '1' or '2', neither output is changed.
            if (functionStatus == '0') {
                enabled = false;
            }
            if (functionStatus == '1') {
                enabled = true;
                withNotification = false;
            }
            if (functionStatus == '2') {
                enabled = true;
                withNotification = true;
            }
            return rtn;
        }
    }
}
