// Tests of each job of SpectrumPro_emv.IDTech_emv against the stand-in reader.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IDTechSDK;
using SpectrumPro_emv;
using Xunit;

namespace IDTechSDK.Tests
{
    /// <summary>
    /// Runs every job against a KIOSK IV reader that speaks the IDTECH protocol. The constructor
    /// seeds the reader's EMV tag data before each test.
    /// </summary>
    public class SpectrumProEmvTests : ReaderTest
    {
        const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own Callbacks.
        /// WaitFor returns the callback tuple for the requested state, or null once the given
        /// timeout passes without one.
        /// </summary>
        readonly Callbacks callbacks = new Callbacks();

        public SpectrumProEmvTests() : base(IDT_DEVICE_Types.IDT_DEVICE_KIOSK_IV, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDTECH)
        {
            reader.Given["emv"] = "5A0841111111111111115F24032512319F2608A1B2C3D4E5F6A7B89F360200319F3704AABBCCDD9F0D05B850800000";
        }

        /// <summary>
        /// Turns the unencrypted TLV of a callback's transaction data into a map from tag to hex
        /// value, so a test can pick single tags out of it.
        /// </summary>
        static Dictionary<string, string> tags(Tuple<DeviceState, byte[], IDTTransactionData, EMV_Callback, RETURN_CODE> result)
        {
            return Common.processTLVUnencrypted(result.Item3.emv_unencryptedTags, false);
        }

        [Fact]
        public void ReportsKernelTerminalIdAndConfiguration()
        {
            reader.Given["kernel"] = "EMV L2 SP 1.1";
            string version = "", kernelCheck = "", configCheck = "", id = "";
            int configuration = 0;

            Assert.Equal(OK, IDTech_emv.emv_getEMVKernelVersion(ref version));
            Assert.Equal(OK, IDTech_emv.emv_getEMVKernelCheckValue(ref kernelCheck));
            Assert.Equal(OK, IDTech_emv.emv_getEMVConfigurationCheckValue(ref configCheck));
            Assert.Equal(OK, IDTech_emv.emv_setTerminalID("KIOSK001"));
            Assert.Equal(OK, IDTech_emv.emv_getTerminalID(ref id));
            Assert.Equal(OK, IDTech_emv.emv_setTerminalMajorConfiguration(2));
            Assert.Equal(OK, IDTech_emv.emv_getTerminalMajorConfiguration(ref configuration));

            Assert.Equal("EMV L2 SP 1.1", version);
            // Both check values are compared only by length, four characters each, not by content.
            Assert.Equal(4, kernelCheck.Length);
            Assert.Equal(4, configCheck.Length);
            Assert.Equal("KIOSK001", id);
            Assert.Equal(2, configuration);
            Assert.StartsWith("IDTechSDK, Version", IDTech_emv.DLL_Version());
        }

        [Fact]
        public void ContactTransactionRunsThroughPromptsAuthenticationAndCompletion()
        {
            // The reader asks for an LCD menu choice (callback type 1) and then for a PIN (type
            // 2), in that order. Each prompt must be answered before the next one arrives, and
            // only after both does the start result come back.
            reader.Given["prompts"] = "lcd,pin";

            // The amount 25.50 appears as the 12-digit minor-unit value 000000002550 in tag 9F02.
            Assert.Equal(OK, IDTech_emv.emv_startTransaction(25.50, 0, 2, 0, 30, null, false));
            Assert.Equal(1, callbacks.WaitFor(DeviceState.EMVCallback).Item4.callbackType);
            Assert.Equal(OK, IDTech_emv.emv_callbackResponseLCD(EMV_LCD_DISPLAY_MODE.MENU, 1));
            Assert.Equal(2, callbacks.WaitFor(DeviceState.EMVCallback).Item4.callbackType);
            Assert.Equal(OK, IDTech_emv.emv_callbackResponsePIN(EMV_PIN_MODE.OFFLINE_PIN, null, new byte[] { 0x31, 0x32, 0x33, 0x34 }));
            Dictionary<string, string> started = tags(callbacks.WaitFor(DeviceState.TransactionData));
            Assert.Equal("000000002550", started["9F02"]);
            // The LCD answer sent to the reader ends with the chosen menu item 01. The PIN answer
            // ends with the four ASCII PIN bytes 31 32 33 34, exactly as they were passed.
            Assert.Equal("067246B00400010100" + "01", reader.LastReceived("067246B0"));
            Assert.Equal("7249020609000400000400" + "31323334", reader.LastReceived("72490206"));

            Assert.Equal(OK, IDTech_emv.emv_authenticateTransaction(Common.getByteArray("9F3303E0F8C8")));
            // After authentication, tag 9F27 (cryptogram information data) reads 80. After
            // completion it reads 40.
            Assert.Equal("80", tags(callbacks.WaitFor(DeviceState.TransactionData))["9F27"]);

            // The response code bytes 30 30 come back as tag 8A with the value 3030.
            Assert.Equal(OK, IDTech_emv.emv_completeTransaction(false, new byte[] { 0x30, 0x30 }, Common.getByteArray("1122334455667788"), null, null));
            Dictionary<string, string> completed = tags(callbacks.WaitFor(DeviceState.TransactionData));
            Assert.Equal("3030", completed["8A"]);
            Assert.Equal("40", completed["9F27"]);

            IDTTransactionData result = null;
            // The result holds only the requested tags, 9F02 then 8A, in the order they were asked
            // for, as one TLV stream.
            Assert.Equal(OK, IDTech_emv.emv_retrieveTransactionResult(Common.getByteArray("9F028A"), ref result));
            Assert.Equal("9F02060000000025508A023030", Common.getHexStringFromBytes(result.emv_unencryptedTags));
        }

        [Fact]
        public void TransactionContinuesAfterVerificationAndCancels()
        {
            // The transaction is activated from raw TLV, so the amount comes from the 9F02 given
            // here (100 in minor units) rather than from an amount argument.
            Assert.Equal(OK, IDTech_emv.emv_activateTransaction(30, Common.getByteArray("9F02060000000001009C0100"), false));
            Assert.Equal("000000000100", tags(callbacks.WaitFor(DeviceState.TransactionData))["9F02"]);
            Assert.Equal(OK, IDTech_emv.emv_continueTransactionForCV(2, null));
            // Continuing after cardholder verification with 2 is expected to yield 9F34 with the
            // value 020002.
            Assert.Equal("020002", tags(callbacks.WaitFor(DeviceState.TransactionData))["9F34"]);

            Assert.Equal(OK, IDTech_emv.emv_startTransaction(1.00, 0, 2, 0, 30, null, false));
            Assert.Equal(OK, IDTech_emv.emv_cancelTransaction());
            Assert.NotNull(callbacks.WaitFor(DeviceState.TransactionCancelled));
            // After the cancellation, no start result may arrive; 800 ms of silence counts as
            // proof.
            Assert.Null(callbacks.WaitFor(DeviceState.TransactionData, 800));
        }

        [Fact]
        public void AutoAuthenticationFollowsTheStartResult()
        {
            // Both flags are static and shared by every test, so they are restored in finally even
            // when an assertion fails.
            IDT_Device._autoAuthenticate = true;
            IDT_Device._autoAuthenticateTags = Common.getByteArray("9F350122");
            try
            {
                Assert.Equal(OK, IDTech_emv.emv_startTransaction(4.00, 0, 2, 0, 30, null, false));
                // With auto-authentication on, the start result comes first without 9F27. A second
                // result follows on its own, carrying 9F27 and the extra tag 9F35 from
                // _autoAuthenticateTags. No third result follows.
                Assert.False(tags(callbacks.WaitFor(DeviceState.TransactionData)).ContainsKey("9F27"));
                Dictionary<string, string> authenticated = tags(callbacks.WaitFor(DeviceState.TransactionData));
                Assert.Equal("80", authenticated["9F27"]);
                Assert.Equal("22", authenticated["9F35"]);
                Assert.Null(callbacks.WaitFor(DeviceState.TransactionData, 800));
            }
            finally
            {
                IDT_Device._autoAuthenticate = false;
                IDT_Device._autoAuthenticateTags = null;
            }
        }

        [Fact]
        public void SwipedCardAnswersAnMsrPrompt()
        {
            reader.Given["prompts"] = "msr";
            byte[] swipe = Encoding.ASCII.GetBytes(";4111111111111111=2512101?");

            Assert.Equal(OK, IDTech_emv.emv_startTransaction(3.00, 0, 2, 0, 30, null, false));
            // An MSR prompt arrives as callback type 3, and the swiped bytes are handed back
            // unchanged through emv_callbackResponseMSR.
            Assert.Equal(3, callbacks.WaitFor(DeviceState.EMVCallback).Item4.callbackType);
            Assert.Equal(OK, IDTech_emv.emv_callbackResponseMSR(swipe));

            // The swipe bytes reappear, hex-encoded, as tag DFEE23 of the transaction data.
            Assert.Equal(Common.getHexStringFromBytes(swipe), tags(callbacks.WaitFor(DeviceState.TransactionData))["DFEE23"]);
        }

        [Fact]
        public void KeepsTerminalData()
        {
            byte[] tlv = null;

            Assert.Equal(OK, IDTech_emv.emv_setTerminalData(Common.getByteArray("9F1A0208405F2A020840")));
            Assert.Equal(OK, IDTech_emv.emv_retrieveTerminalData(ref tlv));
            Assert.Equal("9F1A0208405F2A020840", Common.getHexStringFromBytes(tlv));
            Assert.Equal(OK, IDTech_emv.emv_removeTerminalData());
            // Once the terminal data has been removed, retrieval returns status 0x0060 instead of
            // success.
            Assert.Equal((RETURN_CODE)0x0060, IDTech_emv.emv_retrieveTerminalData(ref tlv));
        }

        [Fact]
        public void KeepsApplicationData()
        {
            // The data carries the AID in tag 9F06. Retrieval and removal go by that AID, not by
            // the name passed to emv_setApplicationData, so the same data stored under "MC" lands
            // under the same AID.
            byte[] aid = Common.getByteArray("A0000000041010");
            byte[] data = Common.getByteArray("9F0607A00000000410109F09020002");
            byte[] tlv = null;
            byte[][] list = null;

            Assert.Equal(OK, IDTech_emv.emv_setApplicationData(Encoding.ASCII.GetBytes("MASTERCARD"), data));
            Assert.Equal(OK, IDTech_emv.emv_retrieveApplicationData(aid, ref tlv));
            Assert.Equal(data, tlv);
            Assert.Equal(OK, IDTech_emv.emv_retrieveAIDList(ref list));
            Assert.Equal(aid, list.Single());
            Assert.Equal(OK, IDTech_emv.emv_removeApplicationData(aid));
            // Removing the same AID a second time passes the reader's StatusNotFound through as
            // the return code.
            Assert.Equal((RETURN_CODE)ReaderStandIn.ReaderStandIn.StatusNotFound, IDTech_emv.emv_removeApplicationData(aid));
            Assert.Equal(OK, IDTech_emv.emv_setApplicationData(Encoding.ASCII.GetBytes("MC"), data));
            Assert.Equal(OK, IDTech_emv.emv_removeAllApplicationData());
            Assert.Equal(OK, IDTech_emv.emv_retrieveAIDList(ref list));
            // After everything has been removed, the list comes back empty rather than null.
            Assert.Empty(list);
        }

        [Fact]
        public void KeepsCaPublicKeys()
        {
            // The key begins with a 5-byte RID and a 1-byte index. Those first six bytes identify
            // it for retrieval and removal, and they are all the list reports.
            byte[] key = Common.getByteArray("A000000004" + "F1" + "0101" + new string('C', 40) + "00000003" + "1000" + new string('D', 32));
            byte[] stored = null, list = null;

            Assert.Equal(OK, IDTech_emv.emv_setCAPK(key));
            Assert.Equal(OK, IDTech_emv.emv_retrieveCAPK(key.Take(6).ToArray(), ref stored));
            Assert.Equal(key, stored);
            Assert.Equal(OK, IDTech_emv.emv_retrieveCAPKList(ref list));
            Assert.Equal("A000000004F1", Common.getHexStringFromBytes(list));
            // Three ways of removing a key are tried in turn: removeCAPK, removeCAPKIDG and
            // removeAllCAPK. The key is stored again before each one.
            Assert.Equal(OK, IDTech_emv.emv_removeCAPK(key.Take(6).ToArray()));
            Assert.Equal(OK, IDTech_emv.emv_setCAPK(key));
            Assert.Equal(OK, IDTech_emv.emv_removeCAPKIDG(key.Take(6).ToArray()));
            Assert.Equal(OK, IDTech_emv.emv_setCAPK(key));
            Assert.Equal(OK, IDTech_emv.emv_removeAllCAPK());
            Assert.Equal(OK, IDTech_emv.emv_retrieveCAPKList(ref list));
            Assert.Empty(list);
        }

        [Fact]
        public void KeepsRevocationAndExceptionLists()
        {
            byte[] crl = Common.getByteArray("A000000004F1000777");
            byte[] exception = Common.getByteArray("105555555555554444FF0001");
            byte[] list = null, status = null;

            Assert.Equal(OK, IDTech_emv.emv_setCRL(crl));
            Assert.Equal(OK, IDTech_emv.emv_retrieveCRLList(ref list));
            Assert.Equal(crl, list);
            Assert.Equal(OK, IDTech_emv.emv_getCRLStatus(ref status));
            // The first four status bytes are skipped, and only the rest is compared with the
            // expected value.
            Assert.Equal("0000000100000009", Common.getHexStringFromBytes(status.Skip(4).ToArray()));
            Assert.Equal(OK, IDTech_emv.emv_removeCRL(crl));
            Assert.Equal(OK, IDTech_emv.emv_setCRL(crl));
            Assert.Equal(OK, IDTech_emv.emv_removeAllCRL());
            Assert.Equal(OK, IDTech_emv.emv_retrieveCRLList(ref list));
            Assert.Empty(list);

            Assert.Equal(OK, IDTech_emv.emv_setException(exception));
            Assert.Equal(OK, IDTech_emv.emv_retrieveExceptionList(ref list));
            Assert.Equal(exception, list);
            Assert.Equal(OK, IDTech_emv.emv_removeException(exception));
            Assert.Equal(OK, IDTech_emv.emv_setException(exception));
            Assert.Equal(OK, IDTech_emv.emv_removeAllExceptions());
            Assert.Equal(OK, IDTech_emv.emv_getExemptionLogStatus(ref status));
            // After removeAllExceptions, the exemption log status is all zero.
            Assert.Equal("0000000000000000", Common.getHexStringFromBytes(status));
        }

        [Fact]
        public void LogsCompletedTransactions()
        {
            byte[] status = null, record = null;
            int remaining = -1;
            // One completed transaction must leave exactly one log record, identical to the TLV
            // the completion callback carried.
            Assert.Equal(OK, IDTech_emv.emv_startTransaction(30.00, 0, 2, 0, 30, null, false));
            callbacks.WaitFor(DeviceState.TransactionData);
            Assert.Equal(OK, IDTech_emv.emv_completeTransaction(false, new byte[] { 0x30, 0x30 }, null, null, null));
            byte[] completed = callbacks.WaitFor(DeviceState.TransactionData).Item3.emv_unencryptedTags;

            Assert.Equal(OK, IDTech_emv.emv_getTransactionLogStatus(ref status));
            // The first four status bytes read 00000001 after one completed transaction and
            // 00000000 after the log is cleared.
            Assert.Equal("00000001", Common.getHexStringFromBytes(status.Take(4).ToArray()));
            Assert.Equal(OK, IDTech_emv.emv_getTransactionLogRecord(ref record, ref remaining));
            Assert.Equal(completed, record);
            // removeTransactionAmountLog runs before clearing, and both must succeed on a log that
            // holds a record.
            Assert.Equal(OK, IDTech_emv.emv_removeTransactionAmountLog());
            Assert.Equal(OK, IDTech_emv.emv_clearTransactionLog());
            Assert.Equal(OK, IDTech_emv.emv_getTransactionLogStatus(ref status));
            Assert.Equal("00000000", Common.getHexStringFromBytes(status.Take(4).ToArray()));
        }
    }
}
