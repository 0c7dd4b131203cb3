/*
 * Wraps magnetic-stripe reader operations in static methods that build hex command strings, send
 * them through IDTechComm.sendCommand and turn the device reply into a RETURN_CODE. A reply whose
 * first byte is 0x06 counts as success; one starting with 0x15 and 3 or 6 bytes long carries a
 * device error code in bytes 1 and 2. Swipe start and cancel go through one instance per
 * connection key from classDict. Those instances put callbacks and swipe flags on the device's
 * connection and switch burst mode and auto-poll on a second connection found by device and
 * interface type. Getters write their ref outputs only when the reply is accepted, so on failure
 * callers keep whatever value they passed in.
 */
using System;
using System.Collections.Generic;
using IDTechSDK;
using System.Diagnostics;

using System.Reflection;

namespace MiniSmartII_msr
{
    /// <summary>
    /// Holds no instance data of its own; instances exist only so swipe start and cancel can be
    /// dispatched per connection key through classDict.
    /// </summary>
    public class IDTech_msr
    {
        /// <summary>
        /// Maps a connection key to its single instance; created lazily on first lookup and shared
        /// by all threads through dictLock.
        /// </summary>
        private static Dictionary<String, IDTech_msr> _classDict;
        /// <summary>
        /// Guards both the lazy creation of _classDict and the check-then-add, so two concurrent
        /// calls with the same key cannot create two instances.
        /// </summary>
        private static object dictLock = new object();
        /// <summary>
        /// Returns the instance for a connection key, creating and storing it on first use, so
        /// repeated calls with the same key give the same object.
        /// </summary>
        public static IDTech_msr classDict(String ip)
        {

            lock (dictLock)
            {
                // When the device is in single-instance mode every caller shares one entry,
                // whatever address it passed.
                if (IDT_Device.singleClassInstance)
                {
                    ip = "SINGLE";
                }

                // A null or empty key would otherwise be a separate entry or an invalid dictionary
                // key, so both collapse to the shared "N/A" entry.
                if (ip == null || ip.Length == 0)
                {
                    ip = "N/A";
                }

                if (_classDict == null)
                {
                    _classDict = new Dictionary<string, IDTech_msr>();
                }

                // Lookup and insertion happen under the same lock, so an instance added here is
                // the one every later call with this key receives.
                if (!_classDict.ContainsKey(ip))
                {
                    IDTech_msr myIDTech = new IDTech_msr();
                    _classDict.Add(ip, myIDTech);
                    return myIDTech;
                }
                else
                {
                    return _classDict[ip];
                }
            }

        }

        /// <summary>
        /// Get DLL Version
        /// </summary>
        /// <returns>DLL version</returns>
        public static string DLL_Version()
        {
            // Both values come from the file version resource of the assembly that contains this
            // code, read through its on-disk Location.
            string productName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
            string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            return String.Format("{0}, Version {1}\r\n", productName, version);
        }

        /// <summary>
        /// should be according to each device type different implemented
        /// this API is a common one for all device
        /// We can start MSR swipe on this API
        /// </summary>
        public static RETURN_CODE msr_startMSRSwipe(int timeout, String ip, SwipeCallback cb, TimeoutCallback tcb, FailureCallback decb)
        {
            // Only an empty address is replaced by the device's current address; a null address is
            // passed on unchanged, and classDict then files it under "N/A".
            if (ip != null && ip == "")
            {
                ip = IDT_Device._ip;
            }
            // Finds the connection for the current device and connection type at this address;
            // without one there is nothing to attach the swipe callbacks to.
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(),ip);
            if(comm == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
            }
            return classDict(ip).msr_startMSRSwipe(timeout, ip, cb, tcb, decb, comm);
        }

        /// <summary>
        /// Instance variation
        /// </summary>
        RETURN_CODE msr_startMSRSwipe(int timeout, String ip, SwipeCallback cb, TimeoutCallback tcb, FailureCallback decb, IDTechComm comm)
        {
            // Callbacks are stored before the availability check below, so they remain attached to
            // the connection even when this method returns CMD_NOT_AVAILABLE.
            if (comm != null)
            {
                comm.msrCallback = cb;
                comm.msrDecodeErrorCallback = decb;
                comm.msrTimeoutCallback = tcb;
            }
            // Swipe capture through this path needs useSecureMag; otherwise the request is
            // rejected after the callbacks are set.
            if (comm != null && comm.useSecureMag == false)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }
            // The command goes to the IDT_DEVICE_MAGNESAFE connection with an empty address,
            // trying USB first and falling back to UART, not to the comm passed in.
            IDTechComm autoConfigComm = Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_MAGNESAFE, DEVICE_INTERFACE_Types.IDT_USB_INTERFACE, "");
            if (autoConfigComm == null)
            {
                autoConfigComm = Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_MAGNESAFE, DEVICE_INTERFACE_Types.IDT_UART_INTERFACE, "");
            }
            if (autoConfigComm == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }
            byte[] CmdSend = Common.getByteArray("531A0131");
            byte[] CmdRec = new byte[] { };

            // Sent with 3000 as the timeout argument; any result other than DO_SUCCESS is returned
            // as is, and burst mode, auto-poll and cardSwiped are left untouched.
            RETURN_CODE rc = autoConfigComm.executeCommand(CmdSend, ref CmdRec, true, 3000);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rc;
            }
            if (autoConfigComm != null)
            {
                // Listening is paused only when burst mode or auto-poll is off, so both flags
                // change while no data is being read, and an already-configured connection is not
                // interrupted.
                if ((autoConfigComm.burstMode == false) || (autoConfigComm.autoPoll == false))
                {
                    autoConfigComm.pauseListen(false);
                    autoConfigComm.burstMode = true;
                    autoConfigComm.autoPoll = true;
                    autoConfigComm.resumeListen();
                }

                // Marks the auto-config connection as waiting for a swipe; the cancel path clears
                // this flag again.
                autoConfigComm.cardSwiped = true;
            }
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// method to get specific TLV request, recommend to use properties to do this
        /// If buffer mode is on, device will ignore the first six tracks of a swipe. After six swipes, the device will return an error and no MSR swipe will be allowed.
        /// </summary>
        /// <param name="isBufferMode">
        /// False: Normal mode
        /// True: Buffer mode
        /// </param>
        public static RETURN_CODE msr_captureMode(Boolean isBufferMode, Boolean withNotification = false)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];

            Boolean addCMDLen = true;
            // The mode byte is 0x31 plus one for buffer mode plus two for notification; for
            // example buffer mode with notification gives 0x31 + 1 + 2 = 0x34, sent as "34", and
            // normal mode without notification sends "31".
            cmd = Common.getByteArray("7353011A01" + ((isBufferMode ? 0x32 : 0x31) + (withNotification ? 2 : 0)).ToString("X2"));
            // Guards against getByteArray giving back fewer than two bytes, in which case nothing
            // is sent.
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            // addCMDLen is true, so sendCommand is asked to add the length to the command itself.
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rc;
            }
            // Any reply not starting with 0x06 is a failure; for example a reply 0x15 0x01 0x02
            // gives (0x01 << 8) + 0x02 = 0x0102, which is cast to RETURN_CODE, and other failures
            // give RETURN_CODE_FAILED.
            if (rec[0] != 0x06)
            {
                if ((rec.Length == 3 || rec.Length == 6) && rec[0] == 0x15)
                {
                    return (RETURN_CODE)((rec[1] << 8) + rec[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rc;
        }
        /// <summary>
        /// disable MSR
        /// </summary>
        public static RETURN_CODE msr_disable()
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // Uses the same set command as msr_captureMode with the mode byte "30", which the
            // status reader below treats as disabled.
            cmd = Common.getByteArray("7353011A0130");
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rc;
            }
            if (rec[0] != 0x06)
            {
                if ((rec.Length == 3 || rec.Length == 6) && rec[0] == 0x15)
                {
                    return (RETURN_CODE)((rec[1] << 8) + rec[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rc;
        }

        /// <summary>
        /// Get MSR Function enable/disable status
        /// </summary>
        ///<param name="enable">
        ///False: Disable
        ///True: Enable
        ///</param>
        /// <param name="isBufferMode">
        /// False: Normal mode
        /// True: Buffer mode
        /// </param>
        public static RETURN_CODE msr_getFunctionStatus(ref Boolean enable, ref Boolean isBufferMode, ref Boolean withNotification)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // The read counterpart of the capture-mode command; the setting value comes back at
            // byte 5 of the reply.
            cmd = Common.getByteArray("7352011A");
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            // The capture mode setting: '0' disabled, '1' auto, '2' buffered, '3' and '4' the same with
            // notification.
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && rec.Length > 5 && rec[0] == 0x06)
            {
                // For example 0x33 gives enable true, isBufferMode false and withNotification
                // true, and 0x30 gives false for all three.
                enable = rec[5] != 0x30;
                isBufferMode = rec[5] == 0x32 || rec[5] == 0x34;
                withNotification = rec[5] >= 0x33;
            }
            return rc;
        }

        /// <summary>
        /// Flush MSR swipe Track data buffer
        /// </summary>
        public static RETURN_CODE msr_flushTrackData()
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            // Unlike the other commands, the reply content is never checked here; only the
            // sendCommand result is returned.
            cmd = Common.getByteArray("7346500132");
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, true);

            return rc;
        }
        /// <summary>
        /// configuration command to switch the USB interface mode
        /// </summary>
        /// <param name="bIsUSBKeyboardMode">
        /// False: switch to USB Serial mode
        /// True: switch to USB Keyboard mode
        /// </param>
        public static RETURN_CODE msr_switchUSBInterfaceMode(Boolean bIsUSBKeyboardMode)
        {
            byte[] rec = new byte[2];
            byte[] cmd = new byte[1];
            // The command built by grsiP2Command is sent without an added length, unlike the
            // hex-string commands in this file.
            Boolean addCMDLen = false;
            cmd = Common.grsiP2Command(0x01, 0x0A, new byte[] { 0x00, (byte)(bIsUSBKeyboardMode ? 0x01 : 0x00) });
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rc;
            }

            // After a successful switch the connection state is checked for a disconnect, then,
            // after a pause of 500, for a new connection, so the caller sees the interface in its
            // new mode.
            IDTechComm.checkForDisconect();
            Common.pause(500);
            IDTechComm.checkForConnect();
            return rc;
        }
        /// <summary>
        /// Should be according to each device type different implemented
        /// this API is a common one for all device
        /// We can cancel MSR swipe on this API
        /// </summary>
        public static RETURN_CODE msr_cancelMSRSwipe(String ip)
        {
            // Same address handling as msr_startMSRSwipe: an empty address becomes the device's
            // current one and a null address stays null.
            if (ip != null && ip == "")
            {
                ip = IDT_Device._ip;
            }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
            }
            return classDict(ip).msr_cancelMSRSwipe(ip, comm);
        }

        /// <summary>
        /// Undoes msr_startMSRSwipe: clears the swipe flags, tells the device to stop and turns
        /// burst mode and auto-poll off on the auto-config connection.
        /// </summary>
        RETURN_CODE msr_cancelMSRSwipe(String ip, IDTechComm comm)
        {
            // The cancel notification is sent first, with DO_SUCCESS, even when the steps below
            // later fail or return CMD_NOT_AVAILABLE.
            IDT_Device.sendCallback(DeviceState.ERROR_STATE_CODE, null, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS, ip);


            if (comm != null)
            {
                // cardSwiped and timeoutValid on the device connection are cleared before any
                // command is sent, so these flags are reset even if the device rejects the cancel.
                comm.cardSwiped = false;
                comm.timeoutValid = false;            
            }
            if (comm != null && comm.useSecureMag == false)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }
            // Same USB-then-UART lookup as in msr_startMSRSwipe, so both methods act on the same
            // auto-config connection when one exists.
            IDTechComm autoConfigComm = Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_MAGNESAFE, DEVICE_INTERFACE_Types.IDT_USB_INTERFACE, "");
            if (autoConfigComm == null)
            {
                autoConfigComm = Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_MAGNESAFE, DEVICE_INTERFACE_Types.IDT_UART_INTERFACE, "");
            }
            if (autoConfigComm == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }
            byte[] CmdSend = Common.getByteArray("531A0132");
            byte[] CmdRec = new byte[] { };
            
            RETURN_CODE rc = autoConfigComm.executeCommand(CmdSend, ref CmdRec, true, 3000);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rc;
            }

            // Unlike start, burst mode and auto-poll are always switched off here, inside a pause
            // and resume of listening.
            if (autoConfigComm != null)
            {
                autoConfigComm.pauseListen(false);
                autoConfigComm.burstMode = false;
                autoConfigComm.autoPoll = false;
                autoConfigComm.resumeListen();
            }
            autoConfigComm.cardSwiped = false;
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            
        }
        #region ssk diversification related - same in oem mode and IDTech mode
        /// <summary>
        /// method to get white list
        /// </summary>
        /// <param name="value">1 * 20 Byte</param>
        public static RETURN_CODE msr_RetrieveWhiteList(ref byte[] value)
        {
            RETURN_CODE result;

            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // The reply's leading status byte is dropped and the rest is returned; the value stays
            // unchanged unless the reply is accepted and longer than one byte.
            cmd = Common.getByteArray("7346D4");
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            result = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (result == RETURN_CODE.RETURN_CODE_DO_SUCCESS && rec.Length > 1 && rec[0] == 0x06)
                value = Common.SubArray(rec, 1, rec.Length - 1);

            return result;
        }
        /// <summary>
        /// method to set white list
        /// The SSC file format is defined between IDTECH and each SP,
        /// the file content contains 32 * 80 Bytes
        /// </summary>
        /// <param name="val">TAG 0xC5, 0xC7, 0xC9, 0xCB, 0xCD, 0xCF, 0xD1, 0xD3, 0xD7, 0xD9, 0xDF, 0xE3, 0xE7, 0xF1, 0xF7</param>
        /// <param name="MAC">MAC Length 4 Byte</param>
        public static RETURN_CODE msr_setWhiteList(byte[] val, byte[] MAC)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            if (val == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (MAC == null)
            {
                // A null MAC is allowed and adds nothing to the command, while a null val is
                // rejected above.
                MAC = new byte[0];
            }
            // The data length is written as four hex digits before the data; for example a 20-byte
            // list gives "0014", followed by the data bytes and then the MAC bytes.
            cmd = Common.getByteArray("7346D0" + val.Length.ToString("X4") + Common.getHexStringFromBytes(val) + Common.getHexStringFromBytes(MAC));
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rc;
            }

            if (rec[0] != 0x06)
            {
                if ((rec.Length == 3 || rec.Length == 6) && rec[0] == 0x15)
                {
                    return (RETURN_CODE)((rec[1] << 8) + rec[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rc;
        }
        #endregion

        #region setting getter and setter and wrapper - different in oem mode and IDTech Mode since we can not use properties in oem mode
        /// <summary>
        /// TLV request, recommend to use properties to do this
        /// </summary>
        /// <param name="setting">TLV Tag</param>
        /// <param name="value">Recommend to use properties to do this
        /// </param>
        public static RETURN_CODE msr_getSetting(byte setting, ref byte value)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // The tag is appended as two hex digits, so tag 0x4C gives "7352014C"; the single-byte
            // value is read from byte 5 of an accepted reply.
            cmd = Common.getByteArray("735201" + setting.ToString("X2"));
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && rec.Length > 5 && rec[0] == 0x06)
                value = rec[5];
            return rc;
        }
        /// <summary>
        /// method to get specific TLV request, recommend to use properties to do this
        /// </summary>
        /// <param name="setting">TLV Tag</param>
        /// <param name="value">Recommend to use properties to do this</param>
        public static RETURN_CODE msr_getSetting(byte setting, ref byte[] value)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            cmd = Common.getByteArray("735201" + setting.ToString("X2"));
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            // Byte 4 of the reply is taken as the value length but clipped to what the reply
            // holds; for example a 10-byte reply with byte 4 equal to 9 yields 10 - 5 = 5 bytes
            // from index 5.
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && rec.Length > 5 && rec[0] == 0x06)
                value = Common.SubArray(rec, 5, Math.Min(rec[4], rec.Length - 5));
            return rc;
        }
        /// <summary>
        /// method to get specific TLV request, recommend to use properties to do this
        /// </summary>
        public static RETURN_CODE msr_getClearPANID(ref byte value)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // Fixed-tag form of msr_getSetting; the value is written only when the reply is
            // accepted and at least six bytes long.
            cmd = Common.getByteArray("73520149");
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && rec.Length > 5 && rec[0] == 0x06)
                value = rec[5];
            return rc;
        }

        /// <summary>
        /// method to get specific TLV request, recommend to use properties to do this
        /// </summary>
        public static RETURN_CODE msr_getExpirationMask(ref byte value)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // Reads the setting that msr_setExpirationMask writes, with the same byte-5 rule as
            // msr_getSetting.
            cmd = Common.getByteArray("73520150");
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && rec.Length > 5 && rec[0] == 0x06)
                value = rec[5];
            return rc;
        }

        /// <summary>
        /// method to get specific TLV request, recommend to use properties to do this
        /// </summary>
        public static RETURN_CODE msr_getSwipeEncryption(ref byte encryption)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // Reads the setting that msr_setSwipeEncryption writes; encryption keeps its incoming
            // value on any failure.
            cmd = Common.getByteArray("7352014C");
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && rec.Length > 5 && rec[0] == 0x06)
                encryption = rec[5];
            return rc;
        }

        /// <summary>
        /// method to get specific TLV request, recommend to use properties to do this
        /// </summary>
        public static RETURN_CODE msr_getSwipeForcedEncryptionOption(ref byte option)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // Reads the bit set that msr_setSwipeForcedEncryptionOption writes, using the same
            // reply rules as msr_getSetting.
            cmd = Common.getByteArray("73520184");
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && rec.Length > 5 && rec[0] == 0x06)
                option = rec[5];
            return rc;
        }

        /// <summary>
        /// method to get specific TLV request, recommend to use properties to do this
        /// </summary>
        public static RETURN_CODE msr_getSwipeMaskOption(ref byte option)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // Reads the bit set that msr_setSwipeMaskOption writes, using the same reply rules as
            // msr_getSetting.
            cmd = Common.getByteArray("73520186");
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS && rec.Length > 5 && rec[0] == 0x06)
                option = rec[5];
            return rc;
        }
        /// <summary>
        /// method to set specific TLV request, recommend to use properties to do this
        /// </summary>
        /// <param name="setting">TLV Tag</param>
        /// <param name="val">Recommend to use properties to do this
        /// </param>
        public static RETURN_CODE msr_setSetting(byte setting, byte val)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // Sends the tag, a fixed length of one and the value; for example tag 0x50 and value
            // 0x31 give "7353015001" + "31".
            cmd = Common.getByteArray("735301" + setting.ToString("X2") + "01" + val.ToString("X2"));
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rc;
            }

            if (rec[0] != 0x06)
            {
                if ((rec.Length == 3 || rec.Length == 6) && rec[0] == 0x15)
                {
                    return (RETURN_CODE)((rec[1] << 8) + rec[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rc;
        }
        /// <summary>
        /// method to set specific TLV request, recommend to use properties to do this
        /// </summary>
        /// <param name="setting">TLV Tag</param>
        /// <param name="val">Recommend to use properties to do this
        /// </param>
        public static RETURN_CODE msr_setSetting(byte setting, byte[] val)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            if (val == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            // The length is written as two hex digits; for example a 3-byte value gives "03"
            // followed by six hex characters of data.
            cmd = Common.getByteArray("735301" + setting.ToString("X2") + val.Length.ToString("X2") + Common.getHexStringFromBytes(val));
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rc;
            }

            if (rec[0] != 0x06)
            {
                if ((rec.Length == 3 || rec.Length == 6) && rec[0] == 0x15)
                {
                    return (RETURN_CODE)((rec[1] << 8) + rec[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rc;
        }

        /// <summary>
        /// method to set specific TLV request, recommend to use properties to do this
        /// </summary>
        public static RETURN_CODE msr_setClearPANID(byte val)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // Fixed-tag form of msr_setSetting(byte, byte) for the setting read by
            // msr_getClearPANID.
            cmd = Common.getByteArray("7353014901" + val.ToString("X2"));
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rc;
            }

            if (rec[0] != 0x06)
            {
                if ((rec.Length == 3 || rec.Length == 6) && rec[0] == 0x15)
                {
                    return (RETURN_CODE)((rec[1] << 8) + rec[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rc;
        }

        /// <summary>
        /// method to set specific TLV request, recommend to use properties to do this
        /// </summary>
        public static RETURN_CODE msr_setExpirationMask(Boolean mask)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // Inverted mapping: mask true sends "30" and mask false sends "31".
            cmd = Common.getByteArray("7353015001" + (mask ? "30" : "31"));
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rc;
            }

            if (rec[0] != 0x06)
            {
                if ((rec.Length == 3 || rec.Length == 6) && rec[0] == 0x15)
                {
                    return (RETURN_CODE)((rec[1] << 8) + rec[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rc;
        }

        /// <summary>
        /// method to set specific TLV request, recommend to use properties to do this
        /// </summary>
        public static RETURN_CODE msr_setSwipeEncryption(byte encryption)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // The encryption byte is sent unchanged and unchecked, so any value 0x00 to 0xFF
            // reaches the device.
            cmd = Common.getByteArray("7353014C01" + encryption.ToString("X2"));
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rc;
            }

            if (rec[0] != 0x06)
            {
                if ((rec.Length == 3 || rec.Length == 6) && rec[0] == 0x15)
                {
                    return (RETURN_CODE)((rec[1] << 8) + rec[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rc;
        }
        /// <summary>
        /// method to set specific TLV request, recommend to use properties to do this
        /// </summary>
        public static RETURN_CODE msr_setSwipeForcedEncryptionOption(Boolean track1, Boolean track2, Boolean track3, Boolean track3card0)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // Each track flag sets one bit; for example track1 and track3 give 1 | 4 = 5, sent as
            // "05", and only track3card0 gives "08".
            cmd = Common.getByteArray("7353018401" + ((track1 ? 1 : 0) | (track2 ? 2 : 0) | (track3 ? 4 : 0) | (track3card0 ? 8 : 0)).ToString("X2"));
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rc;
            }

            if (rec[0] != 0x06)
            {
                if ((rec.Length == 3 || rec.Length == 6) && rec[0] == 0x15)
                {
                    return (RETURN_CODE)((rec[1] << 8) + rec[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rc;
        }
        /// <summary>
        /// method to set specific TLV request, recommend to use properties to do this
        /// </summary>
        public static RETURN_CODE msr_setSwipeMaskOption(Boolean track1, Boolean track2, Boolean track3)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // Same bit layout as the forced-encryption option without the fourth bit; all three
            // tracks give 1 | 2 | 4 = 7, sent as "07".
            cmd = Common.getByteArray("7353018601" + ((track1 ? 1 : 0) | (track2 ? 2 : 0) | (track3 ? 4 : 0)).ToString("X2"));
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rc;
            }

            if (rec[0] != 0x06)
            {
                if ((rec.Length == 3 || rec.Length == 6) && rec[0] == 0x15)
                {
                    return (RETURN_CODE)((rec[1] << 8) + rec[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rc;
        }


        #endregion

        #region wrapper functions for direct commands only used in IDTech Mode
        /// <summary>
        /// Get MSR Track data
        /// </summary>
        /// <param name="card">MSR track data</param>
        public static RETURN_CODE msr_getMSRData(ref IDTTransactionData card)
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            cmd = Common.getByteArray("7346510130");
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            // A null reply gets exactly one more attempt; if that is also null the call reports a
            // timeout regardless of rc.
            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if(rec == null)
            {
                rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            }
            if(rec == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }
            if(rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rc;
            }
            // Only a leading 0x15 is rejected; any other first byte, including 0x06, goes on to
            // parsing.
            if (rec[0] == 0x15)
            {
                if ((rec.Length == 3 || rec.Length == 6) && rec[0] == 0x15)
                {
                    return (RETURN_CODE)((rec[1] << 8) + rec[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }
            // The caller's card is replaced with a new object even if parsing finds nothing
            // usable.
            card = new IDTTransactionData();
            // With allowEncrypt set, every reply byte, the status byte included, is XORed with
            // 0x55 before parsing; XOR with the same value again would restore it.
            if (IDT_Device.allowEncrypt)
            {
                for (int i = 0; i < rec.Length; i++)
                {
                    rec[i] = (byte)(rec[i] ^ 0x55);
                }
            }
            // The parser fills the new card in place from the whole reply.
            Common.parserEnhancedEncryptionMSRFormat(card, rec, true);

            return rc;
        }
        /// <summary>
        /// Clear MSR Track data
        /// </summary>
        public static RETURN_CODE msr_clearMSRData()
        {
            byte[] rec = new byte[1];
            byte[] cmd = new byte[1];
            Boolean addCMDLen = true;
            // Same command family as msr_getMSRData with the last byte "31" instead of "30";
            // unlike the read, the reply must start with 0x06 to count as success.
            cmd = Common.getByteArray("7346510131");
            if (cmd.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE;
            }

            RETURN_CODE rc = IDTechComm.sendCommand(cmd, ref rec, addCMDLen);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rc;
            }
            if (rec[0] != 0x06)
            {
                if ((rec.Length == 3 || rec.Length == 6) && rec[0] == 0x15)
                {
                    return (RETURN_CODE)((rec[1] << 8) + rec[2]);
                }
                return RETURN_CODE.RETURN_CODE_FAILED;
            }

            return rc;
        }
        #endregion
    }
}
