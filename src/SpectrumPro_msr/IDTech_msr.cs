using System;
using System.Threading;
using IDTechSDK;
using System.Reflection;
using System.Collections.Generic;

namespace SpectrumPro_msr
{
    /// <summary>
    /// Holds one IDTech_msr instance per device key. The static entry points look up the instance
    /// and forward to it, so each device's swipe state goes through a single object.
    /// </summary>
    public class IDTech_msr
    {
        /// <summary>
        /// Guards both the lazy creation of the dictionary and the check-then-add below. Without
        /// it, two threads could both miss the same key, and the second Add would throw.
        /// </summary>
        private static object dictLock = new object();
        private static Dictionary<string, IDTech_msr> _classDict = null;
        /// <summary>
        /// Returns the instance for a device key and creates it on first use. When single-instance
        /// mode is on, every key becomes the same instance. A null or empty key is stored under one
        /// shared fallback key.
        /// </summary>
        public static IDTech_msr classDict(string ip)
        {
            lock (dictLock)
            {
                // Single-instance mode takes priority over the empty-key rule, so any ip,
                // including null, maps to the one shared entry.
                if (IDT_Device.singleClassInstance)
                {
                    ip = "SINGLE";
                }
                // Dictionary keys cannot be null, so a null or empty ip is replaced with a fixed
                // key before the lookup. Without this, Add or the indexer would throw on null.
                if (ip == null || ip.Length == 0)
                {
                    ip = "N/A";
                }
                // The dictionary is created here on first use, inside the lock, rather than in the
                // field initializer.
                if (_classDict == null)
                {
                    _classDict = new Dictionary<string, IDTech_msr>();
                }
                // A given key gets exactly one instance. Later calls with the same key return that
                // stored object, never a new one.
                if (!_classDict.ContainsKey(ip))
                {
                    IDTech_msr classObj = new IDTech_msr();
                    _classDict.Add(ip, classObj);
                    return classObj;
                }
                else
                {
                    return _classDict[ip];
                }
            }
        }

        public static string DLL_Version()
        {
            var productName = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductName;
            var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            var text = String.Format("{0}, Version {1}\r\n", productName, version);
            return text;
        }

        /// <summary>
        /// Start Swipe Card Async.
        /// This function enables the reader’s magnetic stripe card reader.  When a card is swiped, the method will return the data and will send data through the notification communication if the Account Information Service is running on the PC.
        ///
        /// Parameter IP Address on WIFI/ ENET (WIFI_ENET_IP_Address) and timeout value must set before call this function.
        /// </summary>
        /// <param name="timeout">Timeout　：the length of  time in seconds for the card reader session.</param>
        /// <param name="ip">IP Address of device.(WIFI/ ENET)</param>
        /// <param name="cb">When a card swiped, this method will send data to SwipeCallback. </param>
        /// <param name="tcb">When the timeout value is reached without processing an EMV card, TimeoutCallback will notify that the time run out .</param>
        /// <param name="decb">When MSR swipe decode error will send FailureCallback to FailureCallback.</param>
        /// <returns> IDTech_EMV_com. RETURN_CODE status.</returns>
        public static RETURN_CODE msr_startMSRSwipe(int timeout, string ip, SwipeCallback cb, TimeoutCallback tcb, FailureCallback decb)
        {
            // An empty ip falls back to the device's stored address. A null ip is left as null and
            // passed on unchanged, so classDict later maps it to the fallback key.
            if (ip != null && ip.Length == 0)
            {
                ip = IDT_Device._ip;
            }
            // The connection is resolved from the current device type and connection type. If no
            // connection exists for that combination, the call returns ERROR_RETURN, and no
            // callbacks are registered and no instance is created.
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
            {
                return RETURN_CODE.ERROR_RETURN;
            }
            else
            {
                // The connection is passed down so the instance does not look it up a second time.
                return classDict(ip).msr_startMSRSwipe(timeout, ip, cb, tcb, decb, comm);
            }
        }
        /// <summary>
        /// Instance part of the swipe start. It registers the three callbacks on the connection and
        /// sets the listen timeout, converting seconds to milliseconds (a timeout of 30 becomes
        /// 30000). It then marks a swipe as pending, clears any previously captured data, starts
        /// the listen loop, and finally starts the reader.
        /// </summary>
        private RETURN_CODE msr_startMSRSwipe(int timeout, string ip, SwipeCallback cb, TimeoutCallback tcb, FailureCallback decb, IDTechComm comm)
        {
            if (comm!=null)
            {
                // The callbacks are stored on the connection, not on this object. A later swipe on
                // the same connection replaces them.
                comm.msrCallback = cb;
                comm.msrDecodeErrorCallback = decb;
                comm.msrTimeoutCallback = tcb;
            }
            // The listen timeout is in milliseconds, while the timeout argument is in seconds. A
            // large timeout can overflow int when multiplied by 1000.
            comm._setListenTimeout(timeout * 1000);

            // If no connection is available, a KIOSK_V connection is tried over HID, then over
            // USB. An empty ip is passed because these interfaces need no address.
            if (comm == null)
            {
                comm = Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_KIOSK_V, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_HID, "");
            }
            if (comm == null)
            {
                comm = Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_KIOSK_V, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB, "");
            }

            if (comm != null)
            {
                // The pending-swipe flag is set before the buffer is cleared and before the listen
                // loop starts, so data that arrives once listening begins is treated as part of
                // this swipe.
                comm.cardSwiped = true;
                // Clearing first keeps data left over from an earlier swipe from being reported to
                // the new callbacks. The return code is not checked, so a failed clear does not
                // stop the swipe.
                msr_clearMSRData();
                comm.listenForDataLoop();
            }
            else
            {
                // Reached only when neither the given connection nor either fallback connection
                // exists.
                return RETURN_CODE.IDG_DEVICE_NOT_SUPPORT_ERRORS;
            }

            // The reader is started last, after the callbacks and the listen loop are ready, so
            // that a fast swipe is not missed. This method returns success without checking the
            // result of the start.
            IDT_Device.startKIII(0, 0, 2, 0, timeout, null, false);
            return RETURN_CODE.IDTECH_SUCCESS;
        }

        /// <summary>
        /// MSR Capture Mode
        /// This function enables or disables the automatic data stream of captured MSR data.If it is enabled then MSR data will be streamed out without calling idtech_msr_getMSRData().
        /// </summary>
        /// <param name="isBufferMode">This variable is set to false, then MSR data will stream no matter the MSR swipe is enabled or not. If it is true then MSR data will be streamed only when the MSR swipe is enabled. (MSR buffer mode)</param>
        /// <param name="withNotification">Reserved</param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_captureMode(bool isBufferMode, bool withNotification = false)
        {
            // Every setting and status call follows the same pattern: a command built from the
            // setting, a length check, then the exchange.
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("7653011A01" + ((isBufferMode ? 0x32 : 0x31) + (withNotification ? 2 : 0)).ToString("X2"));
            // Guard for commands shorter than two bytes. It runs before sendCommand, so a
            // too-short command never reaches the device.
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt != RETURN_CODE.IDTECH_SUCCESS)
            {
                return rt;
            }

            // Decoding of the response. The first byte must be OK. A NACK reply of exactly 3 or 6
            // bytes carries an error code in bytes 1 and 2, most significant byte first. For
            // example, bytes 0x01 and 0x02 give 0x0102 = 258, which is returned as a RETURN_CODE.
            // Any other non-OK reply gives UNKNOWN_ERROR.
            if (readbuf[0] != IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
            {
                if (readbuf.Length == 3 || readbuf.Length == 6)
                {
                    if (readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_NACK)
                    {
                        // The two code bytes are combined as a big-endian 16-bit value. The result
                        // is cast directly, so a value that matches no named RETURN_CODE is still
                        // returned as a number.
                        return (RETURN_CODE)((readbuf[1] << 8) + readbuf[2]);
                    }
                }
                return RETURN_CODE.UNKNOWN_ERROR;
            }
            return rt;
        }

        /// <summary>
        /// Disable constant stream of MSR data
        /// This function disables MSR data streaming. If the MSR data capture mode is enabled using idtech_msr_captureMode() and this function is called then the device will immediately stop data streaming.
        /// </summary>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_disable()
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("7653011A0130");
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt != RETURN_CODE.IDTECH_SUCCESS)
            {
                return rt;
            }
            if (readbuf[0] != IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
            {
                if (readbuf.Length == 3 || readbuf.Length == 6)
                {
                    if (readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_NACK)
                    {
                        return (RETURN_CODE)((readbuf[1] << 8) + readbuf[2]);
                    }
                }
                return RETURN_CODE.UNKNOWN_ERROR;
            }
            return rt;
        }

        /// <summary>
        /// Get the current MSR state.
        /// </summary>
        /// <param name="enable"></param>
        /// <param name="isBufferMode"></param>
        /// <param name="withNotification"></param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_getFunctionStatus(ref bool enable,  ref bool isBufferMode,  ref bool withNotification)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("7652011A");
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            // The capture mode setting: '0' disabled, '1' auto, '2' buffered, '3' and '4' the same with
            // notification.
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS && readbuf.Length > 5 && readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
            {
                enable = readbuf[5] != 0x30;
                isBufferMode = readbuf[5] == 0x32 || readbuf[5] == 0x34;
                withNotification = readbuf[5] >= 0x33;
            }

            // The transport result is returned. A reply that is not an ACK leaves the flags as
            // they were, unlike the setter calls, which report a NACK.
            return rt;
        }

        /// <summary>
        /// Flushing MSR data
        /// This command flushes the buffer of captured data.
        /// </summary>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_flushTrackData()
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];

            writebuf = Common.getByteArray("7646320000");
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            // Only the transport result is returned. The reply content is not checked.
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, true, "");

            return rt;
        }

        /// <summary>
        /// Switch  USB Interface Mode
        /// This fuction is use to access iDynamo device under USB interface mode when connect with IDTech EMV library. 
        /// </summary>
        /// <param name="bIsUSBKeyboardMode">Current device mode. true: USB keyboard mode / false: USB HID mode</param>
        public static RETURN_CODE msr_switchUSBInterfaceMode(bool bIsUSBKeyboardMode)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[2];
            bool bufferLE = false;


            writebuf = Common.grsiP2Command(0x01, 0x0A, new byte[] { 0x00, (byte)(bIsUSBKeyboardMode ? 0x01 : 0x00) });
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            // Sending a mode change makes the device reconnect. On success, the code waits for the
            // disconnect, pauses for 500 ms, and then checks for the new connection. On failure,
            // the reconnect steps are skipped.
            RETURN_CODE nRet = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if(nRet != RETURN_CODE.IDTECH_SUCCESS)
            {
                return nRet;
            }

            IDTechComm.checkForDisconect();
            // The pause gives the device time to re-enumerate between the disconnect check and the
            // connect check.
            Common.pause(500);
            IDTechComm.checkForConnect();
            return nRet;
        }

        /// <summary>
        ///  Cancel Swipe Card.
        /// This function disables the magnetic stripe card reader.
        /// </summary>
        /// <returns>If the method succeeds, the return value is IDTech_EMV_com. RETURN_CODE. IDTECH_SUCCESS. If the method fails it will return one of the other RETURN_CODE.* VALUES* values.</returns>
        public static RETURN_CODE msr_cancelMSRSwipe(string ip)
        {
            // Same ip resolution as the swipe start: an empty ip becomes the stored device
            // address, and null passes through unchanged.
            if (ip != null && ip.Length == 0)
            {
                ip = IDT_Device._ip;
            }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
            {
                return RETURN_CODE.ERROR_RETURN;
            }
            else
            {
                return classDict(ip).msr_cancelMSRSwipe(ip, comm);
            }
        }
        /// <summary>
        /// Instance part of the cancel. It notifies listeners first, then clears the pending-swipe
        /// and timeout flags so that late data or a timer does not fire the swipe callbacks. It
        /// stops waiting for extra data, pauses for 200 ms, ends the listen loop, and finally
        /// cancels the reader. It always returns success.
        /// </summary>
        private RETURN_CODE msr_cancelMSRSwipe(string ip, IDTechComm comm)
        {
            // The cancel notification is sent before the flags are cleared, so listeners hear
            // about it even if the swipe is still running.
            IDT_Device.sendCallback(DeviceState.DEVICE_CANCEL_SWIPE, null, null, null, RETURN_CODE.IDTECH_SUCCESS, ip);
            if (comm != null)
            {
                // Clearing timeoutValid keeps the timeout callback from firing for a swipe that
                // has been cancelled.
                comm.cardSwiped = false;
                comm.timeoutValid = false;
            }
            comm.c_cancelWaitForAdditionalData();
            // The pause gives the wait for additional data time to end before the listen loop is
            // stopped.
            Common.pause(200);

            // The listen loop is stopped by setting a flag rather than by a blocking call, so the
            // loop stops on its next check.
            comm._cancelListenForDataLoop = true;
            comm._waitForAdditionalData_BufferMode = false;
            IDT_Device.cancelKIII();
			return RETURN_CODE.IDTECH_SUCCESS;
        }

        /// <summary>
        /// Retrieve MSR type white list.
        /// Recommend call this function every time before call msr_getMSRData and you will know the supported track mask from white list.
        /// This function retrieve the white list which bond with device's hardware sign and API_SIGN, True means is card(track mask) has passed the hardware check, False means the card(track mask) is not supported by the device’s hardware.
        /// </summary>
        /// <param name="value">value[0] : white list length.
        ///             value[1],value[2],In: 0x00 0x29 <br />
        ///             value[3] : reserve byte<br />
        ///             value[4] : [0]:track1 [1]:track2 [2]:track3 [3~7] reserve byte
        /// </param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_RetrieveWhiteList(ref byte[] value)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("7646D4");
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf,ref readbuf, bufferLE,"");
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS && readbuf.Length > 1 && readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
                value = Common.SubArray(readbuf, 1, readbuf.Length - 1);
            return rt;
        }

        /// <summary>
        /// Set white list for MSR function.
        /// This function is for customer use, need to input valid TQ signed glb and MAC to make the glb is working.
        /// </summary>
        /// <param name="val">The glb bin value.</param>
        /// <param name="MAC">The glb bin signed MAC value.</param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_setWhiteList(byte[] val, byte[] MAC)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            // A null white list is rejected before anything else. A null MAC is replaced with an
            // empty array instead of being rejected.
            if (val == null)
            {
                return RETURN_CODE.PARAMETER_ERROR;
            }
            if (MAC == null)
            {
                MAC = new byte[0];
            }
            writebuf = Common.getByteArray("7646D0" + val.Length.ToString("X4") + Common.getHexStringFromBytes(val) + Common.getHexStringFromBytes(MAC));
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt != RETURN_CODE.IDTECH_SUCCESS)
            {
                return rt;
            }

            if (readbuf[0] != IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
            {
                if (readbuf.Length == 3 || readbuf.Length == 6)
                {
                    if (readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_NACK)
                    {
                        return (RETURN_CODE)((readbuf[1] << 8) + readbuf[2]);
                    }
                }
                return RETURN_CODE.UNKNOWN_ERROR;
            }
            return rt;
        }

        /// <summary>
        /// Retrieve an unsigned byte var .The length of the variable to retrieve.
        /// </summary>
        /// <param name="setting">setting number，please see the api document section 3.4</param>
        /// <param name="value">value</param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_getSetting(byte setting, ref byte value)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("765201" + setting.ToString("X2"));
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS && readbuf.Length > 5 && readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
                value = readbuf[5];
            return rt;
        }
        /// <summary>
        /// Retrieve an byte array var .The length of the variable to retrieve.
        /// </summary>
        /// <param name="setting">setting number，please see the api document section 3.4</param>
        /// <param name="value">value</param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_getSetting(byte setting, ref byte[] value)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("765201" + setting.ToString("X2"));
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS && readbuf.Length > 5 && readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
                value = Common.SubArray(readbuf, 5, Math.Min(readbuf[4], readbuf.Length - 5));
            return rt;
        }

        public static RETURN_CODE msr_getClearPANID(ref byte value)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("76520149");
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS && readbuf.Length > 5 && readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
                value = readbuf[5];
            return rt;
        }
        /// <summary>
        /// When the mask option is enabled this setting determines if the expiration date is also masked on Track 1 ("%").
        /// </summary>
        /// <param name="value">True masked / False not</param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_getExpirationMask(ref byte value)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("76520150");
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS && readbuf.Length > 5 && readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
                value = readbuf[5];
            return rt;
        }

        public static RETURN_CODE msr_getSwipeEncryption(ref byte encryption)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("7652014C");
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS && readbuf.Length > 5 && readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
                encryption = readbuf[5];
            return rt;
        }
        /// <summary>
        /// Get if the data in the Track 1 and Track 3 buffers are forced through encryption regardless of track configuration.
        /// </summary>
        /// <param name="option">
        /// (Bit) 	Description
        /// 0	Track 1 regardless of the track configuration / 0	no /  1	yes
        /// 1	Track 2 regardless of the track configuration /  0	no /  1	yes
        /// 2	Track 3 regardless of the track configuration /  0	no /   1	yes
        /// 4	Track 3 when using Card Data 0	/  0	no  / 1	yes
        /// 3,5-7	Reserved
        /// </param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_getSwipeForcedEncryptionOption(ref byte option)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("76520184");
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS && readbuf.Length > 5 && readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
                option = readbuf[5];
            return rt;
        }
        /// <summary>
        /// Get If the masking option should be applied to the returned track data.
        /// </summary>
        /// <param name="option">
        /// (Bit) 	Description
        /// 0	Track 1 / 0	no  / 1	yes
        /// 1	Track 2 / 0	no  / 1	yes
        /// 2	Track 3 / 0	no  / 1	yes
        /// 3-7	Reserved
        /// </param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_getSwipeMaskOption(ref byte option)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("76520186");
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS && readbuf.Length > 5 && readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
                option = readbuf[5];
            return rt;
        }
        /// <summary>
        /// Set an unsigned byte var to Reader.The length of the variable to set.
        /// </summary>
        /// <param name="setting">setting number，please see the api document section 3.4</param>
        /// <param name="value">value</param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_setSetting(byte setting, byte val)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("765301" + setting.ToString("X2") + "01" + val.ToString("X2"));
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt != RETURN_CODE.IDTECH_SUCCESS)
            {
                return rt;
            }

            if (readbuf[0] != IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
            {
                if (readbuf.Length == 3 || readbuf.Length == 6)
                {
                    if (readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_NACK)
                    {
                        return (RETURN_CODE)((readbuf[1] << 8) + readbuf[2]);
                    }
                }
                return RETURN_CODE.UNKNOWN_ERROR;
            }
            return rt;
        }
        /// <summary>
        /// Set an byte array var to Reader.The length of the variable to set.
        /// </summary>
        /// <param name="setting">setting number，please see the api document section 3.4</param>
        /// <param name="value">value</param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_setSetting(byte setting, byte[] val)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            // A null value is rejected with PARAMETER_ERROR before the length check runs.
            if (val == null)
            {
                return RETURN_CODE.PARAMETER_ERROR;
            }
            writebuf = Common.getByteArray("765301" + setting.ToString("X2") + val.Length.ToString("X2") + Common.getHexStringFromBytes(val));
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt != RETURN_CODE.IDTECH_SUCCESS)
            {
                return rt;
            }

            if (readbuf[0] != IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
            {
                if (readbuf.Length == 3 || readbuf.Length == 6)
                {
                    if (readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_NACK)
                    {
                        return (RETURN_CODE)((readbuf[1] << 8) + readbuf[2]);
                    }
                }
                return RETURN_CODE.UNKNOWN_ERROR;
            }
            return rt;
        }

        /// <summary>
        /// Set the data value for the ClearPAN configuration parameter
        /// </summary>
        /// <param name="setting">setting number，please see the api document section 3.4</param>
        /// <param name="value">Setting value</param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_setClearPANID(byte val)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("7653014901" + val.ToString("X2"));
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt != RETURN_CODE.IDTECH_SUCCESS)
            {
                return rt;
            }

            if (readbuf[0] != IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
            {
                if (readbuf.Length == 3 || readbuf.Length == 6)
                {
                    if (readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_NACK)
                    {
                        return (RETURN_CODE)((readbuf[1] << 8) + readbuf[2]);
                    }
                }
                return RETURN_CODE.UNKNOWN_ERROR;
            }
            return rt;
        }
        /// <summary>
        /// When the mask option is enabled this setting determines if the expiration date is also masked on Track 1 ("%").
        /// </summary>
        /// <param name="value">True masked / False not</param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_setExpirationMask(bool mask)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("7653015001" + (mask ? "30" : "31"));
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt != RETURN_CODE.IDTECH_SUCCESS)
            {
                return rt;
            }

            if (readbuf[0] != IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
            {
                if (readbuf.Length == 3 || readbuf.Length == 6)
                {
                    if (readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_NACK)
                    {
                        return (RETURN_CODE)((readbuf[1] << 8) + readbuf[2]);
                    }
                }
                return RETURN_CODE.UNKNOWN_ERROR;
            }
            return rt;
        }

        /// <summary>
        /// The format the data will be in on return from idtech_msr_getMSRData().
        /// </summary>
        /// <param name="encryption">
        /// Byte Value<br />
        /// 0	 For MSR - encrypted value of Track1 data / For Smart Card - encrypted version of the full unparsed ICC PICC data<br />
        /// 1	A B-class Track 2e class (9C, DE, or DD) encryption format using a DUKPT PEK<br />
        /// 2	A B-class Track1 encryption format using a DUKPT PEK<br />
        /// 3	A B-class Track 2 encryption format using a DUKPT PEK<br />
        /// 4	A B-class Track3 encryption format using a DUKPT PEK<br />
        /// 5	A B-class Card Data using a DUKPT PEK<br />
        /// 6	Advanced DUKPT PEK w/ minimal formatting and track specific KSN<br />
        /// 7	Advanced DUKPT PEK w/ full BDK KSN in each track<br />
        /// 8	ED encryption<br />
        /// 9,10	<Reserved><br />
        /// 11	EncKEY v1.17 (all tracks in one message)<br />
        /// 12	EncKEY v1.17 (separate messages for each track)<br />
        /// 13	EncKEY v1.19 - 3DES CFB - Per-track Key (ID Tech Tracks)<br />
        /// </param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_setSwipeEncryption(byte encryption)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("7653014C01" + encryption.ToString("X2"));
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt != RETURN_CODE.IDTECH_SUCCESS)
            {
                return rt;
            }

            if (readbuf[0] != IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
            {
                if (readbuf.Length == 3 || readbuf.Length == 6)
                {
                    if (readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_NACK)
                    {
                        return (RETURN_CODE)((readbuf[1] << 8) + readbuf[2]);
                    }
                }
                return RETURN_CODE.UNKNOWN_ERROR;
            }
            return rt;
        }
        /// <summary>
        /// Force the data in the Track 1 and Track 3 buffers to be encrypted regardless of track configuration.
        /// </summary>
        /// <param name="track1">Track 1 regardless of the track configuration / false:no /  true:yes</param>
        /// <param name="track2">Track 2 regardless of the track configuration /  false:no /  true:yes</param>
        /// <param name="track3">Track 3 regardless of the track configuration /  false:no /   true:yes</param>
        /// <param name="track3card0">Track 3 when using Card Data 0	/  false:no  / true:yes</param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_setSwipeForcedEncryptionOption(bool track1, bool track2, bool track3, bool track3card0)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("7653018401" + ((track1 ? 1 : 0) | (track2 ? 2 : 0) | (track3 ? 4 : 0) | (track3card0 ? 8 : 0)).ToString("X2"));
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt != RETURN_CODE.IDTECH_SUCCESS)
            {
                return rt;
            }

            if (readbuf[0] != IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
            {
                if (readbuf.Length == 3 || readbuf.Length == 6)
                {
                    if (readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_NACK)
                    {
                        return (RETURN_CODE)((readbuf[1] << 8) + readbuf[2]);
                    }
                }
                return RETURN_CODE.UNKNOWN_ERROR;
            }
            return rt;
        }

        /// <summary>
        /// Whether the tracks are masked or not when data is returned as a result of calling idtech_msr_getMSRData().
        /// </summary>
        /// <param name="track1">Track 1</param>
        /// <param name="track2">Track 2</param>
        /// <param name="track3">Track 3</param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_setSwipeMaskOption(bool track1, bool track2, bool track3)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            writebuf = Common.getByteArray("7653018601" + ((track1 ? 1 : 0) | (track2 ? 2 : 0) | (track3 ? 4 : 0)).ToString("X2"));
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt != RETURN_CODE.IDTECH_SUCCESS)
            {
                return rt;
            }

            if (readbuf[0] != IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
            {
                if (readbuf.Length == 3 || readbuf.Length == 6)
                {
                    if (readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_NACK)
                    {
                        return (RETURN_CODE)((readbuf[1] << 8) + readbuf[2]);
                    }
                }
                return RETURN_CODE.UNKNOWN_ERROR;
            }
            return rt;
        }

        /// <summary>
        /// Retrieving Track Data 
        /// Follow the step in msr_startMSRSwipe, (1)Set the value necessary value into SomeCustomDevice's class instance by "msr_setXXXXXXXXXX". (2)Swipe card, after swipe card, the kiii reader will send data you need by msr_startMSRSwipe's  SwipeCallback. And you can call this function to retrieve necessary information for need. 
        /// </summary>
        /// <param name="card">Contain the track data value and data length.</param>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_getMSRData(ref IDTTransactionData card)
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            // Fixed command bytes for reading the captured track data. After the hex string is
            // converted, the command is well over two bytes long, so it passes the length check
            // and is sent.
            writebuf = Common.getByteArray("7646300000");

            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }

            // A null reply triggers exactly one more attempt. If the reply is still null, the call
            // returns INTERNAL_ERROR, and that check comes before the transport result is
            // examined.
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (readbuf == null)
            {
                rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            }
            if (readbuf == null)
            {
                return RETURN_CODE.INTERNAL_ERROR;
            }
            if (rt != RETURN_CODE.IDTECH_SUCCESS)
            {
                return rt;
            }
            // Unlike the setters, only an explicit NACK is treated as a failure here. Any other
            // first byte goes on to parsing.
            if (readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_NACK)
            {
                if (readbuf.Length == 3 || readbuf.Length == 6)
                {
                    if (readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_NACK)
                    {
                        return (RETURN_CODE)((readbuf[1] << 8) + readbuf[2]);
                    }
                }
                return RETURN_CODE.UNKNOWN_ERROR;
            }

            // The caller's card object is always replaced with a new instance on success. It is
            // left untouched on every error path.
            card = new IDTTransactionData();

            // When encryption is allowed, every reply byte is XORed with 0x55 before parsing. For
            // example, 0x30 becomes 0x65, and applying the XOR again restores 0x30. The reply
            // buffer is changed in place.
            if (IDT_Device.allowEncrypt)
            {
                for (int i = 0; i < readbuf.Length; i++)
                {
                    readbuf[i] = (byte)(readbuf[i] ^ 0x55);
                }
            }
            // Parsing fills the new card object from the (possibly transformed) reply. The
            // transport result is returned no matter what the parse produced.
            Common.parserEnhancedEncryptionMSRFormat(card, readbuf, true);
            return rt;
        }

        /// <summary>
        /// Clearing MSR data
        /// This command clears the buffer of captured data.
        /// </summary>
        /// <returns>If the method succeeds, the return value is IDTECH_EMV_com.RETURN_CODE.IDTECH_SUCCESS. If the method fails it will return one of the other IDTECH_EMV_com.RETURN_CODE.*VALUES* values.</returns>
        public static RETURN_CODE msr_clearMSRData()
        {
            byte[] writebuf = new byte[1];
            byte[] readbuf = new byte[1];
            bool bufferLE = true;

            // Fixed command bytes for clearing the capture buffer. Like the read command, this one
            // passes the length check and is sent. This is the clear that the swipe start runs
            // before listening.
            writebuf = Common.getByteArray("7646310000");
            if (writebuf.Length < 2)
            {
                return RETURN_CODE.RESPONSE_BUFFERLEN_ERRORS;
            }
            RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(writebuf, ref readbuf, bufferLE, "");
            if (rt != RETURN_CODE.IDTECH_SUCCESS)
            {
                return rt;
            }
            // Same reply decoding as the setters: OK means success, and a 3- or 6-byte NACK reply
            // yields its big-endian code.
            if (readbuf[0] != IDTECH_RESPONSE.IDTECH_RESPONSE_OK)
            {
                if (readbuf.Length == 3 || readbuf.Length == 6)
                {
                    if (readbuf[0] == IDTECH_RESPONSE.IDTECH_RESPONSE_NACK)
                    {
                        return (RETURN_CODE)((readbuf[1] << 8) + readbuf[2]);
                    }
                }
                return RETURN_CODE.UNKNOWN_ERROR;
            }
            return rt;
        }

    }
}
