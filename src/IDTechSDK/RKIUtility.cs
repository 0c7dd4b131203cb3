// Builds the commands of a remote key injection and reads the reader's answers to them.
using System;
using System.Text;

namespace IDTechSDK
{
    public class RKIUtility
    {
        public class RKI
        {
            /// <summary>
            /// An NGA command body: task ID, command ID, then each input (hex text) in order.
            /// </summary>
            public bool createCommandString(string[] input, string taskId, string cmdId, ref string cmd)
            {
                StringBuilder sb = new StringBuilder(hexByte(taskId) + hexByte(cmdId));
                foreach (string item in input)
                {
                    if (Common.getByteArray(item).Length != item.Length / 2)
                    {
                        return false;
                    }
                    sb.Append(item);
                }
                cmd = sb.ToString();
                return true;
            }

            /// <summary>
            /// The data of IDG 92-03: each of the six fields as a 2-byte big-endian length and its
            /// bytes.
            /// </summary>
            public bool cmdStringSetKeyIDG(string kn, string ap, string kb, string ka, string nonce, string sc, ref string cmd, ref string log)
            {
                string data = lengthPrefixed(kn, ap, kb, ka, nonce, sc);
                if (data == null)
                {
                    log = "Set Keys: a key field is not hex.\r\n";
                    return false;
                }
                cmd = data;
                log = "Set Keys command: " + cmd + "\r\n";
                return true;
            }

            /// <summary>
            /// The complete NGA frame of the set-keys command 76 33 with the same fields.
            /// </summary>
            public bool cmdStringSetKey(string kn, string ap, string kb, string ka, string nonce, string sc, ref string cmd)
            {
                string data = lengthPrefixed(kn, ap, kb, ka, nonce, sc);
                if (data == null)
                {
                    return false;
                }
                cmd = Common.makeCommand("7633" + data);
                return true;
            }

            /// <summary>
            /// True when the NGA frame answering set-keys carries an ACK.
            /// </summary>
            public bool parseSetKeys(byte[] response)
            {
                return response != null && response.Length > 3 && response[0] == 0x02 && response[3] == 0x06;
            }

            public bool cmdStringKeyVerificationIDG(string nonce, ref string cmd, ref string log)
            {
                string data = lengthPrefixed(nonce);
                if (data == null)
                {
                    log = "Key Verification: the nonce is not hex.\r\n";
                    return false;
                }
                cmd = data;
                log = "Key Verification command: " + cmd + "\r\n";
                return true;
            }

            /// <summary>
            /// The complete NGA frame of the key-verification command 76 34 with the nonce.
            /// </summary>
            public bool cmdStringKeyVerification(string nonce, ref string cmd)
            {
                string data = lengthPrefixed(nonce);
                if (data == null)
                {
                    return false;
                }
                cmd = Common.makeCommand("7634" + data);
                return true;
            }

            /// <summary>
            /// Reads ASN.1, device nonce and signature, each behind a 2-byte big-endian length,
            /// from the data of an NGA frame that carries an ACK.
            /// </summary>
            public bool parseKeyVerification(byte[] response, ref byte[] asn, ref byte[] nonceDevice, ref byte[] signature)
            {
                if (!parseSetKeys(response))
                {
                    return false;
                }
                int pos = 4;
                byte[][] fields = new byte[3][];
                for (int i = 0; i < fields.Length; i++)
                {
                    if (pos + 2 > response.Length)
                    {
                        return false;
                    }
                    int len = (response[pos] << 8) + response[pos + 1];
                    if (pos + 2 + len > response.Length)
                    {
                        return false;
                    }
                    fields[i] = Common.SubArray(response, pos + 2, len);
                    pos += 2 + len;
                }
                asn = fields[0];
                nonceDevice = fields[1];
                signature = fields[2];
                return asn.Length > 0;
            }

            static string hexByte(string id)
            {
                return id.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? id.Substring(2) : id;
            }

            static string lengthPrefixed(params string[] fields)
            {
                StringBuilder sb = new StringBuilder();
                foreach (string field in fields)
                {
                    byte[] bytes = Common.getByteArray(field);
                    if (field == null || bytes.Length * 2 != field.Length)
                    {
                        return null;
                    }
                    sb.Append(bytes.Length.ToString("X4"));
                    sb.Append(field);
                }
                return sb.ToString();
            }
        }
    }
}
