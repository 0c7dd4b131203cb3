// The stand-in reader's VP8800 configuration commands: what a set command stores, its get command gives back.
using System;
using System.Linq;
using System.Text;

namespace ReaderStandIn
{
    public partial class ReaderStandIn
    {
        partial void teachVP8800Config()
        {
            onIdgPair(0x81, 0x05, 0x07, null);
            onIdgPair(0x81, 0x09, 0x08, null);
            onIdgPair(0xD1, 0x16, 0x11, text => hex(Encoding.ASCII.GetString(text).Replace(":", "")));
            onIdgPair(0xD1, 0x13, 0x15, null);
            onIdgPair(0xD1, 0x12, 0x14, null);
            onIdgPair(0xD1, 0x10, 0x17, null);
            onIdgPair(0xF0, 0x10, 0x11, null);
            onIdg(0x81, 0x0C, data => Keys.SelectMany(k => k).ToArray());
            onIdg(0x81, 0x0D, data =>
            {
                byte[] key = Keys.FirstOrDefault(k => k[0] == data[0] && k[1] == data[2]);
                if (key == null)
                {
                    throw new Refused(StatusNotFound);
                }
                return key;
            });
            onIdg(0x77, 0x81, data => new byte[0]);
            onIdg(0x91, 0x15, data => new byte[0]);
            onNga("784620", body => ack(ascii(given("model"))));
        }

        /// <summary>
        /// An IDG set command whose data its get command gives back (through read, where the
        /// reader keeps it in another form).
        /// </summary>
        void onIdgPair(byte command, byte set, byte get, Func<byte[], byte[]> read)
        {
            byte[] stored = null;
            onIdg(command, set, data => { stored = data; return new byte[0]; });
            onIdg(command, get, data =>
            {
                if (stored == null)
                {
                    throw new Refused(StatusNotFound);
                }
                return read == null ? stored : read(stored);
            });
        }
    }
}
