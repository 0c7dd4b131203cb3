// The stand-in reader's VP8800 device commands: identity, status, files and keys, all answered from its state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ReaderStandIn
{
    public partial class ReaderStandIn
    {
        /// <summary>
        /// Whether a chip card sits in the contact slot.
        /// </summary>
        public volatile bool CardSeated;

        /// <summary>
        /// Files on the reader by full name, and its directories.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        readonly HashSet<string> directories = new HashSet<string>();
        readonly Dictionary<string, List<byte>> transfers = new Dictionary<string, List<byte>>();

        /// <summary>
        /// Keys loaded: key index, slot (little endian) and status, 4 bytes each; the command
        /// line gives them as "--keys 05100001,…".
        /// </summary>
        public readonly List<byte[]> Keys = new List<byte[]>();

        partial void teachVP8800()
        {
            Func<byte[], byte[]> ok = data => new byte[0];
            // LEDs, indicators, buzzer, user interface, low power, calibration, self-check time
            // and the secure-task frames only change what the reader shows or does next.
            foreach (int command in new[] { 0x0A02, 0x0102, 0xF0FE, 0xF0FB, 0xF0FA, 0xF0FF, 0xF0F6, 0xF0F7, 0xF004, 0x8601, 0x2507, 0x1200, 0x9007 })
            {
                onIdg((byte)(command >> 8), (byte)command, ok);
            }
            onIdg(0x77, 0x05, data => { later(100, dropClients); return new byte[0]; });
            onIdg(0x09, 0x01, data => concat(hex("DF6003"), hex(given("productType"))));
            onIdg(0x09, 0x02, data => concat(hex("DF6102"), hex(given("processorType"))));
            onIdg(0x09, 0x14, data => ascii(given("hardware")));
            onIdg(0x09, 0x20, data => ascii(given("module")));
            onIdg(0x29, 0x17, data => hex(given("uid")));
            onIdg(0x29, 0x04, data => hex(given("bootloader")));
            onIdg(0x83, 0x50, data => BitConverter.GetBytes(ushort.Parse(given("light"))));
            onIdg(0x03, 0x0E, data => hex(given("drl" + data[0])));
            onIdg(0x03, 0x10, data => hex(given("cashRisk")));
            onIdg(0xC7, 0x39, data => tlv("DFEF04", new byte[] { (byte)(Convert.ToByte(given("msrSecure"), 16) & data[4]) }));
            onIdg(0x04, 0x00, ok);
            onIdg(0x01, 0x01, ok);
            teachFiles();
            teachKeys();

            onNga("784631", body => ack(hex("7846310600"), new byte[] { (byte)(CardSeated ? 0x01 : 0x00), 0, 0, 0, 0, 0 }));
            onNga("784630", body => ack(ascii("0" + given("battery"))));
            onNga("75460101", body => ack());
            onNga("75460102", body => ack());
            onNga("75460103", body => ack());
            onNga("78467201", body => ack());
            onNga("784671", body => ack());
            onNga("78460A", body => ack(hex("78460A"), tlv("9F1E", ascii(given("serial"))), tlv("DF10", ascii(given("firmware"))), tlv("DF11", ascii(given("model")))));
            onNga("724624", body => ack(new byte[] { (byte)(CardSeated ? 0x03 : 0x00) }));
            // The serial number; a trailing CRC-16 of the command is its MAC and must match.
            onNga("784602", body =>
            {
                if (body.Length == 5 && Crc16(body, 0, 3) != (body[3] << 8 | body[4]))
                {
                    throw new Refused(NakBadData);
                }
                return ack(ascii(given("serial")));
            });
            DateTime now = DateTime.Now;
            SetSetting(0x78, 0x50, new[] { now.Year % 100, now.Month, now.Day, now.Hour, now.Minute, now.Second }.Select(v => (byte)(v / 10 * 16 + v % 10)).ToArray());
        }

        /// <summary>
        /// 83-25 creates a directory, 83-26 deletes one, 83-1F deletes a file, 83-22 lists a
        /// directory, 83-23 tells free and used space out of the "capacity" given, 83-24 takes a
        /// file in blocks (name, total length and flag, each NUL-terminated, then data; flag 3
        /// single block, 2 first, 0 middle, 1 last).
        /// </summary>
        void teachFiles()
        {
            onIdg(0x83, 0x25, data => { directories.Add(cStrings(data)[0]); return new byte[0]; });
            onIdg(0x83, 0x26, data =>
            {
                string name = cStrings(data)[0];
                if (!directories.Remove(name))
                {
                    throw new Refused(StatusNotFound);
                }
                foreach (string file in Files.Keys.Where(f => f.StartsWith(name + "/")).ToList())
                {
                    Files.Remove(file);
                }
                return new byte[0];
            });
            onIdg(0x83, 0x1F, data =>
            {
                if (!Files.Remove(cStrings(data)[0]))
                {
                    throw new Refused(StatusNotFound);
                }
                return new byte[0];
            });
            onIdg(0x83, 0x22, data =>
            {
                string[] args = cStrings(data);
                string dir = args[1].Length == 0 ? "" : args[1] + "/";
                IEnumerable<string> names = Files.Keys.Concat(directories).Where(n => n.StartsWith(dir) && n != dir)
                    .Where(n => args[0] == "10" || !n.Substring(dir.Length).Contains("/"));
                return ascii(string.Join("\n", names.OrderBy(n => n).Select(n => Files.ContainsKey(n) ? n + " " + Files[n].Length : n + "/")));
            });
            onIdg(0x83, 0x23, data =>
            {
                int used = Files.Values.Sum(f => f.Length);
                return ascii((int.Parse(given("capacity")) - used) + "\0" + used + "\0");
            });
            onIdg(0x83, 0x24, data =>
            {
                string[] header = cStrings(data);
                string name = header[0];
                int start = header[0].Length + header[1].Length + header[2].Length + 3;
                if (header[2] == "3" || header[2] == "2")
                {
                    transfers[name] = new List<byte>();
                }
                if (!transfers.ContainsKey(name))
                {
                    throw new Refused(StatusBadData);
                }
                transfers[name].AddRange(sub(data, start, data.Length - start));
                if (header[2] == "3" || header[2] == "1")
                {
                    byte[] file = transfers[name].ToArray();
                    transfers.Remove(name);
                    if (file.Length != int.Parse(header[1]))
                    {
                        throw new Refused(StatusBadData);
                    }
                    Files[name] = file;
                }
                return new byte[0];
            });
        }

        /// <summary>
        /// Key status in the old (78 46 0B: one byte for each key index 2 to 7) and the new
        /// (78 46 25) format; the device certificate (IDG 92-00, NGA 76 32, which a reader
        /// without one refuses); setting keys (92-03, 76 33), whose first field names the key
        /// index and slot; and key verification (92-04, 76 34), which signs the host's nonce
        /// with a nonce of the reader; 92-04 takes the nonce behind its 2-byte length (VP8800)
        /// or alone (NEO2), and refuses to sign none.
        /// </summary>
        void teachKeys()
        {
            onNga("78460B", body => ack(Enumerable.Range(2, 6).Select(i => (byte)(Keys.Any(k => k[0] == i && k[3] == 1) ? 1 : 0)).ToArray()));
            onNga("784625", body => ack(new byte[] { (byte)Keys.Count, 0x00 }, Keys.SelectMany(k => k).ToArray()));
            onIdg(0x92, 0x00, data => hex(given("cert")));
            onNga("7632", body =>
            {
                byte[] cert = hex(given("cert"));
                if (cert.Length == 0)
                {
                    throw new Refused(NakNoValue);
                }
                return ack(hex("763200"), BitConverter.GetBytes((ushort)cert.Length), cert);
            });
            onIdg(0x92, 0x03, data => { setKey(fields(data, 6)); return new byte[0]; });
            onNga("7633", body => { setKey(fields(sub(body, 2, body.Length - 2), 6)); return ack(); });
            onIdg(0x92, 0x04, data =>
            {
                byte[] hostNonce = data.Length >= 2 && (data[0] << 8 | data[1]) == data.Length - 2 ? sub(data, 2, data.Length - 2) : data;
                if (hostNonce.Length == 0)
                {
                    throw new Refused(StatusBadData);
                }
                return verification(hostNonce);
            });
            onNga("7634", body => ack(verification(fields(sub(body, 2, body.Length - 2), 1)[0])));
        }

        /// <summary>
        /// count fields, each behind a 2-byte big-endian length.
        /// </summary>
        static byte[][] fields(byte[] data, int count)
        {
            byte[][] result = new byte[count][];
            int pos = 0;
            for (int i = 0; i < count; i++)
            {
                int len = (data[pos] << 8) + data[pos + 1];
                result[i] = sub(data, pos + 2, len);
                pos += 2 + len;
            }
            return result;
        }

        void setKey(byte[][] keyFields)
        {
            byte[] name = keyFields[0];
            Keys.RemoveAll(k => k[0] == name[0]);
            Keys.Add(new byte[] { name[0], name.Length > 2 ? name[2] : (byte)0x00, name.Length > 2 ? name[1] : (byte)0x00, 0x01 });
        }

        byte[] verification(byte[] hostNonce)
        {
            byte[] asn = hex(given("asn"));
            byte[] readerNonce;
            byte[] signature;
            using (SHA256 sha = SHA256.Create())
            {
                readerNonce = sha.ComputeHash(hostNonce).Take(8).ToArray();
                signature = sha.ComputeHash(concat(asn, hostNonce, readerNonce));
            }
            return concat(lengthBE(asn), asn, lengthBE(readerNonce), readerNonce, lengthBE(signature), signature);
        }

        static byte[] lengthBE(byte[] field)
        {
            return new byte[] { (byte)(field.Length >> 8), (byte)field.Length };
        }
    }
}
