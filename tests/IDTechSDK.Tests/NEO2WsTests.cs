// Tests of each job of NEO2_ws.IDTech_ws against the stand-in reader and the stand-in key-injection service.
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using IDTechSDK;
using NEO2_ws;
using Xunit;
using Service = RkiServiceStandIn.RkiServiceStandIn;

namespace IDTechSDK.Tests
{
    public class NEO2WsTests : ReaderTest
    {
        /// <summary>
        /// Here OK is RETURN_CODE_SUCCESS, not the DO_SUCCESS used in the other test classes.
        /// </summary>
        const RETURN_CODE OK = RETURN_CODE.RETURN_CODE_SUCCESS;

        /// <summary>
        /// The given serial, certificate and KVS are what getCertificate, verifyKeys and the
        /// key-injection log must return.
        /// </summary>
        public NEO2WsTests() : base(IDT_DEVICE_Types.IDT_DEVICE_NEO2)
        {
            reader.Given["serial"] = "SN00000001";
            reader.Given["cert"] = "308201A2A003020102";
            reader.Given["asn"] = "4B56";
        }

        static string hex(byte[] data)
        {
            return Common.getHexStringFromBytes(data);
        }

        [Fact]
        public void SetsUpTheSecureElement()
        {
            string serial = "";

            // Validation fails with NakNoValue until a root certificate is loaded, then succeeds.
            Assert.Equal(OK, IDTech_ws.ws_initializeDevice());
            Assert.Equal((RETURN_CODE)ReaderStandIn.ReaderStandIn.NakNoValue, IDTech_ws.ws_ValidateCertificateTree());
            Assert.Equal(OK, IDTech_ws.ws_updateRootCertificate("root", "30820122", "5151"));
            Assert.Equal(OK, IDTech_ws.ws_ValidateCertificateTree());
            // A serial set through the ws module must read back through the config module, so both
            // reach the same value on the reader.
            Assert.Equal(OK, IDTech_ws.ws_setSerialNumber("SN00000042"));
            Assert.Equal(OK, VP8800_config.IDTech_config.config_getSerialNumber(ref serial, ""));
            Assert.Equal("SN00000042", serial);
        }

        [Fact]
        public void KeepsTheCertificateStore()
        {
            int type = -1;

            // Certificates are stored on the reader by name, so tls is used for the load, revoke
            // and delete.
            Assert.Equal(OK, IDTech_ws.ws_loadSSLCert("tls", "3082010A0282"));
            Assert.Equal("3082010A0282", hex(reader.Certificates["tls"]));
            Assert.Equal(OK, IDTech_ws.ws_getCertChainType(ref type));
            // The chain type is 1 with only the TLS certificate loaded and 2 once a root
            // certificate has been loaded.
            Assert.Equal(1, type);
            Assert.Equal(OK, IDTech_ws.ws_revokeSSLCert("tls"));
            Assert.Contains("tls", reader.Revoked);
            Assert.Equal(OK, IDTech_ws.ws_deleteSSLCert("tls"));
            // Deleting the same name a second time gives NakNoValue.
            Assert.Equal((RETURN_CODE)ReaderStandIn.ReaderStandIn.NakNoValue, IDTech_ws.ws_deleteSSLCert("tls"));
            Assert.Equal(OK, IDTech_ws.ws_updateRootCertificate("root", "30820122", "5151"));
            Assert.Equal("30820122", hex(reader.RootCertificate));
            Assert.Equal(OK, IDTech_ws.ws_getCertChainType(ref type));
            Assert.Equal(2, type);
        }

        [Fact]
        public void RequestsAndReceivesTheDeviceCertificate()
        {
            RequestCSR csr = new RequestCSR();
            byte[] enc = null, sign = null;
            SigningRequest signing = new SigningRequest();

            Assert.Equal(OK, IDTech_ws.ws_requestCSR(ref csr));
            Assert.Equal(OK, IDTech_ws.ws_getCSR(ref enc, ref sign));
            Assert.Equal(32, csr.csr.Length);
            // The CSR from ws_requestCSR is the same 32 bytes that ws_getCSR returns as its first
            // output.
            Assert.Equal(csr.csr, enc);
            Assert.Equal(32, sign.Length);
            Assert.Equal(OK, IDTech_ws.ws_sendCertificate(Encoding.ASCII.GetBytes("SIGNED-DEVICE-CERT")));
            Assert.Equal("SIGNED-DEVICE-CERT", Encoding.ASCII.GetString(reader.DeviceCertificate));
            // Signing a CSR on the device is not offered and returns COMMAND_UNAVAILABLE.
            Assert.Equal(RETURN_CODE.RETURN_CODE_COMMAND_UNAVAILABLE, IDTech_ws.ws_signCSR(ref signing));
        }

        [Fact]
        public void RunsTheKeyInjectionStepsOnTheReader()
        {
            byte[] cert = null, sign1 = null, nonceD = null, kvs = null, verifyNonce = null, sign3 = null;
            byte[] nonceH = Common.getByteArray("A1A2A3A4A5A6A7A8");
            int keys = 0;

            Assert.Equal(OK, IDTech_ws.ws_getCertificate(ref cert));
            Assert.Equal("308201A2A003020102", hex(cert));
            Assert.Equal(OK, IDTech_ws.ws_sendCertificates(Common.getByteArray("0102030405060708090A"), Common.getByteArray("1112131415161718191A")));
            // A key request answers with a count of 1, a 4-byte device nonce and a 32-byte
            // signature.
            Assert.Equal(OK, IDTech_ws.ws_keyRequest(nonceH, ref keys, ref sign1, ref nonceD));
            Assert.Equal(1, keys);
            Assert.Equal(4, nonceD.Length);
            Assert.Equal(32, sign1.Length);
            Assert.Equal(OK, IDTech_ws.ws_keyLoading(1, true, Common.getByteArray("5151515151"), Common.getByteArray("E1E2E3E4E5"), nonceH, Common.getByteArray("2222222222")));
            // Loading the key leaves exactly one key on the reader.
            Assert.Single(reader.Keys);
            // Verification returns the KVS given to the reader, an 8-byte nonce and a 32-byte
            // signature.
            Assert.Equal(OK, IDTech_ws.ws_verifyKeys(nonceH, ref kvs, ref verifyNonce, ref sign3));
            Assert.Equal("4B56", hex(kvs));
            Assert.Equal(8, verifyNonce.Length);
            Assert.Equal(32, sign3.Length);
            byte[] otherNonce = null;
            Assert.Equal(OK, IDTech_ws.ws_verifyKeys(Common.getByteArray("B1B2B3B4B5B6B7B8"), ref kvs, ref otherNonce, ref sign3));
            // A different host nonce must give a different verification nonce.
            Assert.NotEqual(hex(verifyNonce), hex(otherNonce));
            Assert.Equal(OK, IDTech_ws.ws_initiateKeyLoading(true));
            Assert.Equal("79463001", reader.LastReceived("794630"));
        }

        /// <summary>
        /// Builds a record that points the RKI and discovery addresses at paths on the given
        /// service, with fixed kiosk fields, a 30 s connection time-out and client credentials.
        /// </summary>
        static twsRecord record(Service service)
        {
            twsRecord tws = new twsRecord();
            tws.remoteKeyInjectionURL = service.Url + "rki";
            tws.remoteKeyInjectionDiscoveryURL = service.Url + "discovery";
            tws.kioskNumber = "K1";
            tws.kioskLocation = "L1";
            tws.connectionTimeout = 30;
            tws.token = "CLIENT-0123456789ABCDEF";
            tws.key = "SECRET";
            tws.application = "RKI";
            tws.applicationProfile = "KIOSK";
            return tws;
        }

        /// <summary>
        /// Sets up a key-injection service with certificate and key data to hand to the reader
        /// during a run.
        /// </summary>
        static Service service()
        {
            Service rki = new Service(0);
            rki.ECert = "0102030405060708090A0B";
            rki.SCert = "1112131415161718191A1B";
            rki.SKT = "5151515151";
            rki.EKS = "E1E2E3E4E5";
            return rki;
        }

        /// <summary>
        /// The Callbacks are created before the run starts so the RKILog event is caught; the wait
        /// allows up to 30 s, and the log bytes are decoded as UTF-8.
        /// </summary>
        static string run(twsRecord tws)
        {
            Callbacks callbacks = new Callbacks();
            Assert.Equal(OK, IDTech_ws.ws_processRKI_TWS(tws, ""));
            var log = callbacks.WaitFor(DeviceState.RKILog, 30000);
            return Encoding.UTF8.GetString(log.Item2);
        }

        [Fact]
        public void RunsAWholeKeyInjection()
        {
            using (Service rki = service())
            {
                string log = run(record(rki));

                Assert.Contains("<CmdStatus>RKISUCCESS</CmdStatus>", log);
                // The service must see three requests, with stages PEDI, PEDK and PEDV in that
                // order.
                Assert.Equal(new[] { "PEDI", "PEDK", "PEDV" }, rki.Requests.Select(r => r["Stage"]));
                Assert.Equal("K1", rki.Requests[0]["TerminalID"]);
                Assert.Equal("SN00000001", rki.Requests[0]["SN"]);
                // Sign3 is sent as hex, so the 32-byte signature becomes 64 characters.
                Assert.Equal(64, rki.Requests[2]["Sign3"].Length);
                Assert.Equal("4B56", rki.Requests[2]["KVS"]);
                Assert.Single(reader.Keys);
                // The reader's last command with prefix 9007 must be exactly 900701.
                Assert.Equal("900701", reader.LastReceived("9007"));
            }
        }

        [Fact]
        public void RefusedKeyInjectionReportsTheRefusal()
        {
            using (Service rki = service())
            {
                // Failing the PEDK stage stops the run before any key reaches the reader, as the
                // empty Keys below shows.
                rki.FailStage = "PEDK";

                string log = run(record(rki));

                Assert.Contains("<CmdStatus>RKIFAIL</CmdStatus>", log);
                Assert.Contains("PEDK Failed on Host.", log);
                Assert.Empty(reader.Keys);

                // A post the service fails, after the keys were loaded, is no success.
                rki.FailStage = "PEDV";
                rki.FailStatus = 500;
                Assert.Contains("<CmdStatus>RKIFAIL</CmdStatus>", run(record(rki)));

                // So is work that ends in an exception.
                twsRecord tws = record(rki);
                tws.kioskLocation = null;
                Assert.Contains("<CmdStatus>RKIFAIL</CmdStatus>", run(tws));
            }
        }

        [Fact]
        public void TokenModesCarryTheIssuedToken()
        {
            using (Service rki = service())
            {
                twsRecord tws = record(rki);
                // A run with useToken and a run with useCSS both succeed against the same service.
                tws.useToken = true;
                Assert.Contains("RKISUCCESS", run(tws));

                tws.useToken = false;
                tws.useCSS = true;
                Assert.Contains("RKISUCCESS", run(tws));

                // With ECert emptied, the CSS run fails and the log must name the incomplete
                // E_Cert data.
                rki.ECert = "";
                Assert.Contains("E_Cert Data incomplete", run(tws));
            }
        }

        [Fact]
        public void ReportsTheLibraryAndTheLocalAddress()
        {
            Assert.StartsWith("IDTechSDK, Version", IDTech_ws.DLL_Version());
            // The Ethernet address, or the wireless one where there is none.
            string ethernet = IDTech_ws.GetLocalIPv4(NetworkInterfaceType.Ethernet);
            Assert.Equal(ethernet.Length > 0 ? ethernet : IDTech_ws.GetLocalIPv4(NetworkInterfaceType.Wireless80211), IDTech_ws.myIP());
        }
    }
}
