// Shared helpers of the SDK: hex and text conversions, IDG and NGA command frames, BER-TLV and notifications.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace IDTechSDK
{
    public static class Common
    {
        /// <summary>
        /// Hex text to bytes, upper or lower case, white space ignored. Null, empty or invalid
        /// text gives an empty array, never null.
        /// </summary>
        public static byte[] getByteArray(string hex)
        {
            if (hex == null)
            {
                return new byte[0];
            }
            StringBuilder sb = new StringBuilder();
            foreach (char c in hex)
            {
                if (!char.IsWhiteSpace(c))
                {
                    sb.Append(c);
                }
            }
            string s = sb.ToString();
            if (s.Length % 2 != 0)
            {
                return new byte[0];
            }
            byte[] result = new byte[s.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                int hi = Uri.IsHexDigit(s[2 * i]) ? Convert.ToInt32(s.Substring(2 * i, 1), 16) : -1;
                int lo = Uri.IsHexDigit(s[2 * i + 1]) ? Convert.ToInt32(s.Substring(2 * i + 1, 1), 16) : -1;
                if (hi < 0 || lo < 0)
                {
                    return new byte[0];
                }
                result[i] = (byte)((hi << 4) | lo);
            }
            return result;
        }

        /// <summary>
        /// Bytes to upper-case hex text without separators; null gives "".
        /// </summary>
        public static string getHexStringFromBytes(byte[] data)
        {
            if (data == null)
            {
                return "";
            }
            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// len bytes from offset as one character each.
        /// </summary>
        public static string byteToString(byte[] data, int offset, int len)
        {
            char[] c = new char[len];
            for (int i = 0; i < len; i++)
            {
                c[i] = (char)data[offset + i];
            }
            return new string(c);
        }

        /// <summary>
        /// One byte per character, embedded NULs kept.
        /// </summary>
        public static byte[] EncodeStringToBytes(string s)
        {
            byte[] result = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                result[i] = (byte)s[i];
            }
            return result;
        }

        /// <summary>
        /// Keeps the printable ASCII characters of a text, dropping NULs and control characters.
        /// </summary>
        public static string filterString(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (c >= 0x20 && c < 0x7F)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 23 gives 0x23.
        /// </summary>
        public static byte DecToBcd(int value)
        {
            return (byte)(((value / 10) << 4) | (value % 10));
        }

        /// <summary>
        /// How many bytes a BER length field needs for this value.
        /// </summary>
        public static int getDataLength(int value)
        {
            return value < 0x80 ? 1 : value < 0x100 ? 2 : 3;
        }

        /// <summary>
        /// A timeout in seconds as 2 bytes little endian in hex text: 30 gives "1E00".
        /// </summary>
        public static string getTimeout(int seconds)
        {
            return getHexStringFromBytes(new byte[] { (byte)(seconds & 0xFF), (byte)((seconds >> 8) & 0xFF) });
        }

        public static void pause(int ms)
        {
            Thread.Sleep(ms);
        }

        /// <summary>
        /// CRC-16/CCITT: polynomial 0x1021, initial value 0xFFFF, no reflection, no final XOR.
        /// </summary>
        public static ushort crc16(byte[] data, int offset, int len)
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

        static byte[] idgFrame(byte version, byte[] head, byte[] data)
        {
            if (data == null)
            {
                data = new byte[0];
            }
            byte[] frame = new byte[10 + head.Length + 2 + data.Length + 2];
            Array.Copy(Encoding.ASCII.GetBytes("ViVOtech"), frame, 8);
            frame[8] = version;
            Array.Copy(head, 0, frame, 10, head.Length);
            int pos = 10 + head.Length;
            frame[pos++] = (byte)(data.Length >> 8);
            frame[pos++] = (byte)(data.Length & 0xFF);
            Array.Copy(data, 0, frame, pos, data.Length);
            ushort crc = crc16(frame, 0, frame.Length - 2);
            frame[frame.Length - 2] = (byte)(crc >> 8);
            frame[frame.Length - 1] = (byte)(crc & 0xFF);
            return frame;
        }

        /// <summary>
        /// IDG protocol-2 command: "ViVOtech2\0", command, sub-command, length MSB LSB, data, CRC
        /// (MSB first).
        /// </summary>
        public static byte[] grsiP2Command(byte command, byte subCommand, byte[] data = null)
        {
            return idgFrame((byte)'2', new byte[] { command, subCommand }, data);
        }

        /// <summary>
        /// IDG protocol-3 command: as protocol 2 with '3' at byte 8 and one reserved byte after the
        /// sub-command, which is why its replies carry every field one byte later.
        /// </summary>
        public static byte[] grsiP3Command(byte command, byte subCommand, byte[] data = null)
        {
            return idgFrame((byte)'3', new byte[] { command, subCommand, 0x00 }, data);
        }

        /// <summary>
        /// IDG protocol-4 command: the protocol-3 layout with '4' at byte 8.
        /// </summary>
        public static byte[] grsiP4Command(byte command, byte subCommand, byte[] data = null)
        {
            return idgFrame((byte)'4', new byte[] { command, subCommand, 0x00 }, data);
        }

        /// <summary>
        /// NGA frame: 02, length LSB MSB, body, LRC (XOR of the body), SUM (8-bit sum), 03.
        /// </summary>
        public static byte[] makeCommand(byte[] body)
        {
            byte[] frame = new byte[body.Length + 6];
            frame[0] = 0x02;
            frame[1] = (byte)(body.Length & 0xFF);
            frame[2] = (byte)(body.Length >> 8);
            Array.Copy(body, 0, frame, 3, body.Length);
            byte lrc = 0;
            byte sum = 0;
            foreach (byte b in body)
            {
                lrc ^= b;
                sum += b;
            }
            frame[body.Length + 3] = lrc;
            frame[body.Length + 4] = sum;
            frame[body.Length + 5] = 0x03;
            return frame;
        }

        public static string makeCommand(string hexBody)
        {
            return getHexStringFromBytes(makeCommand(getByteArray(hexBody)));
        }

        /// <summary>
        /// Legacy frame: 02, data, 03, LRC (XOR of everything before it, STX and ETX included).
        /// </summary>
        public static string makeCommandITP(string hexBody)
        {
            byte[] body = getByteArray(hexBody);
            byte[] frame = new byte[body.Length + 3];
            frame[0] = 0x02;
            Array.Copy(body, 0, frame, 1, body.Length);
            frame[body.Length + 1] = 0x03;
            byte lrc = 0;
            for (int i = 0; i < frame.Length - 1; i++)
            {
                lrc ^= frame[i];
            }
            frame[frame.Length - 1] = lrc;
            return getHexStringFromBytes(frame);
        }

        /// <summary>
        /// The error of an IDG reply with a non-zero status: 0x0300 + the status byte, whatever
        /// the frame type at byte 9.
        /// </summary>
        public static RETURN_CODE getIDGError(byte frameType, byte status)
        {
            return (RETURN_CODE)(0x0300 + status);
        }

        /// <summary>
        /// An unsolicited notification is an IDG frame with command E0; its first data byte is the
        /// event: 01 swipe, 02 card inserted, 03 card removed, 04 card detected.
        /// </summary>
        public static bool checkNotification(byte[] data, ref EVENT_NOTIFICATION_Types ev)
        {
            if (data == null || data.Length < 15 || data[0] != 0x56 || data[10] != 0xE0)
            {
                return false;
            }
            switch (data[14])
            {
                case 0x01:
                    ev = EVENT_NOTIFICATION_Types.Event_Notification_Swipe_Card;
                    break;
                case 0x02:
                    ev = EVENT_NOTIFICATION_Types.Event_Notification_Insert_Card;
                    break;
                case 0x03:
                    ev = EVENT_NOTIFICATION_Types.Event_Notification_Card_Removed;
                    break;
                default:
                    ev = EVENT_NOTIFICATION_Types.CARD_DETECTION;
                    break;
            }
            return true;
        }

        /// <summary>
        /// BER-TLV encoding of hex tags and values, in the dictionary's order.
        /// </summary>
        public static byte[] encodeTags(Dictionary<string, string> tags)
        {
            List<byte> result = new List<byte>();
            foreach (KeyValuePair<string, string> pair in tags)
            {
                byte[] value = getByteArray(pair.Value);
                result.AddRange(getByteArray(pair.Key));
                if (value.Length < 0x80)
                {
                    result.Add((byte)value.Length);
                }
                else if (value.Length < 0x100)
                {
                    result.Add(0x81);
                    result.Add((byte)value.Length);
                }
                else
                {
                    result.Add(0x82);
                    result.Add((byte)(value.Length >> 8));
                    result.Add((byte)(value.Length & 0xFF));
                }
                result.AddRange(value);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Parses BER-TLV into upper-case hex tag and value texts. Null or empty input gives an
        /// empty dictionary; a repeated tag keeps its last value.
        /// </summary>
        public static Dictionary<string, string> processTLVUnencrypted(byte[] tlv, bool flag)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> item in processTLVList(tlv))
            {
                result[item.Key] = item.Value;
            }
            return result;
        }

        /// <summary>
        /// Splits a TLV stream into groups, each starting at tag FFE4; every group is a dictionary
        /// under "unencrypted" that holds FFE4 too.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>>[] processTLVByFFE4(byte[] tlv)
        {
            List<Dictionary<string, Dictionary<string, string>>> groups = new List<Dictionary<string, Dictionary<string, string>>>();
            Dictionary<string, string> current = null;
            foreach (KeyValuePair<string, string> item in processTLVList(tlv))
            {
                if (item.Key == "FFE4" || current == null)
                {
                    current = new Dictionary<string, string>();
                    Dictionary<string, Dictionary<string, string>> group = new Dictionary<string, Dictionary<string, string>>();
                    group.Add("unencrypted", current);
                    groups.Add(group);
                }
                current[item.Key] = item.Value;
            }
            return groups.ToArray();
        }

        /// <summary>
        /// The tag and value of each BER-TLV item in order (multi-byte tags, 1 to 3 byte lengths);
        /// a truncated item ends the list.
        /// </summary>
        static List<KeyValuePair<string, string>> processTLVList(byte[] tlv)
        {
            List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();
            int pos = 0;
            while (tlv != null && pos < tlv.Length)
            {
                int tagStart = pos;
                if ((tlv[pos++] & 0x1F) == 0x1F)
                {
                    // The readers' own tags FFE0 to FFFF are two bytes long, but for FFEE and FFEF,
                    // which go on like DFEE and DFEF.
                    while (pos < tlv.Length && (tlv[pos] & 0x80) == 0x80 &&
                           !(pos == tagStart + 1 && tlv[tagStart] == 0xFF && tlv[pos] >= 0xE0 && tlv[pos] != 0xEE && tlv[pos] != 0xEF))
                    {
                        pos++;
                    }
                    pos++;
                }
                if (pos >= tlv.Length)
                {
                    break;
                }
                string tag = getHexStringFromBytes(SubArray(tlv, tagStart, pos - tagStart));
                int len = tlv[pos++];
                if (len > 0x80)
                {
                    int count = len & 0x7F;
                    len = 0;
                    for (int i = 0; i < count && pos < tlv.Length; i++)
                    {
                        len = (len << 8) | tlv[pos++];
                    }
                }
                if (pos + len > tlv.Length)
                {
                    break;
                }
                items.Add(new KeyValuePair<string, string>(tag, getHexStringFromBytes(SubArray(tlv, pos, len))));
                pos += len;
            }
            return items;
        }

        /// <summary>
        /// Puts a copy of the TLV stream of a transaction result into the card's unencrypted tags.
        /// </summary>
        public static void processTLVStream(byte[] tlv, ref IDTTransactionData data, bool flag)
        {
            data.emv_unencryptedTags = (byte[])tlv.Clone();
        }

        /// <summary>
        /// Tags of older firmware would be renumbered here; the readers served emit current tags,
        /// so the stream stays as it is.
        /// </summary>
        public static void updateTags_Old_To_New(ref byte[] tlv)
        {
        }

        /// <summary>
        /// Parses an enhanced encrypted MSR frame (02 LenL LenH CardEncodeType TrackStatus T1len
        /// T2len T3len ClearMaskStatus EncHashStatus data LRC SUM 03) into card. With skipToFrame
        /// the data may start with an ACK or other bytes before the STX.
        /// </summary>
        public static void parserEnhancedEncryptionMSRFormat(IDTTransactionData card, byte[] data, bool skipToFrame)
        {
            int start = skipToFrame ? Array.IndexOf(data, (byte)0x02) : 0;
            if (start < 0 || data.Length - start < 10)
            {
                return;
            }
            // The card encode type stands in for the attribute byte that leads a UniPay swipe, so
            // the UniPay parser reads the same layout.
            byte[] attributed = new byte[data.Length - start + 1];
            attributed[0] = data[start + 3];
            Array.Copy(data, start, attributed, 1, data.Length - start);
            new IDTech_parse().parserEnhancedMSRFormat(card, attributed);
        }

        public static byte[] SubArray(byte[] data, int offset, int len)
        {
            byte[] result = new byte[len];
            Array.Copy(data, offset, result, 0, len);
            return result;
        }
    }
}
