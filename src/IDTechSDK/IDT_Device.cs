// The current device, its settings and the application's callback; SharedController forwards to the module of the connected device family.
using System;
using System.Text;

namespace IDTechSDK
{
    /// <summary>
    /// All state is static, and the one instance exists so that the forwarding methods can be
    /// reached through SharedController. The current device fields are written by
    /// ip_connectToSocket and setDeviceType and read by every forwarder, so each call goes to the
    /// module of whichever device was made current last, not to the link it was opened on.
    /// </summary>
    public class IDT_Device
    {
        /// <summary>
        /// Starts empty; sendCallback puts this address in any callback that is given no ip of its
        /// own.
        /// </summary>
        public static string _ip = "";
        public static IDT_DEVICE_Types _deviceType;
        public static DEVICE_INTERFACE_Types _connectionType;
        /// <summary>
        /// Unlike the other current device fields this one is private and can be read only through
        /// getProtocolType.
        /// </summary>
        static DEVICE_PROTOCOL_Types _protocolType;
        public static int _timeout;
        public static int _ledStatus;
        public static int insertTimeout;
        public static int removalTimeout;
        public static int transactionTimeout;
        public static bool _allowFallback;
        public static bool _autoAuthenticate;
        public static bool _bypassCompletion;
        public static bool _cancelEMV;
        public static bool _cardRemoved;
        public static bool _forceOnline;
        public static byte[] _autoAuthenticateTags;
        public static bool allowEncrypt;
        public static bool bypassCheck;
        public static bool clearArrays;
        public static bool isCheckDataKeyExist;
        public static bool isMSREncryptionEnabled;
        public static bool singleClassInstance;
        public static bool sigEvent;
        public static bool softwareControlBeeper;
        public static bool softwareControlICCLED;
        public static bool softwareControlMSRLED;

        /// <summary>
        /// Stays null until setCallback runs, and sendCallback drops every result while it is null.
        /// </summary>
        static MessageCallBack callback;
        static readonly IDT_Device controller = new IDT_Device();

        public static IDT_Device SharedController
        {
            get { return controller; }
        }

        /// <summary>
        /// Returns the same instance as SharedController under a lowercase name.
        /// </summary>
        public static IDT_Device sharedController
        {
            get { return controller; }
        }

        #region current device

        /// <summary>
        /// Registers the application's callback, which receives every result that happens later.
        /// </summary>
        public static void setCallback(MessageCallBack messageCallback)
        {
            callback = messageCallback;
        }

        public static IDT_DEVICE_Types getDeviceType()
        {
            return _deviceType;
        }

        public static DEVICE_INTERFACE_Types getConnectionType()
        {
            return _connectionType;
        }

        public static DEVICE_PROTOCOL_Types getProtocolType()
        {
            return _protocolType;
        }

        /// <summary>
        /// Makes the device at ip the current one; with a non-empty ip and no open link there, the
        /// link is opened.
        /// </summary>
        public static RETURN_CODE setDeviceType(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, DEVICE_PROTOCOL_Types protocol, string ip)
        {
            // A non-empty ip with no link registered for this type and interface opens one
            // instead. That path always connects over IP with secure false, and ip_connectToSocket
            // records DEVICE_INTERFACE_IP as the interface whatever connection was passed.
            if (!string.IsNullOrEmpty(ip) && Profile.getComm(type, connection, ip) == null)
            {
                return controller.ip_connectToSocket(ip, false, type, protocol);
            }
            _deviceType = type;
            _connectionType = connection;
            _protocolType = protocol;
            // A null or empty ip keeps the previous _ip, so changing only the type leaves
            // callbacks reporting the old address.
            if (!string.IsNullOrEmpty(ip))
            {
                _ip = ip;
            }
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// Opens the TCP link to ip ("host:port"), registers it and makes it the current device.
        /// </summary>
        public RETURN_CODE ip_connectToSocket(string ip, bool secure, IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol)
        {
            // isSecure has to be set before connect is called, because the connection is opened
            // inside connect.
            IDTechComm comm = new IDTechComm(type, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_IP, protocol, ip);
            comm.isSecure = secure;
            // When the connect fails, nothing is registered and the current device fields keep
            // their previous values.
            if (!comm.connect())
            {
                return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
            }
            // Only a link that connected is registered, and only then do the current device fields
            // switch to it.
            Profile.register(comm);
            _ip = ip;
            _deviceType = type;
            _connectionType = DEVICE_INTERFACE_Types.DEVICE_INTERFACE_IP;
            _protocolType = protocol;
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// Only unregisters the link found for this ip. The current device fields are not reset, so
        /// later forwarded calls still route to the closed device's family.
        /// </summary>
        public static void ip_closeSocket(string ip, IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol)
        {
            IDTechComm comm = Profile.getComm(type, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_IP, ip);
            if (comm != null)
            {
                Profile.unregister(comm);
            }
        }

        /// <summary>
        /// There is no serial link here: no port is open.
        /// </summary>
        public static int getSerialPort()
        {
            // Always 0, whatever was connected.
            return 0;
        }

        public static bool useSerialPort(IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol, int port, int baud)
        {
            // Always returns false and opens nothing, whatever the arguments.
            return false;
        }

        public static void resetSDKStatus(string ip = "")
        {
            // With the default empty ip the link is chosen by currentComm(""), and nothing happens
            // when no link is found.
            IDTechComm comm = IDTechComm.currentComm(ip);
            if (comm != null)
            {
                comm.resetStatus();
            }
        }

        #endregion

        #region callbacks to the application

        public static void sendCallback(DeviceState state, byte[] data, IDTTransactionData cardData, EMV_Callback emvCallback, RETURN_CODE rt, string ip = "")
        {
            // The callback is copied into a local first, so a setCallback(null) made on another
            // thread between the check and the call cannot lead to a null invocation.
            MessageCallBack cb = callback;
            if (cb != null)
            {
                // The type passed is always the current _deviceType, and an empty ip is replaced
                // by _ip before the callback receives it.
                cb(_deviceType, state, data, cardData, emvCallback, rt, string.IsNullOrEmpty(ip) ? _ip : ip);
            }
        }

        public static void sendDataSentCallback(IDT_DEVICE_Types type, byte[] data, string ip)
        {
            // Reports DataSent with a success code and no card or EMV data.
            sendCallback(DeviceState.DataSent, data, null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS, ip);
        }

        public static void sendFileTransferCallback(IDT_DEVICE_Types type, byte[] status, RETURN_CODE rt, string ip)
        {
            sendCallback(DeviceState.FileTransfer, status, null, null, rt, ip);
        }

        /// <summary>
        /// Hands the RStream XML of a key injection step to the application.
        /// </summary>
        public static void logXML(string xml)
        {
            // A null xml is sent as an empty byte array; any other xml is sent as its UTF-8 bytes.
            sendCallback(DeviceState.RKILog, Encoding.UTF8.GetBytes(xml ?? ""), null, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS, _ip);
        }

        #endregion

        #region Kiosk III reader

        public static void startKIII(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline)
        {
            // Each Kiosk III call acts only when a Kiosk III IP link is registered under an empty
            // ip; otherwise it returns having done nothing.
            if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_IP, "") != null)
            {
                VendIII_ctls.IDTech_ctls.ctls_startTransactionKIII(amount, amtOther, exponent, type, timeout, tags, forceOnline);
            }
        }

        public static void activateKIII(int timeout, byte[] tags, bool forceOnline)
        {
            if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_IP, "") != null)
            {
                VendIII_ctls.IDTech_ctls.ctls_activateTransactionKIII(timeout, tags, forceOnline);
            }
        }

        public static void cancelKIII()
        {
            if (Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_IP, "") != null)
            {
                VendIII_ctls.IDTech_ctls.ctls_cancelTransactionKIII();
            }
        }

        #endregion

        #region forwarded to the module of the current device family

        /// <summary>
        /// Kiosk IV, Kiosk IV TEE and Kiosk V go to the SpectrumPro modules, and every other family
        /// goes to the VP8800 modules in the EMV forwarders below.
        /// </summary>
        static bool isSpectrumPro()
        {
            return _deviceType == IDT_DEVICE_Types.IDT_DEVICE_KIOSK_IV ||
                   _deviceType == IDT_DEVICE_Types.IDT_DEVICE_KIOSK_IV_TEE ||
                   _deviceType == IDT_DEVICE_Types.IDT_DEVICE_KIOSK_V;
        }

        public RETURN_CODE emv_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline, bool isFastEMV = false)
        {
            // For example, after connecting a KIOSK_V this goes to SpectrumPro_emv, while after
            // connecting a UNIPAYIV, as the example does, it goes to VP8800_emv.
            return isSpectrumPro()
                ? SpectrumPro_emv.IDTech_emv.emv_startTransaction(amount, amtOther, exponent, type, timeout, tags, forceOnline, isFastEMV)
                : VP8800_emv.IDTech_emv.emv_startTransaction(amount, amtOther, exponent, type, timeout, tags, forceOnline, isFastEMV);
        }

        public RETURN_CODE emv_authenticateTransaction(byte[] tlv)
        {
            return isSpectrumPro()
                ? SpectrumPro_emv.IDTech_emv.emv_authenticateTransaction(tlv)
                : VP8800_emv.IDTech_emv.emv_authenticateTransaction(tlv);
        }

        public RETURN_CODE emv_completeTransaction(bool commError, byte[] authCode, byte[] iad, byte[] tlvScripts, byte[] tlv)
        {
            return isSpectrumPro()
                ? SpectrumPro_emv.IDTech_emv.emv_completeTransaction(commError, authCode, iad, tlvScripts, tlv)
                : VP8800_emv.IDTech_emv.emv_completeTransaction(commError, authCode, iad, tlvScripts, tlv);
        }

        public RETURN_CODE emv_cancelTransaction()
        {
            return isSpectrumPro()
                ? SpectrumPro_emv.IDTech_emv.emv_cancelTransaction()
                : VP8800_emv.IDTech_emv.emv_cancelTransaction();
        }

        public RETURN_CODE emv_retrieveTransactionResult(byte[] tags, ref IDTTransactionData cardData)
        {
            return isSpectrumPro()
                ? SpectrumPro_emv.IDTech_emv.emv_retrieveTransactionResult(tags, ref cardData)
                : VP8800_emv.IDTech_emv.emv_retrieveTransactionResult(tags, ref cardData);
        }

        public RETURN_CODE ctls_setApplicationData(byte[] tlv)
        {
            // The contactless and device forwarders do not look at the current type: they always
            // use VendIII_ctls or VP8800_device.
            return VendIII_ctls.IDTech_ctls.ctls_setApplicationData(tlv);
        }

        public RETURN_CODE ctls_cancelTransaction()
        {
            return VendIII_ctls.IDTech_ctls.ctls_cancelTransaction();
        }

        public RETURN_CODE device_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, byte[] options, bool isFastEMV = false, int transMode = 0)
        {
            return VP8800_device.IDTech_device.device_startTransaction(amount, amtOther, exponent, type, timeout, tags, options, isFastEMV, transMode);
        }

        public RETURN_CODE device_activateTransaction(int timeout, byte[] tags, byte[] options, bool isFastEMV = false)
        {
            return VP8800_device.IDTech_device.device_activateTransaction(timeout, tags, options, isFastEMV);
        }

        public RETURN_CODE device_cancelTransaction()
        {
            return VP8800_device.IDTech_device.device_cancelTransaction();
        }

        public RETURN_CODE device_setBurstMode(byte mode)
        {
            return VP8800_device.IDTech_device.device_setBurstMode(mode);
        }

        public RETURN_CODE device_setPollMode(byte mode)
        {
            return VP8800_device.IDTech_device.device_setPollMode(mode);
        }

        public void device_listenForCardRemoval()
        {
            VP8800_device.IDTech_device.device_listenForCardRemoval();
        }

        public RETURN_CODE device_sendDataCommand_ext(string cmd, bool calcLRC, ref byte[] response, int timeout, bool noResponse)
        {
            return VP8800_device.IDTech_device.device_sendDataCommand_ext(cmd, calcLRC, ref response, timeout, noResponse);
        }

        public RETURN_CODE config_getSerialNumber(ref string serialNumber, string ip)
        {
            return VP8800_config.IDTech_config.config_getSerialNumber(ref serialNumber, ip);
        }

        public RETURN_CODE icc_getICCReaderStatus(ref byte status)
        {
            // NEO2 and MiniSmart II have their own chip-card modules. Every other family falls
            // back to VP8800_device, which is given the link that currentComm("") returns.
            switch (_deviceType)
            {
                case IDT_DEVICE_Types.IDT_DEVICE_NEO2:
                    return NEO2_icc.IDTech_icc.icc_getICCReaderStatus(ref status);
                case IDT_DEVICE_Types.IDT_DEVICE_MINISMARTII:
                    return MiniSmartII_icc.IDTech_icc.icc_getICCReaderStatus(ref status);
                default:
                    return VP8800_device.IDTech_device.icc_getICCReaderStatus(ref status, IDTechComm.currentComm(""));
            }
        }

        /// <summary>
        /// Starts a swipe with the callbacks already stored on the link.
        /// </summary>
        public RETURN_CODE msr_startMSRSwipe(int timeout, string ip)
        {
            // The swipe reuses the three callbacks already stored on the link, which this method
            // does not set. With no link for ip it returns ERR_DISCONNECT without starting
            // anything.
            IDTechComm comm = IDTechComm.currentComm(ip);
            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
            }
            // The order of checks decides the module: Spectrum Pro families first, then MiniSmart
            // II, and every other family goes to the UniPay module.
            if (isSpectrumPro())
            {
                return SpectrumPro_msr.IDTech_msr.msr_startMSRSwipe(timeout, ip, comm.msrCallback, comm.msrTimeoutCallback, comm.msrDecodeErrorCallback);
            }
            if (_deviceType == IDT_DEVICE_Types.IDT_DEVICE_MINISMARTII)
            {
                return MiniSmartII_msr.IDTech_msr.msr_startMSRSwipe(timeout, ip, comm.msrCallback, comm.msrTimeoutCallback, comm.msrDecodeErrorCallback);
            }
            return UniPayI_V_msr.IDTech_msr.msr_startMSRSwipe(timeout, ip, comm.msrCallback, comm.msrTimeoutCallback, comm.msrDecodeErrorCallback);
        }

        /// <summary>
        /// An NGA command: cmdPart, the length of dataPart (2 bytes, low byte first), dataPart.
        /// </summary>
        public void commandLength(byte[] cmdPart, byte[] dataPart, ref byte[] command)
        {
            // A null dataPart counts as length 0, and the command is then only cmdPart followed by
            // 00 00.
            int len = dataPart == null ? 0 : dataPart.Length;
            command = new byte[cmdPart.Length + 2 + len];
            Array.Copy(cmdPart, command, cmdPart.Length);
            // For example, cmdPart 72 46 with 3 bytes of data gives 72 46 03 00 followed by the
            // data, 7 bytes in all. Only the low 16 bits of the length are written.
            command[cmdPart.Length] = (byte)(len & 0xFF);
            command[cmdPart.Length + 1] = (byte)(len >> 8);
            if (len > 0)
            {
                Array.Copy(dataPart, 0, command, cmdPart.Length + 2, len);
            }
        }

        #endregion
    }
}
