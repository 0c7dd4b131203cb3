// The stand-in reader's chip-card (ICC) commands: the card seated in it (its ATR given as "atr") powers on and answers APDUs computed from them.
using System;
using System.Linq;
using System.Security.Cryptography;

namespace ReaderStandIn
{
    public partial class ReaderStandIn
    {
        bool iccPowered;
        byte[] apduKsn;

        partial void teachIcc()
        {
            // Power on gives the ATR (IDG 2C-12 with the interface byte, NGA 72 46 6E), power off
            // (2C-18, 72 46 4D) ends it; 60-14 reports the reader status, 72 46 25 the card status
            // (01 seated, 02 powered) and the ATR.
            onIdg(0x2C, 0x12, data => powerOn());
            onNga("72466E", body => ack(powerOn()));
            onIdg(0x2C, 0x18, data => { iccPowered = false; return new byte[0]; });
            onNga("72464D", body => { iccPowered = false; return ack(); });
            onIdg(0x60, 0x14, data => new[] { (byte)(CardSeated ? 0x03 : 0x00) });
            onNga("724625", body => ack(new[] { (byte)((CardSeated ? 0x01 : 0x00) | (iccPowered ? 0x02 : 0x00)) }, iccPowered ? hex(given("atr")) : new byte[0]));

            // APDUs: IDG 2C-13 (interface byte, APDU), NGA 72 46 41 (APDU), and encrypted under
            // the current KSN with 72 46 63; 72 46 62 gives that KSN.
            onIdg(0x2C, 0x13, data => apdu(sub(data, 1, data.Length - 1)));
            onNga("724641", body => ack(apdu(sub(body, 3, body.Length - 3))));
            onNga("724663", body =>
            {
                byte[] answer = apdu(sub(body, 3, body.Length - 3));
                byte[] mask;
                using (SHA256 sha = SHA256.Create())
                {
                    mask = sha.ComputeHash(ksn());
                }
                apduKsn[9]++;
                return ack(answer.Select((b, i) => (byte)(b ^ mask[i % mask.Length])).ToArray());
            });
            onNga("724662", body => ack(ksn()));
        }

        byte[] ksn()
        {
            return apduKsn ?? (apduKsn = hex(given("ksn").Length == 20 ? given("ksn") : "FFFF9876543210E00000"));
        }

        byte[] powerOn()
        {
            if (!CardSeated)
            {
                throw new Refused(NakNoCard);
            }
            iccPowered = true;
            return hex(given("atr"));
        }

        /// <summary>
        /// The card's answer: SELECT (00 A4 04 00 Lc AID) gives the FCI 6F with the AID in 84 and
        /// 90 00; any other instruction gives 6D 00.
        /// </summary>
        byte[] apdu(byte[] command)
        {
            if (!iccPowered)
            {
                throw new Refused(NakNoCard);
            }
            if (command.Length > 5 && command[1] == 0xA4 && command[2] == 0x04)
            {
                byte[] aid = sub(command, 5, command[4]);
                return concat(new byte[] { 0x6F, (byte)(aid.Length + 2), 0x84, (byte)aid.Length }, aid, new byte[] { 0x90, 0x00 });
            }
            return new byte[] { 0x6D, 0x00 };
        }
    }
}
