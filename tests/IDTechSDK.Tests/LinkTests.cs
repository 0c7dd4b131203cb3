// Tests of the device link: commands, replies, time-outs and unsolicited data over TCP to the stand-in reader.
using System.Threading;
using IDTechSDK;
using Xunit;

namespace IDTechSDK.Tests
{
    public class LinkTests : ReaderTest
    {
        /// <summary>
        /// Every test in this class starts from the UniPay IV device type given to the base
        /// constructor.
        /// </summary>
        public LinkTests() : base(IDT_DEVICE_Types.IDT_DEVICE_UNIPAYIV)
        {
        }

        [Fact]
        public void NakReachesTheCallerAsItsErrorCode()
        {
            byte[] response = null;

            // The reader's NAK for an unknown command is cast to RETURN_CODE, so the test holds
            // only if the send hands that code back to the caller unchanged.
            Assert.Equal((RETURN_CODE)ReaderStandIn.ReaderStandIn.NakUnknownCommand, VP8800_device.IDTech_device.device_sendDataCommand_ext("7846FF", true, ref response, 1000, false));
        }

        [Fact]
        public void NoReplyTimesOut()
        {
            // Mute is set so that the command below gets no reply within its 300 ms limit, which
            // the assertion expects to end in RETURN_CODE_ERR_TIMEDOUT.
            reader.Mute = true;
            byte[] response = new byte[0];

            Assert.Equal(RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT, IDTechComm.sendCommand(Common.grsiP2Command(0x18, 0x01), ref response, true, 300, ""));
            // After the time-out the reference holds a single zero byte instead of the empty array
            // passed in.
            Assert.Equal(new byte[] { 0x00 }, response);
        }

        [Fact]
        public void UnsolicitedSwipeReachesTheSwipeCallbackWithItsTracks()
        {
            reader.Given["track1"] = "%B4111111111111111^TEST/CARD^2512101?";
            reader.Given["track2"] = ";4111111111111111=2512101?";
            // With the swipe held back 800 ms, msr_startMSRSwipe returns first and the tracks
            // arrive afterwards, unasked, through the first callback.
            reader.SwipeDelayMs = 800;
            IDTTransactionData card = null;
            ManualResetEvent swiped = new ManualResetEvent(false);

            RETURN_CODE rt = UniPayI_V_msr.IDTech_msr.msr_startMSRSwipe(5, "", c => { card = c; swiped.Set(); }, () => { }, (e, c) => { });

            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, rt);
            // card is read only after the event shows that the callback has assigned it; the 5 s
            // wait leaves room for the 800 ms delay.
            Assert.True(swiped.WaitOne(5000));
            Assert.Equal(reader.Given["track1"], card.msr_track1);
            Assert.Equal(reader.Given["track2"], card.msr_track2);
        }

        [Fact]
        public void CommandsAfterTheLinkClosedFail()
        {
            reader.Dispose();
            // The pause gives the link time to see the closed connection before the ping.
            Thread.Sleep(200);

            Assert.Equal(RETURN_CODE.RETURN_CODE_ERR_DISCONNECT, VP8800_device.IDTech_device.device_pingDevice(""));
            // Once the socket is closed by address, type and protocol, the same ping returns
            // RETURN_CODE_ERROR_DEVICE_NOT_OPEN instead of ERR_DISCONNECT, so the two codes tell a
            // lost link from a closed one.
            IDT_Device.ip_closeSocket(reader.Address, IDT_DEVICE_Types.IDT_DEVICE_UNIPAYIV, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);
            Assert.Equal(RETURN_CODE.RETURN_CODE_ERROR_DEVICE_NOT_OPEN, VP8800_device.IDTech_device.device_pingDevice(""));
        }
    }
}
