// Tests of each job of VP8800_emv.IDTech_emv against the stand-in reader.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using IDTechSDK;
using VP8800_emv;
using Xunit;

namespace IDTechSDK.Tests
{
    public class VP8800EmvTests : ReaderTest
    {
        /// <summary>
        /// OK is the success code that every call in these tests is compared against.
        /// </summary>
        const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        /// <summary>
        /// This is the card's unencrypted tag data, as hex TLV, returned by the reader for every
        /// transaction in this class. The tests read its 5A back as 4111111111111111.
        /// </summary>
        const string Card = "5A0841111111111111115F24032512315F2A0208405F3401019F0702FF009F0D05B8508000009F0E0500000000009F0F05B8708098009F2608A1B2C3D4E5F6A7B89F360200319F3704AABBCCDD";

        /// <summary>
        /// WaitFor blocks until a callback of the given DeviceState arrives and returns its tuple.
        /// When it is given a time limit in milliseconds, the tests expect null if no callback
        /// comes.
        /// </summary>
        readonly Callbacks callbacks = new Callbacks();

        /// <summary>
        /// Each test talks to the reader as an IDT_DEVICE_VP8800rkis, with Card given as the card
        /// data.
        /// </summary>
        public VP8800EmvTests() : base(IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis)
        {
            reader.Given["emv"] = Card;
        }

        /// <summary>
        /// Parses the unencrypted tags in Item3 of a TransactionData callback into a dictionary
        /// keyed by tag hex, holding hex values, so tests can look up tags such as 9F02 or 5A.
        /// </summary>
        static Dictionary<string, string> tags(Tuple<DeviceState, byte[], IDTTransactionData, EMV_Callback, RETURN_CODE> result)
        {
            return Common.processTLVUnencrypted(result.Item3.emv_unencryptedTags, false);
        }

        [Fact]
        public void ReportsKernelVersionAndCheckValues()
        {
            reader.Given["kernel"] = "EMV L2 4.3f";
            string version = "", kernelCheck = "", configCheck = "", changedCheck = "";

            Assert.Equal(OK, IDTech_emv.emv_getEMVKernelVersion(ref version));
            Assert.Equal(OK, IDTech_emv.emv_getEMVKernelCheckValue(ref kernelCheck));
            Assert.Equal(OK, IDTech_emv.emv_getEMVConfigurationCheckValue(ref configCheck));
            Assert.Equal(OK, IDTech_emv.emv_setTerminalData(Common.getByteArray("9F1A020840")));
            Assert.Equal(OK, IDTech_emv.emv_getEMVConfigurationCheckValue(ref changedCheck));

            Assert.Equal("EMV L2 4.3f", version);
            using (SHA256 sha = SHA256.Create())
            {
                // The kernel check value is the hex of the first two bytes of the SHA-256 of the
                // version's ASCII bytes, so it follows the version string.
                Assert.Equal(Common.getHexStringFromBytes(sha.ComputeHash(Encoding.ASCII.GetBytes(version)).Take(2).ToArray()), kernelCheck);
            }
            // Setting terminal data between the two reads must change the configuration check
            // value.
            Assert.NotEqual(configCheck, changedCheck);
            Assert.StartsWith("IDTechSDK, Version", IDTech_emv.DLL_Version());
        }

        [Fact]
        public void ContactTransactionRunsThroughPromptsAuthenticationAndCompletion()
        {
            // The reader raises an LCD prompt and then a PIN prompt, in that order, and only then
            // sends the start result.
            reader.Given["prompts"] = "lcd,pin";

            // The amount 12.34 appears in the start result as the 12-digit cents value
            // 000000001234 in 9F02.
            Assert.Equal(OK, IDTech_emv.emv_startTransaction(12.34, 0, 2, 0, 30, Common.getByteArray("DFEE0D0100"), true));
            // callbackType 1 is the LCD prompt, the first one given. The transaction waits until
            // it is answered.
            Assert.Equal(1, callbacks.WaitFor(DeviceState.EMVCallback).Item4.callbackType);
            Assert.Equal(OK, IDTech_emv.emv_callbackResponseLCD(EMV_LCD_DISPLAY_MODE.MENU, 2));
            // The PIN prompt, type 2, comes only after the LCD answer.
            Assert.Equal(2, callbacks.WaitFor(DeviceState.EMVCallback).Item4.callbackType);
            Assert.Equal(OK, IDTech_emv.emv_callbackResponsePIN(EMV_PIN_MODE.OFFLINE_PLAINTEXT, null, new byte[] { 0x31, 0x32, 0x33, 0x34 }));
            Dictionary<string, string> started = tags(callbacks.WaitFor(DeviceState.TransactionData));
            // LastReceived returns the hex of the latest command starting with the given prefix.
            // The LCD answer goes out as 6101 followed by 01010002.
            Assert.Equal("6101" + "01010002", reader.LastReceived("6101"));
            // The PIN answer is 6102, then mode byte 03 for OFFLINE_PLAINTEXT, then a zero
            // two-byte length for the null KSN. After that come the PIN length 0400, low byte
            // first, and the ASCII digits 31323334.
            Assert.Equal("6102" + "03" + "0000" + "040031323334", reader.LastReceived("6102"));
            Assert.Equal("000000001234", started["9F02"]);
            Assert.Equal("4111111111111111", started["5A"]);
            // DFEE0D comes back as 01 even though the start tags sent DFEE0D with value 00.
            Assert.Equal("01", started["DFEE0D"]);

            // The 9F33 passed to authentication is echoed in the reply, along with 9F27 of 80.
            Assert.Equal(OK, IDTech_emv.emv_authenticateTransaction(Common.getByteArray("9F3303E0F8C8")));
            Dictionary<string, string> authenticated = tags(callbacks.WaitFor(DeviceState.TransactionData));
            Assert.Equal("80", authenticated["9F27"]);
            Assert.Equal("E0F8C8", authenticated["9F33"]);

            // Completion sends the two-byte response code 3030 as tag 8A and the issuer data as
            // tag 91. The DF01 TLV given last comes back unchanged.
            Assert.Equal(OK, IDTech_emv.emv_completeTransaction(false, new byte[] { 0x30, 0x30 }, Common.getByteArray("1122334455667788"), null, Common.getByteArray("DF01020102")));
            Dictionary<string, string> completed = tags(callbacks.WaitFor(DeviceState.TransactionData));
            Assert.Equal("3030", completed["8A"]);
            Assert.Equal("1122334455667788", completed["91"]);
            Assert.Equal("40", completed["9F27"]);
            Assert.Equal("0102", completed["DF01"]);

            IDTTransactionData result = null;
            // Only the tags named in the list are returned, as TLV in the order asked: 9F02 with
            // length 06, 8A with length 02 and 9F27 with length 01.
            Assert.Equal(OK, IDTech_emv.emv_retrieveTransactionResult(Common.getByteArray("9F028A9F27"), ref result));
            Assert.Equal("9F02060000000012348A0230309F270140", Common.getHexStringFromBytes(result.emv_unencryptedTags));

            // A PIN answer without a KSN carries an empty one.
            Assert.Equal(OK, IDTech_emv.emv_callbackResponsePIN(EMV_PIN_MODE.OFFLINE_PIN, null, new byte[] { 0x31, 0x32, 0x33, 0x34 }));
            // The PIN answer reaches the reader asynchronously. The test therefore polls for up to
            // two seconds until it sees mode byte 04 for OFFLINE_PIN.
            Assert.True(SpinWait.SpinUntil(() => reader.LastReceived("6102") == "6102" + "04" + "0000" + "040031323334", 2000));
            // With the transaction over, the reader refuses to authenticate, also in the extended layout.
            reader.ReplyVersion = '3';
            // A not-found status in the reply is returned as getIDGError of that status; here the
            // tags passed are null.
            Assert.Equal(Common.getIDGError(0, ReaderStandIn.ReaderStandIn.StatusNotFound), IDTech_emv.emv_authenticateTransaction(null));
        }

        [Fact]
        public void TransactionContinuesAfterVerificationAndCancels()
        {
            // Activation takes the amount as a 9F02 TLV rather than a double, and the result shows
            // 000000000500 unchanged. DFEE0D is 01 again, although the tags sent do not include
            // it.
            Assert.Equal(OK, IDTech_emv.emv_activateTransaction(30, Common.getByteArray("9F02060000000005009C0100"), true));
            Dictionary<string, string> activated = tags(callbacks.WaitFor(DeviceState.TransactionData));
            Assert.Equal("000000000500", activated["9F02"]);
            Assert.Equal("01", activated["DFEE0D"]);

            // The first byte of 9F34 in the result, 03, is the value passed to
            // emv_continueTransactionForCV.
            Assert.Equal(OK, IDTech_emv.emv_continueTransactionForCV(3, null));
            Assert.Equal("030002", tags(callbacks.WaitFor(DeviceState.TransactionData))["9F34"]);

            // A second transaction is cancelled before any result. The cancel arrives as an
            // EMVEvent callback, and no TransactionData may follow within 800 ms.
            Assert.Equal(OK, IDTech_emv.emv_startTransaction(1.00, 0, 2, 0, 30, null, false));
            Assert.Equal(OK, IDTech_emv.emv_cancelTransaction());
            Assert.NotNull(callbacks.WaitFor(DeviceState.EMVEvent));
            Assert.Null(callbacks.WaitFor(DeviceState.TransactionData, 800));
        }

        [Fact]
        public void AutoAuthenticationFollowsTheStartResult()
        {
            // The auto-authenticate flag and its tags are static on IDT_Device, so the finally
            // block resets them to keep them out of other tests.
            IDT_Device._autoAuthenticate = true;
            IDT_Device._autoAuthenticateTags = Common.getByteArray("9F350122");
            try
            {
                Assert.Equal(OK, IDTech_emv.emv_startTransaction(4.00, 0, 2, 0, 30, null, false));
                // The first result is the plain start result, without 9F27.
                Assert.False(tags(callbacks.WaitFor(DeviceState.TransactionData)).ContainsKey("9F27"));
                // The second result comes from the authentication the library runs by itself, and
                // it carries 9F35 taken from _autoAuthenticateTags.
                Dictionary<string, string> authenticated = tags(callbacks.WaitFor(DeviceState.TransactionData));
                Assert.Equal("80", authenticated["9F27"]);
                Assert.Equal("22", authenticated["9F35"]);
                // Authentication runs once per start, so no third result follows.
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
            // The reader asks for a magnetic-stripe read, callbackType 3, instead of an LCD or PIN
            // prompt.
            reader.Given["prompts"] = "msr";
            byte[] swipe = Encoding.ASCII.GetBytes(";4111111111111111=2512101?");

            Assert.Equal(OK, IDTech_emv.emv_startTransaction(3.00, 0, 2, 0, 30, null, false));
            Assert.Equal(3, callbacks.WaitFor(DeviceState.EMVCallback).Item4.callbackType);
            Assert.Equal(OK, IDTech_emv.emv_callbackResponseMSR(swipe));

            // The swipe bytes come back unchanged, as hex, in the value of DFEE23.
            Assert.Equal(Common.getHexStringFromBytes(swipe), tags(callbacks.WaitFor(DeviceState.TransactionData))["DFEE23"]);
            // The MSR answer is followed by an LCD prompt of type 1.
            Assert.Equal(1, callbacks.WaitFor(DeviceState.EMVCallback).Item4.callbackType);
        }

        [Fact]
        public void KeepsTerminalDataIdAndMajorConfiguration()
        {
            byte[] tlv = null;
            string id = "";
            int configuration = 0;

            // Terminal data comes back byte for byte and in the order it was set.
            Assert.Equal(OK, IDTech_emv.emv_setTerminalData(Common.getByteArray("9F1A0208405F2A0208409F350122")));
            Assert.Equal(OK, IDTech_emv.emv_retrieveTerminalData(ref tlv));
            Assert.Equal("9F1A0208405F2A0208409F350122", Common.getHexStringFromBytes(tlv));
            Assert.Equal(OK, IDTech_emv.emv_removeTerminalData());
            // After removal, retrieving terminal data fails with getIDGError of status 0x60
            // instead of returning an empty TLV.
            Assert.Equal(Common.getIDGError(0, 0x60), IDTech_emv.emv_retrieveTerminalData(ref tlv));

            Assert.Equal(OK, IDTech_emv.emv_setTerminalID("TERM0042"));
            Assert.Equal(OK, IDTech_emv.emv_getTerminalID(ref id));
            Assert.Equal("TERM0042", id);
            Assert.Equal(OK, IDTech_emv.emv_setTerminalMajorConfiguration(5));
            Assert.Equal(OK, IDTech_emv.emv_getTerminalMajorConfiguration(ref configuration));
            Assert.Equal(5, configuration);
            // A six-character ID is refused with VALUE_ERR, while the eight-character one above is
            // kept.
            Assert.Equal(RETURN_CODE.VALUE_ERR, IDTech_emv.emv_setTerminalID("TERM42"));
        }

        [Fact]
        public void KeepsApplicationData()
        {
            byte[] visa = Common.getByteArray("A0000000031010");
            byte[] visaData = Common.getByteArray("9F0607A0000000031010DFEE4F01029F09020096");
            byte[] tlv = null;
            byte[][] list = null;

            Assert.Equal(OK, IDTech_emv.emv_setApplicationData(null, visaData));
            Assert.Equal(OK, IDTech_emv.emv_setApplicationData(null, Common.getByteArray("9F0607A0000000041010DFEE4F0101")));
            // Application data is looked up by AID and returned exactly as it was set.
            Assert.Equal(OK, IDTech_emv.emv_retrieveApplicationData(visa, ref tlv));
            Assert.Equal(visaData, tlv);
            Assert.Equal(OK, IDTech_emv.emv_retrieveAIDList(ref list));
            // The single list entry is DFEE2D with value 01, placed before the 9F06 AID and the
            // DFEE4F of the first record.
            Assert.Equal("DFEE2D01019F0607A0000000031010DFEE4F0102", Common.getHexStringFromBytes(list.Single()));

            Assert.Equal(OK, IDTech_emv.emv_removeApplicationData(visa));
            // Once removed, the AID is reported not found.
            Assert.Equal(Common.getIDGError(0, ReaderStandIn.ReaderStandIn.StatusNotFound), IDTech_emv.emv_retrieveApplicationData(visa, ref tlv));
            Assert.Equal(OK, IDTech_emv.emv_removeAllApplicationData());
            list = new byte[0][];
            Assert.Equal(OK, IDTech_emv.emv_retrieveAIDList(ref list));
            Assert.Empty(list);
        }

        [Fact]
        public void KeepsCaPublicKeys()
        {
            // The first five bytes are the RID A000000003 and the sixth is the index 99; together
            // these six name the key. They are followed by 0101, 20 bytes of C, 00000003, 1000 and
            // 16 bytes of D.
            byte[] key = Common.getByteArray("A000000003" + "99" + "0101" + new string('C', 40) + "00000003" + "1000" + new string('D', 32));
            // Retrieval returns the key without its six naming bytes.
            byte[] expected = key.Skip(6).ToArray();
            byte[] stored = null, list = null;

            // A copy is passed so that key stays intact for the slices taken from it later.
            Assert.Equal(OK, IDTech_emv.emv_setCAPK((byte[])key.Clone()));
            Assert.Equal(OK, IDTech_emv.emv_retrieveCAPK(key.Take(6).ToArray(), ref stored));
            Assert.Equal(expected, stored);
            Assert.Equal(OK, IDTech_emv.emv_retrieveCAPKList(ref list));
            // The CAPK list is the six naming bytes of each stored key.
            Assert.Equal("A00000000399", Common.getHexStringFromBytes(list));

            Assert.Equal(OK, IDTech_emv.emv_removeCAPK(key.Take(6).ToArray()));
            // A second removal, through the IDG variant, reports not found.
            Assert.Equal(Common.getIDGError(0, ReaderStandIn.ReaderStandIn.StatusNotFound), IDTech_emv.emv_removeCAPKIDG(key.Take(6).ToArray()));
            Assert.Equal(OK, IDTech_emv.emv_setCAPK((byte[])key.Clone()));
            Assert.Equal(OK, IDTech_emv.emv_removeAllCAPK());
            Assert.Equal(OK, IDTech_emv.emv_retrieveCAPKList(ref list));
            Assert.Empty(list);
            // An array of 33 zero bytes is refused with VALUE_ERR.
            Assert.Equal(RETURN_CODE.VALUE_ERR, IDTech_emv.emv_setCAPK(new byte[33]));
        }

        [Fact]
        public void KeepsRevocationAndExceptionLists()
        {
            byte[] crl = Common.getByteArray("A00000000399000123");
            byte[] exception = Common.getByteArray("104111111111111111FF0001");
            byte[] list = null, status = null;

            Assert.Equal(OK, IDTech_emv.emv_setCRL(crl));
            Assert.Equal(OK, IDTech_emv.emv_retrieveCRLList(ref list));
            Assert.Equal(crl, list);
            Assert.Equal(OK, IDTech_emv.emv_getCRLStatus(ref status));
            // After the first four bytes, the status reads 1 and 9, matching the single 9-byte CRL
            // entry.
            Assert.Equal("00000001" + "00000009", Common.getHexStringFromBytes(status.Skip(4).ToArray()));
            Assert.Equal(OK, IDTech_emv.emv_removeCRL(crl));
            // Removing an entry that is already removed reports not found.
            Assert.Equal(Common.getIDGError(0, ReaderStandIn.ReaderStandIn.StatusNotFound), IDTech_emv.emv_removeCRL(crl));
            Assert.Equal(OK, IDTech_emv.emv_setCRL(crl));
            Assert.Equal(OK, IDTech_emv.emv_removeAllCRL());
            Assert.Equal(OK, IDTech_emv.emv_getCRLStatus(ref status));
            // After all entries are removed, the count in the status is zero.
            Assert.Equal("00000000", Common.getHexStringFromBytes(status.Skip(4).Take(4).ToArray()));

            Assert.Equal(OK, IDTech_emv.emv_setException(exception));
            Assert.Equal(OK, IDTech_emv.emv_retrieveExceptionList(ref list));
            Assert.Equal(exception, list);
            Assert.Equal(OK, IDTech_emv.emv_getExemptionLogStatus(ref status));
            // The exemption status gives the entry count and byte count: 1 and 0x0C, the 12 bytes
            // of the exception entry.
            Assert.Equal("00000001" + "0000000C", Common.getHexStringFromBytes(status));
            Assert.Equal(OK, IDTech_emv.emv_removeException(exception));
            Assert.Equal(OK, IDTech_emv.emv_setException(exception));
            Assert.Equal(OK, IDTech_emv.emv_removeAllExceptions());
            Assert.Equal(OK, IDTech_emv.emv_getExemptionLogStatus(ref status));
            // Both counts drop to zero once all exceptions are removed.
            Assert.Equal("0000000000000000", Common.getHexStringFromBytes(status));
        }

        [Fact]
        public void LogsCompletedTransactions()
        {
            byte[] status = null, record = null;
            int remaining = -1;
            Assert.Equal(OK, IDTech_emv.emv_startTransaction(20.00, 0, 2, 0, 30, null, false));
            // The start result is awaited and discarded, so the next TransactionData is the
            // completion.
            callbacks.WaitFor(DeviceState.TransactionData);
            Assert.Equal(OK, IDTech_emv.emv_completeTransaction(false, new byte[] { 0x30, 0x30 }, null, null, null));
            byte[] completed = callbacks.WaitFor(DeviceState.TransactionData).Item3.emv_unencryptedTags;

            Assert.Equal(OK, IDTech_emv.emv_getTransactionLogStatus(ref status));
            // The first four bytes of the log status count the records: one, for the completed
            // transaction.
            Assert.Equal("00000001", Common.getHexStringFromBytes(status.Take(4).ToArray()));
            Assert.Equal(OK, IDTech_emv.emv_getTransactionLogRecord(ref record, ref remaining));
            // The log record equals the completion's unencrypted tags, and remaining 0 shows that
            // no further records follow.
            Assert.Equal(completed, record);
            Assert.Equal(0, remaining);
            Assert.Equal(OK, IDTech_emv.emv_removeTransactionAmountLog());
            Assert.Equal(OK, IDTech_emv.emv_clearTransactionLog());
            Assert.Equal(OK, IDTech_emv.emv_getTransactionLogStatus(ref status));
            // Clearing the log brings the record count back to zero.
            Assert.Equal("00000000", Common.getHexStringFromBytes(status.Take(4).ToArray()));
        }
    }
}
