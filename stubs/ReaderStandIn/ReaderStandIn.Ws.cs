// The stand-in reader's secure element (NEO2): its certificate store, certificate requests and the certificate and key exchange of a remote key injection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ReaderStandIn
{
    public partial class ReaderStandIn
    {
        /// <summary>
        /// Certificates stored on the reader by name, the revoked ones, and the root.
        /// </summary>
        public readonly Dictionary<string, byte[]> Certificates = new Dictionary<string, byte[]>();
        public readonly HashSet<string> Revoked = new HashSet<string>();
        public byte[] RootCertificate;
        public byte[] DeviceCertificate;
        bool secureElementReady;
        byte[] csr;
        byte[] hostCertificates;

        partial void teachWs()
        {
            // NGA 79 46 <fn>: 01 initialises the secure element, 02 validates the certificate
            // tree (a root is needed), 03 sets the serial number; 10 loads a certificate
            // (name\0 DER), 11 deletes one, 12 revokes one, 13 tells the chain type (0 none, 1
            // certificates, 2 with a root), 14 updates the root (name\0 LenL LenH DER signature);
            // 20 makes a signing request, 21 gives it with its signature, 22 takes the signed
            // certificate; 30 starts key loading. Replies without data are 06 00.
            onNga("794601", body => { secureElementReady = true; return done(); });
            onNga("794602", body =>
            {
                if (!secureElementReady || RootCertificate == null)
                {
                    throw new Refused(NakNoValue);
                }
                return done();
            });
            onNga("794603", body => { Given["serial"] = Encoding.ASCII.GetString(body, 3, body.Length - 3); return done(); });
            onNga("794610", body => { string[] parts = nameAndRest(body); Certificates[parts[0]] = sub(body, 4 + parts[0].Length, body.Length - 4 - parts[0].Length); return done(); });
            onNga("794611", body => { if (!Certificates.Remove(Encoding.ASCII.GetString(body, 3, body.Length - 3))) { throw new Refused(NakNoValue); } return done(); });
            onNga("794612", body =>
            {
                string name = Encoding.ASCII.GetString(body, 3, body.Length - 3);
                if (!Certificates.ContainsKey(name))
                {
                    throw new Refused(NakNoValue);
                }
                Revoked.Add(name);
                return done();
            });
            onNga("794613", body => ack(new[] { (byte)(RootCertificate != null ? 2 : Certificates.Count > 0 ? 1 : 0) }));
            onNga("794614", body =>
            {
                int pos = 4 + nameAndRest(body)[0].Length;
                RootCertificate = sub(body, pos + 2, body[pos] | body[pos + 1] << 8);
                return done();
            });
            onNga("794620", body => ack(csr = sha256(ascii("CSR " + given("serial")))));
            onNga("794621", body =>
            {
                if (csr == null)
                {
                    throw new Refused(NakNoValue);
                }
                byte[] signature = sha256(concat(csr, ascii(given("serial"))));
                return ack(sub(body, 0, 3), new byte[2], BitConverter.GetBytes((ushort)csr.Length), csr, BitConverter.GetBytes((ushort)signature.Length), signature);
            });
            onNga("794622", body => { DeviceCertificate = sub(body, 3, body.Length - 3); return done(); });
            onNga("794630", body => done());

            // The key injection: 92-01 takes the host's two certificates; 92-02 answers the host
            // nonce with the number of keys to load (given as "keysToLoad", else 1), a reader
            // nonce and a signature over both.
            onIdg(0x92, 0x01, data => { hostCertificates = data; return new byte[0]; });
            onIdg(0x92, 0x02, data =>
            {
                byte[] readerNonce = sha256(data).Take(4).ToArray();
                byte[] signature = sha256(concat(data, readerNonce, hostCertificates ?? new byte[0]));
                byte keysToLoad = (byte)(given("keysToLoad").Length > 0 ? int.Parse(given("keysToLoad")) : 1);
                return concat(new byte[] { 0x00, 0x01, keysToLoad }, lengthBE(readerNonce), readerNonce, lengthBE(signature), signature);
            });
        }

        static byte[] done()
        {
            return ack(new byte[] { 0x00 });
        }

        static string[] nameAndRest(byte[] body)
        {
            return cStrings(sub(body, 3, body.Length - 3));
        }

        static byte[] sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }
    }
}
