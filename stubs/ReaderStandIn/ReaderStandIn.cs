// Stand-in for the card reader (a device, not rebuilt): a TCP server on 127.0.0.1 that answers IDG and NGA frames from its own state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ReaderStandIn
{
    public partial class ReaderStandIn : IDisposable
    {
        /// <summary>
        /// NAK codes (15 E1 E2) and IDG statuses of refused commands.
        /// </summary>
        public const ushort NakUnknownCommand = 0xF201;
        public const ushort NakNoValue = 0xF202;
        public const ushort NakBadData = 0xF203;
        public const ushort NakNoCard = 0xF20C;
        public const byte StatusUnknownCommand = 0x04;
        public const byte StatusBadData = 0x0A;
        public const byte StatusNotFound = 0x0B;

        /// <summary>
        /// What the reader was given: its identity ("serial", "firmware", "model", …), readings
        /// ("battery", "light", …) and the card it presents ("track1", "track2", "track3", …). The
        /// command line's "--name value" pairs fill it.
        /// </summary>
        public readonly Dictionary<string, string> Given = new Dictionary<string, string>();

        /// <summary>
        /// While set, the reader answers nothing, as a reader that has hung.
        /// </summary>
        public volatile bool Mute;

        /// <summary>
        /// The protocol version ('3' or '4') of every IDG reply, whose status, length and data
        /// stand one byte later; '\0' answers each command in its own version.
        /// </summary>
        public volatile char ReplyVersion;

        /// <summary>
        /// How long after a start-swipe command the card is swiped.
        /// </summary>
        public int SwipeDelayMs = 1000;

        public readonly int Port;

        readonly TcpListener listener;
        readonly List<NetworkStream> clients = new List<NetworkStream>();
        readonly List<string> received = new List<string>();
        readonly Dictionary<string, byte[]> settings = new Dictionary<string, byte[]>();
        readonly Dictionary<int, Func<byte[], byte[]>> idgCommands = new Dictionary<int, Func<byte[], byte[]>>();
        readonly Dictionary<string, Func<byte[], byte[]>> ngaCommands = new Dictionary<string, Func<byte[], byte[]>>();
        readonly object stateLock = new object();

        public ReaderStandIn(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            onIdg(0x18, 0x01, data => new byte[0]);
            onIdg(0x12, 0x01, data => ascii(given("serial")));
            onIdg(0x02, 0x40, data => { swipeLater(); return null; });
            teachVP8800();
            teachVP8800Config();
            teachEmv();
            teachCtls();
            teachDisplay();
            teachIcc();
            teachMsr();
            teachWs();
            Thread accept = new Thread(acceptLoop);
            accept.IsBackground = true;
            accept.Start();
        }

        partial void teachVP8800();

        partial void teachVP8800Config();

        partial void teachEmv();

        partial void teachCtls();

        partial void teachDisplay();

        partial void teachIcc();

        partial void teachMsr();

        partial void teachWs();

        public string Address
        {
            get { return "127.0.0.1:" + Port; }
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: ReaderStandIn.exe PORT [--serial S] [--track1 T] [--track2 T] [--NAME VALUE]…");
                return;
            }
            ReaderStandIn reader = new ReaderStandIn(int.Parse(args[0]));
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                reader.Given[args[i].TrimStart('-')] = args[i + 1];
            }
            foreach (string key in reader.given("keys").Split(',').Where(k => k.Length == 8))
            {
                reader.Keys.Add(hex(key));
            }
            Console.WriteLine("Reader stand-in listening on " + reader.Address);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Stop();
            dropClients();
        }

        void dropClients()
        {
            lock (clients)
            {
                foreach (NetworkStream client in clients)
                {
                    client.Close();
                }
                clients.Clear();
            }
        }

        /// <summary>
        /// Sends bytes to every connected host, as the reader does with data nobody asked for.
        /// </summary>
        public void Send(byte[] data)
        {
            lock (clients)
            {
                foreach (NetworkStream client in clients)
                {
                    try
                    {
                        client.Write(data, 0, data.Length);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The last command received whose hex text (IDG: command, sub-command and data; NGA: the
        /// body) starts with prefix, or null.
        /// </summary>
        public string LastReceived(string prefix)
        {
            lock (received)
            {
                return received.LastOrDefault(r => r.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Stores a setting as the NGA set command TT 53 01 FF LL value would.
        /// </summary>
        public void SetSetting(byte task, byte function, byte[] value)
        {
            lock (stateLock)
            {
                settings[task.ToString("X2") + function.ToString("X2")] = value;
            }
        }

        string given(string name)
        {
            string value;
            return Given.TryGetValue(name, out value) ? value : "";
        }

        #region frames

        public static ushort Crc16(byte[] data, int offset, int len)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + len; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// An IDG reply: "ViVOtech2\0", command, status, length MSB LSB, data, CRC MSB first. In
        /// protocol 3 or 4 the sub-command stands before the status.
        /// </summary>
        public static byte[] IdgReply(byte command, byte status, byte[] data, char version = '2', byte subCommand = 0)
        {
            data = data ?? new byte[0];
            List<byte> frame = new List<byte>(Encoding.ASCII.GetBytes("ViVOtech" + version + "\0"));
            frame.Add(command);
            if (version != '2')
            {
                frame.Add(subCommand);
            }
            frame.Add(status);
            frame.Add((byte)(data.Length >> 8));
            frame.Add((byte)data.Length);
            frame.AddRange(data);
            ushort crc = Crc16(frame.ToArray(), 0, frame.Count);
            frame.Add((byte)(crc >> 8));
            frame.Add((byte)crc);
            return frame.ToArray();
        }

        /// <summary>
        /// An NGA frame: 02, length LSB MSB, body, LRC, SUM, 03.
        /// </summary>
        public static byte[] NgaFrame(byte[] body)
        {
            byte[] frame = new byte[body.Length + 6];
            frame[0] = 0x02;
            frame[1] = (byte)body.Length;
            frame[2] = (byte)(body.Length >> 8);
            body.CopyTo(frame, 3);
            foreach (byte b in body)
            {
                frame[body.Length + 3] ^= b;
                frame[body.Length + 4] += b;
            }
            frame[body.Length + 5] = 0x03;
            return frame;
        }

        /// <summary>
        /// A legacy frame: 02, data, 03, LRC (the XOR of all before it).
        /// </summary>
        static byte[] legacyFrame(byte[] data)
        {
            byte[] frame = concat(new byte[] { 0x02 }, data, new byte[] { 0x03, 0x00 });
            frame[frame.Length - 1] = frame.Take(frame.Length - 1).Aggregate((a, b) => (byte)(a ^ b));
            return frame;
        }

        static byte[] nak(ushort code)
        {
            return new byte[] { 0x15, (byte)(code >> 8), (byte)code };
        }

        static byte[] ack(params byte[][] parts)
        {
            return concat(new byte[] { 0x06 }, concat(parts));
        }

        static byte[] concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        static byte[] sub(byte[] data, int offset, int len)
        {
            byte[] result = new byte[len];
            Array.Copy(data, offset, result, 0, len);
            return result;
        }

        static byte[] ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        static byte[] hex(string text)
        {
            byte[] result = new byte[text.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Convert.ToByte(text.Substring(2 * i, 2), 16);
            }
            return result;
        }

        static string hex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// A BER-TLV item with a one-byte length.
        /// </summary>
        static byte[] tlv(string tag, byte[] value)
        {
            return concat(hex(tag), new byte[] { (byte)value.Length }, value);
        }

        /// <summary>
        /// The NUL-terminated texts at the start of data.
        /// </summary>
        static string[] cStrings(byte[] data)
        {
            return Encoding.ASCII.GetString(data).Split('\0');
        }

        #endregion

        #region commands

        /// <summary>
        /// Thrown by a command's handler to refuse it with an IDG status or NAK code.
        /// </summary>
        class Refused : Exception
        {
            public readonly ushort Code;

            public Refused(ushort code)
            {
                Code = code;
            }
        }

        /// <summary>
        /// Teaches an IDG command; the handler gives the reply data (status 00), or null for no
        /// reply, or throws Refused.
        /// </summary>
        void onIdg(byte command, byte subCommand, Func<byte[], byte[]> handler)
        {
            idgCommands[(command << 8) | subCommand] = handler;
        }

        /// <summary>
        /// Teaches the NGA commands whose body starts with prefix (hex); the handler gives the
        /// reply body, or null for no reply, or throws Refused.
        /// </summary>
        void onNga(string prefix, Func<byte[], byte[]> handler)
        {
            ngaCommands[prefix] = handler;
        }

        byte[] answerIdg(char version, byte command, byte subCommand, byte[] data)
        {
            lock (received)
            {
                received.Add(command.ToString("X2") + subCommand.ToString("X2") + hex(data));
            }
            Func<byte[], byte[]> handler;
            if (!idgCommands.TryGetValue((command << 8) | subCommand, out handler))
            {
                return IdgReply(command, StatusUnknownCommand, null, version, subCommand);
            }
            try
            {
                byte[] replyData;
                lock (stateLock)
                {
                    replyData = handler(data);
                }
                return replyData == null ? null : IdgReply(command, 0x00, replyData, version, subCommand);
            }
            catch (Refused refused)
            {
                return IdgReply(command, (byte)refused.Code, null, version, subCommand);
            }
            catch (Exception)
            {
                return IdgReply(command, StatusBadData, null, version, subCommand);
            }
        }

        /// <summary>
        /// The reply body to an NGA command body. Besides the taught commands, a setting is
        /// stored by TT 53 01 FF LL value and read back by TT 52 01 FF as 06 TT 01 FF LL value.
        /// </summary>
        byte[] answerNga(byte[] body)
        {
            string text = hex(body);
            lock (received)
            {
                received.Add(text);
            }
            string prefix = ngaCommands.Keys.Where(k => text.StartsWith(k)).OrderByDescending(k => k.Length).FirstOrDefault();
            try
            {
                lock (stateLock)
                {
                    if (prefix != null)
                    {
                        return ngaCommands[prefix](body);
                    }
                    if (body.Length >= 5 && body[1] == 0x53 && body[2] == 0x01 && body.Length == 5 + body[4])
                    {
                        settings[text.Substring(0, 2) + text.Substring(6, 2)] = sub(body, 5, body[4]);
                        return ack();
                    }
                    if (body.Length == 4 && body[1] == 0x52 && body[2] == 0x01)
                    {
                        byte[] value;
                        if (!settings.TryGetValue(text.Substring(0, 2) + text.Substring(6, 2), out value))
                        {
                            return nak(NakNoValue);
                        }
                        return ack(concat(new byte[] { body[0], 0x01, body[3], (byte)value.Length }, value));
                    }
                }
            }
            catch (Refused refused)
            {
                return nak(refused.Code);
            }
            catch (Exception)
            {
                return nak(NakBadData);
            }
            return nak(NakUnknownCommand);
        }

        /// <summary>
        /// Swipes the card given, if any, SwipeDelayMs after a start-swipe command: an IDG 02-40
        /// frame whose data is the attribute byte 00 and the track texts; the swipe stays in the
        /// buffer.
        /// </summary>
        void swipeLater()
        {
            later(SwipeDelayMs, () =>
            {
                if (cardGiven())
                {
                    swipeBuffered = true;
                    Send(IdgReply(0x02, 0x00, concat(new byte[] { 0x00 }, ascii(given("track1") + given("track2") + given("track3")))));
                }
            });
        }

        static void later(int ms, Action action)
        {
            Timer timer = null;
            timer = new Timer(o =>
            {
                timer.Dispose();
                action();
            }, null, ms, Timeout.Infinite);
        }

        #endregion

        #region connection

        void acceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                lock (clients)
                {
                    clients.Add(stream);
                }
                Thread reader = new Thread(() => readLoop(stream));
                reader.IsBackground = true;
                reader.Start();
            }
        }

        void readLoop(NetworkStream stream)
        {
            List<byte> buffer = new List<byte>();
            byte[] chunk = new byte[4096];
            try
            {
                int n;
                while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.AddRange(chunk.Take(n));
                    byte[] answer;
                    while ((answer = takeCommand(buffer)) != null)
                    {
                        if (!Mute && answer.Length > 0)
                        {
                            stream.Write(answer, 0, answer.Length);
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            lock (clients)
            {
                clients.Remove(stream);
            }
        }

        /// <summary>
        /// Takes one whole command off the buffer and gives the bytes to answer it with (empty for
        /// none); null while the command is incomplete. An IDG frame's CRC is accepted in either
        /// byte order.
        /// </summary>
        byte[] takeCommand(List<byte> buffer)
        {
            if (buffer.Count >= 14 && buffer[0] == 0x56)
            {
                int adj = (buffer[8] == '3' || buffer[8] == '4') ? 1 : 0;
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
                ushort crc = Crc16(frame, 0, total - 2);
                bool crcOk = (frame[total - 2] == (crc >> 8) && frame[total - 1] == (byte)crc) ||
                             (frame[total - 1] == (crc >> 8) && frame[total - 2] == (byte)crc);
                if (!crcOk)
                {
                    return new byte[0];
                }
                return answerIdg(ReplyVersion == '\0' ? (char)frame[8] : ReplyVersion, frame[10], frame[11], sub(frame, 14 + adj, total - 16 - adj)) ?? new byte[0];
            }
            if (buffer.Count >= 3 && buffer[0] == 0x02)
            {
                int total = buffer[1] + (buffer[2] << 8) + 6;
                // A legacy frame (02, data, 03, LRC: the XOR of the whole frame is 0) is answered
                // with one.
                if ((buffer.Count < total || buffer[total - 1] != 0x03) && buffer.Count >= 4 && buffer[buffer.Count - 2] == 0x03 && buffer.Aggregate((a, b) => (byte)(a ^ b)) == 0)
                {
                    byte[] body = buffer.GetRange(1, buffer.Count - 3).ToArray();
                    buffer.Clear();
                    byte[] legacyReply = answerNga(body);
                    return legacyReply == null ? new byte[0] : legacyFrame(legacyReply);
                }
                if (buffer.Count < total)
                {
                    return null;
                }
                byte[] frame = buffer.GetRange(0, total).ToArray();
                buffer.RemoveRange(0, total);
                byte[] reply = answerNga(sub(frame, 3, total - 6));
                return reply == null ? new byte[0] : NgaFrame(reply);
            }
            if (buffer.Count > 0 && buffer[0] != 0x56 && buffer[0] != 0x02)
            {
                buffer.Clear();
                return NgaFrame(nak(NakUnknownCommand));
            }
            return null;
        }

        #endregion
    }
}
