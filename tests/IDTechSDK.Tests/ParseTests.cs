// Tests of IDTech_parse.processReceivedData: each swipe layout and a notification reach their callback.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IDTechSDK;
using Xunit;

namespace IDTechSDK.Tests
{
    public class ParseTests
    {
        const string Track1 = "%B4111111111111111^TEST/CARD^2512201000000000000000000?";
        const string Track2 = ";4111111111111111=25122010000000000000?";

        /// <summary>
        /// Builds a fresh IDTechComm for a UniPay IV over IP at a loopback address, sets
        /// cardSwiped, and captures whatever reaches msrCallback while the parser runs
        /// synchronously. The returned card is null if the parser never calls msrCallback.
        /// Asserting that cardSwiped is false afterwards checks that the parser clears the flag
        /// once it has handled the swipe.
        /// </summary>
        static IDTTransactionData swipe(byte[] data)
        {
            IDTTransactionData card = null;
            IDTechComm comm = new IDTechComm(IDT_DEVICE_Types.IDT_DEVICE_UNIPAYIV, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_IP, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH, "127.0.0.1:1");
            comm.cardSwiped = true;
            comm.msrCallback = c => card = c;
            new IDTech_parse().processReceivedData(IDT_DEVICE_Types.IDT_DEVICE_UNIPAYIV, data, comm);
            Assert.False(comm.cardSwiped);
            return card;
        }

        /// <summary>
        /// Wraps the payload as an IDG command 02-00 through grsiP2Command, then cuts off the
        /// frame's last two bytes, where the hand-built frame in the device tests carries its
        /// CRC16.
        /// </summary>
        static byte[] idg(byte[] data)
        {
            byte[] frame = Common.grsiP2Command(0x02, 0x00, data);
            return frame.Take(frame.Length - 2).ToArray();
        }

        [Fact]
        public void PlaintextNgaSwipeGivesTracksAndChip()
        {
            byte[] text = Encoding.ASCII.GetBytes(Track1 + "\r" + Track2);
            // Plaintext NGA layout: a leading 0x02 and two zero bytes, one length byte for each
            // track, four more zero bytes, then both tracks as text. The lengths cover only the
            // track characters and not the "\r" between them, so the parser has to skip that
            // separator.
            byte[] data = new byte[] { 0x02, 0x00, 0x00, (byte)Track1.Length, (byte)Track2.Length, 0x00, 0x00, 0x00, 0x00 }.Concat(text).ToArray();

            IDTTransactionData card = swipe(data);

            Assert.Equal(Track1, card.msr_track1);
            Assert.Equal(Track2, card.msr_track2);
            // The NGA swipe must also report a card in the chip slot and be delivered as card
            // data.
            Assert.Equal((int)ICC_Present_Types.ICC_Present, card.iccPresent);
            Assert.Equal(EVENT_TRANSACTION_DATA_Types.EVENT_TRANSACTION_DATA_CARD_DATA, card.Event);
        }

        [Fact]
        public void UniPayPlaintextSwipeIsSplitIntoTracks()
        {
            // After the single leading 0x01 byte the two tracks follow with no separator and no
            // lengths, so any split between track 1 and track 2 has to come from the track text
            // itself.
            IDTTransactionData card = swipe(idg(new byte[] { 0x01 }.Concat(Encoding.ASCII.GetBytes(Track1 + Track2)).ToArray()));

            Assert.Equal(Track1, card.msr_track1);
            Assert.Equal(Track2, card.msr_track2);
            // With no third track in the data, msr_track3 stays null rather than becoming an empty
            // string.
            Assert.Null(card.msr_track3);
            Assert.Equal(CAPTURE_ENCRYPT_TYPE.Encrypt_1Byte, card.captureEncryptType);
        }

        [Fact]
        public void UniPayEncryptedSwipeGivesMaskedTracksCipherSerialAndKsn()
        {
            string masked1 = "%*4111********1111^TEST/CARD^2512?";
            byte[] cipher = Enumerable.Range(1, 40).Select(i => (byte)i).ToArray();
            // Twenty hex digits give a 10-byte KSN.
            byte[] ksn = Common.getByteArray("FFFF9876543210E00001");
            // The header bytes are given exactly as they stand, and only the masked track's length
            // is filled in from the data. The payload that follows is the header, the masked track
            // 1, its 40-byte cipher, the 10-character serial and the 10-byte KSN, then three
            // closing bytes. Each assertion checks that one of these pieces ends up in its own
            // field.
            List<byte> data = new List<byte> { 0x80, 0x02, 0x00, 0x00, 0x80, 0x3F, (byte)masked1.Length, 0x00, 0x00, 0x01, 0x81 };
            data.AddRange(Encoding.ASCII.GetBytes(masked1));
            data.AddRange(cipher);
            data.AddRange(Encoding.ASCII.GetBytes("SN01234567"));
            data.AddRange(ksn);
            data.AddRange(new byte[] { 0x00, 0x00, 0x03 });

            IDTTransactionData card = swipe(idg(data.ToArray()));

            Assert.Equal(masked1, card.msr_track1);
            Assert.Equal(cipher, card.msr_encTrack1);
            Assert.Equal("SN01234567", card.device_RSN);
            Assert.Equal(ksn, card.msr_KSN);
            Assert.Equal(CAPTURE_ENCRYPT_TYPE.Encrypt_1Byte, card.captureEncryptType);
        }

        [Fact]
        public void SwipeWithoutReadableTrackReachesTheDecodeErrorCallback()
        {
            // Starts at success, so a decode-error callback that never runs makes the assertion
            // fail.
            RETURN_CODE error = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            IDTechComm comm = new IDTechComm(IDT_DEVICE_Types.IDT_DEVICE_UNIPAYIV, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_IP, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH, "127.0.0.1:1");
            comm.cardSwiped = true;
            comm.msrDecodeErrorCallback = (code, c) => error = code;

            // The payload after 0x01 holds no readable track. The parser therefore has to report
            // PARSE_ERROR through msrDecodeErrorCallback, because msrCallback is never set here.
            new IDTech_parse().processReceivedData(IDT_DEVICE_Types.IDT_DEVICE_UNIPAYIV, idg(Encoding.ASCII.GetBytes("\u0001E?")), comm);

            Assert.Equal(RETURN_CODE.PARSE_ERROR, error);
        }

        [Fact]
        public void NotificationReachesTheApplicationCallback()
        {
            List<IDTTransactionData> seen = new List<IDTTransactionData>();
            // The callback is global and static; it collects only the card data of
            // CALLBACK_INFO_NOTIFICATION_120 events and ignores every other state.
            IDT_Device.setCallback((type, state, data, card, emv, rc, ip) =>
            {
                if (state == DeviceState.CALLBACK_INFO_NOTIFICATION_120)
                {
                    seen.Add(card);
                }
            });
            // A command E0-00 with the single payload byte 0x02 is passed with a null comm, so the
            // notification must reach the application through the static callback alone. Single()
            // also proves that exactly one notification was raised.
            byte[] frame = Common.grsiP2Command(0xE0, 0x00, new byte[] { 0x02 });

            new IDTech_parse().processReceivedData(IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis, frame.Take(frame.Length - 2).ToArray(), null);
            // Cleared before the assertion runs, so the collector does not stay registered for
            // later tests when the assertion fails.
            IDT_Device.setCallback(null);

            Assert.Equal(EVENT_NOTIFICATION_Types.Event_Notification_Insert_Card, seen.Single().Notification);
        }
    }
}
