// Stand-in for an ID TECH card reader (a device, not rebuilt): a TCP server on 127.0.0.1 that answers IDG and NGA frames from its own state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ReaderStandIn
{
    public class ReaderStandIn : IDisposable
    {
        /// <summary>
        /// NAK codes (15 E1 E2) and IDG statuses of refused commands.
        /// </summary>
        public const ushort NakUnknownCommand = 0xF201;
        public const ushort NakNoValue = 0xF202;
        public const byte StatusUnknownCommand = 0x04;

        public string SerialNumber = "";
        public string Track1 = "";
        public string Track2 = "";
        public string Track3 = "";

        /// <summary>
        /// While set, the reader answers nothing, as a reader that has hung.
        /// </summary>
        public volatile bool Mute;

        /// <summary>
        /// How long after a start-swipe command the card is swiped.
        /// </summary>
        public int SwipeDelayMs = 1000;

        readonly TcpListener listener;
        readonly List<NetworkStream> clients = new List<NetworkStream>();
        readonly Dictionary<string, byte[]> settings = new Dictionary<string, byte[]>();
        readonly object stateLock = new object();
        readonly Dictionary<int, Func<byte[], byte[]>> idgCommands = new Dictionary<int, Func<byte[], byte[]>>();

        public ReaderStandIn(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            idgCommands[0x1801] = data => new byte[0];
            idgCommands[0x1201] = data => Encoding.ASCII.GetBytes(SerialNumber);
            idgCommands[0x0240] = data => { swipeLater(); return null; };
            Thread accept = new Thread(acceptLoop);
            accept.IsBackground = true;
            accept.Start();
        }

        public readonly int Port;

        public string Address
        {
            get { return "127.0.0.1:" + Port; }
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: ReaderStandIn.exe PORT [--serial S] [--track1 T] [--track2 T] [--track3 T]");
                return;
            }
            ReaderStandIn reader = new ReaderStandIn(int.Parse(args[0]));
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--serial": reader.SerialNumber = args[i + 1]; break;
                    case "--track1": reader.Track1 = args[i + 1]; break;
                    case "--track2": reader.Track2 = args[i + 1]; break;
                    case "--track3": reader.Track3 = args[i + 1]; break;
                }
            }
            Console.WriteLine("Reader stand-in listening on " + reader.Address);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Stop();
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
        /// An IDG protocol-2 reply: "ViVOtech2\0", command, status, length MSB LSB, data, CRC MSB
        /// first.
        /// </summary>
        public static byte[] IdgReply(byte command, byte status, byte[] data)
        {
            data = data ?? new byte[0];
            byte[] frame = new byte[16 + data.Length];
            Encoding.ASCII.GetBytes("ViVOtech2").CopyTo(frame, 0);
            frame[10] = command;
            frame[11] = status;
            frame[12] = (byte)(data.Length >> 8);
            frame[13] = (byte)data.Length;
            data.CopyTo(frame, 14);
            ushort crc = Crc16(frame, 0, frame.Length - 2);
            frame[frame.Length - 2] = (byte)(crc >> 8);
            frame[frame.Length - 1] = (byte)crc;
            return frame;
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

        static byte[] nak(ushort code)
        {
            return new byte[] { 0x15, (byte)(code >> 8), (byte)code };
        }

        static byte[] concat(params byte[][] parts)
        {
            List<byte> all = new List<byte>();
            foreach (byte[] part in parts)
            {
                all.AddRange(part);
            }
            return all.ToArray();
        }

        static byte[] sub(byte[] data, int offset, int len)
        {
            byte[] result = new byte[len];
            Array.Copy(data, offset, result, 0, len);
            return result;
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
                    for (int i = 0; i < n; i++)
                    {
                        buffer.Add(chunk[i]);
                    }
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
        /// none); null while the command is incomplete.
        /// </summary>
        byte[] takeCommand(List<byte> buffer)
        {
            if (buffer.Count >= 14 && buffer[0] == 0x56)
            {
                int adj = buffer[8] == 0x33 ? 1 : 0;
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
                byte[] reply = answerIdg(frame[10], frame[11], sub(frame, 14 + adj, total - 16 - adj));
                return reply ?? new byte[0];
            }
            if (buffer.Count >= 3 && buffer[0] == 0x02)
            {
                int total = buffer[1] + (buffer[2] << 8) + 6;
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

        #region commands

        /// <summary>
        /// The reply frame to an IDG command, or null for none.
        /// </summary>
        byte[] answerIdg(byte command, byte subCommand, byte[] data)
        {
            Func<byte[], byte[]> handler;
            if (!idgCommands.TryGetValue((command << 8) | subCommand, out handler))
            {
                return IdgReply(command, StatusUnknownCommand, null);
            }
            byte[] replyData = handler(data);
            return replyData == null ? null : IdgReply(command, 0x00, replyData);
        }

        /// <summary>
        /// The reply body to an NGA command body: a setting is stored by TT 53 01 FF LL value and
        /// read back by TT 52 01 FF as 06 TT 01 FF LL value.
        /// </summary>
        byte[] answerNga(byte[] body)
        {
            if (body.Length >= 5 && body[1] == 0x53 && body[2] == 0x01 && body.Length >= 5 + body[4])
            {
                lock (stateLock)
                {
                    settings[body[0].ToString("X2") + body[3].ToString("X2")] = sub(body, 5, body[4]);
                }
                return new byte[] { 0x06 };
            }
            if (body.Length == 4 && body[1] == 0x52 && body[2] == 0x01)
            {
                byte[] value;
                lock (stateLock)
                {
                    if (!settings.TryGetValue(body[0].ToString("X2") + body[3].ToString("X2"), out value))
                    {
                        return nak(NakNoValue);
                    }
                }
                return concat(new byte[] { 0x06, body[0], 0x01, body[3], (byte)value.Length }, value);
            }
            return nak(NakUnknownCommand);
        }

        /// <summary>
        /// Swipes the card SwipeDelayMs after a start-swipe command: an IDG 02-40 frame whose data
        /// is the attribute byte 00 and the track texts.
        /// </summary>
        void swipeLater()
        {
            Timer timer = null;
            timer = new Timer(o =>
            {
                Send(IdgReply(0x02, 0x00, concat(new byte[] { 0x00 }, Encoding.ASCII.GetBytes(Track1 + Track2 + Track3))));
                timer.Dispose();
            }, null, SwipeDelayMs, Timeout.Infinite);
        }

        #endregion
    }
}
