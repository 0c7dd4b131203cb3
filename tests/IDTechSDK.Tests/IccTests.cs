// Tests of each job of the chip-card modules NEO2_icc and MiniSmartII_icc against the stand-in reader.
using IDTechSDK;
using Xunit;
using MiniSmart = MiniSmartII_icc.IDTech_icc;
using NEO2 = NEO2_icc.IDTech_icc;

namespace IDTechSDK.Tests
{
    public class IccTests : ReaderTest
    {
        const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        const string Atr = "3B6800000073C84013009000";
        const string Select = "00A4040007A0000000031010";

        public IccTests() : base(IDT_DEVICE_Types.IDT_DEVICE_NEO2)
        {
            // The reader answers a power-on with this ATR, but only while a card is seated.
            reader.Given["atr"] = Atr;
        }

        static string hex(byte[] data)
        {
            return Common.getHexStringFromBytes(data);
        }

        [Fact]
        public void PowersTheCardAndReadsItsAtr()
        {
            byte[] neo2Atr = null, miniAtr = null;

            // With no card seated, NEO2 reports 0x030C while MiniSmart II returns the reader's
            // NakNoCard value unchanged.
            Assert.Equal((RETURN_CODE)0x030C, NEO2.icc_powerOnICC(ref neo2Atr, 0x20));
            Assert.Equal((RETURN_CODE)ReaderStandIn.ReaderStandIn.NakNoCard, MiniSmart.icc_powerOnICC(ref miniAtr, 0x20));
            reader.CardSeated = true;
            Assert.Equal(OK, NEO2.icc_powerOnICC(ref neo2Atr, 0x20));
            Assert.Equal(OK, MiniSmart.icc_powerOnICC(ref miniAtr, 0x20));

            Assert.Equal(Atr, hex(neo2Atr));
            Assert.Equal(Atr, hex(miniAtr));
            Assert.Equal(OK, NEO2.icc_powerOffICC());
            Assert.Equal(OK, MiniSmart.icc_powerOffICC());
        }

        [Fact]
        public void ExchangesApdus()
        {
            reader.CardSeated = true;
            byte[] atr = null, neo2 = null, mini = null, encrypted = null, ksn = null, nextKsn = null;
            NEO2.icc_powerOnICC(ref atr, 0x20);

            Assert.Equal(OK, NEO2.icc_exchangeAPDU(Select, ref neo2));
            Assert.Equal(OK, MiniSmart.icc_exchangeAPDU(Select, ref mini));
            // The NEO2 result is the card's response data followed by status 9000.
            Assert.Equal("6F0984" + "07A0000000031010" + "9000", hex(neo2));
            // MiniSmart II returns the same bytes behind one extra leading byte, 06.
            Assert.Equal("06" + hex(neo2), hex(mini));

            Assert.Equal(OK, NEO2.icc_getAPDU_KSN(ref ksn));
            Assert.Equal(OK, MiniSmart.icc_exchangeEncryptedAPDU(Select, ref encrypted));
            Assert.Equal(OK, NEO2.icc_exchangeEncryptedAPDU(Select, ref mini));
            Assert.Equal(OK, MiniSmart.icc_getAPDU_KSN(ref nextKsn));
            Assert.Equal(10, ksn.Length);
            // The encrypted result is one byte longer than the plain NEO2 response, and the two
            // encrypted results differ even though they are for the same APDU.
            Assert.Equal(neo2.Length + 1, encrypted.Length);
            Assert.NotEqual(hex(encrypted), hex(mini));
            // Two encrypted exchanges between the KSN reads move the last KSN byte on by 2,
            // counted across both modules.
            Assert.Equal(ksn[9] + 2, nextKsn[9]);
        }

        [Fact]
        public void ReportsCardAndReaderStatus()
        {
            byte[] status = null, atr = null;
            byte readerStatus = 0;
            reader.CardSeated = true;
            MiniSmart.icc_powerOnICC(ref atr, 0x20);

            Assert.Equal(OK, NEO2.icc_getICCStatus(ref status, ref atr));
            // A powered card reports 0x03 with its ATR; after power off the status is 0x01 and the
            // ATR is empty.
            Assert.Equal(0x03, status[0]);
            Assert.Equal(Atr, hex(atr));
            Assert.Equal(OK, MiniSmart.icc_powerOffICC());
            Assert.Equal(OK, MiniSmart.icc_getICCStatus(ref status, ref atr));
            Assert.Equal(0x01, status[0]);
            Assert.Empty(atr);
            Assert.Equal(OK, NEO2.icc_getICCReaderStatus(ref readerStatus));
            // The reader status is 0x03 with a card in, and 0x00 after CardSeated is cleared.
            Assert.Equal(0x03, readerStatus);
            reader.CardSeated = false;
            Assert.Equal(OK, MiniSmart.icc_getICCReaderStatus(ref readerStatus));
            Assert.Equal(0x00, readerStatus);
        }

        [Fact]
        public void KeepsReadingCharacteristics()
        {
            string neo2 = "", mini = "";

            Assert.Equal(OK, NEO2.icc_setReadingCharacteristics(2));
            Assert.Equal(OK, MiniSmart.icc_getReadingCharacteristics(ref mini));
            // Reading characteristic 2 turns burstMode on for the current link, and 1 turns it off
            // again; the getter returns the value as text.
            Assert.True(IDTechComm.currentComm("").burstMode);
            Assert.Equal(OK, MiniSmart.icc_setReadingCharacteristics(1));
            Assert.Equal(OK, NEO2.icc_getReadingCharacteristics(ref neo2));

            Assert.Equal("2", mini);
            Assert.Equal("1", neo2);
            Assert.False(IDTechComm.currentComm("").burstMode);
        }

        [Fact]
        public void KeepsDukptKeyTypeAndFormat()
        {
            byte type = 9, format = 9;

            Assert.Equal(OK, NEO2.icc_setKeyTypeForICCDUKPT(0x01));
            Assert.Equal(OK, MiniSmart.icc_getKeyTypeForICCDUKPT(ref type));
            Assert.Equal(OK, MiniSmart.icc_setKeyFormatForICCDUKPT(0x01));
            Assert.Equal(OK, NEO2.icc_getKeyFormatForICCDUKPT(ref format));

            Assert.Equal(1, type);
            Assert.Equal(1, format);
            // 0x02 is refused with ERROR_INVALID_PARAMETER.
            Assert.Equal(RETURN_CODE.ERROR_INVALID_PARAMETER, NEO2.icc_setKeyTypeForICCDUKPT(0x02));
        }

        [Fact]
        public void KeepsExpiryOptionAndClearPanDigits()
        {
            // Setting 72 08 is preset to 01, and that byte appears at index 5 of the option
            // returned.
            reader.SetSetting(0x72, 0x08, new byte[] { 0x01 });
            byte[] option = null;
            byte pre = 0, post = 0;

            Assert.Equal(OK, NEO2.icc_getExpiryDateOption(ref option));
            Assert.Equal(0x01, option[5]);
            Assert.Equal(OK, NEO2.icc_setClearPANID(6, 4));
            Assert.Equal(OK, MiniSmart.icc_getClearPANID(ref pre, ref post));
            // 6 leading and 4 trailing clear PAN digits written through NEO2 read back unchanged
            // through MiniSmart II.
            Assert.Equal(new byte[] { 6, 4 }, new[] { pre, post });
        }

        [Fact]
        public void EnablesDisablesAndNotifies()
        {
            bool enabled = false, notify = false;

            // enable(true) turns on both the function and notification; enable(false) then clears
            // notification, and only disable clears enabled.
            Assert.Equal(OK, NEO2.icc_enable(true));
            Assert.Equal(OK, MiniSmart.icc_getFunctionStatus(ref enabled, ref notify));
            Assert.True(enabled);
            Assert.True(notify);
            Assert.Equal(OK, MiniSmart.icc_enable(false));
            Assert.Equal(OK, NEO2.icc_getFunctionStatus(ref enabled, ref notify));
            Assert.False(notify);
            Assert.Equal(OK, MiniSmart.icc_disable());
            Assert.Equal(OK, NEO2.icc_disable());
            Assert.Equal(OK, NEO2.icc_getFunctionStatus(ref enabled, ref notify));
            Assert.False(enabled);

            Assert.Equal(OK, NEO2.icc_setICCNotification(false));
            // Turning notification off sends a frame ending in FF, and turning it on sends one
            // ending in 01; both begin 72 53 01 10 01.
            Assert.Equal("7253011001FF", reader.LastReceived("72530110"));
            Assert.Equal(OK, MiniSmart.icc_setICCNotification(true));
            Assert.Equal("725301100101", reader.LastReceived("72530110"));
            Assert.StartsWith("IDTechSDK, Version", NEO2.DLL_Version());
            Assert.StartsWith("IDTechSDK, Version", MiniSmart.DLL_Version());
        }
    }
}
