using System;
using System.Reflection;
using System.Diagnostics;
using IDTechSDK;
namespace NEO2_icc
{
    /// <summary>
    /// These are static wrappers, one per reader command. Each sends a framed command, then maps a
    /// transport failure, a NAK or a bad response onto RETURN_CODE, and fills its ref outputs only
    /// on success.
    /// </summary>
    public class IDTech_icc
    {
        /// <summary>
        /// Retrive the product name, version from the library.
        /// This is an example. Modify this based on the 
        /// requirements of the product.
        /// </summary>
        /// <returns>Product Name and product version</returns>
        public static string DLL_Version()
        {
            // The version details come from the file holding the executing assembly, not from
            // IDTechSDK. The result ends with CRLF so it can be appended to a log directly.
            string productName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            string version = string.Format("{0}, Version {1}\r\n", productName, productVersion);
            return version;
        }

        /// <summary>
        /// Routing to power on ICC and retrieve ATR, if any.
        /// </summary>
        /// <param name="ATR">
        /// ATR Response of the ICC(ATR String when card is inserted success)</param>
        /// <param name="interfaces">1 byte [0x44(CT default), 0x45(CTLess), 0x46(CT & CTLess)]</param>
        /// <returns>SUCCESS if communication is successful, other errors otherwise </returns>
        public static IDTechSDK.RETURN_CODE icc_powerOnICC(ref byte[] ATR, byte interfaces)
        {
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };

            commandBytes = Common.grsiP2Command(0x2c, 0x12, new byte[] { interfaces });
            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }
            IDTechSDK.RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref reData, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            // no card inserted
            if (((reData.Length == 1) && (reData[0] == 0x00)))
            {
                return RETURN_CODE.ERROR_CARD_NO_CARD_INSERTED;
            }
            // xtr is a one-byte shift for every later field. When byte 8 is 0x33 or 0x34, the
            // status, length and data fields all sit one position further on. Responses of 8 bytes
            // or fewer keep the shift at 0.
            int xtr = 0;
            if (reData.Length > 8)
            {
                if (reData[8] == 0x33 || reData[8] == 0x34)
                    xtr = 1;
            }
            // error command
            if (reData[11 + xtr] != 0x00)
            {
                return Common.getIDGError(reData[9], reData[11 + xtr]);
            }
            // The ATR length is two bytes, high byte first, read after the status byte. For
            // example, 0x00 then 0x13 gives 0 * 256 + 19 = 19 bytes. If the response is shorter
            // than 14 + xtr + that length, Array.Copy throws instead of returning a code.
            ATR = new byte[reData[12 + xtr] * 256 + reData[13 + xtr]];
            
            Array.Copy(reData, 14 + xtr, ATR, 0, ATR.Length);

            return ret;
        }

        /// <summary>
        /// Query connected ICC reader for concurrent EMV transaction.
        /// </summary>
        /// <param name="mode">Blocking, triple mask, or burst mode. Character.
        /// Blocking Mode is represented by hex 0x30 (ascii  0).
        /// Triple Mask is represented by Hex 0x31 (ascii 1).
        /// Burst Mode is represented by Hex 0x32 (ascii 2).
        /// </param>
        /// <returns>SUCCESS if communication is successful, other errors otherwise</returns>
        public static IDTechSDK.RETURN_CODE icc_getReadingCharacteristics(ref string mode)
        {
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray("72520111");

            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }
            IDTechSDK.RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref reData, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            //NAK
            if ((reData[0] != 0x06) || (reData.Length < 2))
            {
                if (((reData.Length == 3) || (reData.Length == 6)) && (reData[0] == 0x15))
                {
                    return (RETURN_CODE)((reData[1] << 8) + reData[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }
            // Only a six-byte reply carries the mode character, at index 5. For other ACK lengths,
            // mode is left as the caller passed it.
            if (reData.Length == 6)
            {
                char[] modeChars = new char[1];
                modeChars[0] = (char)reData[5];
                mode = new string(modeChars);
            }
            return ret;
        }

        /// <summary>
        /// Send request to ICC reader for concurrent EMV transaction.
        /// </summary>
        /// <param name="mode">Blocking(0), triple mask(1), or burst mode(2).</param>
        /// <returns>SUCCESS if communication is successful, other errors otherwise</returns>
        public static IDTechSDK.RETURN_CODE icc_setReadingCharacteristics(int mode)
        {
            // Only modes 0 to 2 are accepted, and the check happens before anything is sent to the
            // reader.
            if (mode < 0 || mode > 2)
                return RETURN_CODE.ERROR_INVALID_PARAMETER;
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray("7253011101" + "3" + mode);

            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }
            IDTechSDK.RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref reData);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }

            //NAK
            if ((reData[0] != 0x06))
            {
                if (((reData.Length == 3) || (reData.Length == 6)) && (reData[0] == 0x15))
                {
                    return (RETURN_CODE)((reData[1] << 8) + reData[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }

            // Burst mode (2) needs the host side to auto-poll as well. Modes 0 and 1 turn both
            // flags off, so switching away from burst also stops polling.
            bool burstMode = false;
            bool autoPoll = false;
            if (mode == 2)
            {
                burstMode = true;
                autoPoll = true;
            } 
            
            // The flags are set on the shared comm object for the current device and connection,
            // so they affect every later exchange on it. If no comm object exists, the reader
            // setting is still sent and only the host flags are skipped.
            IDTechComm comm = IDTechSDK.Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            if (comm != null)
            {
                comm.burstMode = burstMode;
                comm.autoPoll = autoPoll;
            }
            // Pausing and then resuming the listener makes it restart with the new burst and
            // auto-poll settings.
            Profile.pauseListen(comm);
            Profile.resumeListen(comm);

            return ret;
        }

        /// <summary>
        /// Routing to power off inserted ICC.
        /// </summary>
        /// <returns>SUCCESS if communication is successful, other errors otherwise </returns>
        public static IDTechSDK.RETURN_CODE icc_powerOffICC()
        {
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };

            // Power-off sends the single byte built from "20" as its payload. Its response uses
            // the same framing and status offsets as power-on.
            commandBytes = Common.grsiP2Command(0x2c, 0x18, Common.getByteArray("20"));
            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }
            IDTechSDK.RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref reData, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            // no card inserted
            if (((reData.Length == 1) && (reData[0] == 0x00)))
            {
                return RETURN_CODE.ERROR_CARD_NO_CARD_INSERTED;
            }
            // The shift and status check follow the same layout as in icc_powerOnICC. No payload
            // is read on success.
            int xtr = 0;
            if (reData.Length > 8)
            {
                if (reData[8] == 0x33 || reData[8] == 0x34)
                    xtr = 1;
            }
            // error command
            if (reData[11 + xtr] != 0x00)
            {
                return Common.getIDGError(reData[9], reData[11 + xtr]);
            }
            return ret;
        }

        /// <summary>
        /// This function is used when an ATR is not received for the inserted card after
        /// reset or power on. With this command, host can query the device to check the 
        /// start-up state of the inserted card in ICC interface
        /// </summary>
        /// <param name="status">
        /// (NO CARD, POWER OFF, ACTIVE, NOT ACTIVE, ERROR)</param>
        /// <param name="atr">
        /// Verifone ML200 USB OPT’s status, where 
        /// Bit  0: 1:  no ATR after power up
        /// Bit  1: 0:  VCC error
        /// Bit  2: 0:  Card is checked with SCM Microsystems easyDAC .NET and it is found to be in error state. Note: This error bit is always set to ‘0’. Not significant 
        /// Bit  3: 0:  Module not initialized (no power applied to the module) 
        /// Bit  4: 0:  Unexpected transmission error, re-transmitted 
        /// Bit  5: 0:  Unexpected reception error, re-received 
        /// Bit  6: 0:  Display update during card access 
        /// Bit  7: 1:  Now, this bit is set to ‘1’ for data exchange with inserted card </param>
        /// <returns>SUCCESS if communication is successful, other errors otherwise </returns>
        public static IDTechSDK.RETURN_CODE icc_getICCStatus(ref byte[] status, ref byte[] atr)
        {
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray("724625");

            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }

            RETURN_CODE ret = RETURN_CODE.SUCCESS;
            // While the connection is listening for EMV events, the command is injected into that
            // session with insertCommand rather than sent directly, so the listener is not
            // interrupted. Otherwise the ordinary synchronous send is used.
            if (Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).isListeningForEMV())
            {
                ret = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).insertCommand(commandBytes, ref reData, true);
            }
            else
            {
                ret = IDTechComm.sendCommand(commandBytes, ref reData, true);    
            }
            
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            //NAK
            if ((reData[0] != 0x06) || (reData.Length < 2))
            {
                if (((reData.Length == 3) || (reData.Length == 6)) && (reData[0] == 0x15))
                {
                    return (RETURN_CODE)((reData[1] << 8) + reData[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }
            // The reply is the ACK, the card status byte and the ATR.
            status = new byte[] { reData[1] };
            atr = new byte[reData.Length - 2];
            Array.Copy(reData, 2, atr, 0, atr.Length);
            
            return ret;
        }

        /// <summary>
        /// This function is used to query the device to check the status of ICC interface, i.e. whether the device 
        /// is in processing or in idle state regarding APDU commands.
        /// </summary>
        /// <param name="status">
        /// APDU interface status. Where,
        /// Bit  0:EMV interface disabled for arrived APDU messages 
        /// Bit  0:EMV interface enabled for arrived APDU messages 
        /// Bit  1:1 -> VIO defective 
        /// Bit  1:0 -> VIO operational 
        /// Bit  2:1 -> VDD defective 
        /// Bit  2:0 -> VDD operational 
        /// Bit  3:1 -> Powered off 
        /// Bit  3:0 -> Powered on 
        /// Bit  4:1 -> BUSY 
        /// Bit  4:0 -> No command executed 
        /// </param>
        /// <returns>
        /// SUCCESS if communication is successful, other errors otherwise 
        /// </returns>
        public static IDTechSDK.RETURN_CODE icc_getICCReaderStatus(ref byte status)
        {
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };

            // reData is reused here as the one-byte payload before it is overwritten by the
            // response.
            reData[0] = 0x20; //bitmask - request both ICC Reader and EMV APDU status
            commandBytes = Common.grsiP2Command(0x60, 0x14, reData);
            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }
            
            RETURN_CODE ret = RETURN_CODE.SUCCESS;
            // The same routing as in icc_getICCStatus applies: an active EMV listener must carry
            // the command itself.
            if (Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).isListeningForEMV())
            {
                ret = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).insertCommand(commandBytes, ref reData, true);
            }
            else
            {
                ret = IDTechComm.sendCommand(commandBytes, ref reData, true);
            }
            
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            // no card inserted
            if (((reData.Length == 1) && (reData[0] == 0x00)))
            {
                return RETURN_CODE.ERROR_CARD_NO_CARD_INSERTED;
            }
            int xtr = 0;
            if (reData.Length > 8)
            {
                if (reData[8] == 0x33 || reData[8] == 0x34)
                    xtr = 1;
            }
            // error command
            if (reData[11 + xtr] != 0x00)
            {
                return Common.getIDGError(reData[9], reData[11 + xtr]);
            }
            // The status byte is the first data byte after the header, at offset 14 plus the
            // shift.
            status = reData[14 + xtr];

            return ret;
        }

        /// <summary>
        /// Exchange APDU with ICC. 
        /// </summary>
        /// <param name="c_APDU">APDU data in string</param>
        /// <param name="reData">Data returned from ICC.</param>
        /// <returns>SUCCESS if communication is successful, other errors otherwise </returns>
        public static IDTechSDK.RETURN_CODE icc_exchangeAPDU(string c_APDU, ref byte[] reData)
        {
            byte[] commandBytes = new byte[1] { 0 };
            byte[] newBytes = new byte[1] { 0 };

            // The APDU hex string is prefixed with "20", the same leading byte that power-off
            // sends. An empty c_APDU therefore sends that byte alone.
            commandBytes = Common.grsiP2Command(0x2c, 0x13, Common.getByteArray("20" + c_APDU));
            
            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref newBytes, true);

            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            // no card inserted
            if (((newBytes.Length == 1) && (newBytes[0] == 0x00)))
            {
                return RETURN_CODE.ERROR_CARD_NO_CARD_INSERTED;
            }
            int xtr = 0;
            if (newBytes.Length > 8)
            {
                if (newBytes[8] == 0x33 || newBytes[8] == 0x34)
                    xtr = 1;
            }
            
            // error command
            if (newBytes[11 + xtr] != 0x00)
            {
                return Common.getIDGError(newBytes[9], newBytes[11 + xtr]);
            }

            // The card's reply is whatever follows the 14 + xtr header bytes. If the response is
            // exactly that long, reData becomes an empty array rather than null.
            reData = new byte[newBytes.Length - (14 + xtr)];
            Array.Copy(newBytes, 14 + xtr, reData, 0, reData.Length);

            return ret;
        }

        /// <summary>
        /// Exchange Encrypted APDU with ICC. 
        /// </summary>
        /// <param name="c_APDU">APDU data in string</param>
        /// <param name="reData">Data returned from ICC.</param>
        /// <returns>SUCCESS if communication is successful, other errors otherwise </returns>
        public static IDTechSDK.RETURN_CODE icc_exchangeEncryptedAPDU(string c_APDU, ref byte[] reData)
        {
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray("724663" + c_APDU);
            byte[] newBytes = new byte[1] { 0 };

            
            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref newBytes, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            //NAK
            if ((newBytes[0] != 0x06))
            {
                if (((newBytes.Length == 3) || (newBytes.Length == 6)) && (newBytes[0] == 0x15))
                {
                    return (RETURN_CODE)((newBytes[1] << 8) + newBytes[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }

            // The whole response, including the leading ACK byte, is handed back without trimming.
            reData = newBytes;

            return ret;
        }


        /// <summary>
        /// Retrieve the most recent KSN value for DUKPT implementations for ICC.
        /// </summary>
        /// <param name="ksn">KSN value (10 bytes). KSN-Key serial number. It is used as an initial vector for the DUK derived IPEK</param>
        /// <returns>SUCCESS if communication is successful, other errors otherwise </returns>
        public static IDTechSDK.RETURN_CODE icc_getAPDU_KSN(ref byte[] ksn)
        {
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray("724662");
            byte[] newBytes = new byte[1] { 0 };

            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref newBytes, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            //NAK
            if ((newBytes[0] != 0x06) || (newBytes.Length < 2))
            {
                if (((newBytes.Length == 3) || (newBytes.Length == 6)) && (newBytes[0] == 0x15))
                {
                    return (RETURN_CODE)((newBytes[1] << 8) + newBytes[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }

            int length = newBytes.Length;
            ksn = new byte[10];

            // A valid reply is the ACK byte plus exactly 10 KSN bytes. On a mismatch, ksn has
            // already been replaced by 10 zero bytes and ERROR_CMD_RESPONSE is returned.
            if (length - 1 != 10)
            {
                return RETURN_CODE.ERROR_CMD_RESPONSE;
            }
            else
            {
                // This skips the leading ACK byte and copies the remaining 10 bytes into
                // ksn[0..9].
                for (int i = 1; i < length; ++i)
                {
                    ksn[i-1] = newBytes[i];
                }
            }

            return ret;
        }

        /// <summary>
        /// Retrieve the APDU Expiry Date Option setting for the EMV interface.
        /// </summary>
        /// <param name="reData">Expiry date format:
        /// CC-YY-MM
        /// CC: Century
        /// YY: year; in BCD format
        /// MM: month; in BCD format</param>
        /// <returns>SUCCESS if communication is successful, other errors otherwise </returns>
        public static IDTechSDK.RETURN_CODE icc_getExpiryDateOption(ref byte[] reData)
        {
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray("72520108");
            byte[] newBytes = new byte[1] { 0 };

            
            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref newBytes, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            //NAK
            if ((newBytes[0] != 0x06))
            {
                if (((newBytes.Length == 3) || (newBytes.Length == 6)) && (newBytes[0] == 0x15))
                {
                    return (RETURN_CODE)((newBytes[1] << 8) + newBytes[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }

            // The raw response, including the ACK byte, is returned. Callers must skip byte 0
            // themselves to reach the date fields.
            reData = newBytes;

            return ret;
        }

        /// <summary>
        /// Set the APDU key type for the EMV interface.
        /// </summary>
        /// <param name="encryption">Encryption mode
        /// 0x00 – DUKPT
        /// 0x01 – MKSK
        /// (Note: If MKSK is selected, the MKSK key index is set by 
        /// using the Set MKSK key type for ICC command.)</param>
        /// <returns>SUCCESS if communication is successful, other errors otherwise </returns>
        public static IDTechSDK.RETURN_CODE icc_setKeyTypeForICCDUKPT(byte encryption)
        {
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray("7253010101" + encryption.ToString("X2"));

            // Only 0x00 and 0x01 are accepted. Any other value is rejected locally with no
            // exchange.
            if (encryption != 0x00 && encryption != 0x01)
            {
                return RETURN_CODE.ERROR_INVALID_PARAMETER;
            }
            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref reData, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            //NAK
            if ((reData[0] != 0x06))
            {
                if (((reData.Length == 3) || (reData.Length == 6)) && (reData[0] == 0x15))
                {
                    return (RETURN_CODE)((reData[1] << 8) + reData[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }

            return ret;
        }


        /// <summary>
        /// Retrieve APDU key type for the EMV interface.
        /// </summary>
        /// <param name="type">Encryption mode
        /// 0x00 – DUKPT
        /// 0x01 – MKSK
        /// </param>
        /// <returns>SUCCESS if communication is successful, other errors otherwise </returns>
        public static IDTechSDK.RETURN_CODE icc_getKeyTypeForICCDUKPT(ref byte type)
        {
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray("72520101");

            
            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref reData, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            //NAK
            if ((reData[0] != 0x06) || (reData.Length < 2))
            {
                if (((reData.Length == 3) || (reData.Length == 6)) && (reData[0] == 0x15))
                {
                    return (RETURN_CODE)((reData[1] << 8) + reData[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }
            
            // The key type is read from index 5. The length check above guarantees only two bytes,
            // so a shorter ACK reply throws here.
            type = reData[5];

            return ret;
        }

        /// <summary>
        /// Retrieve APDU key format for the EMV interface.
        /// </summary>
        /// <param name="format">Encryption mode
        /// 0x00 – DUKPT
        /// 0x01 – MKSK
        /// </param>
        /// <returns>SUCCESS if communication is successful, other errors otherwise </returns>
        public static IDTechSDK.RETURN_CODE icc_getKeyFormatForICCDUKPT(ref byte format)
        {
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray("72520102");

            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }
            
            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref reData, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            //NAK
            if ((reData[0] != 0x06) || (reData.Length < 2))
            {
                if (((reData.Length == 3) || (reData.Length == 6)) && (reData[0] == 0x15))
                {
                    return (RETURN_CODE)((reData[1] << 8) + reData[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }

            // This uses the same index-5 read as the key-type getter, with the same reliance on a
            // reply of at least six bytes.
            format = reData[5];

            return ret;
        }

        /// <summary>
        /// Set the APDU Key format for the EMV interface.
        /// </summary>
        /// <param name="encryption">Encryption mode
        /// 0x00 – Plain Text
        /// 0x01 – Triple DES encrypted</param>
        /// <returns>SUCCESS if communication is successful, other errors otherwise </returns>
        public static IDTechSDK.RETURN_CODE icc_setKeyFormatForICCDUKPT(byte encryption)
        {
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray("7253010201" + encryption.ToString("X2"));

            // Only plain text (0x00) and Triple DES (0x01) are accepted.
            if (encryption != 0x00 && encryption != 0x01)
            {
                return RETURN_CODE.ERROR_INVALID_PARAMETER;
            }
            
            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }
            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref reData, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            //NAK
            if ((reData[0] != 0x06))
            {
                if (((reData.Length == 3) || (reData.Length == 6)) && (reData[0] == 0x15))
                {
                    return (RETURN_CODE)((reData[1] << 8) + reData[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }

            return ret;
        }


        /// <summary>
        /// Sets the prepend and append characters for the APDU ClearPAN command.
        /// </summary>
        /// <param name="prePan">Pre Pan number
        /// keep the first N digits of the PAN (digit represented by ASCII code) (N from 0 to 6):
        /// 0x30 = clear all
        /// 0x31 = 1st
        /// 0x32 = 2nd   </param>
        /// <param name="postPan">Post Pan number
        /// keep the last N digits of the PAN (digit represented by ASCII code) (N from 0 to 4):
        /// 0x30 = clear all 
        /// 0x31 = 1st
        /// 0x32 = 2nd </param>
        /// <returns>SUCCESS if communication is successful, other errors otherwise </returns>
        public static IDTechSDK.RETURN_CODE icc_setClearPANID(byte prePan, byte postPan)
        {
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray("7253012002" + prePan.ToString("X2") + postPan.ToString("X2"));

            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }

            RETURN_CODE ret = RETURN_CODE.SUCCESS;
            ret = IDTechComm.sendCommand(commandBytes, ref reData, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            //NAK
            if ((reData[0] != 0x06))
            {
                if (((reData.Length == 3) || (reData.Length == 6)) && (reData[0] == 0x15))
                {
                    return (RETURN_CODE)((reData[1] << 8) + reData[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }
            return ret;
        }

        /// <summary>
        /// Retrives the prepend and append characters value for the APDU ClearPAN command.
        /// </summary>
        /// <param name="prePan">Pre Pan number
        /// keep the first N digits of the PAN (digit represented by ASCII code) (N from 0 to 6):
        /// 0x30 = clear all
        /// 0x31 = 1st
        /// 0x32 = 2nd   </param>
        /// <param name="postPan">Post Pan number
        /// keep the last N digits of the PAN (digit represented by ASCII code) (N from 0 to 4):
        /// 0x30 = clear all 
        /// 0x31 = 1st
        /// 0x32 = 2nd </param>
        /// <returns>SUCCESS if communication is successful, other errors otherwise </returns>
        public static IDTechSDK.RETURN_CODE icc_getClearPANID(ref byte prePan, ref byte postPan)
        {
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray("72520120");

            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }

            RETURN_CODE ret = RETURN_CODE.SUCCESS;
            ret = IDTechComm.sendCommand(commandBytes, ref reData, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            //NAK
            if ((reData[0] != 0x06) || (reData.Length < 2))
            {
                if (((reData.Length == 3) || (reData.Length == 6)) && (reData[0] == 0x15))
                {
                    return (RETURN_CODE)((reData[1] << 8) + reData[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }
            // The two PAN counts are the final two bytes of the reply, whatever its length. These
            // are ASCII digits, such as 0x34 for four digits.
            prePan = reData[reData.Length - 2];
            postPan = reData[reData.Length - 1];
            return ret;
        }

        /// <summary>
        /// Enable or disable ICC notification. If notification is enabled, the device 
        /// will send a notification message to the Application pro- cessor when an ICC 
        /// or contactless card is detected by the device. 
        /// </summary>
        /// <param name="turnOn">true: turn on notification; false: turn off notification</param>
        /// <returns>SUCCESS if communication is successful, other errors otherwise </returns>
        public static IDTechSDK.RETURN_CODE icc_setICCNotification(bool turnOn)
        {
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray(turnOn ? "725301100101" : "7253011001FF");

            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref reData, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            //NAK
            if ((reData[0] != 0x06))
            {
                if (((reData.Length == 3) || (reData.Length == 6)) && (reData[0] == 0x15))
                {
                    return (RETURN_CODE)((reData[1] << 8) + reData[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }
            return ret;
        }

        /// <summary>
        /// Turn on EMV APDU communication.
        /// </summary>
        /// <param name="withNotification">true: with notification; false: without notification</param>
        /// <returns></returns>
        public static IDTechSDK.RETURN_CODE icc_enable(bool withNotification)
        {
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray(withNotification ? "725301110132" : "725301110131");

            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref reData, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }

            //NAK
            if ((reData[0] != 0x06))
            {
                if (((reData.Length == 3) || (reData.Length == 6)) && (reData[0] == 0x15))
                {
                    return (RETURN_CODE)((reData[1] << 8) + reData[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }
            return ret;
        }

        /// <summary>
        /// Turn off EMV APDU communcation.
        /// </summary>
        /// <returns></returns>
        public static IDTechSDK.RETURN_CODE icc_disable()
        {
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray("725301110130");

            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref reData, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }

            //NAK
            if ((reData[0] != 0x06))
            {
                if (((reData.Length == 3) || (reData.Length == 6)) && (reData[0] == 0x15))
                {
                    return (RETURN_CODE)((reData[1] << 8) + reData[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }
            return ret;
        }

        /// <summary>
        /// Determine if the EMV APDU communication is enabled. The EMV APDU 
        /// communication is enabled by default in all timed transactions when EMV 
        /// APDU mode is enabled and when there is no other overriding code operational on the EMV 
        /// APDU port.
        /// </summary>
        /// <param name="enabled">True if EMV APDU communication is enabled, false if otherwise.</param>
        /// <param name="withNotification">True if EMV APDU communication is enabled with notification, false if otherwise.</param>
        /// <returns></returns>
        public static IDTechSDK.RETURN_CODE icc_getFunctionStatus(ref bool enabled, ref bool withNotification)
        {
            byte[] reData = new byte[1] { 0 };
            byte[] commandBytes = new byte[1] { 0 };
            commandBytes = Common.getByteArray("72520111");

            if (commandBytes.Length < 2)
            {
                return RETURN_CODE.ERROR_INTERNAL;
            }

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref reData, true);
            if (ret != RETURN_CODE.SUCCESS)
            {
                return ret;
            }
            //NAK
            if ((reData[0] != 0x06) || (reData.Length < 2))
            {
                if (((reData.Length == 3) || (reData.Length == 6)) && (reData[0] == 0x15))
                {
                    return (RETURN_CODE)((reData[1] << 8) + reData[2]);
                }
                return RETURN_CODE.ERROR_INVALID_RESPONSE;
            }
            // Byte 5 is an ASCII digit. '0' means disabled, '1' means enabled without
            // notification, and '2' means enabled with notification. For any other value, and for
            // '0', withNotification keeps the caller's value, and for other values enabled does
            // too.
            byte functionStatus = reData[5];
            if (functionStatus == 0x30)
            {
                enabled = false;
            }
            if (functionStatus == 0x31)
            {
                enabled = true;
                withNotification = false;
            }
            if (functionStatus == 0x32)
            {
                enabled =true;
                withNotification = true;
            }
            return ret;
        }
    }
}
