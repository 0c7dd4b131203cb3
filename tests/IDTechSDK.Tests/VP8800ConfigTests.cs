// Tests of each job of VP8800_config.IDTech_config against the stand-in reader: what a set stores, the get gives back.
using IDTechSDK;
using VP8800_config;
using Xunit;

namespace IDTechSDK.Tests
{
    /// <summary>
    /// Uses a VP8800rkis through the base constructor without a protocol argument.
    /// </summary>
    public class VP8800ConfigTests : ReaderTest
    {
        const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

        public VP8800ConfigTests() : base(IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis)
        {
        }

        [Fact]
        public void IdentifiesTheReader()
        {
            // The reader's serial contains a NUL character, and config_getSerialNumber drops it,
            // giving "SN1234".
            reader.Given["serial"] = "SN\u00001234";
            reader.Given["model"] = "VP8800-1";
            string serial = "", model = "";

            Assert.Equal(OK, IDTech_config.config_getSerialNumber(ref serial, ""));
            Assert.Equal(OK, IDTech_config.config_getModelNumber(ref model));

            Assert.Equal("SN1234", serial);
            Assert.Equal("VP8800-1", model);
            Assert.StartsWith("IDTechSDK, Version 1.0.0.0", IDTech_config.DLL_Version());
        }

        [Fact]
        public void KeepsKeySlots()
        {
            // Each key entry is four bytes. The slot status returns all entries joined in the
            // order they were added, and the key slot info for 5 with 0x10 returns only the entry
            // that begins 05 10.
            reader.Keys.Add(new byte[] { 0x05, 0x10, 0x00, 0x01 });
            reader.Keys.Add(new byte[] { 0x02, 0x03, 0x00, 0x01 });
            int pin = -1, data = -1;
            byte[] slots = null, info = null;

            Assert.Equal(OK, IDTech_config.config_setPINKeySlot(3));
            Assert.Equal(OK, IDTech_config.config_getPINKeySlot(ref pin));
            Assert.Equal(OK, IDTech_config.config_setDataKeySlot(4));
            Assert.Equal(OK, IDTech_config.config_getDataKeySlot(ref data));
            Assert.Equal(OK, IDTech_config.config_getStatusKeySlots(ref slots));
            Assert.Equal(OK, IDTech_config.config_getKeySlotInfo(5, 0x10, ref info));

            Assert.Equal(3, pin);
            Assert.Equal(4, data);
            Assert.Equal("0510000102030001", Common.getHexStringFromBytes(slots));
            Assert.Equal("05100001", Common.getHexStringFromBytes(info));
            // Slot 10 is refused with BAD_INPUT_ERROR, while 3 and 4 are accepted.
            Assert.Equal(RETURN_CODE.BAD_INPUT_ERROR, IDTech_config.config_setPINKeySlot(10));

            // The same replies in the extended layout.
            reader.ReplyVersion = '3';
            // The slots stored earlier are still held by the reader, so the extended reply layout
            // must decode to the same values.
            Assert.Equal(OK, IDTech_config.config_getPINKeySlot(ref pin));
            Assert.Equal(OK, IDTech_config.config_getStatusKeySlots(ref slots));
            Assert.Equal(OK, IDTech_config.config_getKeySlotInfo(5, 0x10, ref info));
            Assert.Equal(3, pin);
            Assert.Equal("0510000102030001", Common.getHexStringFromBytes(slots));
            Assert.Equal("05100001", Common.getHexStringFromBytes(info));
        }

        [Fact]
        public void KeepsNetworkAndWirelessSettings()
        {
            byte[] mac = null;
            bool isStatic = false;
            string address = "", subnet = "", gateway = "", dns = "", ssid = "", password = "", wifiAddress = "", wifiSubnet = "", wifiGateway = "";
            byte wifiMode = 0, workMode = 0;

            Assert.Equal(OK, IDTech_config.config_setEthernetMACAddress(new byte[] { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E }));
            Assert.Equal(OK, IDTech_config.config_getEthernetMACAddress(ref mac, ""));
            Assert.Equal("001A2B3C4D5E", Common.getHexStringFromBytes(mac));

            Assert.Equal(OK, IDTech_config.config_setNetworkConfiguration(true, "10.1.2.3", "255.255.255.0", "10.1.2.1", "10.1.2.2"));
            Assert.Equal(OK, IDTech_config.config_getNetworkConfiguration(ref isStatic, ref address, ref subnet, ref gateway, ref dns));
            Assert.True(isStatic);
            Assert.Equal(new[] { "10.1.2.3", "255.255.255.0", "10.1.2.1", "10.1.2.2" }, new[] { address, subnet, gateway, dns });

            // The Wi-Fi mode is passed as the string "1" and read back as the byte of character
            // '1' (0x31), not as the number 1. The work mode below behaves the same way with '2'.
            Assert.Equal(OK, IDTech_config.config_setWifiConfig("1", "kiosk-net", "secret12", "10.9.0.5", "255.255.0.0", "10.9.0.1"));
            Assert.Equal(OK, IDTech_config.config_getWifiConfig(ref wifiMode, ref ssid, ref password, ref wifiAddress, ref wifiSubnet, ref wifiGateway));
            Assert.Equal((byte)'1', wifiMode);
            Assert.Equal(new[] { "kiosk-net", "secret12", "10.9.0.5", "255.255.0.0", "10.9.0.1" }, new[] { ssid, password, wifiAddress, wifiSubnet, wifiGateway });

            Assert.Equal(OK, IDTech_config.config_setWirelessWorkMode("2"));
            Assert.Equal(OK, IDTech_config.config_getWirelessWorkMode(ref workMode));
            Assert.Equal((byte)'2', workMode);

            Assert.Equal(OK, IDTech_config.config_setBluetoothParameters("Kiosk 7", "123456", "654321"));
            // The command 77-81 carries the name, a NUL, and then the two six-digit values joined
            // with no separator.
            Assert.Equal("7781" + Common.getHexStringFromBytes(Common.EncodeStringToBytes("Kiosk 7\0123456654321")), reader.LastReceived("7781"));
            // A non-digit in the second value is refused with BAD_INPUT_ERROR.
            Assert.Equal(RETURN_CODE.BAD_INPUT_ERROR, IDTech_config.config_setBluetoothParameters("Kiosk 7", "12345a", "654321"));
        }

        [Fact]
        public void SendsTheWhiteListInsideASecureTask()
        {
            Assert.Equal(OK, IDTech_config.config_setWhiteList(new byte[] { 0x41, 0x42, 0x43 }));

            // Each of the three commands is checked by its prefix. LastReceived does not show the
            // order in which they were sent.
            Assert.Equal("120000", reader.LastReceived("1200"));
            Assert.Equal("9115414243", reader.LastReceived("9115"));
            Assert.Equal("900701", reader.LastReceived("9007"));
        }

        [Fact]
        public void KeepsLedBeeperAndEncryptionControl()
        {
            // Each variable starts at the opposite of its expected value, so the assertions prove
            // that the getters actually wrote it.
            bool msrLed = true, iccLed = false, beeper = true, msr = true, icc = false;
            // Preset to true so the test can see setLEDController clear it. Each static
            // software-control flag ends up the opposite of its argument: false gives
            // softwareControlMSRLED true, and true gives softwareControlICCLED false.
            IDT_Device.softwareControlICCLED = true;

            Assert.Equal(OK, IDTech_config.config_setLEDController(false, true));
            Assert.True(IDT_Device.softwareControlMSRLED);
            Assert.False(IDT_Device.softwareControlICCLED);
            Assert.Equal(OK, IDTech_config.config_getLEDController(ref msrLed, ref iccLed));
            Assert.Equal(OK, IDTech_config.config_setBeeperController(false));
            Assert.Equal(OK, IDTech_config.config_getBeeperController(ref beeper));
            Assert.Equal(OK, IDTech_config.config_setEncryptionControl(false, true));
            Assert.Equal(OK, IDTech_config.config_getEncryptionControl(ref msr, ref icc));

            Assert.False(msrLed);
            Assert.True(iccLed);
            Assert.False(beeper);
            Assert.False(msr);
            Assert.True(icc);
        }

        [Fact]
        public void KeepsTheBaudRate()
        {
            int baud = 0;

            // The stored baud code 9 is read back unchanged.
            Assert.Equal(OK, IDTech_config.config_setBaudRate(9));
            Assert.Equal(OK, IDTech_config.config_getBaudRate(ref baud));

            Assert.Equal(9, baud);
        }

        [Fact]
        public void KeepsSwipeAndDoneButtons()
        {
            // done starts at 9, so reading back 0 shows that the getter wrote it.
            byte swipe = 0, done = 9, delay = 0;

            Assert.Equal(OK, IDTech_config.config_setSwipeandDone(1, 0, 15));
            Assert.Equal(OK, IDTech_config.config_getSwipeandDone(ref swipe, ref done, ref delay));

            Assert.Equal(new byte[] { 1, 0, 15 }, new[] { swipe, done, delay });
            // The third value is accepted at 15 and refused at 31.
            Assert.Equal(RETURN_CODE.BAD_INPUT_ERROR, IDTech_config.config_setSwipeandDone(1, 0, 31));
        }
    }
}
