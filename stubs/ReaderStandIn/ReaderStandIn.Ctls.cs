// The stand-in reader's contactless commands: configuration groups, CA keys, balance and online results, FeliCa Lite blocks and a contactless transaction.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace ReaderStandIn
{
    public partial class ReaderStandIn
    {
        /// <summary>
        /// Configuration groups by number, group 0 being the terminal data.
        /// </summary>
        readonly SortedDictionary<byte, byte[]> groups = new SortedDictionary<byte, byte[]>();
        readonly Dictionary<byte, byte[]> felicaBlocks = new Dictionary<byte, byte[]>();
        byte[] felicaKey;

        partial void teachCtls()
        {
            // 02-01 starts a contactless transaction: timeout, then TLV. The reader answers
            // nothing at once; the result comes once the card is read.
            onIdg(0x02, 0x01, data => { startTransaction(sub(data, 1, data.Length - 1), "ctls", 700); return null; });
            onIdg(0x03, 0x03, data => new byte[0]);
            onIdg(0x03, 0x08, data => new byte[0]);

            // Groups: 04-03 sets one (its FFE4 names it), 03-06 gives one, 04-05 deletes one,
            // 04-06 resets one to no settings, 03-07 gives all, one frame a group; 04-00 and 03-02
            // set and give the terminal data.
            onIdg(0x04, 0x03, data => { groups[groupOf(data)] = data; return new byte[0]; });
            onIdg(0x03, 0x06, data => storedGroup(groupOf(data)));
            onIdg(0x04, 0x05, data => { if (!groups.Remove(groupOf(data))) { throw new Refused(StatusNotFound); } return new byte[0]; });
            onIdg(0x04, 0x06, data => { groups[groupOf(data)] = data; return new byte[0]; });
            onIdg(0x03, 0x07, data =>
            {
                byte[][] all = groups.Where(g => g.Key != 0).Select(g => g.Value).ToArray();
                later(50, () =>
                {
                    foreach (byte[] group in all.Skip(1))
                    {
                        Send(IdgReply(0x03, 0x00, group));
                    }
                });
                return all.FirstOrDefault() ?? new byte[0];
            });
            onIdg(0x04, 0x00, data => { groups[0] = data; return new byte[0]; });
            onIdg(0x03, 0x02, data => storedGroup(0));

            // CA keys: D0-03 sets (RID, index, key), D0-01 gives the key, D0-04 removes one, D0-05
            // all, D0-06 lists the RIDs, D0-07 a RID's indexes.
            onIdg(0xD0, 0x03, data => { caKeys[hex(sub(data, 0, 6))] = data; return new byte[0]; });
            onIdg(0xD0, 0x01, data => { byte[] key = storedOrRefused(caKeys, hex(data)); return sub(key, 6, key.Length - 6); });
            onIdg(0xD0, 0x04, data => { removeOrRefuse(caKeys, hex(data)); return new byte[0]; });
            onIdg(0xD0, 0x05, data => { caKeys.Clear(); return new byte[0]; });
            onIdg(0xD0, 0x06, data => concat(caKeys.Keys.Select(k => k.Substring(0, 10)).Distinct().Select(hex).ToArray()));
            onIdg(0xD0, 0x07, data => concat(data, caKeys.Keys.Where(k => k.StartsWith(hex(data))).Select(k => hex(k.Substring(10))).SelectMany(b => b).ToArray()));
            teachFelica();
        }

        static byte groupOf(byte[] data)
        {
            return tlvValue(data, "FFE4")[0];
        }

        byte[] storedGroup(byte group)
        {
            byte[] value;
            if (!groups.TryGetValue(group, out value))
            {
                throw new Refused(StatusNotFound);
            }
            return value;
        }

        /// <summary>
        /// FeliCa Lite: 2C-42 authenticates with a 16-byte key; 2C-43 reads blocks (count, 00,
        /// block numbers) followed by their MAC; 2C-44 writes a block (number, 16 bytes) and
        /// gives its MAC; 2C-45 passes a card command through: 06 reads, 08 writes (service,
        /// block list of 80 nn, data). A MAC is the first 8 bytes of the HMAC-SHA256 under the
        /// key; unread blocks hold zeros.
        /// </summary>
        void teachFelica()
        {
            onIdg(0x2C, 0x42, data => { felicaKey = data; return new byte[0]; });
            onIdg(0x2C, 0x43, data =>
            {
                byte[] blocks = concat(sub(data, 2, data[0]).Select(block).ToArray());
                return concat(blocks, mac(blocks));
            });
            onIdg(0x2C, 0x44, data => { felicaBlocks[data[0]] = sub(data, 1, 16); return mac(data); });
            onIdg(0x2C, 0x45, data =>
            {
                int count = data[4];
                byte[] numbers = Enumerable.Range(0, count).Select(i => data[6 + 2 * i]).ToArray();
                if (data[0] == 0x06)
                {
                    return concat(new byte[] { 0x07, 0x00, 0x00, (byte)count }, concat(numbers.Select(block).ToArray()));
                }
                for (int i = 0; i < count; i++)
                {
                    felicaBlocks[numbers[i]] = sub(data, 5 + 2 * count + 16 * i, 16);
                }
                return new byte[] { 0x09, 0x00, 0x00 };
            });
        }

        byte[] block(byte number)
        {
            byte[] value;
            return felicaBlocks.TryGetValue(number, out value) ? value : new byte[16];
        }

        byte[] mac(byte[] data)
        {
            if (felicaKey == null)
            {
                throw new Refused(StatusBadData);
            }
            using (HMACSHA256 hmac = new HMACSHA256(felicaKey))
            {
                return hmac.ComputeHash(data).Take(8).ToArray();
            }
        }
    }
}
