// Tests of each job of VendIII_ctls.IDTech_ctls against the stand-in reader.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using IDTechSDK;
using VendIII_ctls;
using Xunit;
using StandIn = ReaderStandIn.ReaderStandIn;

namespace IDTechSDK.Tests
{
    public class VendIIICtlsTests : ReaderTest
    {
        const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

        readonly Callbacks callbacks = new Callbacks();

        /// <summary>
        /// Each test here talks to the reader as an IDT_DEVICE_VENDIII, and the card gives tags 5A
        /// and 9F26.
        /// </summary>
        public VendIIICtlsTests() : base(IDT_DEVICE_Types.IDT_DEVICE_VENDIII)
        {
            reader.Given["emv"] = "5A0841111111111111119F2608A1B2C3D4E5F6A7B8";
        }

        [Fact]
        public void ContactlessTransactionResultCarriesTheCardAndTheAmount()
        {
            // The reader also reports this track 2 for the tap.
            reader.Given["track2"] = ";4111111111111111=2512101?";

            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE the decimal separator is a comma. The amount 9.99 must still become
            // 000000000999, so the amount encoding cannot depend on the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(OK, IDTech_ctls.ctls_startTransaction(9.99, 0, 2, 0, 30, null, false));
            }
            finally
            {
                // The culture is restored in the finally block so it does not reach later work on
                // this thread.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            IDTTransactionData card = callbacks.WaitFor(DeviceState.TransactionData).Item3;
            Dictionary<string, string> tags = Common.processTLVUnencrypted(card.emv_unencryptedTags, false);
            Assert.Equal("000000000999", tags["9F02"]);
            Assert.Equal("4111111111111111", tags["5A"]);
            Assert.Equal(";4111111111111111=2512101?", card.msr_track2);
            // isCTLS holds Contactless_Only as an int.
            Assert.Equal((int)CONTACTLESS_Types.Contactless_Only, card.isCTLS);

            Assert.Equal(OK, IDTech_ctls.ctls_updateBalance(0x00, new byte[] { 0x30, 0x30, 0x31, 0x32, 0x33, 0x34 }, new byte[] { 0x26, 0x12, 0x14 }, new byte[] { 0x10, 0x30, 0x00 }));
            // The balance goes out after its two-byte length 0006. The date follows as tag 9A and
            // the time as tag 9F21.
            Assert.Equal("030300E30006303031323334" + "9A03261214" + "9F2103103000", reader.LastReceived("0303"));
            Assert.Equal(OK, IDTech_ctls.ctls_displayOnlineAuthResult(false, Common.getByteArray("8A023035")));
            // With false, the byte after 0308 is 01, and the 8A TLV follows it unchanged.
            Assert.Equal("0308018A023035", reader.LastReceived("0308"));

            Assert.Equal(OK, IDTech_ctls.ctls_activateTransaction(30, Common.getByteArray("9F0206000000000150"), false));
            // The 9F02 given to activation comes back unchanged as 000000000150.
            Assert.Equal("000000000150", Common.processTLVUnencrypted(callbacks.WaitFor(DeviceState.TransactionData).Item3.emv_unencryptedTags, false)["9F02"]);

            Assert.Equal(OK, IDTech_ctls.ctls_startTransaction(1.00, 0, 2, 0, 30, null, false));
            // Cancelling a started transaction raises TransactionCancelled, and no result may
            // follow within a second.
            Assert.Equal(OK, IDTech_ctls.ctls_cancelTransaction());
            Assert.NotNull(callbacks.WaitFor(DeviceState.TransactionCancelled));
            Assert.Null(callbacks.WaitFor(DeviceState.TransactionData, 1000));
        }

        [Fact]
        public void KioskIIIReaderRunsItsOwnTransaction()
        {
            // A second reader acts as the KIOSK III. The KIII calls must reach it while the
            // VendIII reader remains the current device.
            using (StandIn kiosk = new StandIn(0))
            {
                kiosk.Given["emv"] = "5A085413330089601075";
                Assert.Equal(OK, IDT_Device.SharedController.ip_connectToSocket(kiosk.Address, false, IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH));
                // Selecting the VendIII again after connecting to the kiosk makes it the current
                // device, so only the KIII methods address the kiosk.
                IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_VENDIII, DEVICE_INTERFACE_Types.DEVICE_INTERFACE_IP, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH, reader.Address);

                Assert.Equal(OK, IDTech_ctls.ctls_startTransactionKIII(4.25, 0, 2, 0, 30, null, false));
                Dictionary<string, string> tags = Common.processTLVUnencrypted(callbacks.WaitFor(DeviceState.TransactionData).Item3.emv_unencryptedTags, false);
                // The card number comes from the kiosk's data, not from the VendIII's
                // 4111111111111111.
                Assert.Equal("5413330089601075", tags["5A"]);
                Assert.Equal("000000000425", tags["9F02"]);
                Assert.Equal(OK, IDTech_ctls.ctls_activateTransactionKIII(30, Common.getByteArray("9F0206000000000075"), false));
                Assert.Equal("000000000075", Common.processTLVUnencrypted(callbacks.WaitFor(DeviceState.TransactionData).Item3.emv_unencryptedTags, false)["9F02"]);
                Assert.Equal(OK, IDTech_ctls.ctls_cancelTransactionKIII());
                // The KIII cancel reaches the kiosk as 0501, and the VendIII receives no 0201.
                Assert.Equal("0501", kiosk.LastReceived("0501"));
                Assert.Null(reader.LastReceived("0201"));
                // The kiosk socket is closed before the using block disposes of its reader.
                IDT_Device.ip_closeSocket(kiosk.Address, IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);
            }
        }

        [Fact]
        public void KeepsApplicationData()
        {
            byte[] aid = Common.getByteArray("A0000000031010");
            byte[] tlv = null;
            byte[][] list = null;

            // This stores one AID in the group named by FFE4 01, with FFE7 01 and 9F1B 00001388.
            Assert.Equal(OK, IDTech_ctls.ctls_setApplicationData(Common.getByteArray("FFE40101FFE701019F0607A00000000310109F1B0400001388")));
            Assert.Equal(OK, IDTech_ctls.ctls_retrieveApplicationData(aid, ref tlv));
            Assert.Equal("00001388", Common.processTLVUnencrypted(tlv, false)["9F1B"]);
            Assert.Equal(OK, IDTech_ctls.ctls_retrieveAIDList(ref list));
            // The AID list entry keeps only FFE4 and the 9F06 AID; FFE7 and 9F1B are left out.
            Assert.Equal("FFE401019F0607A0000000031010", Common.getHexStringFromBytes(list.Single()));
            Assert.Equal(OK, IDTech_ctls.ctls_removeApplicationData(aid));
            // A second removal reports not found.
            Assert.Equal(Common.getIDGError(0, StandIn.StatusNotFound), IDTech_ctls.ctls_removeApplicationData(aid));
        }

        [Fact]
        public void KeepsConfigurationGroups()
        {
            byte[] tlv = null;
            byte[][] all = null;

            // The FFE4 value, 02 or 03, is the group number that later calls use to address the
            // group.
            Assert.Equal(OK, IDTech_ctls.ctls_setConfigurationGroup(Common.getByteArray("FFE401029F1B0400002000")));
            Assert.Equal(OK, IDTech_ctls.ctls_setConfigurationGroup(Common.getByteArray("FFE401039F1B0400003000")));
            Assert.Equal(OK, IDTech_ctls.ctls_getConfigurationGroup(2, ref tlv));
            Assert.Equal("FFE401029F1B0400002000", Common.getHexStringFromBytes(tlv));
            Assert.Equal(OK, IDTech_ctls.ctls_getAllConfigurationGroups(ref all));
            // Both groups come back exactly as set, group 2 first.
            Assert.Equal(new[] { "FFE401029F1B0400002000", "FFE401039F1B0400003000" }, all.Select(Common.getHexStringFromBytes));

            Assert.Equal(OK, IDTech_ctls.ctls_resetConfigurationGroup(3));
            Assert.Equal(OK, IDTech_ctls.ctls_getConfigurationGroup(3, ref tlv));
            // Resetting group 3 keeps only its FFE4 header and drops 9F1B.
            Assert.Equal("FFE40103", Common.getHexStringFromBytes(tlv));
            Assert.Equal(OK, IDTech_ctls.ctls_removeConfigurationGroup(2));
            // Unlike a reset, removing group 2 leaves nothing, so reading it reports not found.
            Assert.Equal(Common.getIDGError(0, StandIn.StatusNotFound), IDTech_ctls.ctls_getConfigurationGroup(2, ref tlv));
        }

        [Fact]
        public void KeepsTerminalData()
        {
            byte[] tlv = null;

            Assert.Equal(OK, IDTech_ctls.ctls_setTerminalData(Common.getByteArray("9F1A0208409F3501229F3303E0F8C8")));
            Assert.Equal(OK, IDTech_ctls.ctls_retrieveTerminalData(ref tlv));

            // Terminal data comes back byte for byte and in the order it was set.
            Assert.Equal("9F1A0208409F3501229F3303E0F8C8", Common.getHexStringFromBytes(tlv));
        }

        [Fact]
        public void KeepsCaPublicKeys()
        {
            // The layout matches the contact key: the RID, the index C8, then the body. The first
            // six bytes name the key.
            byte[] key = Common.getByteArray("A000000025" + "C8" + "0101" + new string('E', 40) + "00000003" + "1000" + new string('F', 32));
            byte[] stored = null, list = null;

            // A copy is passed so that key stays intact for the slices taken from it later.
            Assert.Equal(OK, IDTech_ctls.ctls_setCAPK((byte[])key.Clone()));
            Assert.Equal(OK, IDTech_ctls.ctls_retrieveCAPK(key.Take(6).ToArray(), ref stored));
            Assert.Equal(key.Skip(6).ToArray(), stored);
            Assert.Equal(OK, IDTech_ctls.ctls_retrieveCAPKList(ref list));
            Assert.Equal("A000000025C8", Common.getHexStringFromBytes(list));
            Assert.Equal(OK, IDTech_ctls.ctls_removeCAPK(key.Take(6).ToArray()));
            Assert.Equal(OK, IDTech_ctls.ctls_setCAPK((byte[])key.Clone()));
            Assert.Equal(OK, IDTech_ctls.ctls_removeAllCAPK());
            Assert.Equal(OK, IDTech_ctls.ctls_retrieveCAPKList(ref list));
            Assert.Empty(list);
        }

        [Fact]
        public void ReadsAndWritesFelicaLiteBlocks()
        {
            byte[] data = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            byte[] writeMac = new byte[8];
            byte[] blocks = null;

            // Writing with a MAC before authentication fails with StatusBadData.
            Assert.Equal(Common.getIDGError(0, StandIn.StatusBadData), IDTech_ctls.fls_writeWithMac(0x03, data, writeMac));
            Assert.Equal(OK, IDTech_ctls.fls_authentication(Enumerable.Repeat((byte)0x5A, 16).ToArray()));
            Assert.Equal(OK, IDTech_ctls.fls_writeWithMac(0x03, data, writeMac));
            // After authentication, the write fills writeMac with a MAC that is not all zero.
            Assert.NotEqual(new byte[8], writeMac);
            Assert.Equal(OK, IDTech_ctls.fls_write(new byte[] { 0x04 }, Enumerable.Repeat((byte)0x77, 16).ToArray()));
            Assert.Equal(OK, IDTech_ctls.fls_read(new byte[] { 0x04 }));
            // Reading blocks 03 and 04 with a MAC returns 16 bytes per block in the order asked,
            // followed by an 8-byte MAC, 40 bytes in all.
            Assert.Equal(OK, IDTech_ctls.fls_readWithMac(new byte[] { 0x03, 0x04 }, ref blocks));

            Assert.Equal(data, blocks.Take(16));
            Assert.Equal(Enumerable.Repeat((byte)0x77, 16), blocks.Skip(16).Take(16));
            Assert.Equal(8, blocks.Length - 32);
        }

        [Fact]
        public void EnablesTheL2Application()
        {
            Assert.Equal(OK, IDTech_ctls.ctls_enableL2Application(true));

            // Enabling sends 7253012A followed by 0101.
            Assert.Equal("7253012A0101", reader.LastReceived("7253012A"));
            // DLL_Version starts with the same "IDTechSDK, Version" text as on the contact side.
            Assert.StartsWith("IDTechSDK, Version", IDTech_ctls.DLL_Version());
        }
    }
}
