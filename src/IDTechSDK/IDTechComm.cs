// The link to one reader over TCP: sends commands, cuts the byte stream into frames and routes each one.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace IDTechSDK
{
    public class IDTechComm
    {
        public const int DefaultTimeout = 3000;

        /// <summary>
        /// Set while a key injection runs over NGA; nothing here sets it.
        /// </summary>
        public static bool inRKI;

        public string IP;
        public SwipeCallback msrCallback;
        public TimeoutCallback msrTimeoutCallback;
        public FailureCallback msrDecodeErrorCallback;
        public volatile bool emvEvent;
        public volatile bool processingEMV;
        public volatile bool isFastEMV;
        public volatile bool isSetEMV;
        // Set when a start or activate begins (each sets fast EMV): the next EMV result is that start's.
        public volatile bool startResultAwaited;
        public volatile bool cardSwiped;
        public volatile bool timeoutValid;
        public volatile bool burstMode;
        public volatile bool autoPoll;
        public volatile bool fileTransfer;
        public volatile bool rkiUpdate;
        public volatile bool useSecureMag;
        public volatile bool isSMKB;
        public volatile bool isSecure;
        public volatile bool _cancelListenForDataLoop;
        public volatile bool _waitForAdditionalData_BufferMode;

        readonly IDT_DEVICE_Types deviceType;
        readonly DEVICE_INTERFACE_Types connection;
        readonly DEVICE_PROTOCOL_Types protocol;
        readonly IDTech_parse parser = new IDTech_parse();
        readonly object commandLock = new object();
        readonly object stateLock = new object();
        readonly BlockingCollection<byte[]> additionalData = new BlockingCollection<byte[]>();
        readonly BlockingCollection<Action> deliveries = new BlockingCollection<Action>();
        readonly List<byte[]> heldFrames = new List<byte[]>();
        readonly Dictionary<string, buttonCallback> buttons = new Dictionary<string, buttonCallback>();
        readonly Dictionary<string, tenKeyCallback> tenKeys = new Dictionary<string, tenKeyCallback>();
        TcpClient client;
        NetworkStream stream;
        volatile bool listening;
        volatile bool paused;
        volatile bool skipNextReply;
        int listenTimeout;
        Timer listenTimer;
        byte[] expected;
        bool expectedFramed;
        byte[] reply;

        public IDTechComm(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, DEVICE_PROTOCOL_Types protocol, string ip)
        {
            deviceType = type;
            this.connection = connection;
            this.protocol = protocol;
            IP = ip;
            Thread delivery = new Thread(() =>
            {
                foreach (Action action in deliveries.GetConsumingEnumerable())
                {
                    action();
                }
            });
            delivery.IsBackground = true;
            delivery.Start();
        }

        #region link

        /// <summary>
        /// Opens the TCP link to IP ("host:port") and starts its reader thread.
        /// </summary>
        internal bool connect()
        {
            int colon = IP == null ? -1 : IP.LastIndexOf(':');
            int port;
            if (colon < 0 || !int.TryParse(IP.Substring(colon + 1), out port))
            {
                return false;
            }
            try
            {
                TcpClient tcp = new TcpClient();
                tcp.NoDelay = true;
                tcp.Connect(IP.Substring(0, colon), port);
                client = tcp;
                stream = tcp.GetStream();
            }
            catch (SocketException)
            {
                return false;
            }
            NetworkStream readFrom = stream;
            Thread reader = new Thread(() => readLoop(readFrom));
            reader.IsBackground = true;
            reader.Start();
            return true;
        }

        internal bool isConnected()
        {
            TcpClient tcp = client;
            return tcp != null && tcp.Connected;
        }

        internal void close()
        {
            TcpClient tcp = client;
            client = null;
            stream = null;
            if (tcp != null)
            {
                tcp.Close();
            }
        }

        public string getIP()
        {
            return IP;
        }

        public IDT_DEVICE_Types getDeviceType()
        {
            return deviceType;
        }

        public DEVICE_INTERFACE_Types getDeviceConnection()
        {
            return connection;
        }

        public DEVICE_PROTOCOL_Types getDeviceProtocol()
        {
            return protocol;
        }

        #endregion

        #region static entry points (ip "" or null is the current device)

        public static IDTechComm currentComm(string ip = "")
        {
            return Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType, ip);
        }

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool frame = true, int timeout = DefaultTimeout, string ip = "")
        {
            IDTechComm comm = currentComm(ip);
            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
            }
            return comm.executeCommand(command, ref response, frame, timeout);
        }

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool frame, string ip)
        {
            return sendCommand(command, ref response, frame, DefaultTimeout, ip);
        }

        /// <summary>
        /// Sends a command to the Kiosk III reader, the second contactless reader beside the
        /// current device.
        /// </summary>
        public static RETURN_CODE sendCommandKIII(byte[] command, ref byte[] response, bool frame, int timeout)
        {
            IDTechComm comm = Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_IP, "");
            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
            }
            return comm.executeCommand(command, ref response, frame, timeout);
        }

        /// <summary>
        /// The next frame that arrived unasked and went nowhere else, waiting up to timeout ms. With
        /// none, data stays as it was and the result is a time-out.
        /// </summary>
        public static RETURN_CODE readAdditionalData(ref byte[] data, int timeout, string ip = "")
        {
            IDTechComm comm = currentComm(ip);
            if (comm == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
            }
            byte[] frame;
            if (!comm.additionalData.TryTake(out frame, timeout))
            {
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }
            data = frame;
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        static void onCurrent(string ip, Action<IDTechComm> action)
        {
            IDTechComm comm = currentComm(ip);
            if (comm != null)
            {
                action(comm);
            }
        }

        static void onKIII(Action<IDTechComm> action)
        {
            IDTechComm comm = Profile.getComm(IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_IP, "");
            if (comm != null)
            {
                action(comm);
            }
        }

        public static void waitForAdditionalData(bool bufferMode = false, string ip = "")
        {
            onCurrent(ip, c => c.c_waitForAdditionalData(bufferMode));
        }

        public static void cancelWaitForAdditionalData(string ip = "")
        {
            onCurrent(ip, c => c.c_cancelWaitForAdditionalData());
        }

        public static void cancelWaitForAdditionalDataKIII()
        {
            onKIII(c => c.c_cancelWaitForAdditionalData());
        }

        public static void possibleResponse(string ip = "")
        {
            onCurrent(ip, c => c.c_possibleResponse());
        }

        /// <summary>
        /// The next command on the link returns as soon as it is written, with { 0x00 }.
        /// </summary>
        public static void noResponse(string ip = "")
        {
            onCurrent(ip, c => c.skipNextReply = true);
        }

        public static void setListenTimeout(int ms, string ip = "")
        {
            onCurrent(ip, c => c._setListenTimeout(ms));
        }

        public static void setFastEMV(bool fastEMV, string ip = "")
        {
            onCurrent(ip, c => { c.isFastEMV = fastEMV; c.startResultAwaited = true; });
        }

        public static void setSetEMV(bool setEMV, string ip = "")
        {
            onCurrent(ip, c => c.isSetEMV = setEMV);
        }

        public static void transactionCancel(string ip = "")
        {
            onCurrent(ip, c => c.cancelTransaction());
        }

        public static void transactionCancelKIII()
        {
            onKIII(c => c.cancelTransaction());
        }

        /// <summary>
        /// A TCP link has no bus to reset: a closed link is opened again.
        /// </summary>
        public static void forceResetUSBBus(string ip = "")
        {
            onCurrent(ip, c => c.reconnect());
        }

        public static void forceResetUSBBusKIII()
        {
            onKIII(c => c.reconnect());
        }

        public static void checkForDisconect()
        {
            onCurrent("", c => c.reconnect());
        }

        public static void checkForConnect()
        {
            onCurrent("", c => c.reconnect());
        }

        void reconnect()
        {
            if (!isConnected())
            {
                connect();
            }
        }

        #endregion

        #region commands

        /// <summary>
        /// Sends a command and waits up to timeout ms for its reply. An IDG command ("ViVO…") goes
        /// as given and its reply is the whole reply frame without its CRC. Any other command is an
        /// NGA body that frame wraps, the reply then being its body; without frame the bytes go as
        /// given and the reply comes back as received.
        /// </summary>
        public RETURN_CODE executeCommand(byte[] command, ref byte[] response, bool frame, int timeout)
        {
            bool idg = isIDG(command);
            byte[] wire = (!idg && frame) ? Common.makeCommand(command) : command;
            lock (commandLock)
            {
                try
                {
                    lock (stateLock)
                    {
                        expected = command;
                        expectedFramed = !idg && frame;
                        reply = null;
                    }
                    if (!write(wire))
                    {
                        return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
                    }
                    if (skipNextReply)
                    {
                        skipNextReply = false;
                        response = new byte[] { 0x00 };
                        return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                    }
                    byte[] answer;
                    lock (stateLock)
                    {
                        DateTime end = DateTime.Now.AddMilliseconds(timeout);
                        while (reply == null && DateTime.Now < end && isConnected())
                        {
                            Monitor.Wait(stateLock, end - DateTime.Now);
                        }
                        answer = reply;
                    }
                    if (answer == null)
                    {
                        if (!isConnected())
                        {
                            return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
                        }
                        response = new byte[] { 0x00 };
                        return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
                    }
                    response = (expectedFramed && answer[0] == 0x02) ? Common.SubArray(answer, 3, answer.Length - 6) : answer;
                    return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                }
                finally
                {
                    lock (stateLock)
                    {
                        expected = null;
                    }
                    resumeListen();
                }
            }
        }

        public RETURN_CODE insertCommand(byte[] command, ref byte[] response, bool frame = true)
        {
            return executeCommand(command, ref response, frame, DefaultTimeout);
        }

        /// <summary>
        /// Writes without waiting for a reply. Data that is neither an IDG frame nor an NGA frame
        /// is an NGA body and gets wrapped.
        /// </summary>
        public void usb_com_Write(byte[] data)
        {
            write((isIDG(data) || data[0] == 0x02) ? data : Common.makeCommand(data));
        }

        bool write(byte[] data)
        {
            NetworkStream s = stream;
            if (s == null)
            {
                return false;
            }
            try
            {
                s.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                return false;
            }
        }

        static bool isIDG(byte[] data)
        {
            return data != null && data.Length >= 4 && data[0] == 0x56 && data[1] == 0x69 && data[2] == 0x56 && data[3] == 0x4F;
        }

        #endregion

        #region listening

        public void _setListenTimeout(int ms)
        {
            listenTimeout = ms;
        }

        /// <summary>
        /// Arms delivery of unasked frames to the parser and starts the listen timer. In buffer
        /// mode the link stays armed after a result.
        /// </summary>
        public void c_waitForAdditionalData(bool bufferMode)
        {
            _waitForAdditionalData_BufferMode = bufferMode;
            timeoutValid = true;
            listening = true;
            stopTimer();
            if (listenTimeout > 0)
            {
                listenTimer = new Timer(o => listenTimedOut(), null, listenTimeout, Timeout.Infinite);
            }
            resumeListen();
        }

        public void c_cancelWaitForAdditionalData()
        {
            listening = false;
            stopTimer();
        }

        public void c_possibleResponse()
        {
            byte[] stale;
            while (additionalData.TryTake(out stale))
            {
            }
        }

        /// <summary>
        /// Listens for data in buffer mode until _cancelListenForDataLoop is set; returns at once.
        /// </summary>
        public void listenForDataLoop()
        {
            _cancelListenForDataLoop = false;
            c_waitForAdditionalData(true);
        }

        public void pauseListen(bool pause)
        {
            paused = pause;
            if (!pause)
            {
                resumeListen();
            }
        }

        public void pauseEMVListen()
        {
            paused = true;
        }

        public void resumeEMVListen()
        {
            resumeListen();
        }

        /// <summary>
        /// Hands on, in their order, the frames held while listening was paused.
        /// </summary>
        public void resumeListen()
        {
            List<byte[]> frames;
            lock (stateLock)
            {
                paused = false;
                frames = new List<byte[]>(heldFrames);
                heldFrames.Clear();
            }
            foreach (byte[] frame in frames)
            {
                route(frame);
            }
        }

        public bool isListeningForEMV()
        {
            return emvEvent || processingEMV;
        }

        void cancelTransaction()
        {
            listening = false;
            cardSwiped = false;
            stopTimer();
        }

        void stopTimer()
        {
            Timer timer = listenTimer;
            listenTimer = null;
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        void listenTimedOut()
        {
            if (!timeoutValid || !listening)
            {
                return;
            }
            listening = false;
            timeoutValid = false;
            if (cardSwiped)
            {
                cardSwiped = false;
                if (msrTimeoutCallback != null)
                {
                    msrTimeoutCallback();
                }
                IDT_Device.sendCallback(DeviceState.SwipeTimeout, null, null, null, RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT, IP);
            }
            else
            {
                IDT_Device.sendCallback(DeviceState.TransactionFailed, null, null, null, RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT, IP);
            }
        }

        /// <summary>
        /// Resets the state of a transaction or swipe in progress.
        /// </summary>
        internal void resetStatus()
        {
            processingEMV = false;
            emvEvent = false;
            cardSwiped = false;
            cancelTransaction();
        }

        public void addButtonToDict(string key, buttonCallback callback)
        {
            lock (buttons)
            {
                buttons[key] = callback;
            }
        }

        public void removeButtonFromDict(string key)
        {
            lock (buttons)
            {
                buttons.Remove(key);
            }
        }

        public void addTenKeyToDict(string screenName, tenKeyCallback callback)
        {
            lock (tenKeys)
            {
                tenKeys[screenName] = callback;
            }
        }

        public void removeTenKeyFromDict(string screenName)
        {
            lock (tenKeys)
            {
                tenKeys.Remove(screenName);
            }
        }

        /// <summary>
        /// Hands a frame on as if the reader had sent it unasked.
        /// </summary>
        public void parseData(byte[] frame)
        {
            deliver(frame);
        }

        /// <summary>
        /// Decodes an EMV callback (an NGA frame whose body is 49 72 type LenL LenH data, possibly
        /// after leading bytes) and reports it to the application.
        /// </summary>
        public void parserEMVCallback(byte[] frame)
        {
            int start = Array.IndexOf(frame, (byte)0x02);
            if (start < 0 || frame.Length - start < 6)
            {
                return;
            }
            int len = frame[start + 1] | (frame[start + 2] << 8);
            if (frame.Length - start - 3 < len || len < 3)
            {
                return;
            }
            byte[] body = Common.SubArray(frame, start + 3, len);
            EMV_Callback callback = new EMV_Callback();
            callback.callbackType = body[2];
            callback.data = body;
            IDT_Device.sendCallback(DeviceState.EMVCallback, body, null, callback, RETURN_CODE.RETURN_CODE_DO_SUCCESS, IP);
        }

        #endregion

        #region reader thread

        void readLoop(NetworkStream from)
        {
            List<byte> buffer = new List<byte>();
            byte[] chunk = new byte[4096];
            try
            {
                while (true)
                {
                    int n = from.Read(chunk, 0, chunk.Length);
                    if (n <= 0)
                    {
                        break;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        buffer.Add(chunk[i]);
                    }
                    byte[] frame;
                    while ((frame = cutFrame(buffer, from.DataAvailable)) != null)
                    {
                        route(frame);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            if (stream == from)
            {
                close();
            }
            lock (stateLock)
            {
                Monitor.PulseAll(stateLock);
            }
        }

        /// <summary>
        /// Takes one whole frame off the front of buffer: an IDG frame (its CRC checked in either
        /// byte order and removed), an NGA frame (02 LenL LenH … 03), or, for anything else (a
        /// legacy frame among them), the bytes received so far. Null while a frame is incomplete.
        /// </summary>
        static byte[] cutFrame(List<byte> buffer, bool moreComing)
        {
            if (buffer.Count == 0)
            {
                return null;
            }
            if (buffer[0] == 0x56)
            {
                if (buffer.Count < 9)
                {
                    return null;
                }
                int adj = (buffer[8] == 0x33 || buffer[8] == 0x34) ? 1 : 0;
                if (buffer.Count < 14 + adj)
                {
                    return null;
                }
                int total = 14 + adj + (buffer[12 + adj] << 8) + buffer[13 + adj] + 2;
                if (buffer.Count < total)
                {
                    return null;
                }
                byte[] frame = buffer.GetRange(0, total).ToArray();
                buffer.RemoveRange(0, total);
                ushort crc = Common.crc16(frame, 0, total - 2);
                bool crcOk = (frame[total - 2] == (crc >> 8) && frame[total - 1] == (crc & 0xFF)) ||
                             (frame[total - 1] == (crc >> 8) && frame[total - 2] == (crc & 0xFF));
                return crcOk ? Common.SubArray(frame, 0, total - 2) : null;
            }
            if (buffer[0] == 0x02 && buffer.Count >= 3)
            {
                int total = buffer[1] + (buffer[2] << 8) + 6;
                // A legacy frame (02, data, 03, LRC: the XOR of the whole frame is 0) is taken
                // whole below when nothing more is coming.
                bool legacy = !moreComing && buffer.Count >= 4 && buffer[buffer.Count - 2] == 0x03 && buffer.Aggregate((a, b) => (byte)(a ^ b)) == 0;
                if (buffer.Count < total && !legacy)
                {
                    return null;
                }
                if (buffer.Count >= total && buffer[total - 1] == 0x03)
                {
                    byte[] frame = buffer.GetRange(0, total).ToArray();
                    buffer.RemoveRange(0, total);
                    return frame;
                }
            }
            if (moreComing)
            {
                return null;
            }
            byte[] rest = buffer.ToArray();
            buffer.Clear();
            return rest;
        }

        /// <summary>
        /// A frame goes to the command waiting for it, else to the parser while listening is
        /// armed (held while paused), else to the queue that readAdditionalData reads.
        /// </summary>
        void route(byte[] frame)
        {
            lock (stateLock)
            {
                if (expected != null && reply == null && !isDisplayEvent(frame) && answers(frame))
                {
                    reply = frame;
                    Monitor.PulseAll(stateLock);
                    return;
                }
                // The Kiosk III reader sends nothing but transaction results, so its link always
                // listens.
                if (listening || emvEvent || processingEMV || cardSwiped || burstMode || autoPoll || deviceType == IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III)
                {
                    if (paused)
                    {
                        heldFrames.Add(frame);
                        return;
                    }
                }
                else if (!isDisplayEvent(frame))
                {
                    additionalData.Add(frame);
                    return;
                }
            }
            deliver(frame);
        }

        bool answers(byte[] frame)
        {
            if (isIDG(expected))
            {
                return isIDG(frame) && frame.Length > 10 && frame[10] == expected[10];
            }
            if (expectedFramed)
            {
                byte first = (frame[0] == 0x02 && frame.Length > 3) ? frame[3] : frame[0];
                return first == 0x06 || first == 0x15;
            }
            return true;
        }

        /// <summary>
        /// Hands an unasked frame, on the delivery thread, to the EMV callback decoder, the
        /// display's callbacks, the awaited signature or this link's parser.
        /// </summary>
        void deliver(byte[] frame)
        {
            deliveries.Add(() =>
            {
                bool ngaFrame = frame[0] == 0x02 && frame.Length >= 6 && frame[frame.Length - 1] == 0x03;
                if (ngaFrame && frame[3] == 0x49 && frame[4] == 0x72)
                {
                    parserEMVCallback(frame);
                    return;
                }
                if (isDisplayEvent(frame))
                {
                    raiseDisplayEvent(frame);
                    return;
                }
                // While a signature is awaited, the reader's next frame carries it.
                if (IDT_Device.sigEvent && isIDG(frame) && frame.Length >= 14)
                {
                    IDT_Device.sigEvent = false;
                    c_cancelWaitForAdditionalData();
                    IDT_Device.sendCallback(DeviceState.Signature, Common.SubArray(frame, 14, frame.Length - 14), null, null, frame[11] == 0x00 ? RETURN_CODE.RETURN_CODE_DO_SUCCESS : Common.getIDGError(frame[9], frame[11]), IP);
                    return;
                }
                if (!_waitForAdditionalData_BufferMode)
                {
                    c_cancelWaitForAdditionalData();
                }
                parser.processReceivedData(deviceType, frame, this);
            });
        }

        /// <summary>
        /// An event of the display, sent unasked: IDG 61 with status FF for a button (screen ID,
        /// object ID, screen\0, object\0, then three bytes, the first 01 for a long press, read
        /// as lcd_getButtonEvent reads them) or FE for ten-key entry (screen\0, keys\0).
        /// </summary>
        static bool isDisplayEvent(byte[] frame)
        {
            return isIDG(frame) && frame.Length > 14 && frame[10] == 0x61 && (frame[11] == 0xFF || frame[11] == 0xFE);
        }

        void raiseDisplayEvent(byte[] frame)
        {
            int start = frame[11] == 0xFF ? 18 : 14;
            string[] names = System.Text.Encoding.UTF8.GetString(frame, start, Math.Max(0, frame.Length - start)).Split('\0');
            string second = names.Length > 1 ? names[1] : "";
            if (frame[11] == 0xFE)
            {
                tenKeyCallback tenKey;
                lock (tenKeys)
                {
                    tenKeys.TryGetValue(names[0], out tenKey);
                }
                if (tenKey != null)
                {
                    tenKey(names[0], second);
                }
                return;
            }
            buttonCallback button;
            lock (buttons)
            {
                buttons.TryGetValue(names[0] + second, out button);
            }
            if (button != null)
            {
                button((ushort)((frame[14] << 8) | frame[15]), (ushort)((frame[16] << 8) | frame[17]), names[0], second, frame[frame.Length - 3] == 0x01);
            }
        }

        #endregion
    }
}
