// Tests of each job of VP8800_device.IDTech_device against the stand-in reader.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using IDTechSDK;
using VP8800_device;
using Xunit;

namespace IDTechSDK.Tests
{
    public class VP8800DeviceTests : ReaderTest
    {
        const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

        public VP8800DeviceTests() : base(IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis)
        {
        }

        /// <summary>
        /// Gives uppercase hex, as the comparisons in these tests show.
        /// </summary>
        static string hex(byte[] data)
        {
            return Common.getHexStringFromBytes(data);
        }

        [Fact]
        public void IdentifiesTheReader()
        {
            reader.Given["serial"] = "SN20261214";
            reader.Given["productType"] = "564D38";
            reader.Given["processorType"] = "0A0B";
            reader.Given["hardware"] = "VP8800 HW 2.1";
            reader.Given["uid"] = "00112233445566778899AABBCCDDEEFF";
            reader.Given["module"] = "VP8800 FW 1.02";
            reader.Given["bootloader"] = "0105";
            // The product and processor buffers are sized in advance, at 3 and 2 bytes, to match
            // the values given to the reader.
            byte[] product = new byte[3];
            byte[] processor = new byte[2];
            string hardware = "", uid = "", module = "", bootLoader = "";
            byte[] tlv = null;

            Assert.Equal(OK, IDTech_device.device_pingDevice(""));
            Assert.Equal(OK, IDTech_device.device_getProductType(ref product));
            Assert.Equal(OK, IDTech_device.device_getProcessorType(ref processor));
            Assert.Equal(OK, IDTech_device.device_getHardwareInfor(ref hardware));
            Assert.Equal(OK, IDTech_device.device_getUIDofMCU(ref uid));
            Assert.Equal(OK, IDTech_device.device_getModuleVer(ref module));
            Assert.Equal(OK, IDTech_device.device_getUsbBootLoader(ref bootLoader));
            Assert.Equal(OK, IDTech_device.device_terminalInfo(ref tlv));

            Assert.Equal("564D38", hex(product));
            Assert.Equal("0A0B", hex(processor));
            Assert.Equal("VP8800 HW 2.1", hardware);
            // The UID comes back in lowercase hex even though the reader was given uppercase.
            Assert.Equal("00112233445566778899aabbccddeeff", uid);
            Assert.Equal("VP8800 FW 1.02", module);
            Assert.Equal("0105", bootLoader);
            // The terminal info TLV carries the serial as ASCII bytes under tag 9F1E.
            Assert.Equal(hex(Encoding.ASCII.GetBytes("SN20261214")), Common.processTLVUnencrypted(tlv, false)["9F1E"]);
        }

        [Fact]
        public void ReportsStatusAndControlsPower()
        {
            reader.CardSeated = true;
            reader.Given["battery"] = "352";
            reader.Given["light"] = "528";
            byte[] status = null;
            string voltage = null;
            ushort light = 0;

            Assert.Equal(OK, IDTech_device.device_pollCardReader(ref status));
            Assert.Equal(OK, IDTech_device.device_getBatteryVoltage(ref voltage));
            Assert.Equal(OK, IDTech_device.device_getLightSensorVal(ref light, ""));
            Assert.Equal(OK, IDTech_device.device_lowPowerMode(true, false));
            Assert.Equal(OK, IDTech_device.device_enterStopMode());
            Assert.Equal(OK, IDTech_device.device_setSleepModeTime(300));
            Assert.Equal(OK, IDTech_device.device_calibrateParameters(7));

            // With a card seated, the first poll status byte is 01 and the rest are zero.
            Assert.Equal("010000000000", hex(status));
            // The battery value 352 comes back padded to four digits, as "0352".
            Assert.Equal("0352", voltage);
            Assert.Equal(528, light);
            // device_lowPowerMode(true, false) ends its command with 01 00, one byte for each
            // flag.
            Assert.Equal("F0040100", reader.LastReceived("F004"));
            Assert.Equal("78467201", reader.LastReceived("784672"));
            // 300 seconds of sleep time travels as the two bytes 01 2C (0x012C = 300).
            Assert.Equal("784671012C", reader.LastReceived("784671"));
            Assert.Equal("860107", reader.LastReceived("8601"));
        }

        [Fact]
        public void RebootsAndSetsTheSelfCheckTimeThenReconnects()
        {
            // The ping after the reboot shows that the connection can be used again without
            // reconnecting.
            Assert.Equal(OK, IDTech_device.device_rebootDevice(""));
            Assert.Equal(OK, IDTech_device.device_pingDevice(""));

            // Reconnects to the same reader as a VP8800rkiew over VIVOTECH before the self-check
            // time is set.
            IDT_Device.SharedController.ip_connectToSocket(reader.Address, false, IDT_DEVICE_Types.IDT_DEVICE_VP8800rkiew, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);
            Assert.Equal(OK, IDTech_device.device_setSelfCheckTime(23, 5, ""));
            // Hour 23 and minute 5 are sent as BCD, 23 and 05, not as 0x17 and 0x05.
            Assert.Equal("25072305", reader.LastReceived("2507"));
            Assert.Equal(OK, IDTech_device.device_pingDevice(""));
        }

        [Fact]
        public void DrivesLedsBuzzerAndUserInterface()
        {
            Assert.Equal(OK, IDTech_device.device_controlLED(1, 2, 100, 100, ""));
            // The two timing arguments of device_controlLED do not appear in the command, which
            // carries only 01 02.
            Assert.Equal("0A020102", reader.LastReceived("0A02"));
            Assert.Equal(OK, IDTech_device.device_controlIndicator(2, true));
            Assert.Equal("F0FF0201", reader.LastReceived("F0FF"));
            Assert.Equal(OK, IDTech_device.device_controlLED_ICC(2, 500));
            // The ICC LED command ends with mode 02 and 500 as the two bytes 01 F4.
            Assert.Equal("754601030201F4", reader.LastReceived("75460103"));
            Assert.Equal(OK, IDTech_device.device_setBuzzerLED(1, 2, true));
            Assert.Equal("0102FF010201", reader.LastReceived("0102"));
            Assert.Equal(OK, IDTech_device.device_controlUserInterface(new byte[] { 0x03, 0x01, 0x00, 0x00 }));
            // The user-interface command shares the prefix 0102 with the buzzer command, so
            // LastReceived now returns this later one: the four bytes passed in.
            Assert.Equal("010203010000", reader.LastReceived("0102"));
            Assert.Equal(OK, IDTech_device.device_controlBeep(1, 2000, 300));
            // A frequency of 2000 (0x07D0) and a duration of 300 (0x012C) are sent as the ASCII
            // text "07D0012C", not as raw bytes.
            Assert.Equal("7546010201" + hex(Encoding.ASCII.GetBytes("07D0012C")), reader.LastReceived("75460102"));
            Assert.Equal(OK, IDTech_device.device_controlBeeperEnable(false));
            Assert.Equal("7546010100", reader.LastReceived("75460101"));
            Assert.Equal(OK, IDTech_device.device_enaBlueLED(new byte[] { 0x01 }));
            Assert.Equal("F0F701", reader.LastReceived("F0F7"));
            Assert.Equal(OK, IDTech_device.device_disBlueLED());
            Assert.Equal("F0F6", reader.LastReceived("F0F6"));
            Assert.Equal(OK, IDTech_device.device_onYellowLED());
            Assert.Equal(OK, IDTech_device.device_offYellowLED());
            // Both yellow-LED commands share the prefix F0F, so LastReceived returns the command
            // of the later call, device_offYellowLED.
            Assert.Equal("F0FA", reader.LastReceived("F0F"));
            Assert.Equal(OK, IDTech_device.device_buzzer());
            Assert.Equal(OK, IDTech_device.device_buzzerOnOff());
            // The same holds for the buzzer pair: F0FE belongs to device_buzzerOnOff, the later of
            // the two.
            Assert.Equal("F0FE", reader.LastReceived("F0F"));
        }

        [Fact]
        public void SetsTheDateAndReadsItBack()
        {
            // The clock setting is seeded with other bytes first, so the read-back can match today
            // only after device_setDateTime has written it.
            reader.SetSetting(0x78, 0x50, new byte[] { 0x99, 0x01, 0x01, 0x00, 0x00, 0x00 });
            byte[] dateTime = null;

            Assert.Equal(OK, IDTech_device.device_setDateTime());
            Assert.Equal(OK, IDTech_device.device_getDateTime(ref dateTime));

            DateTime now = DateTime.Now;
            // Only the first three bytes are compared, each in BCD; month 12, for example, reads
            // as 0x12.
            Assert.Equal(new[] { Common.DecToBcd(now.Year % 100), Common.DecToBcd(now.Month), Common.DecToBcd(now.Day) }, dateTime.Take(3));
        }

        [Fact]
        public void KeepsFilesOnTheReader()
        {
            reader.Given["capacity"] = "100000";
            // Block counter and total (3 bytes each) of every file-transfer callback, as it came.
            List<string> counters = new List<string>();
            // The callback is static and runs on the transfer's own thread, so access to the list
            // is locked.
            IDT_Device.setCallback((type, state, data, card, emv, rc, ip) =>
            {
                lock (counters)
                {
                    counters.Add(hex(data) + (rc == RETURN_CODE.RETURN_CODE_FILE_TRANSFER_BLOCK_COMPLETE_FINAL ? " final" : ""));
                }
            });
            // 4500 bytes arrive as three blocks, so a block holds from 1500 up to 2249 bytes.
            byte[] file = Enumerable.Range(0, 4500).Select(i => (byte)i).ToArray();
            string listing = "";
            int free = 0, used = 0;

            Assert.Equal(OK, IDTech_device.device_createDirectory("logs"));
            Assert.Equal(OK, IDTech_device.device_transferFile("logs/a.bin", file, ""));
            // The transfer finishes in the background. The test waits up to 5 s for four
            // callbacks: three block callbacks plus a final one that repeats block 3 of 3.
            Assert.True(SpinWait.SpinUntil(() => { lock (counters) { return counters.Count == 4; } }, 5000));
            Assert.Equal(new[] { "000001000003", "000002000003", "000003000003", "000003000003 final" }, counters);
            Assert.Equal(file, reader.Files["logs/a.bin"]);
            Assert.Equal(OK, IDTech_device.device_listDirectory("logs", false, false, ref listing, ""));
            // A listing line is "path size". An empty directory lists as "{EMPTY}".
            Assert.Equal("logs/a.bin 4500", listing);
            Assert.Equal(OK, IDTech_device.device_getDriveFreeSpace(ref free, ref used));
            // Free space is the given capacity minus the bytes stored: 100000 - 4500 = 95500.
            Assert.Equal(100000 - 4500, free);
            Assert.Equal(4500, used);

            Assert.Equal(OK, IDTech_device.device_deleteFile("logs/a.bin", ""));
            Assert.Equal(OK, IDTech_device.device_listDirectory("logs", false, false, ref listing, ""));
            Assert.Equal("{EMPTY}", listing);
            Assert.Equal(OK, IDTech_device.device_deleteDirectory("logs", ""));
            // The reader's StatusNotFound comes back mapped through getIDGError(0, ...).
            Assert.Equal(Common.getIDGError(0, ReaderStandIn.ReaderStandIn.StatusNotFound), IDTech_device.device_deleteFile("logs/a.bin", ""));

            // A transfer to a second reader while this one's runs leaves both files whole.
            using (ReaderStandIn.ReaderStandIn second = new ReaderStandIn.ReaderStandIn(0))
            {
                second.Given["capacity"] = "100000";
                byte[] big = Enumerable.Range(0, 60000).Select(i => (byte)(i * 7)).ToArray();
                // The second reader gets its own connection. The large file goes to the first
                // reader by its address while the small one goes to the second, so both transfers
                // run at once.
                IDT_Device.SharedController.ip_connectToSocket(second.Address, false, IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);
                Assert.Equal(OK, IDTech_device.device_transferFile("big.bin", big, reader.Address));
                Assert.Equal(OK, IDTech_device.device_transferFile("other.bin", file, second.Address));
                // Three final callbacks in all: one from the earlier transfer and one from each of
                // the two transfers here.
                Assert.True(SpinWait.SpinUntil(() => { lock (counters) { return counters.Count(c => c.EndsWith("final")) == 3; } }, 10000));
                Assert.Equal(big, reader.Files["big.bin"]);
                Assert.Equal(file, second.Files["other.bin"]);
                // The second reader's socket is closed before the reader is disposed at the end of
                // the using block.
                IDT_Device.ip_closeSocket(second.Address, IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);
            }
        }

        [Fact]
        public void TransferTooLargeForTheFreeSpaceIsRefused()
        {
            reader.Given["capacity"] = "1000";

            // 1001 bytes is one byte over the capacity of 1000, so the transfer is refused with
            // the storage error.
            Assert.Equal(RETURN_CODE.RETURN_CODE_INSUFFICIENT_STORAGE_FOR_FILE_TRANSFER, IDTech_device.device_transferFile("big.bin", new byte[1001], ""));
        }

        [Fact]
        public void PassesCommandsThrough()
        {
            reader.Given["serial"] = "SN0001";
            string serial = hex(Encoding.ASCII.GetBytes("SN0001"));
            byte[] response = null;

            // Each pass-through variant sends command 12-01 and must return only the serial bytes
            // as response data. A null payload and an empty one behave the same.
            Assert.Equal(OK, IDTech_device.device_sendVivoCommandP2(0x12, 0x01, null, ref response));
            Assert.Equal(serial, hex(response));
            Assert.Equal(OK, IDTech_device.device_sendVivoCommandP2_ext(0x12, 0x01, new byte[0], ref response, 1000, false));
            Assert.Equal(serial, hex(response));
            Assert.Equal(OK, IDTech_device.device_sendVivoCommandP3(0x12, 0x01, null, ref response));
            Assert.Equal(serial, hex(response));
            Assert.Equal(OK, IDTech_device.device_sendVivoCommandP4_ext(0x12, 0x01, null, ref response, 1000, false));
            Assert.Equal(serial, hex(response));
            Assert.Equal(OK, IDTech_device.device_sendDataCommand("784602", true, ref response));
            // The data-command path returns the reply with a leading 06 in front of the serial.
            Assert.Equal("06" + serial, hex(response));
            // The complete frame is sent as hex. Its CRC16 covers all 14 preceding bytes and is
            // appended as four hex digits.
            Assert.Equal(OK, IDTech_device.device_sendDataCommand_ext("5669564F74656368320012010000" + Common.crc16(Common.getByteArray("5669564F74656368320012010000"), 0, 14).ToString("X4"), false, ref response, 1000, false));
            Assert.EndsWith(serial, hex(response));
            // Raw mode 1 returns the reply wrapped by makeCommand, and mode 2 returns it wrapped
            // by makeCommandITP.
            Assert.Equal(OK, IDTech_device.device_sendRawCommand("784602", 1, ref response, 1000, false));
            Assert.Equal(hex(Common.makeCommand(Common.getByteArray("06" + serial))), hex(response));
            Assert.Equal(OK, IDTech_device.device_sendRawCommand("784602", 2, ref response, 1000, false));
            Assert.Equal(Common.makeCommandITP("06" + serial), hex(response));
            Assert.Equal(OK, IDTech_device.device_pingDevice(""));
            // Command 0x78 with data 02 gives the same reply as the text command "784602".
            Assert.Equal(OK, IDTech_device.device_sendMacDataCommand(0x78, new byte[] { 0x02 }, null, true, ref response));
            Assert.Equal("06" + serial, hex(response));
        }

        [Fact]
        public void TransactionResultCarriesTheCardAndTheAmount()
        {
            reader.Given["emv"] = "5A084111111111111111";
            Callbacks callbacks = new Callbacks();

            // The amount 12.34 appears as 000000001234 in 9F02, next to the card number given to
            // the reader in tag 5A.
            Assert.Equal(OK, IDTech_device.device_startTransaction(12.34, 0, 2, 0, 30, null, null));
            var result = callbacks.WaitFor(DeviceState.TransactionData);
            Dictionary<string, string> tags = Common.processTLVUnencrypted(result.Item3.emv_unencryptedTags, false);
            Assert.Equal("000000001234", tags["9F02"]);
            Assert.Equal("4111111111111111", tags["5A"]);

            // Activation takes the amount from the given 9F02, 500 in minor units.
            Assert.Equal(OK, IDTech_device.device_activateTransaction(30, Common.getByteArray("9F0206000000000500"), null));
            Assert.Equal("000000000500", Common.processTLVUnencrypted(callbacks.WaitFor(DeviceState.TransactionData).Item3.emv_unencryptedTags, false)["9F02"]);

            Assert.Equal(OK, IDTech_device.device_startTransaction(1.00, 0, 2, 0, 30, null, null));
            Assert.Equal(OK, IDTech_device.device_cancelTransaction());
            // After the cancellation, no transaction data may arrive within 800 ms.
            Assert.Null(callbacks.WaitFor(DeviceState.TransactionData, 800));
        }

        [Fact]
        public void WaitForInsertStartsTheTransactionOnceACardIsSeated()
        {
            reader.Given["emv"] = "5A084111111111111111";
            Callbacks callbacks = new Callbacks();
            byte status = 0xFF;

            // With this extra four-byte argument, no result comes for a full second while no card
            // is seated. Seating the card afterwards lets the transaction start and report.
            Assert.Equal(OK, IDTech_device.device_startTransaction(7.50, 0, 2, 0, 30, null, new byte[] { 0x07, 0x00, 0x00, 0x01 }));
            Assert.Null(callbacks.WaitFor(DeviceState.TransactionData, 1000));
            reader.CardSeated = true;
            var result = callbacks.WaitFor(DeviceState.TransactionData);

            Assert.Equal("000000000750", Common.processTLVUnencrypted(result.Item3.emv_unencryptedTags, false)["9F02"]);
            Assert.Equal(OK, IDTech_device.icc_getICCReaderStatus(ref status, IDTechComm.currentComm("")));
            // After the seated-card transaction, the ICC reader status reads 0x03.
            Assert.Equal(0x03, status);
        }

        [Fact]
        public void CardRemovalIsReportedAndReaderModesSwitch()
        {
            reader.Given["emv"] = "5A084111111111111111";
            Callbacks callbacks = new Callbacks();
            reader.CardSeated = true;

            Assert.Equal(OK, IDTech_device.device_startTransaction(5.00, 0, 2, 0, 30, null, null));
            Assert.NotNull(callbacks.WaitFor(DeviceState.TransactionData));
            // While the card stays seated, no detection event may arrive within 1.5 s. The ICC LED
            // meanwhile shows the same command as device_controlLED_ICC(2, 500).
            Assert.Null(callbacks.WaitFor(DeviceState.DETECTION_STATE, 1500));
            Assert.Equal("754601030201F4", reader.LastReceived("75460103"));
            reader.CardSeated = false;

            // Pulling the card raises a CARD_DETECTION notification and switches the ICC LED
            // command to all zeros.
            Assert.Equal(EVENT_NOTIFICATION_Types.CARD_DETECTION, callbacks.WaitFor(DeviceState.DETECTION_STATE).Item3.Notification);
            Assert.Equal("75460103000000", reader.LastReceived("75460103"));
            Assert.Equal(OK, IDTech_device.device_setBurstMode(1));
            Assert.Equal(OK, IDTech_device.device_setPollMode(0));
            // device_setBurstMode(1) sets burstMode, and device_setPollMode(0) sets autoPoll to
            // true.
            Assert.True(IDTechComm.currentComm("").burstMode);
            Assert.True(IDTechComm.currentComm("").autoPoll);
            Assert.Equal("0400FFF70101", reader.LastReceived("0400"));
        }

        [Fact]
        public void ReadsRiskAndMsrParameters()
        {
            reader.Given["drl2"] = "9F5A0511111111119F6D020001";
            reader.Given["cashRisk"] = "DF51020500";
            reader.Given["msrSecure"] = "0B";
            // The PAN setting bytes 06 04 come back as 6 digits before and 4 digits after.
            reader.SetSetting(0x72, 0x20, new byte[] { 0x06, 0x04 });
            byte[] drl = null, cash = null, msr = null;
            byte prePan = 0, postPan = 0;

            Assert.Equal(OK, IDTech_device.device_getDrlReaderRiskPara(2, ref drl));
            Assert.Equal(OK, IDTech_device.device_getCashTranRiskPara(ref cash));
            Assert.Equal(OK, IDTech_device.device_getMsrSecurePar(true, true, false, false, ref msr));
            Assert.Equal(OK, IDTech_device.device_getPanLength(ref prePan, ref postPan));

            Assert.Equal("9F5A0511111111119F6D020001", hex(drl));
            Assert.Equal("DF51020500", hex(cash));
            Assert.Equal("DFEF040103", hex(msr));
            Assert.Equal(6, prePan);
            Assert.Equal(4, postPan);
            // Reader number 2 is accepted, while 5 is refused as an invalid parameter.
            Assert.Equal(RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER, IDTech_device.device_getDrlReaderRiskPara(5, ref drl));
        }

        [Fact]
        public void InjectsAndVerifiesKeys()
        {
            reader.Given["cert"] = "308201A2";
            reader.Given["asn"] = "3003020101";
            // The setting 01 2C is read back as a 300-second key-injection timeout (0x012C = 300).
            reader.SetSetting(0x78, 0x01, new byte[] { 0x01, 0x2C });
            byte[] cert = null, status = null;
            string command = "", log = "", kv = "", ka = "", nonce = "", output = "", text = "";
            int timeout = 0;

            Assert.Equal(OK, IDTech_device.GetDeviceCert(ref cert));
            Assert.Equal("308201A2", hex(cert));
            // Key injection and verification run between StartSecureTask and EndSecureTask.
            Assert.Equal(OK, IDTech_device.StartSecureTask(ref text));
            Assert.Equal(OK, IDTech_device.RKI_SetKeysPKI("050010", "01", "AABBCCDD", "0102", "1122334455667788", "00", ref command, ref log));
            Assert.Equal(OK, IDTech_device.RKI_KeyVerification("1122334455667788", ref kv, ref ka, ref nonce, ref log, ref output));
            Assert.Equal(OK, IDTech_device.EndSecureTask(ref text));
            // The verification value is the ASN.1 given to the reader, and the nonce and the other
            // value come back as 16 and 64 hex characters.
            Assert.Equal("3003020101", kv);
            Assert.Equal(16, nonce.Length);
            Assert.Equal(64, ka.Length);

            // The new key-status call also sets the static isCheckDataKeyExist flag.
            Assert.Equal(OK, IDTech_device.device_getKeyStatus_new(ref status));
            Assert.True(IDT_Device.isCheckDataKeyExist);
            Assert.Equal("0100" + "05100001", hex(status));
            Assert.Equal(OK, IDTech_device.device_getKeyStatus(ref status));
            Assert.Equal("000000010000", hex(status));
            Assert.Equal(OK, IDTech_device.device_getRemoteKeyInjectionTO(ref timeout));
            Assert.Equal(300, timeout);

            // Over NGA, a reader without a certificate refuses it, and a verification reply
            // without the ASN.1 is no success.
            IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_IP, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDTECH, "");
            // Without a certificate and without ASN.1, the NGA path must give a NAK for the
            // certificate and an invalid-command error for verification, not success.
            reader.Given.Remove("cert");
            reader.Given.Remove("asn");
            Assert.Equal((RETURN_CODE)ReaderStandIn.ReaderStandIn.NakNoValue, IDTech_device.GetDeviceCert(ref cert));
            Assert.Equal(RETURN_CODE.RETURN_CODE_TERMINAL_ERR_INVALID_COMMAND, IDTech_device.RKI_KeyVerification("1122334455667788", ref kv, ref ka, ref nonce, ref log, ref output));

            // Reconnects as a DYNAMAGXvivopay and then sets the type back to VP8800rkis over
            // VIVOTECH, so device_enableSecureHeadForMSII acts on that connection and sets its
            // useSecureMag.
            IDT_Device.SharedController.ip_connectToSocket(reader.Address, false, IDT_DEVICE_Types.IDT_DEVICE_DYNAMAGXvivopay, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);
            IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_IP, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH, "");
            Assert.Equal(OK, IDTech_device.device_enableSecureHeadForMSII());
            Assert.True(IDTechComm.currentComm("").useSecureMag);
        }

        [Fact]
        public void ErrorsOfTheReaderReachTheCaller()
        {
            byte[] response = null;
            int timeout = 0;

            // An IDG error status.
            Assert.Equal(Common.getIDGError(0, ReaderStandIn.ReaderStandIn.StatusUnknownCommand), IDTech_device.device_sendVivoCommandP2(0x7F, 0x7F, null, ref response));
            // The same through a protocol-3 reply, whose status stands one byte later.
            Assert.Equal(Common.getIDGError(0, ReaderStandIn.ReaderStandIn.StatusUnknownCommand), IDTech_device.device_sendVivoCommandP3(0x7F, 0x7F, null, ref response));
            // A NAK.
            Assert.Equal((RETURN_CODE)ReaderStandIn.ReaderStandIn.NakNoValue, IDTech_device.device_getRemoteKeyInjectionTO(ref timeout));
            // A reply too short for the value it should hold.
            reader.SetSetting(0x78, 0x01, new byte[] { 0x01 });
            // A one-byte setting where the timeout needs two bytes gives RETURN_CODE_BAD_RESPONSE.
            Assert.Equal(RETURN_CODE.RETURN_CODE_BAD_RESPONSE, IDTech_device.device_getRemoteKeyInjectionTO(ref timeout));
            // The timeout keeps its starting value of 0 after both failed reads.
            Assert.Equal(0, timeout);
        }
    }
}
