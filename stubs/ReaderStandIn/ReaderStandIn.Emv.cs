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
            onIdg(0x03, 0x05, data => concat(applications.Values.Select((app, i) => applicationGroup(app, (byte)(i + 1))).ToArray()));
            onNga("724601040000", body => { applications.Clear(); return ack(); });

            // CA public keys by RID and index: D0-23 sets (02 RID idx key), D0-21 gives the key
            // back, D0-24 removes one, D0-25 all, D0-26 lists the RIDs, D0-27 a RID's indexes.
            onIdg(0xD0, 0x23, data => { caKeys[hex(sub(data, 1, 6))] = sub(data, 1, data.Length - 1); return new byte[0]; });
            onIdg(0xD0, 0x21, data => { byte[] key = storedOrRefused(caKeys, hex(sub(data, 1, 6))); return sub(key, 6, key.Length - 6); });
            onIdg(0xD0, 0x24, data => { removeOrRefuse(caKeys, hex(sub(data, 1, 6))); return new byte[0]; });
            onIdg(0xD0, 0x25, data => { caKeys.Clear(); return new byte[0]; });
            onIdg(0xD0, 0x26, data => concat(caKeys.Keys.Select(k => k.Substring(0, 10)).Distinct().Select(hex).ToArray()));
            onIdg(0xD0, 0x27, data => concat(sub(data, 1, 5), caKeys.Keys.Where(k => k.StartsWith(hex(sub(data, 1, 5)))).Select(k => hex(k.Substring(10))).SelectMany(b => b).ToArray()));

            // Terminal ID and major configuration: NGA 72 46 87 / 72 46 88, 03 sets and 01 gets.
            onNga("72468703", body => { terminalID = Encoding.ASCII.GetString(body, 6, body.Length - 6); return ack(); });
            onNga("724687010000", body => ngaGet(body, ascii(terminalID ?? "")));
            onNga("72468803", body => { majorConfiguration = body[body.Length - 1]; return ack(); });
            onNga("724688010000", body => ack(sub(body, 0, 4), BitConverter.GetBytes((ushort)1), new[] { majorConfiguration }));
            teachEmvConfigurationNga();
        }

        /// <summary>
        /// The same configuration through the NGA 72 46 commands: kernel version (08 02) and
        /// check values (09 01, 09 02); AIDs (01 01 get, 01 02 remove, 01 03 set with a name, 03 01
        /// list); terminal data (02 01 get, 02 02 remove, 02 03 set); CA keys (04 01 get, 04 02
        /// remove, 04 03 set, 04 04 remove all, 04 05 list); revocation list (85 01 list, 85 02
        /// remove, 85 03 set, 85 04 remove all); the transaction log (0A 02 clears).
        /// </summary>
        void teachEmvConfigurationNga()
        {
            onNga("724608020000", body => ngaGet(body, ascii(given("kernel"))));
            onNga("724609010000", body => ngaGet(body, checkValue(ascii(given("kernel")))));
            onNga("724609020000", body => ngaGet(body, checkValue(concat(terminalData ?? new byte[0], concat(applications.Values.ToArray()), concat(caKeys.Values.ToArray())))));
            onNga("72460101", body => ngaGet(body, storedOrRefused(applications, hex(sub(body, 8, body[6])))));
            onNga("72460102", body => { removeOrRefuse(applications, hex(sub(body, 8, body[6]))); return ack(); });
            onNga("72460103", body =>
            {
                byte[] app = sub(body, 8 + body[6] + 2, body.Length - 10 - body[6]);
                applications[hex(tlvValue(app, "9F06"))] = app;
                return ack();
            });
            onNga("724603010000", body => ngaGet(body, concat(BitConverter.GetBytes((ushort)applications.Count), concat(applications.Values.Select(app => tlvValue(app, "9F06")).Select(aid => concat(new[] { (byte)aid.Length, (byte)0x00 }, aid)).ToArray()))));
            onNga("72460203", body => { terminalData = sub(body, 8, body.Length - 8); return ack(); });
            onNga("724602010000", body => ngaGet(body, noTerminalData()));
            onNga("724602020000", body => { noTerminalData(); terminalData = null; return ack(); });
            onNga("724604010600", body => ngaGet(body, storedOrRefused(caKeys, hex(sub(body, 6, 6)))));
            onNga("72460402", body => { removeOrRefuse(caKeys, hex(sub(body, 6, 6))); return ack(); });
            onNga("72460403", body => { caKeys[hex(sub(body, 6, 6))] = sub(body, 6, body.Length - 6); return ack(); });
            onNga("724604040000", body => { caKeys.Clear(); return ack(); });
            onNga("724604050000", body => ngaGet(body, concat(caKeys.Keys.Select(hex).ToArray())));
            onNga("724685010000", body => ngaGet(body, concat(revocations.ToArray())));
            onNga("72468502", body => { removeEntries(revocations, r => r.SequenceEqual(sub(body, 8, 9))); return ack(); });
            onNga("72468503", body =>
            {
                for (int pos = 8; pos + 9 <= body.Length; pos += 9)
                {
                    revocations.Add(sub(body, pos, 9));
                }
                listVersion++;
                return ack();
            });
            onNga("724685040000", body => { revocations.Clear(); listVersion++; return ack(); });
            onNga("72460A020000", body => { transactionLog.Clear(); return ack(); });
        }

        /// <summary>
        /// An application as the AID list gives it: its group number FFE4 first (its own, or its
        /// place in the list), DFEE2D (the group number, unless it has its own), then its tags.
        /// </summary>
        static byte[] applicationGroup(byte[] app, byte place)
        {
            List<KeyValuePair<string, byte[]>> items = parseTlv(app);
            byte[] group = items.Where(item => item.Key == "FFE4").Select(item => item.Value).FirstOrDefault() ?? new[] { place };
            return concat(tlv("FFE4", group), items.Any(item => item.Key == "DFEE2D") ? new byte[0] : tlv("DFEE2D", group),
                concat(items.Where(item => item.Key != "FFE4").Select(item => tlv(item.Key, item.Value)).ToArray()));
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
        /// A contact transaction, over IDG or NGA. A start (IDG 02-05, answered 63; NGA 72 46 05 01)
        /// takes the card's tags (given as "emv") and the start's; the prompts given as "prompts"
        /// (lcd, pin, msr) go out one by one as NGA 49 72 frames, each waiting for its answer;
        /// then the result follows (IDG: an 02 frame; NGA: 06 0000 00 TLV). Authentication (02-10,
        /// 72 46 05 02) adds 9F27 80 (go online) and the tags it carries; completion (02-06,
        /// 72 46 05 03) adds 8A, 91, the other tags and 9F27 40 (approved, for an answered host
        /// with authorisation code "00"/"3030") or 00, and logs the transaction; 02-07 continues
        /// after the cardholder verification (9F34). A request for the last result (60-13,
        /// 72 46 07 01) gives the tags asked for. A cancel (05-01, 72 46 06) ends it.
        /// </summary>
        void teachEmvTransaction()
        {
            onIdg(0x02, 0x05, data =>
            {
                if (data.Length >= 6 && data[5] == 0x01)
                {
                    return new byte[0];
                }
                startTransaction(sub(data, 6, data.Length - 6), "idg", 300);
                throw new Refused(0x63);
            });
            onIdg(0x61, 0x01, data => { nextStep(); return null; });
            onIdg(0x61, 0x02, data => { nextStep(); return null; });
            onIdg(0x60, 0x11, data => swipeAnswer(sub(data, 6, data.Length - 6)));
            onIdg(0x02, 0x10, data => { authenticate(data); return new byte[0]; });
            onIdg(0x02, 0x06, data => complete(data[0] == 0x00, sub(data, 1, data.Length - 1)));
            onIdg(0x02, 0x07, data =>
            {
                Dictionary<string, byte[]> running = runningTransaction();
                running["9F34"] = new byte[] { data[0], (byte)(data.Length > 1 ? 0x01 : 0x00), 0x02 };
                return encodeTags(running);
            });
            onIdg(0x60, 0x13, data => lastResult(data));
            onIdg(0x05, 0x01, data => { transaction = null; prompts.Clear(); return new byte[0]; });

            onNga("72460501", body => { startTransaction(sub(body, 13, body.Length - 13), "nga", 300); return ack(); });
            onNga("067246B0", body => { nextStep(); return null; });
            onNga("72490206", body => { nextStep(); return null; });
            onNga("72490306", body => ack(new byte[] { 0x00, 0x00, 0x00 }, swipeAnswer(sub(body, 6, body.Length - 6))));
            onNga("72460502", body => { authenticate(sub(body, 11, body.Length - 11)); return ack(); });
            onNga("72460503", body =>
            {
                byte[] result = complete(body[6] == 0x01, sub(body, 7, body.Length - 7));
                later(300, () => Send(NgaFrame(ack(new byte[] { 0x00, 0x00, 0x00 }, result))));
                return ack();
            });
            onNga("72460701", body =>
            {
                byte[] found = lastResult(sub(body, 8, body.Length - 8));
                return ngaGet(body, sub(found, 1, found.Length - 1));
            });
            onNga("7246060000", body => { transaction = null; prompts.Clear(); return ack(); });
        }

        /// <summary>
        /// How the running transaction's result goes out: "idg" (contact, an 02 frame of TLV),
        /// "nga" (06 0000 00 TLV) or "ctls" (an 02 frame of tracks, clearing record and TLV).
        /// </summary>
        string transactionKind;

        void startTransaction(byte[] startTags, string kind, int delayMs)
        {
            transaction = new Dictionary<string, byte[]>();
            transactionKind = kind;
            addTags(transaction, hex(given("emv")));
            addTags(transaction, startTags);
            prompts.Clear();
            foreach (string prompt in given("prompts").Split(',').Where(p => p.Length > 0))
            {
                prompts.Enqueue(prompt);
            }
            later(delayMs, nextStep);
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
        /// The answer to an MSR prompt: the result, with the swiped data as DFEE23.
        /// </summary>
        byte[] swipeAnswer(byte[] swiped)
        {
            Dictionary<string, byte[]> result = transaction ?? new Dictionary<string, byte[]>();
            result["DFEE23"] = swiped;
            transaction = null;
            return encodeTags(result);
        }

        void authenticate(byte[] tags)
        {
            Dictionary<string, byte[]> running = runningTransaction();
            addTags(running, tags);
            running["9F27"] = new byte[] { 0x80 };
            later(300, sendResult);
        }

        byte[] complete(bool hostAnswered, byte[] tags)
        {
            Dictionary<string, byte[]> running = runningTransaction();
            addTags(running, tags);
            byte[] authCode;
            bool approved = hostAnswered && running.TryGetValue("8A", out authCode) && (hex(authCode) == "3030" || hex(authCode) == "00");
            running["9F27"] = new byte[] { (byte)(approved ? 0x40 : 0x00) };
            byte[] result = encodeTags(running);
            transactionLog.Add(result);
            byte[] amount;
            amountLog.Add(running.TryGetValue("9F02", out amount) ? hex(amount) : "");
            lastTransaction = running;
            transaction = null;
            return result;
        }

        /// <summary>
        /// The count of the requested tags found in the last transaction, then their TLV.
        /// </summary>
        byte[] lastResult(byte[] tagNames)
        {
            List<string> found = tagList(tagNames).Where(lastTransaction.ContainsKey).ToList();
            return concat(new[] { (byte)found.Count }, concat(found.Select(t => tlv(t, lastTransaction[t])).ToArray()));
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
            }
            sendResult();
        }

        void sendResult()
        {
            lock (stateLock)
            {
                // With no card in its field a contactless reader has no result to send.
                if (transaction == null || (transactionKind == "ctls" && !cardGiven() && given("emv").Length == 0))
                {
                    return;
                }
                lastTransaction = transaction;
                byte[] result = encodeTags(transaction);
                if (transactionKind == "nga")
                {
                    Send(NgaFrame(ack(new byte[] { 0x00, 0x00, 0x00 }, result)));
                }
                else if (transactionKind == "ctls")
                {
                    byte[] track1 = ascii(given("track1"));
                    byte[] track2 = ascii(given("track2"));
                    Send(IdgReply(0x02, 0x00, concat(new[] { (byte)track1.Length }, track1, new[] { (byte)track2.Length }, track2, new byte[] { 0x00 }, result)));
                }
                else
                {
                    Send(IdgReply(0x02, 0x00, result));
                }
            }
        }

        /// <summary>
        /// The reply to an NGA get: 06, the command's first 4 bytes, the length of what follows,
        /// the data's length and the data.
        /// </summary>
        static byte[] ngaGet(byte[] body, byte[] data)
        {
            return ack(sub(body, 0, 4), BitConverter.GetBytes((ushort)(data.Length + 2)), BitConverter.GetBytes((ushort)data.Length), data);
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
