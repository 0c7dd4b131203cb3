using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using IDTechSDK;

namespace UniPayI_V_msr
{
    public class IDTech_msr
    {
        private static Object dictLock = new Object();
        private static Dictionary<String, IDTech_msr> _classDict;
        /// <summary>
        /// Returns the one instance kept for an address and creates it on first use. When
        /// IDT_Device.singleClassInstance is set, every address shares the key "SINGLE". A null or
        /// empty address is filed under "N/A".
        /// </summary>
        public static IDTech_msr classDict(String ip)
        {
            // The lock makes the lazy dictionary creation and the check-then-add one step, so two
            // threads asking for a new address get the same instance.
            lock (dictLock)
            {
                if (IDT_Device.singleClassInstance)
                    ip = "SINGLE";
                if (ip == null || ip.Length == 0)
                    ip = "N/A";
                if (_classDict == null)
                    _classDict = new Dictionary<String, IDTech_msr>();

                if (!_classDict.ContainsKey(ip))
                {
                    IDTech_msr n = new IDTech_msr();
                    _classDict.Add(ip, n);
                    return n;
                }
                else
                    return _classDict[ip];
            }
        }

        /// <summary>
        /// Returns an identification string of the dll
        /// </summary>
        /// <returns></returns>
        public static string DLL_Version()
        {
            // ProductName and FileVersion are read from the file of the running assembly, not from
            // the assembly's own version attribute.
            string product = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductName;
            string version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            return String.Format("{0}, Version {1}\r\n", product, version);
        }

        //***********************************
        //********** COMMANDS ***************
        //***********************************
        /****************************************************************
        * Command: msr_startMSRSwipe
        * Description: Command start swiper for transaction
        * Parameters:
        * 		timeout - int timeout value in seconds
        *		ip - device address
        *		cb - swipe callback
        *		tcb - timeout callback
        *		decb - decode failure callback
        * Note:
        * Track data for all 3 tracks is returned. If data for any track isn't present then a blank is
        * returned for that track's data.  Use the card's status bytes to determine if the track 
        * was read sucessfully or not.  
        *		 48 successful track read
        *	 	 51 read error- try again
        *		 52 track was blank on the card
        * 	 	 -3 card issue - data is present for this track, but it isn't in a valid structure or data is encrypted
        *****************************************************************/
        static public IDTechSDK.RETURN_CODE msr_startMSRSwipe(int timeout, String ip, IDTechSDK.SwipeCallback cb, TimeoutCallback tcb, IDTechSDK.FailureCallback decb)
        {
            // An empty address falls back to the current device address. A null address is passed
            // on as null, and classDict files it under "N/A".
            if (ip != null && ip.Length == 0)
                ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.USBDR_OPEN_PORT_FAIL;

            // One instance per address means a second start or cancel on the same connection
            // reuses the same object.
            IDTech_msr inst = IDTech_msr.classDict(ip);

            return inst.msr_startMSRSwipe(timeout, ip, cb, tcb, decb, comm);
        }
        /// <summary>
        /// Arms the reader for one swipe without waiting for the card. The callbacks are stored on
        /// the connection before the command goes out, so a swipe that arrives quickly still finds
        /// them set.
        /// </summary>
        private IDTechSDK.RETURN_CODE msr_startMSRSwipe(int timeout, String ip, IDTechSDK.SwipeCallback cb, TimeoutCallback tcb, IDTechSDK.FailureCallback decb, IDTechComm comm)
        {
            if (comm != null)
            {
                comm.msrCallback = cb;
                comm.msrDecodeErrorCallback = decb;
                comm.msrTimeoutCallback = tcb;
            }
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = false;
            RETURN_CODE rc;

            // Only the command reply is read here. The track data comes later through
            // comm.msrCallback.
            usbResponse = false;    //start swipe does not wait for a response

            // Only the low byte of timeout is sent, so 30 goes out as 0x1E, but 300 goes out as 44
            // (300 - 256).
            byte[] msg = { (byte)(timeout & 0xff)};

            // The host listens one second longer than the device timeout, so 30 s gives 31000 ms.
            // This lets the device's own timeout report arrive before the host gives up.
            comm._setListenTimeout((timeout + 1) * 1000);
            comm.c_waitForAdditionalData(false);
            comm.c_possibleResponse();

            cmd = Common.grsiP2Command(0x02, 0x40, msg);
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }

            // A Bluetooth LE link is given 10 as the wait value and other links 500.
            if (comm.getDeviceConnection() == DEVICE_INTERFACE_Types.DEVICE_INTERFACE_BLUETOOTH_LE) 
                rc = comm.executeCommand(cmd, ref retData, usbResponse,10);
            else 
                rc = comm.executeCommand(cmd, ref retData, usbResponse, 500);

            // No reply, or a reply outside the length tolerance, counts as success, because a
            // start command need not answer.
            if (rc == IDTechSDK.RETURN_CODE.USBDR_NO_DATA_RETURNED || rc == IDTechSDK.RETURN_CODE.IDG_LEN_HIGH_TOLERANCE)
                rc = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            // When byte 8 is 0x33 or 0x34, the reply carries one extra byte. The status then sits
            // at 12 instead of 11, and offset shifts every later index by one.
            int offset = 0;
            if (retData.Length > 8)
            {
                if (retData[8] == 0x33 || retData[8] == 0x34)
                    offset = 1;
            }

            // A nonzero status means the device refused. In that case the pending wait is
            // cancelled before returning, so no swipe callback fires for the refused start. The
            // error is built from byte 9 and the status byte.
            if (retData != null && retData.Length > 12 && retData[11 + offset] != 0)
            { 
                comm.c_cancelWaitForAdditionalData();
                return Common.getIDGError(retData[9], retData[11 + offset]);
            }

            // Listeners get SWIPING_CARD as soon as the reader is armed, before any card passes.
            IDT_Device.sendCallback(DeviceState.SWIPING_CARD, new byte[] {(byte)CARD_ACTION.CARD_SWIPED}, null, null,IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");

            // cardSwiped stays true until msr_cancelMSRSwipe clears it.
            if (comm != null)
                comm.cardSwiped = true;
            return rc;
        }

        /*****************************************************************
         * Command: msr_captureMode
         * Description: Sends command to the device to enable/disable buffer mode
         * Parameters: True to enable the mode, False to cancel the mode.
         * ***************************************************************/
        static public IDTechSDK.RETURN_CODE msr_captureMode(bool isBufferMode, bool withNotification = false)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;
            cmd = Common.getByteArray("7353011A01" + ((isBufferMode ? 0x32 : 0x31) + (withNotification ? 2 : 0)).ToString("X2"));
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            // An ACK passes rc through. A NAK of 3 or 6 bytes carries its code big-endian in bytes
            // 1 and 2, so NAK 0x01 0x02 gives code 0x0102. Any other reply gives
            // INT_DLL_GENERAL_ERROR.
            if (retData[0] == (byte)DEV_STATUS.ACK)
                return rc;
            else
            {
                if (retData.Length == 3 || retData.Length == 6)
                {
                    if (retData[0] == (byte)DEV_STATUS.NAK)
                        return (RETURN_CODE)((retData[1] << 8) + retData[2]);
                }
            }

            return RETURN_CODE.INT_DLL_GENERAL_ERROR;
        }

        /*****************************************************************
        * Command: msr_disable
        * Description: Sends command to the device to disable Magnatic Card
        * Parameters: none
        * ***************************************************************/
        static public IDTechSDK.RETURN_CODE msr_disable()
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;
            cmd = Common.getByteArray("7353011A0130");
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            if (retData[0] == (byte)DEV_STATUS.ACK)
                return rc;
            else
            {
                if (retData.Length == 3 || retData.Length == 6)
                {
                    if (retData[0] == (byte)DEV_STATUS.NAK)
                        return (RETURN_CODE)((retData[1] << 8) + retData[2]);
                }
            }

            return RETURN_CODE.INT_DLL_GENERAL_ERROR;
        }

        /*****************************************************************
         * Command: msr_getFunctionStatus
         * Description: Sends command to the device to check Magnatic Card enable/disable status
         * Parameters: None
         * ***************************************************************/
        static public IDTechSDK.RETURN_CODE msr_getFunctionStatus(ref bool enable, ref bool isBufferMode, ref bool withNotification)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;

            cmd = Common.getByteArray("7352011A");
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);
            // The capture mode setting: '0' disabled, '1' auto, '2' buffered, '3' and '4' the same with
            // notification.
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && retData.Length > 5 && retData[0] == (byte)DEV_STATUS.ACK)
            {
                enable = retData[5] != 0x30;
                isBufferMode = retData[5] == 0x32 || retData[5] == 0x34;
                withNotification = retData[5] >= 0x33;
            }

            return rc;
        }

        /****************************************************************
         * Command: msr_flushTrackData 		0x02 0x43 01 01 - Flushing track data
         * Description: Requests device to disarm magnetic spool circuitry and discard swipe data.  
         * Readers without M/S support will send back a failure response.
         * Parameters: None
         * ***************************************************************/
        static public IDTechSDK.RETURN_CODE msr_flushTrackData()
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];

            cmd = Common.getByteArray("7346500132");
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, true);

            return rc;
        }

        /****************************************************************
         * Command: msr_switchUSBInterfaceMode()
         * Description: 
         * Parameters: mode - byte 
         * retModes: 
         *  DEV_STATUS.ACK
         *  
         *  works for devices with both MSR and smart card 
         *  a reset or disconnect is required after executing this command
         * mode 0x00 - the device will report as USB HID
         * mode 0x01 - the device will report as USB HID keyboard which mimics default keyboard functionality such as CapsLock or NumLock states
         * pad auto detects arrow keys (up, down etc) if they are pressed
         * device requires an ActiveUpdate... if device does not appear after attempting to load ActiveUpdate then
         * take a sniff trace of packet over USB to determine if the device is still operating under a keyboard emulation mode
         * ***************************************************************/
        public static RETURN_CODE msr_switchUSBInterfaceMode(bool bIsUSBKeyboardMode)
        {
            // The buffer is the payload first: { 0x00, mode }, where mode is 0 for HID and 1 for
            // keyboard. After the call it is replaced by the reply.
            byte[] retData = new byte[2] { 0x00, 0x00 };
            byte[] cmd = new byte[1];
            bool usbResponse = false;

            if (bIsUSBKeyboardMode)
                retData[1] = 1;

            cmd = Common.grsiP2Command(0x01, 0x0a, retData);

            usbResponse = true;

            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            // A single zero byte is treated as no reply.
            if (retData.Length == 1 && retData[0] == 0)
                return RETURN_CODE.USBDR_NO_DATA_RETURNED;

            // When byte 8 is 0x33 or 0x34, the status byte moves from index 11 to 12.
            int offset = 0;
            if (retData.Length > 8)
            {
                if (retData[8] == 0x33 || retData[8] == 0x34)
                    offset = 1;
            }
            
            if (retData != null && retData.Length > 12 && retData[11 + offset] != 0)
                 return Common.getIDGError(retData[9], retData[11 + offset]);
            
            // The device re-enumerates after a mode change. The disconnect is noticed first, then
            // 500 ms pass before looking for it to come back.
            IDTechComm.checkForDisconect();
            Common.pause(500);
            IDTechComm.checkForConnect();
            
            return rc;

        }

        /*****************************************************************
         * Command: msr_cancelMSRSwipe()
         * Description: cancel the card track data capture
         * Parameters: ip - device address
         * retModes: 
         * 		DEV_STATUS.ACK
         * ***************************************************************/
        static public IDTechSDK.RETURN_CODE msr_cancelMSRSwipe(String ip)
        {
            if (ip != null && ip.Length == 0)
                ip = IDT_Device._ip;

            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.USBDR_OPEN_PORT_FAIL;

            IDTech_msr inst = IDTech_msr.classDict(ip);

            return inst.msr_cancelMSRSwipe(ip, comm);
        }
        /// <summary>
        /// Ends a swipe session. CARD_TRANSACTION_COMPLETE is sent and the local flags are cleared
        /// before the device is asked. This means the host side is reset even when the cancel
        /// command later fails.
        /// </summary>
        private IDTechSDK.RETURN_CODE msr_cancelMSRSwipe(String ip, IDTechComm comm)
        {
            IDT_Device.sendCallback(DeviceState.CARD_TRANSACTION_COMPLETE, null, null, null, IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS, ip);
            
            if (comm != null)
            {
                comm.cardSwiped = false;
                comm.timeoutValid = false;
            }

            // The wait for track data is dropped first. The 200 ms pause lets the listener settle
            // before the cancel command shares the connection.
            comm.c_cancelWaitForAdditionalData();
            Common.pause(200);

            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = false;

            cmd = Common.grsiP2Command(0x05, 0x01);

            usbResponse = true;

            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            // This call allows up to 4000 for the reply, longer than the 500 used to start a
            // swipe.
            RETURN_CODE rc = comm.executeCommand(cmd, ref retData, usbResponse, 4000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            // A single zero byte is how an empty reply looks here, so it is reported as no data
            // instead of success.
            if (retData.Length == 1 && retData[0] == 0)
                return RETURN_CODE.USBDR_NO_DATA_RETURNED;

            // Same layout as the start reply. When byte 8 is 0x33 or 0x34, the status moves from
            // 11 to 12.
            int offset = 0;
            if (retData.Length > 8)
            {
                if (retData[8] == 0x33 || retData[8] == 0x34)
                    offset = 1;
            }
            
            if (retData != null && retData.Length > 12 && retData[11 + offset] != 0)
                 return Common.getIDGError(retData[9], retData[11 + offset]);
            
            // The flag is cleared again after the device confirms, in case a swipe callback set it
            // while the cancel was in flight.
            if (comm != null)
                comm.cardSwiped = false;
            
            return rc;
        }

        /****************************************************************
          * 02 D4 
          *Command: msr_RetrieveWhiteList
          *Description: 
          *Parameters: None 
          * if version number field set to 00 – package send sm_status
          * back to host but without license key, and license key is revoked
          *  if version set to FF – package send sm_status
          *  back to host without license key, but license key is NOT revoked.
          * retModes:
          *     Success    -   02 D5
          *         [3] Data Length
          *         [4] Version number
          *         [5-12] manufacturer serial number
          *         [13-20] device serial number
          *         [21-28] package counter 

          *         [29‐292] license key - 264   
          ***************************************************************/
        static public IDTechSDK.RETURN_CODE msr_RetrieveWhiteList(ref byte[] value)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;

            cmd = Common.getByteArray("7346D4");
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && retData.Length > 1 && retData[0] == (byte)DEV_STATUS.ACK)
                value = Common.SubArray(retData, 1, retData.Length - 1);

            return rc;
        }

        /****************************************************************
         * 02 D0
         * Command: msr_setWhiteList
         * Description: 
         * Parameters: [8 bytes package sequence number] [294 data (or 16 data and 278 padding bytes) license key] [32 bytes MAC] 
         * Reference parameter val as follows:
         * e.g.
         * 02
         * D0
         * 00 26 - val length
         * 
         * 00 00 00 00 00 00 00 01 - 8 bytes package sequence number
         * 11 00 00 0B 00 00 00 11 21 18 05 13 93 27 9A 3F 7D 81 DA AB E3 5D E0 87 FA D4 00 00 00 6C - 294 data or 16 data and 278 bytes padding
         * 
         * ***************************************************************/
        static public IDTechSDK.RETURN_CODE msr_setWhiteList(byte[] val, byte[] MAC)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;

            // A null payload is rejected, but a null MAC is treated as empty.
            if (val == null)
                return IDTechSDK.RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            if (MAC == null)
                MAC = new byte[0];

            cmd = Common.getByteArray("7346D0" + val.Length.ToString("X4") + Common.getHexStringFromBytes(val) + Common.getHexStringFromBytes(MAC));
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            if (retData[0] == (byte)DEV_STATUS.ACK)
                return rc;
            else
            {
                if (retData.Length == 3 || retData.Length == 6)
                {
                    if (retData[0] == (byte)DEV_STATUS.NAK)
                        return (RETURN_CODE)((retData[1] << 8) + retData[2]);
                }
            }
            return RETURN_CODE.INT_DLL_GENERAL_ERROR;
        }

        /****************************************************************
         * 02 E8 
         * Command: msr_getSetting
         * Description: Parameters: Setting to be modified-
         *  Value Setting
         *  0x00 - Clear text PAN [0 to 1]
         *  0x01 - PAN Mask [0 to 1]
         *  0x02 - Swipe Encryption
         *  0x04 - Swipe Forced Encryption option
         *  0x05 - Swipe Masking option
         *  0x06 - Clear Text PAN ID
         *  0x07 - Data Expiration Date Mask
         *  0x08 - Data Expiration Date Duration (months)
         *  0x09 - Track 1 Masking Start (number of characters at the beginning of Track 1 to be masked)
         *  0x0A - Track 2 Masking Start (number of characters at the beginning of Track 2 to be masked)
         *  0x0B - Track 3 Masking Start (number of characters at the beginning of Track 3 to be masked)
         *  0x0C - Track 1 Masking End (number of characters at the end of Track 1 to be masked)
         *  0x0D - Track 2 Masking End (number of characters at the end of Track 2 to be masked)
         *  0x0E - Track 3 Masking End (number of characters at the end of Track 3 to be masked)
         *  0x0F - Slot for Key to use during Swipe Encryption (0x03, 0x04)
         *  0x10 - Key Version to use for Swipe Encryption (0x03, 0x04)
         *  0x11 - Randomize (ISO Encryption block scrambling) (0 or 1)
         *  0x12 - Data Encryption Master Slot to use- See Notes
         *  0x13 - Key version used to encrypt the MSR data in Master/Session
         *  0x14 - Track 1 Start Delimiter (character designating Start of Track 1) used for swipe masking
         *  0x15 - Track 2 Start Delimiter (character designating Start of Track 2) used for swipe masking
         *  0x16 - Track 3 Start Delimiter (character designating Start of Track 3) used for swipe masking
         *  0x17 - Track 1 End Delimiter (character designating end of Track 1) used for swipe masking
         *  0x18 - Track 2 End Delimiter (character designating end of Track 2) used for swipe masking
         *  0x19 - Track 3 End Delimiter (character designating end of Track 3) used for swipe masking
         *  0x20 - Track 1 Mask Character (Character value used to mask Track 1 data during Swipe/Track masking)
         *  0x21 - Track 2 Mask Character (Character value used to mask Track 2 data during Swipe/Track masking)
         *  0x22 - Track 3 Mask Character (Character value used to mask Track 3 data during Swipe/Track masking)
         *  0x28 - Tracks Masking Enabled
         * ***************************************************************/
        static public IDTechSDK.RETURN_CODE msr_getSetting(byte setting, ref byte value)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;

           
            cmd = Common.getByteArray("735201" + setting.ToString("X2"));
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && retData.Length > 5 && retData[0] == (byte)DEV_STATUS.ACK)
                value = retData[5];

            return rc;
        }
        static public IDTechSDK.RETURN_CODE msr_getSetting(byte setting, ref byte[] value)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;

            cmd = Common.getByteArray("735201" + setting.ToString("X2"));
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && retData.Length > 5 && retData[0] == (byte)DEV_STATUS.ACK)
                value = Common.SubArray(retData, 5, Math.Min(retData[4], retData.Length - 5));

            return rc;
        }

        static public IDTechSDK.RETURN_CODE msr_getClearPANID(ref byte value)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;
            

            cmd = Common.getByteArray("73520106");
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && retData.Length > 5 && retData[0] == (byte)DEV_STATUS.ACK)
                value = retData[5];

            return rc;
        }
        static public IDTechSDK.RETURN_CODE msr_getExpirationMask(ref byte value)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;

            

            cmd = Common.getByteArray("73520107");
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && retData.Length > 5 && retData[0] == (byte)DEV_STATUS.ACK)
                value = retData[5];

            return rc;
        }
        static public IDTechSDK.RETURN_CODE msr_getSwipeEncryption(ref byte encryption)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;

            cmd = Common.getByteArray("73520102");
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && retData.Length > 5 && retData[0] == (byte)DEV_STATUS.ACK)
                encryption = retData[5];

            return rc;
        }
        static public IDTechSDK.RETURN_CODE msr_getSwipeForcedEncryptionOption(ref byte option)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;

            cmd = Common.getByteArray("73520104");
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && retData.Length > 5 && retData[0] == (byte)DEV_STATUS.ACK)
                option = retData[5];

            return rc;
        }
        static public IDTechSDK.RETURN_CODE msr_getSwipeMaskOption(ref byte option)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;

            cmd = Common.getByteArray("73520105");
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && retData.Length > 5 && retData[0] == (byte)DEV_STATUS.ACK)
                option = retData[5];

            return rc;
        }

        /****************************************************************
        * 02 1E
        *Command: msr_setSetting
        * Description: Sets the value for the requested setting parameter.
        * Parameters: [1]Setting Parameter 
        * [1]Setting value to be set reference Setting Parameter bytes for more information
        * 
        * 0x00 - Clear text PAN [value to 1]
        * 0x01 - PAN Mask [value to 1]
        * 0x02 - Swipe Encryption
        * 0x04 - Swipe Forced Encryption option
        * 0x05 - Swipe Masking option
        * 0x06 - Clear Text PAN ID
        * 0x07 - Data Expiration Date Mask
        * 0x08 - Data Expiration Date Duration (months)
        * 0x09 - Track 1 Masking Start (number of characters at the beginning of Track 1 to be masked)
        * 0x0A - Track 2 Masking Start (number of characters at the beginning of Track 2 to be masked)
        * 0x0B - Track 3 Masking Start (number of characters at the beginning of Track 3 to be masked)
        * 0x0C - Track 1 Masking End (number of characters at the end of Track 1 to be masked)
        * 0x0D - Track 2 Masking End (number of characters at the end of Track 2 to be masked)
        * 0x0E - Track 3 Masking End (number of characters at the end of Track 3 to be masked)
        * 0x0F - Slot for Key to use during Swipe Encryption (0x03, 0x04)
        * 0x10 - Key Version to use for Swipe Encryption (0x03, 0x04)
        * 0x11 - Randomize (ISO Encryption block scrambling) (0 or 1)
        * 0x12 - Data Encryption Master Slot to use- See Notes
        * 0x13 - Key version used to encrypt the MSR data in Master/Session
        * 0x14 - Track 1 Start Delimiter (character designating Start of Track 1) used for swipe masking
        * 0x15 - Track 2 Start Delimiter (character designating Start of Track 2) used for swipe masking
        * 0x16 - Track 3 Start Delimiter (character designating Start of Track 3) used for swipe masking
        * 0x17 - Track 1 End Delimiter (character designating end of Track 1) used for swipe masking
        * 0x18 - Track 2 End Delimiter (character designating end of Track 2) used for swipe masking
        * 0x19 - Track 3 End Delimiter (character designating end of Track 3) used for swipe masking
        * There are separate prefix and suffix lengths for each track. 
        * 0x20 - Track 1 Mask Character (Character value used to mask Track 1 data during Swipe/Track masking)
        * 0x21 - Track 2 Mask Character (Character value used to mask Track 2 data during Swipe/Track masking)
        * 0x22 - Track 3 Mask Character (Character value used to mask Track 3 data during Swipe/Track masking)
        * 0x28 - Tracks Masking Enabled
        * retModes:  	
        *	 	DEV_STATUS.ACK
        * ***************************************************************/
        static public IDTechSDK.RETURN_CODE msr_setSetting(byte setting, byte val)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;
            cmd = Common.getByteArray("735301" + setting.ToString("X2") + "01" + val.ToString("X2"));
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            if (retData[0] == (byte)DEV_STATUS.ACK)
                return rc;
            else
            {
                if (retData.Length == 3 || retData.Length == 6)
                {
                    if (retData[0] == (byte)DEV_STATUS.NAK)
                        return (RETURN_CODE)((retData[1] << 8) + retData[2]);
                }
            }

            return RETURN_CODE.INT_DLL_GENERAL_ERROR;
        }

        static public IDTechSDK.RETURN_CODE msr_setSetting(byte setting, byte[] val)
        {
            // A null value is rejected before anything is sent.
            if (val == null)
                return IDTechSDK.RETURN_CODE.RETURN_CODE_BAD_PARAMETER;

            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;
            cmd = Common.getByteArray("735301" + setting.ToString("X2") + val.Length.ToString("X2") + Common.getHexStringFromBytes(val));
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            if (retData[0] == (byte)DEV_STATUS.ACK)
                return rc;
            else
            {
                if (retData.Length == 3 || retData.Length == 6)
                {
                    if (retData[0] == (byte)DEV_STATUS.NAK)
                        return (RETURN_CODE)((retData[1] << 8) + retData[2]);
                }
            }

            return RETURN_CODE.INT_DLL_GENERAL_ERROR;
        }

        static public IDTechSDK.RETURN_CODE msr_setClearPANID(byte val)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;


            cmd = Common.getByteArray("7353010601" + val.ToString("X2"));
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            if (retData[0] == (byte)DEV_STATUS.ACK)
                return rc;
            else
            {
                if (retData.Length == 3 || retData.Length == 6)
                {
                    if (retData[0] == (byte)DEV_STATUS.NAK)
                        return (RETURN_CODE)((retData[1] << 8) + retData[2]);
                }
            }

            return RETURN_CODE.INT_DLL_GENERAL_ERROR;

        }
        static public IDTechSDK.RETURN_CODE msr_setExpirationMask(bool mask)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;


            cmd = Common.getByteArray("7353010701" + (mask ? "30" : "31"));
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            if (retData[0] == (byte)DEV_STATUS.ACK)
                return rc;
            else
            {
                if (retData.Length == 3 || retData.Length == 6)
                {
                    if (retData[0] == (byte)DEV_STATUS.NAK)
                        return (RETURN_CODE)((retData[1] << 8) + retData[2]);
                }
            }

            return RETURN_CODE.INT_DLL_GENERAL_ERROR;

        }
        static public IDTechSDK.RETURN_CODE msr_setSwipeEncryption(byte encryption)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;

            cmd = Common.getByteArray("7353010201" + encryption.ToString("X2"));
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            if (retData[0] == (byte)DEV_STATUS.ACK)
                return rc;
            else
            {
                if (retData.Length == 3 || retData.Length == 6)
                {
                    if (retData[0] == (byte)DEV_STATUS.NAK)
                        return (RETURN_CODE)((retData[1] << 8) + retData[2]);
                }
            }

            return RETURN_CODE.INT_DLL_GENERAL_ERROR;

        }
        static public IDTechSDK.RETURN_CODE msr_setSwipeForcedEncryptionOption(bool track1, bool track2, bool track3, bool track3card0)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;

            cmd = Common.getByteArray("7353010401" + ((track1 ? 1 : 0) | (track2 ? 2 : 0) | (track3 ? 4 : 0) | (track3card0 ? 8 : 0)).ToString("X2"));
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            if (retData[0] == (byte)DEV_STATUS.ACK)
                return rc;
            else
            {
                if (retData.Length == 3 || retData.Length == 6)
                {
                    if (retData[0] == (byte)DEV_STATUS.NAK)
                        return (RETURN_CODE)((retData[1] << 8) + retData[2]);
                }
            }

            return RETURN_CODE.INT_DLL_GENERAL_ERROR;

        }
        static public IDTechSDK.RETURN_CODE msr_setSwipeMaskOption(bool track1, bool track2, bool track3)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;

            cmd = Common.getByteArray("7353010501" + ((track1 ? 1 : 0) | (track2 ? 2 : 0) | (track3 ? 4 : 0)).ToString("X2"));
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            if (retData[0] == (byte)DEV_STATUS.ACK)
                return rc;
            else
            {
                if (retData.Length == 3 || retData.Length == 6)
                {
                    if (retData[0] == (byte)DEV_STATUS.NAK)
                        return (RETURN_CODE)((retData[1] << 8) + retData[2]);
                }
            }

            return RETURN_CODE.INT_DLL_GENERAL_ERROR;

        }

        /****************************************************************
            * Command: msr_getMSRData 		0x02 0x40 - Get Card Data
            * Description: Retrieve card's data
            * Parameters: None
            * retModes: 
            * 			resultCode; 
            * 			'1' track1 data
            * 			'2' track2 data
            * 			'3' track3 data

            * Note:
            * Track data for all 3 tracks is returned. If data for any track isn't present then a blank is
            * returned for that track's data.  Use the card's status bytes to determine if the track 
            * was read sucessfully or not.  
            *		 48 successful track read
            *	 	 51 read error- try again
            *		 52 track was blank on the card
            * 	 	 -3 card issue - data is present for this track, but it isn't in a valid structure or data is encrypted
        * ***************************************************************/
        static public IDTechSDK.RETURN_CODE msr_getMSRData(ref IDTTransactionData card)
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;
            
        
            cmd = Common.getByteArray("7346510130");
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);
            // A null reply is retried once. If it is null again, the result is no data, whatever
            // rc said.
            if (retData == null)
                rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);
            if (retData == null)
                return IDTechSDK.RETURN_CODE.USBDR_NO_DATA_RETURNED;
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            // A NAK of 3 or 6 bytes returns its code from bytes 1 and 2. A NAK of any other length
            // returns INT_DLL_GENERAL_ERROR. Any other first byte is parsed as card data.
            if (retData[0] == (byte)DEV_STATUS.NAK)
            {
                if (retData.Length == 3 || retData.Length == 6)
                {
                    if (retData[0] == (byte)DEV_STATUS.NAK)
                        return (RETURN_CODE)((retData[1] << 8) + retData[2]);
                }
                else
                    return IDTechSDK.RETURN_CODE.INT_DLL_GENERAL_ERROR;
            }

            // card is replaced with a new object, so nothing from the caller's previous instance
            // survives.
            card = new IDTTransactionData();
            // When allowEncrypt is set, every byte is XORed with 0x55 before parsing, so 0x55
            // becomes 0x00. Applying it twice restores the bytes, so it must run exactly once.
            if (IDT_Device.allowEncrypt)
            {
                for (int i = 0; i < retData.Length; i++)
                {
                    retData[i] = (byte)(retData[i] ^ 0x55);
                }
            }
            Common.parserEnhancedEncryptionMSRFormat(card, retData, true);
            return rc;
        }

        
        /****************************************************************
        * Command: msr_clearMSRData 		0x02 0x49 - Clear MSR Data
        * Description: If MSR data is buffered in the device, this command will clear that buffered data.
        * Parameters: None
        * ***************************************************************/
        static public IDTechSDK.RETURN_CODE msr_clearMSRData()
        {
            byte[] retData = new byte[1];
            byte[] cmd = new byte[1];
            bool usbResponse = true;

            cmd = Common.getByteArray("7346510131");
            if (cmd.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.INT_DLL_COMMAND_GENERATE_FAIL;
            }
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref retData, usbResponse);


            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            // ACK means the buffer was cleared. A 3- or 6-byte NAK returns the big-endian code
            // from bytes 1 and 2.
            if (retData[0] == (byte)DEV_STATUS.ACK)
                return rc;
            else
            {
                if (retData.Length == 3 || retData.Length == 6)
                {
                    if (retData[0] == (byte)DEV_STATUS.NAK)
                        return (RETURN_CODE)((retData[1] << 8) + retData[2]);
                }
            }

            return RETURN_CODE.INT_DLL_GENERAL_ERROR;

        }
    }
}
