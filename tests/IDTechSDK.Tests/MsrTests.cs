// Tests of each job of the magnetic-stripe modules MiniSmartII_msr, SpectrumPro_msr and UniPayI_V_msr against the stand-in reader.
using System.Threading;
using IDTechSDK;
using Xunit;
using MiniSmart = MiniSmartII_msr.IDTech_msr;
using SpectrumPro = SpectrumPro_msr.IDTech_msr;
using StandIn = ReaderStandIn.ReaderStandIn;
using UniPay = UniPayI_V_msr.IDTech_msr;

namespace IDTechSDK.Tests
{
    public class MsrTests : ReaderTest
    {
        const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        /// <summary>
        /// The reader is given both tracks, and the callbacks and reads below must return them
        /// unchanged.
        /// </summary>
        const string Track1 = "%B5413330089601075^CARD/TEST^2612101?";
        const string Track2 = ";5413330089601075=2612101?";

        /// <summary>
        /// Every test starts with both tracks given and a 700 ms swipe delay, so a swipe start
        /// returns before its card arrives.
        /// </summary>
        public MsrTests() : base(IDT_DEVICE_Types.IDT_DEVICE_UNIPAYIV)
        {
            reader.Given["track1"] = Track1;
            reader.Given["track2"] = Track2;
            reader.SwipeDelayMs = 700;
        }

        /// <summary>
        /// Points the SDK at the reader's address over IP as another device type and protocol, so
        /// that the calls that follow go out as that device.
        /// </summary>
        void use(IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol)
        {
            IDT_Device.setDeviceType(type, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_IP, protocol, reader.Address);
        }

        /// <summary>
        /// Waits for one swipe through the callbacks given to a start.
        /// </summary>
        class Swipe
        {
            /// <summary>
            /// Set by either callback, so one WaitOne covers both a card and a time-out.
            /// </summary>
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public IDTTransactionData Card;
            /// <summary>
            /// Tells which callback set Done; Card stays null when the time-out fired.
            /// </summary>
            public bool TimedOut;

            public void Swiped(IDTTransactionData card)
            {
                Card = card;
                Done.Set();
            }

            public void Timeout()
            {
                TimedOut = true;
                Done.Set();
            }
        }

        [Fact]
        public void UniPayIVSwipeReachesTheSwipeCallbackAndTimesOutWithoutACard()
        {
            Swipe swipe = new Swipe();
            // A 5 s wait against a 700 ms swipe delay ends in the swipe callback, not in the
            // time-out.
            Assert.Equal(OK, UniPay.msr_startMSRSwipe(5, "", swipe.Swiped, swipe.Timeout, (e, c) => { }));
            Assert.True(swipe.Done.WaitOne(5000));
            Assert.Equal(Track2, swipe.Card.msr_track2);
            Assert.Equal(OK, UniPay.msr_cancelMSRSwipe(""));

            // With no tracks given the reader sends no swipe, so the 1 s start below can end only
            // through the time-out callback.
            reader.Given.Clear();
            Swipe none = new Swipe();
            Assert.Equal(OK, UniPay.msr_startMSRSwipe(1, "", none.Swiped, none.Timeout, (e, c) => { }));
            Assert.True(none.Done.WaitOne(5000));
            Assert.True(none.TimedOut);
        }

        [Fact]
        public void MiniSmartIISwipeComesThroughTheMagneSafeReader()
        {
            // A second reader carries the MagneSafe link that delivers the tracks, while the first
            // reader takes the VivoPay connection and the device type set by use.
            using (StandIn magneSafe = new StandIn(0))
            {
                magneSafe.Given["track1"] = Track1;
                magneSafe.Given["track2"] = Track2;
                magneSafe.SwipeDelayMs = 300;
                Assert.Equal(OK, IDT_Device.SharedController.ip_connectToSocket(magneSafe.Address, false, IDT_DEVICE_Types.IDT_DEVICE_MAGNESAFE, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDTECH));
                Assert.Equal(OK, IDT_Device.SharedController.ip_connectToSocket(reader.Address, false, IDT_DEVICE_Types.IDT_DEVICE_DYNAMAGXvivopay, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH));
                use(IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);
                Swipe swipe = new Swipe();

                // Until device_enableSecureHeadForMSII is called the start is refused with
                // ERR_CMD_NOT_AVAILABLE, so this order of calls is part of what the test checks.
                Assert.Equal(RETURN_CODE.RETURN_CODE_ERR_CMD_NOT_AVAILABLE, MiniSmart.msr_startMSRSwipe(5, "", swipe.Swiped, swipe.Timeout, (e, c) => { }));
                Assert.Equal(OK, VP8800_device.IDTech_device.device_enableSecureHeadForMSII());
                Assert.Equal(OK, MiniSmart.msr_startMSRSwipe(5, "", swipe.Swiped, swipe.Timeout, (e, c) => { }));
                Assert.True(swipe.Done.WaitOne(5000));
                Assert.Equal(Track1, swipe.Card.msr_track1);
                Assert.Equal(Track2, swipe.Card.msr_track2);
                Assert.Equal(OK, MiniSmart.msr_cancelMSRSwipe(""));
                // Compares, in full, the last command with prefix 531A that the MagneSafe reader
                // received.
                Assert.Equal("531A0132", magneSafe.LastReceived("531A"));
                // Each connection is closed by its address, device type and protocol, so the first
                // reader's address is closed once for each type it was opened under.
                IDT_Device.ip_closeSocket(magneSafe.Address, IDT_DEVICE_Types.IDT_DEVICE_MAGNESAFE, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDTECH);
                IDT_Device.ip_closeSocket(reader.Address, IDT_DEVICE_Types.IDT_DEVICE_DYNAMAGXvivopay, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);
                IDT_Device.ip_closeSocket(reader.Address, IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);
            }
        }

        [Fact]
        public void SpectrumProSwipeComesThroughTheKioskIIIReader()
        {
            using (StandIn kiosk = new StandIn(0))
            {
                kiosk.Given["track2"] = Track2;
                // The kiosk reader is opened as KIOSK_III over VivoTech, while the main reader is
                // then used as KIOSK_IV over the IDTech protocol.
                Assert.Equal(OK, IDT_Device.SharedController.ip_connectToSocket(kiosk.Address, false, IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH));
                use(IDT_DEVICE_Types.IDT_DEVICE_KIOSK_IV, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDTECH);
                Swipe swipe = new Swipe();
                Callbacks callbacks = new Callbacks();

                // The 2 s wait set here is the one the comment below refers to.
                Assert.Equal(OK, SpectrumPro.msr_startMSRSwipe(2, "", swipe.Swiped, swipe.Timeout, (e, c) => { }));
                Assert.True(swipe.Done.WaitOne(5000));
                Assert.Equal(Track2, swipe.Card.msr_track2);
                // The KIOSK_IV reader's last command with prefix 764631 must match this string
                // exactly.
                Assert.Equal("7646310000", reader.LastReceived("764631"));
                // The swipe's wait (2 s) ended with the swipe.
                Assert.Null(callbacks.WaitFor(DeviceState.TransactionFailed, 2500));
                Assert.Equal(OK, SpectrumPro.msr_cancelMSRSwipe(""));
                // The kiosk reader's last command with prefix 0501 must be just those four
                // characters, with nothing after the prefix.
                Assert.Equal("0501", kiosk.LastReceived("0501"));
                IDT_Device.ip_closeSocket(kiosk.Address, IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);
            }
        }

        [Fact]
        public void SetsCaptureModeDisablesAndReportsStatus()
        {
            // The three flags are shared by all the status reads, and each getFunctionStatus
            // overwrites all three.
            bool enable = false, buffer = false, notify = false;

            // The two-argument capture mode on UniPay leaves all three flags set, while
            // MiniSmart's one-argument false below leaves only enable set.
            Assert.Equal(OK, UniPay.msr_captureMode(true, true));
            Assert.Equal(OK, UniPay.msr_getFunctionStatus(ref enable, ref buffer, ref notify));
            Assert.True(enable && buffer && notify);
            Assert.Equal(OK, MiniSmart.msr_captureMode(false));
            Assert.Equal(OK, MiniSmart.msr_getFunctionStatus(ref enable, ref buffer, ref notify));
            Assert.True(enable);
            Assert.False(buffer || notify);
            Assert.Equal(OK, SpectrumPro.msr_captureMode(true));
            // Disabling after capture mode must clear enable, as read back through SpectrumPro.
            Assert.Equal(OK, SpectrumPro.msr_disable());
            Assert.Equal(OK, SpectrumPro.msr_getFunctionStatus(ref enable, ref buffer, ref notify));
            Assert.False(enable);
            Assert.Equal(OK, UniPay.msr_disable());
            Assert.Equal(OK, MiniSmart.msr_disable());
        }

        [Fact]
        public void ReadsClearsAndFlushesTheBuffer()
        {
            IDTTransactionData card = null;
            Swipe swipe = new Swipe();
            // This swipe fills the reader's buffer; its results are not checked, but the reads
            // below depend on it having arrived within the 5 s.
            UniPay.msr_startMSRSwipe(5, "", swipe.Swiped, swipe.Timeout, (e, c) => { });
            swipe.Done.WaitOne(5000);

            // MiniSmart and SpectrumPro both read the tracks of the swipe started through UniPay,
            // so all three modules reach one buffer on the reader.
            Assert.Equal(OK, MiniSmart.msr_getMSRData(ref card));
            Assert.Equal(Track1, card.msr_track1);
            Assert.Equal(Track2, card.msr_track2);
            Assert.Equal(OK, SpectrumPro.msr_getMSRData(ref card));
            Assert.Equal(Track2, card.msr_track2);
            Assert.Equal(OK, UniPay.msr_clearMSRData());
            // Once UniPay has cleared the buffer, a read returns the reader's NakNoValue, cast to
            // RETURN_CODE.
            Assert.Equal((RETURN_CODE)StandIn.NakNoValue, UniPay.msr_getMSRData(ref card));
            Assert.Equal(OK, MiniSmart.msr_clearMSRData());
            Assert.Equal(OK, SpectrumPro.msr_clearMSRData());
            Assert.Equal(OK, MiniSmart.msr_flushTrackData());
            Assert.Equal(OK, SpectrumPro.msr_flushTrackData());
            Assert.Equal(OK, UniPay.msr_flushTrackData());
            // Only the last flush, through UniPay, is checked: the command with prefix 734650 must
            // match this string in full.
            Assert.Equal("7346500132", reader.LastReceived("734650"));
        }

        [Fact]
        public void SwitchesTheUsbInterfaceMode()
        {
            // true and false give commands with prefix 010A that differ only in their final byte,
            // 01 or 00, and all three modules send the same form.
            Assert.Equal(OK, MiniSmart.msr_switchUSBInterfaceMode(true));
            Assert.Equal("010A0001", reader.LastReceived("010A"));
            Assert.Equal(OK, SpectrumPro.msr_switchUSBInterfaceMode(false));
            Assert.Equal("010A0000", reader.LastReceived("010A"));
            Assert.Equal(OK, UniPay.msr_switchUSBInterfaceMode(true));
            Assert.Equal("010A0001", reader.LastReceived("010A"));
        }

        [Fact]
        public void KeepsTheWhiteList()
        {
            byte[] list = null;

            // Only the first array comes back from RetrieveWhiteList; the second may be two bytes,
            // null or empty, and the call still succeeds.
            Assert.Equal(OK, UniPay.msr_setWhiteList(new byte[] { 0x11, 0x22, 0x33 }, new byte[] { 0xAA, 0xBB }));
            Assert.Equal(OK, UniPay.msr_RetrieveWhiteList(ref list));
            Assert.Equal("112233", Common.getHexStringFromBytes(list));
            Assert.Equal(OK, MiniSmart.msr_setWhiteList(new byte[] { 0x44 }, null));
            Assert.Equal(OK, MiniSmart.msr_RetrieveWhiteList(ref list));
            Assert.Equal("44", Common.getHexStringFromBytes(list));
            Assert.Equal(OK, SpectrumPro.msr_setWhiteList(new byte[] { 0x55, 0x66 }, new byte[0]));
            Assert.Equal(OK, SpectrumPro.msr_RetrieveWhiteList(ref list));
            Assert.Equal("5566", Common.getHexStringFromBytes(list));
        }

        [Fact]
        public void KeepsSettings()
        {
            // value and option are reused across the setting reads below; each read overwrites
            // them.
            byte value = 0, encryption = 0, option = 0;
            byte[] values = null;

            Assert.Equal(OK, UniPay.msr_setSetting(0x11, 0x01));
            Assert.Equal(OK, UniPay.msr_getSetting(0x11, ref value));
            Assert.Equal(1, value);
            // MiniSmart sets and reads settings as byte arrays, while UniPay uses a single byte.
            Assert.Equal(OK, MiniSmart.msr_setSetting(0x20, new byte[] { 0x2A, 0x2B }));
            Assert.Equal(OK, MiniSmart.msr_getSetting(0x20, ref values));
            Assert.Equal("2A2B", Common.getHexStringFromBytes(values));
            // A single byte set through SpectrumPro reads back as a one-byte array.
            Assert.Equal(OK, SpectrumPro.msr_setSetting(0x21, 0x3D));
            Assert.Equal(OK, SpectrumPro.msr_getSetting(0x21, ref values));
            Assert.Equal("3D", Common.getHexStringFromBytes(values));

            Assert.Equal(OK, UniPay.msr_setClearPANID(4));
            Assert.Equal(OK, UniPay.msr_getClearPANID(ref value));
            Assert.Equal(4, value);
            // The command sent with prefix 73530106 ends with the 4 set above as its final byte.
            Assert.Equal("7353010601" + "04", reader.LastReceived("73530106"));
            Assert.Equal(OK, MiniSmart.msr_setExpirationMask(false));
            Assert.Equal(OK, MiniSmart.msr_getExpirationMask(ref value));
            // An expiration mask set to false reads back as 0x31, not as 0 or 1.
            Assert.Equal(0x31, value);
            Assert.Equal(OK, SpectrumPro.msr_setSwipeEncryption(0x02));
            Assert.Equal(OK, SpectrumPro.msr_getSwipeEncryption(ref encryption));
            Assert.Equal(2, encryption);
            Assert.Equal(OK, UniPay.msr_setSwipeForcedEncryptionOption(true, false, true, true));
            Assert.Equal(OK, UniPay.msr_getSwipeForcedEncryptionOption(ref option));
            // The four flags map to bits in argument order: true, false, true, true sets bits 0, 2
            // and 3, so 1 + 4 + 8 = 13, which is 0x0D.
            Assert.Equal(0x0D, option);
            Assert.Equal(OK, MiniSmart.msr_setSwipeMaskOption(false, true, true));
            Assert.Equal(OK, MiniSmart.msr_getSwipeMaskOption(ref option));
            // The same rule with false, true, true sets bits 1 and 2, so 2 + 4 = 6.
            Assert.Equal(0x06, option);
            // That mask option goes out as 0106 after the prefix 73530186.
            Assert.Equal("73530186" + "0106", reader.LastReceived("73530186"));
            Assert.StartsWith("IDTechSDK, Version", UniPay.DLL_Version());
            Assert.StartsWith("IDTechSDK, Version", MiniSmart.DLL_Version());
            Assert.StartsWith("IDTechSDK, Version", SpectrumPro.DLL_Version());
        }
    }
}
