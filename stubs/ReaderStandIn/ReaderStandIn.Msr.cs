// The stand-in reader's magnetic-stripe commands: swipes of the card it was given, its buffer, the white list and the interface mode.
using System;
using System.Linq;

namespace ReaderStandIn
{
    public partial class ReaderStandIn
    {
        /// <summary>
        /// Whether the last swipe is still in the reader's buffer.
        /// </summary>
        bool swipeBuffered;
        byte[] whiteList;

        partial void teachMsr()
        {
            // The MagneSafe head's own command 53 1A 01 <mode>: '1' sends swipes as they come,
            // '2' keeps them in the buffer.
            onNga("531A01", body =>
            {
                if (body[3] == 0x31)
                {
                    later(SwipeDelayMs, () => { if (cardGiven()) { swipeBuffered = true; Send(NgaFrame(plainSwipe())); } });
                }
                return ack();
            });
            // The buffer (73 46 50 01 32 flushes; 73 46 51 01 30 reads, 31 clears; SpectrumPro:
            // 76 46 30/31/32 00 00), read in the enhanced MSR format.
            onNga("7346500132", body => { swipeBuffered = false; return ack(); });
            onNga("7646320000", body => { swipeBuffered = false; return ack(); });
            onNga("7346510130", body => bufferedSwipe());
            onNga("7646300000", body => bufferedSwipe());
            onNga("7346510131", body => { swipeBuffered = false; return ack(); });
            onNga("7646310000", body => { swipeBuffered = false; return ack(); });
            // The white list: TT 46 D0 <length BE> list MAC sets it, TT 46 D4 gives the list back.
            foreach (string task in new[] { "73", "76" })
            {
                onNga(task + "46D0", body => { whiteList = sub(body, 5, (body[3] << 8) | body[4]); return ack(); });
                onNga(task + "46D4", body =>
                {
                    if (whiteList == null)
                    {
                        throw new Refused(NakNoValue);
                    }
                    return ack(whiteList);
                });
            }
            onIdg(0x01, 0x0A, data => new byte[0]);
        }

        bool cardGiven()
        {
            return (given("track1") + given("track2") + given("track3")).Length > 0;
        }

        /// <summary>
        /// A clear swipe: the three track lengths, three reserved bytes, then the tracks, each
        /// followed by a carriage return.
        /// </summary>
        byte[] plainSwipe()
        {
            string[] tracks = { given("track1"), given("track2"), given("track3") };
            return concat(tracks.Select(t => (byte)t.Length).ToArray(), new byte[3], ascii(string.Concat(tracks.Where(t => t.Length > 0).Select(t => t + "\r"))));
        }

        /// <summary>
        /// The buffered swipe in the enhanced format, clear tracks only: 02 LL LH, encode type 80,
        /// track status, the three lengths, which clear tracks follow, 00 (nothing encrypted), the
        /// tracks, LRC SUM 03.
        /// </summary>
        byte[] bufferedSwipe()
        {
            if (!swipeBuffered)
            {
                throw new Refused(NakNoValue);
            }
            string[] tracks = { given("track1"), given("track2"), given("track3") };
            byte present = (byte)((tracks[0].Length > 0 ? 1 : 0) | (tracks[1].Length > 0 ? 2 : 0) | (tracks[2].Length > 0 ? 4 : 0));
            byte[] fields = concat(new byte[] { 0x80, (byte)(present | present << 3) }, tracks.Select(t => (byte)t.Length).ToArray(), new byte[] { present, 0x00 }, ascii(string.Concat(tracks)));
            return ack(NgaFrame(fields));
        }
    }
}
