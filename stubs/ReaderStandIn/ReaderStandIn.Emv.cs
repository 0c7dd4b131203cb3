// The stand-in reader's contact EMV: configuration (terminal data, AIDs, CA keys, revocation and exception lists), the transaction log and a transaction built from the card it was given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ReaderStandIn
{
    public partial class ReaderStandIn
    {
        byte[] terminalData;
        readonly Dictionary<string, byte[]> applications = new Dictionary<string, byte[]>();
        readonly Dictionary<string, byte[]> caKeys = new Dictionary<string, byte[]>();
        readonly List<byte[]> revocations = new List<byte[]>();
        readonly List<byte[]> exceptions = new List<byte[]>();
        readonly List<byte[]> transactionLog = new List<byte[]>();
        readonly List<string> amountLog = new List<string>();
        string terminalID;
        byte majorConfiguration;
        int listVersion;

        /// <summary>
        /// The tags of the transaction under way (the card's, the start command's and those the
        /// later steps add); null when none runs.
        /// </summary>
        Dictionary<string, byte[]> transaction;
        Dictionary<string, byte[]> lastTransaction = new Dictionary<string, byte[]>();
        readonly Queue<string> prompts = new Queue<string>();

        partial void teachEmv()
        {
            onIdg(0x29, 0x06, data => ascii(given("kernel")));
            onIdg(0x29, 0x08, data => checkValue(ascii(given("kernel"))));
            onIdg(0x29, 0x09, data => checkValue(concat(terminalData ?? new byte[0], concat(applications.Values.ToArray()), concat(caKeys.Values.ToArray()))));
            teachEmvConfiguration();
            teachEmvLists();
            teachEmvTransaction();
        }

        /// <summary>
        /// The first two bytes of the SHA-256 of data.
        /// </summary>
        static byte[] checkValue(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(data).Take(2).ToArray();
            }
        }

        void teachEmvConfiguration()
        {
            // Terminal data: 60-06 sets (TagCounterL TagCounterH TLV), 60-04 gives it back the
            // same way, 60-05 removes it; status 60 when there is none.
            onIdg(0x60, 0x06, data => { terminalData = sub(data, 2, data.Length - 2); listVersion++; return new byte[0]; });
            onIdg(0x60, 0x04, data => concat(BitConverter.GetBytes((ushort)parseTlv(noTerminalData()).Count), terminalData));
            onIdg(0x60, 0x05, data => { noTerminalData(); terminalData = null; return new byte[0]; });

            // Applications by AID (9F06): 04-02 sets, 03-04 gives one back, 04-04 removes one,
            // 03-05 lists them, each behind its group number FFE4 and DFEE2D.
            onIdg(0x04, 0x02, data => { applications[hex(tlvValue(data, "9F06"))] = data; return new byte[0]; });
            onIdg(0x03, 0x04, data => storedOrRefused(applications, hex(tlvValue(data, "9F06"))));
            onIdg(0x04, 0x04, data => { removeOrRefuse(applications, hex(tlvValue(data, "9F06"))); return new byte[0]; });
            onIdg(0x03, 0x05, data => concat(applications.Values.Select((app, i) => concat(tlv("FFE4", new[] { (byte)(i + 1) }), tlv("DFEE2D", new[] { (byte)(i + 1) }), app)).ToArray()));
            onNga("724601040000", body => { applications.Clear(); return ack(); });

            // CA public keys by RID and index: D0-23 sets (02 RID idx key), D0-21 gives the key
            // back, D0-24 removes one, D0-25 all, D0-26 lists the RIDs, D0-27 a RID's indexes.
            onIdg(0xD0, 0x23, data => { caKeys[hex(sub(data, 1, 6))] = sub(data, 7, data.Length - 7); return new byte[0]; });
            onIdg(0xD0, 0x21, data => storedOrRefused(caKeys, hex(sub(data, 1, 6))));
            onIdg(0xD0, 0x24, data => { removeOrRefuse(caKeys, hex(sub(data, 1, 6))); return new byte[0]; });
            onIdg(0xD0, 0x25, data => { caKeys.Clear(); return new byte[0]; });
            onIdg(0xD0, 0x26, data => concat(caKeys.Keys.Select(k => k.Substring(0, 10)).Distinct().Select(hex).ToArray()));
            onIdg(0xD0, 0x27, data => concat(sub(data, 1, 5), caKeys.Keys.Where(k => k.StartsWith(hex(sub(data, 1, 5)))).Select(k => hex(k.Substring(10))).SelectMany(b => b).ToArray()));

            // Terminal ID and major configuration: NGA 72 46 87 / 72 46 88, 03 sets and 01 gets;
            // the reply to a get echoes the command, then the value.
            onNga("72468703", body => { terminalID = Encoding.ASCII.GetString(body, 6, body.Length - 6); return ack(); });
            onNga("724687010000", body => ack(sub(body, 0, 6), BitConverter.GetBytes((ushort)(terminalID ?? "").Length), ascii(terminalID ?? "")));
            onNga("72468803", body => { majorConfiguration = body[body.Length - 1]; return ack(); });
            onNga("724688010000", body => ack(sub(body, 0, 6), new[] { majorConfiguration }));
        }

        byte[] noTerminalData()
        {
            if (terminalData == null)
            {
                throw new Refused(0x60);
            }
            return terminalData;
        }

        static byte[] storedOrRefused(Dictionary<string, byte[]> store, string key)
        {
            byte[] value;
            if (!store.TryGetValue(key, out value))
            {
                throw new Refused(StatusNotFound);
            }
            return value;
        }

        static void removeOrRefuse(Dictionary<string, byte[]> store, string key)
        {
            if (!store.Remove(key))
            {
                throw new Refused(StatusNotFound);
            }
        }

        /// <summary>
        /// Revocation list (84-04 adds a 9-byte RID, index, serial entry; 84-05 removes by RID and
        /// index, 84-0D one entry; 84-06 all; 84-07 lists; 84-03 tells version, count and size),
        /// exception list (84-09 adds a 12-byte PAN entry, 84-0A removes, 84-0B all, 84-0C lists,
        /// 84-08 tells count and size), transaction log (84-00 status, 84-02 the oldest record,
        /// 84-01 clears) and amount log (60-0F clears). A list reply is returned(4), remaining(4),
        /// size(4), then the records.
        /// </summary>
        void teachEmvLists()
        {
            onIdg(0x84, 0x04, data => { revocations.Add(data); listVersion++; return new byte[0]; });
            onIdg(0x84, 0x05, data => { removeEntries(revocations, r => r.Take(6).SequenceEqual(data)); return new byte[0]; });
            onIdg(0x84, 0x0D, data => { removeEntries(revocations, r => r.SequenceEqual(data)); return new byte[0]; });
            onIdg(0x84, 0x06, data => { revocations.Clear(); listVersion++; return new byte[0]; });
            onIdg(0x84, 0x07, data => listReply(revocations, data[0]));
            onIdg(0x84, 0x03, data => concat(be32(listVersion), be32(revocations.Count), be32(revocations.Count * 9)));
            onIdg(0x84, 0x09, data => { exceptions.Add(data); return new byte[0]; });
            onIdg(0x84, 0x0A, data => { removeEntries(exceptions, e => e.SequenceEqual(data)); return new byte[0]; });
            onIdg(0x84, 0x0B, data => { exceptions.Clear(); return new byte[0]; });
            onIdg(0x84, 0x0C, data => listReply(exceptions, data[0]));
            onIdg(0x84, 0x08, data => concat(be32(exceptions.Count), be32(exceptions.Count * 12)));
            onIdg(0x84, 0x00, data => concat(be32(transactionLog.Count), be32(transactionLog.Sum(r => r.Length))));
            onIdg(0x84, 0x02, data =>
            {
                if (transactionLog.Count == 0)
                {
                    throw new Refused(StatusNotFound);
                }
                byte[] record = transactionLog[0];
                transactionLog.RemoveAt(0);
                return concat(be32(1), be32(transactionLog.Count), be32(record.Length), record);
            });
            onIdg(0x84, 0x01, data => { transactionLog.Clear(); return new byte[0]; });
            onIdg(0x60, 0x0F, data => { amountLog.Clear(); return new byte[0]; });
        }

        void removeEntries(List<byte[]> list, Func<byte[], bool> match)
        {
            if (list.RemoveAll(e => match(e)) == 0)
            {
                throw new Refused(StatusNotFound);
            }
            listVersion++;
        }

        static byte[] listReply(List<byte[]> list, int max)
        {
            byte[][] records = list.Take(max).ToArray();
            return concat(be32(records.Length), be32(list.Count - records.Length), be32(records.Sum(r => r.Length)), concat(records));
        }

        static byte[] be32(int value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// A contact transaction. 02-05 starts it (answer 63) with the card's tags (given as
        /// "emv") and the start's; the prompts given as "prompts" (lcd, pin, msr) go out one by one
        /// as NGA 49 72 frames and each waits for its answer (61-01, 61-02, 60-11); then the
        /// result follows as an IDG 02 frame. 02-10 authenticates (9F27 80, go online) with
        /// the tags it carries, 02-06 completes (8A, 91, 9F27 40 approved for "00"/"3030" else
        /// 00) and logs the transaction, 02-07 continues after the cardholder verification. 60-13
        /// gives the requested tags of the last transaction. 05-01 cancels.
        /// </summary>
        void teachEmvTransaction()
        {
            onIdg(0x02, 0x05, data =>
            {
                if (data.Length >= 6 && data[5] == 0x01)
                {
                    return new byte[0];
                }
                transaction = new Dictionary<string, byte[]>();
                addTags(transaction, hex(given("emv")));
                addTags(transaction, sub(data, 6, data.Length - 6));
                prompts.Clear();
                foreach (string prompt in given("prompts").Split(',').Where(p => p.Length > 0))
                {
                    prompts.Enqueue(prompt);
                }
                later(300, nextStep);
                throw new Refused(0x63);
            });
            onIdg(0x61, 0x01, data => { nextStep(); return null; });
            onIdg(0x61, 0x02, data => { nextStep(); return null; });
            onIdg(0x60, 0x11, data =>
            {
                Dictionary<string, byte[]> swiped = transaction ?? new Dictionary<string, byte[]>();
                swiped["DFEE23"] = sub(data, 6, data.Length - 6);
                transaction = null;
                return encodeTags(swiped);
            });
            onIdg(0x02, 0x10, data =>
            {
                Dictionary<string, byte[]> running = runningTransaction();
                addTags(running, data);
                running["9F27"] = new byte[] { 0x80 };
                later(300, () => Send(IdgReply(0x02, 0x00, encodeTags(running))));
                return new byte[0];
            });
            onIdg(0x02, 0x06, data =>
            {
                Dictionary<string, byte[]> running = runningTransaction();
                addTags(running, sub(data, 1, data.Length - 1));
                byte[] authCode;
                bool approved = data[0] == 0x00 && running.TryGetValue("8A", out authCode) && (hex(authCode) == "3030" || hex(authCode) == "00");
                running["9F27"] = new byte[] { (byte)(approved ? 0x40 : 0x00) };
                byte[] result = encodeTags(running);
                transactionLog.Add(result);
                byte[] amount;
                amountLog.Add(running.TryGetValue("9F02", out amount) ? hex(amount) : "");
                lastTransaction = running;
                transaction = null;
                return result;
            });
            onIdg(0x02, 0x07, data =>
            {
                Dictionary<string, byte[]> running = runningTransaction();
                running["9F34"] = new byte[] { data[0], (byte)(data.Length > 1 ? 0x01 : 0x00), 0x02 };
                return encodeTags(running);
            });
            onIdg(0x60, 0x13, data =>
            {
                List<string> found = tagList(data).Where(lastTransaction.ContainsKey).ToList();
                return concat(new[] { (byte)found.Count }, concat(found.Select(t => tlv(t, lastTransaction[t])).ToArray()));
            });
            onIdg(0x05, 0x01, data => { transaction = null; prompts.Clear(); return new byte[0]; });
        }

        Dictionary<string, byte[]> runningTransaction()
        {
            if (transaction == null)
            {
                throw new Refused(StatusNotFound);
            }
            return transaction;
        }

        /// <summary>
        /// Sends the next prompt of the transaction, or its result once none is left.
        /// </summary>
        void nextStep()
        {
            lock (stateLock)
            {
                if (transaction == null)
                {
                    return;
                }
                if (prompts.Count > 0)
                {
                    string prompt = prompts.Dequeue();
                    byte type = (byte)(prompt == "lcd" ? 0x01 : prompt == "pin" ? 0x02 : 0x03);
                    byte[] control = prompt == "lcd" ? ascii("SELECT ACCOUNT") : new byte[] { 0x00 };
                    Send(NgaFrame(concat(new byte[] { 0x49, 0x72, type }, BitConverter.GetBytes((ushort)control.Length), control)));
                    return;
                }
                lastTransaction = transaction;
                Send(IdgReply(0x02, 0x00, encodeTags(transaction)));
            }
        }

        #region TLV

        /// <summary>
        /// The length of the tag at pos: multi-byte BER tags, but the readers' own FFE0 to FFFF
        /// (other than FFEE and FFEF) are two bytes.
        /// </summary>
        static int tagLength(byte[] data, int pos)
        {
            int len = 1;
            if ((data[pos] & 0x1F) == 0x1F)
            {
                while (pos + len < data.Length && (data[pos + len] & 0x80) == 0x80 &&
                       !(len == 1 && data[pos] == 0xFF && data[pos + 1] >= 0xE0 && data[pos + 1] != 0xEE && data[pos + 1] != 0xEF))
                {
                    len++;
                }
                len++;
            }
            return len;
        }

        static List<KeyValuePair<string, byte[]>> parseTlv(byte[] data)
        {
            List<KeyValuePair<string, byte[]>> items = new List<KeyValuePair<string, byte[]>>();
            int pos = 0;
            while (pos < data.Length)
            {
                int tagLen = tagLength(data, pos);
                string tag = hex(sub(data, pos, tagLen));
                pos += tagLen;
                int len = data[pos++];
                if (len > 0x80)
                {
                    int count = len & 0x7F;
                    len = 0;
                    for (int i = 0; i < count; i++)
                    {
                        len = (len << 8) | data[pos++];
                    }
                }
                items.Add(new KeyValuePair<string, byte[]>(tag, sub(data, pos, len)));
                pos += len;
            }
            return items;
        }

        static List<string> tagList(byte[] data)
        {
            List<string> tags = new List<string>();
            for (int pos = 0; pos < data.Length; pos += tagLength(data, pos))
            {
                tags.Add(hex(sub(data, pos, tagLength(data, pos))));
            }
            return tags;
        }

        static byte[] tlvValue(byte[] data, string tag)
        {
            return parseTlv(data).First(item => item.Key == tag).Value;
        }

        static void addTags(Dictionary<string, byte[]> tags, byte[] data)
        {
            foreach (KeyValuePair<string, byte[]> item in parseTlv(data))
            {
                tags[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// BER-TLV with one- or two-byte (81 LL) lengths.
        /// </summary>
        static byte[] encodeTags(Dictionary<string, byte[]> tags)
        {
            return concat(tags.Select(t => concat(hex(t.Key), t.Value.Length < 0x80 ? new[] { (byte)t.Value.Length } : new byte[] { 0x81, (byte)t.Value.Length }, t.Value)).ToArray());
        }

        #endregion
    }
}
