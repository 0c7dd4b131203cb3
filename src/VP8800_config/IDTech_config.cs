/*
 * Sends configuration commands to a card reader and decodes the replies into ref parameters and a
 * RETURN_CODE. Each public method builds a frame, sends it, and checks the reply. Frames are built
 * either with Common.grsiP2Command from a command byte, a subcommand byte and an optional payload,
 * or as raw bytes. Framed replies carry status at byte 11, a big-endian length at bytes 12–13 and
 * data from byte 14, and all of these shift by one when byte 8 is 0x33 or 0x34. Short replies
 * start with 6 on success, or with 0x15 followed by a two-byte error code. Most methods use the
 * static IDTechComm.sendCommand. The MAC, white-list and serial-number paths instead take an
 * IDTechComm from Profile for an ip and run on a per-ip instance from classDict.
 */
using IDTechSDK;
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Reflection;

namespace VP8800_config
{
    /// <summary>
    /// Instances hold no fields of their own. They exist so that the private instance overloads can
    /// run on one object per connection key, handed out by classDict.
    /// </summary>
    public class IDTech_config
    {
        /// <summary>
        /// Guards both the lazy creation of _classDict and every lookup or insert, so two threads
        /// asking for the same key get the same instance.
        /// </summary>
        static object dictLock = new object();
        /// <summary>
        /// Maps a connection key to its instance. It stays null until the first classDict call.
        /// </summary>
        static Dictionary<string, IDTech_config> _classDict;
        /// <summary>
        /// Returns the instance for ip, creating and storing it on first request. Later calls with
        /// the same key return that same object, so "a" twice yields one instance. Null and empty
        /// keys share the key "N/A".
        /// </summary>
        public static IDTech_config classDict(string ip)
        {
            lock (dictLock)
            {
                // When single-instance mode is on, every ip, including null, collapses to the one
                // key "SINGLE". This check runs before the null and empty check.
                if (IDT_Device.singleClassInstance)
                    ip = "SINGLE";

                if (ip == null || ip.Length == 0)
                    ip = "N/A";

                if (_classDict == null)
                    _classDict = new Dictionary<string, IDTech_config>();

                // The check and the Add both happen inside the lock, so Add never sees a duplicate
                // key.
                if (!_classDict.ContainsKey(ip))
                {
                    IDTech_config obj = new IDTech_config();

                    _classDict.Add(ip, obj);
                    return obj;
                }
                else
                    return _classDict[ip];
            }
        }

        /// <summary>
        /// Reads the ProductName and FileVersion of the assembly file this code is loaded from. It
        /// returns them as "name, Version x" followed by CR LF.
        /// </summary>
        public static string DLL_Version()
        {
            string prodName = FileVersionInfo.GetVersionInfo(
                Assembly.GetExecutingAssembly().Location).ProductName;

            string version = FileVersionInfo.GetVersionInfo(
                Assembly.GetExecutingAssembly().Location).FileVersion;

            return String.Format("{0}, Version {1}\r\n",
                    prodName,
                    version);
        }

        /// <summary>
        /// Sends a fixed command built by Common.getByteArray and expects a short reply: 6, then
        /// the model number as ASCII. The ref string is left unchanged on every failure path.
        /// </summary>
        public static RETURN_CODE config_getModelNumber(ref string mNumber)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = Common.getByteArray("784620");
            bool gotResponse = true;
            // Stops with LENGTH_ERROR when the command builder yields fewer than two bytes, before
            // anything is sent.
            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;
            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, gotResponse);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;
            // The reply is the ACK and the model number in ASCII.
            if (response[0] != 6)
            {
                // Only a reply of exactly three bytes starting with 0x15 is read as a device
                // error. Bytes 1 and 2 form a big-endian code, so 0x15 0x01 0x02 becomes
                // (RETURN_CODE)0x0102, which is 258. Any other non-6 reply is a PARSE_ERROR.
                if (response.Length == 3 && response[0] == 0x15)
                    return (RETURN_CODE)((response[1] << 8) + response[2]);
                return RETURN_CODE.PARSE_ERROR;
            }
            // Skips the leading 6 and decodes every remaining byte as ASCII. A reply of just 6
            // therefore gives an empty string.
            mNumber = Encoding.ASCII.GetString(response, 1, response.Length - 1);
            return ret;
        }
        /// <summary>
        /// Sends 0x81/0x05 with the slot, which must be 0–9, as a one-byte payload. The reply is
        /// checked only for a status error, and nothing from its data is read back.
        /// </summary>
        public static RETURN_CODE config_setPINKeySlot(int slot) {
            byte[] commandBytes = new byte[1];
            if (slot < 0 || slot > 9)
                return RETURN_CODE.BAD_INPUT_ERROR;
            // This array is the outgoing payload and is also passed by ref as the reply buffer
            // below.
            byte[] param = { (byte)slot };

            commandBytes = Common.grsiP2Command((byte)0x81, (byte)0x05, param);
            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;
            // After this call param holds the device reply, not the slot. The checks that follow
            // read reply bytes from it.
            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref param, true, 2000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;
            // When byte 8 is 0x33 or 0x34, status, length and data each sit one byte later. With
            // 0x34 there, for example, status is read from byte 12 instead of 11. Replies of eight
            // bytes or fewer keep offset 0.
            int offset = 0;
            if (param.Length > 8)
            {
                if (param[8] == 0x33 || param[8] == 0x34)
                    offset = 1;
            }
            // A non-zero status byte is turned into an error by Common.getIDGError together with
            // byte 9. Replies of 12 bytes or fewer skip this check and count as success.
            if (param != null && param.Length > 12 && param[11 + offset] != 0)
                return Common.getIDGError(param[9], param[11 + offset]);
            else
                return RETURN_CODE.SUCCESS;
        }
        /// <summary>
        /// Reads the slot with 0x81/0x07 and a 2000 ms timeout. On a status error the ref slot is
        /// left unchanged.
        /// </summary>
        public static RETURN_CODE config_getPINKeySlot(ref int slot) {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = Common.grsiP2Command((byte)0x81, (byte)0x07);
            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, 2000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            int offset = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                    offset = 1;
            }
            if (response != null && response.Length > 12 && response[11 + offset] != 0)
                return Common.getIDGError(response[9], response[11 + offset]);

            // The slot is byte 14, or 15 when offset is 1.
            slot = response[14 + offset];

            return ret;
        }
        /// <summary>
        /// Works like config_setPINKeySlot with subcommand 0x09 and the same 0–9 range. The
        /// matching read, config_getDataKeySlot, uses 0x08.
        /// </summary>
        public static RETURN_CODE config_setDataKeySlot(int slot) {
            byte[] commandBytes = new byte[1];
            if (slot < 0 || slot > 9)
                return RETURN_CODE.BAD_INPUT_ERROR;
            byte[] param = { (byte)slot };

            commandBytes = Common.grsiP2Command((byte)0x81, (byte)0x09, param);
            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;
            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref param, true, 2000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;
            int offset = 0;
            if (param.Length > 8)
            {
                if (param[8] == 0x33 || param[8] == 0x34)
                    offset = 1;
            }
            if (param != null && param.Length > 12 && param[11 + offset] != 0)
                return Common.getIDGError(param[9], param[11 + offset]);
            else
                return RETURN_CODE.SUCCESS;
        }
        /// <summary>
        /// Reads the slot with 0x81/0x08. It follows the same reply layout as config_getPINKeySlot,
        /// with the slot at byte 14, or 15 when offset is 1.
        /// </summary>
        public static RETURN_CODE config_getDataKeySlot(ref int slot) {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = Common.grsiP2Command((byte)0x81, (byte)0x08);
            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, 2000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            int offset = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                    offset = 1;
            }
            if (response != null && response.Length > 12 && response[11 + offset] != 0)
                return Common.getIDGError(response[9], response[11 + offset]);

            slot = response[14 + offset];

            return ret;
        }
        /// <summary>
        /// Sends 0x81/0x0C and returns the reply's data field as a new array sized by the declared
        /// length. A declared length of zero gives an empty array.
        /// </summary>
        public static RETURN_CODE config_getStatusKeySlots(ref byte[] keyslots) {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];

            commandBytes = Common.grsiP2Command((byte)0x81, (byte)0x0C);
            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, 2000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            int offset = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                    offset = 1;
            }
            if (response != null && response.Length > 12 && response[11 + offset] != 0)
                return Common.getIDGError(response[9], response[11 + offset]);

            // The payload length is a big-endian 16-bit value in bytes 12 and 13 (13 and 14 when
            // offset is 1). For example, 0x00 0x0A gives 10 bytes, copied from byte 14 (or 15).
            keyslots = new byte[response[12 + offset] * 256 + response[13 + offset]];
            Array.Copy(response, 14 + offset, keyslots, 0, keyslots.Length);

            return ret;
        }
        /// <summary>
        /// Index must be 1, 2, 5 or 14. For 5 and 14 the slot is not range-checked and is cast to a
        /// byte, so 260 is sent as 4.
        /// </summary>
        public static RETURN_CODE config_getKeySlotInfo(int index, int slot, ref byte[] keyslot) {
            if (index != 0x1 && index != 0x2 && index != 0x5 && index != 0xE)
                return RETURN_CODE.BAD_INPUT_ERROR;

            if (index == 0x1 || index == 0x2)
            {
                if (slot < 0 || slot > 9)
                    return RETURN_CODE.BAD_INPUT_ERROR;

                // Together with the 0–9 check above, this means indexes 1 and 2 accept only slot
                // 0.
                if (slot != 0)
                    return RETURN_CODE.BAD_INPUT_ERROR;
            }

            // The payload is index, a zero byte, then slot. For example, index 5 with slot 3 sends
            // 05 00 03.
            byte[] param = { (byte)index, 0x00, (byte)slot };
            byte[] commandBytes = new byte[1];

            commandBytes = Common.grsiP2Command((byte)0x81, (byte)0x0D, param);

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            // param is reused as the reply buffer, so everything below reads the device reply.
            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref param, true, 2000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            int offset = 0;
            if (param.Length > 8)
            {
                if (param[8] == 0x33 || param[8] == 0x34)
                    offset = 1;
            }
            if (param != null && param.Length > 12 && param[11 + offset] != 0)
                return Common.getIDGError(param[9], param[11 + offset]);

            // Big-endian length from bytes 12 and 13. For example, 0x01 0x00 is 256 bytes. Both
            // the length and the copy include offset.
            keyslot = new byte[param[12 + offset] * 256 + param[13 + offset]];
            Array.Copy(param, 14 + offset, keyslot, 0, keyslot.Length);

            return ret;
        }
        /// <summary>
        /// Requires exactly six bytes. It sends them to 0xD1/0x16 as a UTF-8 text MAC in uppercase
        /// hex, with colons between byte pairs.
        /// </summary>
        public static RETURN_CODE config_setEthernetMACAddress(byte[] address) {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];

            if (address == null || address.Length != 6)
                return RETURN_CODE.BAD_INPUT_ERROR;

            String macAddressString = Common.getHexStringFromBytes(address).ToUpper();

            // Takes two hex characters per byte from the 12-character string, which gives the
            // 17-character form "XX:XX:XX:XX:XX:XX". For example, a byte 0xAB becomes "AB".
            String stringWithColon = macAddressString.Substring(0, 2) + ":" + macAddressString.Substring(2, 2) + ":" + macAddressString.Substring(4, 2) + ":"
                    + macAddressString.Substring(6, 2) + ":" + macAddressString.Substring(8, 2) + ":" + macAddressString.Substring(10, 2);

            commandBytes = Common.grsiP2Command((byte)0xD1, (byte)0x16, 
                Encoding.UTF8.GetBytes(stringWithColon));
            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;
            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, 2000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;
            int offset = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                    offset = 1;
            }
            if (response != null && response.Length > 12 && response[11 + offset] != 0)
                return Common.getIDGError(response[9], response[11 + offset]);
            else
                return RETURN_CODE.SUCCESS;
        }
        /// <summary>
        /// An empty ip is replaced by IDT_Device._ip, while null is passed through and later keys
        /// "N/A" in classDict. A null comm from Profile gives INIT_ERROR, and nothing is sent.
        /// </summary>
        public static RETURN_CODE config_getEthernetMACAddress(ref byte[] address, string ip)
        {
            if (ip != null && ip.Length == 0)
                ip = IDT_Device._ip;

            IDTechComm _comm = Profile.getComm(IDT_Device.getDeviceType(),
                IDT_Device.getConnectionType(), ip);
            if (_comm == null)
                return RETURN_CODE.INIT_ERROR;

            return classDict(ip).config_getEthernetMACAddress(ref address, ip, _comm);
        }
        /// <summary>
        /// Sends 0xD1/0x11 through the given comm. The payload is the one-byte response array,
        /// which still holds a single zero byte at that point.
        /// </summary>
        private RETURN_CODE config_getEthernetMACAddress(ref byte[] address, string ip, IDTechComm comm)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];

            commandBytes = Common.grsiP2Command((byte)0xD1, (byte)0x11, response);
            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = comm.executeCommand(commandBytes, ref response, true, 2000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            int offset = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                    offset = 1;
            }
            if (response != null && response.Length > 12 && response[11 + offset] != 0)
                return Common.getIDGError(response[9], response[11 + offset]);

            address = new byte[6];
            // Copies exactly six bytes from the data start. The declared length at bytes 12–13 is
            // not consulted.
            Array.Copy(response, 14 + offset, address, 0, 6);

            return ret;
        }
        /// <summary>
        /// Accepts only the characters '0' to '9'. An empty string has nothing to reject, so it
        /// returns true.
        /// </summary>
        static bool IsDigitsOnly(string str)
        {
            foreach (char c in str)
            {
                if (c < '0' || c > '9')
                    return false;
            }

            return true;
        }
        
        /// <summary>
        /// When all three arguments are null, the command is sent with no payload built. Otherwise
        /// the name must be 1–25 characters, and both passwords must be exactly six digits. This
        /// call uses an 8000 ms timeout instead of 2000.
        /// </summary>
        public static RETURN_CODE config_setBluetoothParameters(string name, string oldPW, string newPW) {
            bool reset = false;
            // Only the all-null case counts as a reset. Any mix of null and non-null arguments
            // fails the checks below.
            if (name == null && oldPW == null && newPW == null) reset = true;
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            byte[] query = null;
            if (!reset)
            {
                if (name == null || name.Length == 0 || name.Length > 25)
                    return RETURN_CODE.BAD_INPUT_ERROR;
                if (oldPW == null || oldPW.Length != 6)
                    return RETURN_CODE.BAD_INPUT_ERROR;
                if (newPW == null || newPW.Length != 6)
                    return RETURN_CODE.BAD_INPUT_ERROR;

                if (!IsDigitsOnly(oldPW))
                    return RETURN_CODE.BAD_INPUT_ERROR;
                if (!IsDigitsOnly(newPW))
                    return RETURN_CODE.BAD_INPUT_ERROR;

                // The 13 extra bytes are one zero terminator after the name plus six bytes for
                // each password. A name "AB" therefore gives 15 bytes: 'A', 'B', 0, six old
                // digits, six new digits.
                query = new byte[name.Length + 13];

                int count = 0;
                byte[] namebytes = System.Text.Encoding.ASCII.GetBytes(name);
                Array.Copy(namebytes, 0, query, count, namebytes.Length);
                // count tracks the write position. The name is followed by a zero byte, but the
                // two passwords are written back to back with no separator between them.
                count += namebytes.Length;
                query[count++] = 0;
                namebytes = System.Text.Encoding.ASCII.GetBytes(oldPW);
                Array.Copy(namebytes, 0, query, count, namebytes.Length);
                count += namebytes.Length;
                namebytes = System.Text.Encoding.ASCII.GetBytes(newPW);
                Array.Copy(namebytes, 0, query, count, namebytes.Length);
                count += namebytes.Length;
            }
            // In the reset case query is still null and is passed to grsiP2Command as is.
            commandBytes = Common.grsiP2Command((byte)0x77, (byte)0x81, query);
            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;
            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, 8000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;
            int offset = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                    offset = 1;
            }
            if (response != null && response.Length > 12 && response[11 + offset] != 0)
            {
                return Common.getIDGError(response[9], response[11 + offset]);
            }
            else
                return RETURN_CODE.SUCCESS;
        }
        /// <summary>
        /// With isStatic false only "0\0" is sent, and the four address arguments are ignored.
        /// Otherwise "1\0" is followed by each field and a NUL, with null fields sent as empty
        /// strings.
        /// </summary>
        public static RETURN_CODE config_setNetworkConfiguration(bool isStatic, string address, string subnet,
                string gateway, string dns)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];

            String query = "0\0";
            if (isStatic == true)
            {
                if (address == null) address = "";
                if (subnet == null) subnet = "";
                if (gateway == null) gateway = "";
                if (dns == null) dns = "";

                // For example, fields "a", "b", "c" and "d" give "1\0a\0b\0c\0d\0", which is 10
                // ASCII bytes.
                query = "1\0" + address + "\0" + subnet + "\0" + gateway + "\0"+ dns + "\0";
            }

            commandBytes = Common.grsiP2Command((byte)0xD1, (byte)0x13,
                Encoding.ASCII.GetBytes(query));

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;
            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, 2000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;
            int offset = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                    offset = 1;
            }
            if (response != null && response.Length > 12 && response[11 + offset] != 0)
                return Common.getIDGError(response[9], response[11 + offset]);
            return ret;
        }

        /// <summary>
        /// Requires an ssid and password of 1–32 characters each, and an address, subnet and
        /// gateway of 1–16 characters each. The mode string is not checked.
        /// </summary>
        public static RETURN_CODE config_setWifiConfig(String mode, String ssid, String password,
                String address, String subnet, String gateway) {

            if (ssid.Length == 0 || ssid.Length > 32 || password.Length == 0 || password.Length > 32 ||
                    address.Length == 0 || address.Length > 16 || subnet.Length == 0 || subnet.Length > 16
                    || gateway.Length == 0 || gateway.Length > 16) {
                return RETURN_CODE.BAD_INPUT_ERROR;
            }
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];

            // Each field is followed by a NUL, in the order mode, ssid, password, address, subnet,
            // gateway. The result is sent as ASCII to 0xD1/0x12.
            String query = mode + "\0" + ssid + "\0" + password + "\0" + address
                    + "\0" + subnet + "\0" + gateway + "\0";
            commandBytes = Common.grsiP2Command((byte)0xD1, (byte)0x12, Encoding.ASCII.GetBytes(query));
            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;
            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, 2000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;
            int offset = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                    offset = 1;
            }
            if (response != null && response.Length > 12 && response[11 + offset] != 0)
                return Common.getIDGError(response[9], response[11 + offset]);
            return ret;
        }

        /// <summary>
        /// Mode is the single byte at 14+offset. The five strings are then split on NUL bytes
        /// starting at the fixed index 16, in the order ssid, password, address, subnet, gateway.
        /// </summary>
        public static RETURN_CODE config_getWifiConfig(ref byte mode, ref string ssid, ref string password, 
                ref string address, ref string subnet,ref string gateway) {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = Common.grsiP2Command((byte)0xD1, (byte)0x14);

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, 2000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            int offset = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                    offset = 1;
            }
            if (response != null && response.Length > 12 && response[11 + offset] != 0)
                return Common.getIDGError(response[9], response[11 + offset]);
            ret = RETURN_CODE.SUCCESS;
            mode = response[14 + offset];

            // The first scan starts at byte 17, so byte 16 always belongs to the first field.
            // Later scans start at index, which allows an empty field when two NULs are adjacent.
            int index = 16;
            int after = 17;
            string[] fields = new string[5];
            int count = 0;

            // The loop ends after five fields or at the end of the reply. A last field with no
            // closing NUL runs to the end of the reply.
            while (after < response.Length && count < fields.Length)
            {
                while (after < response.Length && response[after] != 0)
                    after++;

                // For example, bytes 'n' 'e' 't' 0 'p' 'w' 0 from byte 16 give "net" and then
                // "pw". Any field not reached stays null.
                byte[] byteArr = new byte[after - index];
                Array.Copy(response, index, byteArr, 0, byteArr.Length);
                after++;
                index = after;

                // Turns each byte into two hex digits and back into a char with the same code, so
                // 0x41 becomes "41" and then 'A'. Each byte maps to one char.
                System.Text.StringBuilder hex = new System.Text.StringBuilder(byteArr.Length << 1);

                foreach (byte b in byteArr)
                    hex.AppendFormat("{0:x2}", b);
                
                string str = hex.ToString();
                
                String output = String.Empty;
                for (int k = 0; k < str.Length; k += 2)
                {
                    char val = (char)Convert.ToUInt32(str.Substring(k, 2), 16);
                    output += val;
                }

                fields[count] = output;
                count++;
            }

            ssid = fields[0];
            password = fields[1];
            address = fields[2];
            subnet = fields[3];
            gateway = fields[4];

            return ret;
        }

        /// <summary>
        /// Sends the mode string as ASCII to 0xD1/0x10 with no validation.
        /// </summary>
        public static RETURN_CODE config_setWirelessWorkMode(string mode) {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = Common.grsiP2Command((byte)0xD1, (byte)0x10, Encoding.ASCII.GetBytes(mode));

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;
            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, 2000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;
            int offset = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                    offset = 1;
            }
            if (response != null && response.Length > 12 && response[11 + offset] != 0)
                return Common.getIDGError(response[9], response[11 + offset]);
            return ret;
        }

        /// <summary>
        /// Reads one mode byte from 14+offset after a 0xD1/0x17 request.
        /// </summary>
        public static RETURN_CODE config_getWirelessWorkMode(ref byte mode) {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = Common.grsiP2Command((byte)0xD1, (byte)0x17);

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, 2000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            int offset = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                    offset = 1;
            }
            if (response != null && response.Length > 12 && response[11 + offset] != 0)
                return Common.getIDGError(response[9], response[11 + offset]);
            ret = RETURN_CODE.SUCCESS;
            mode = response[14 + offset];

            return ret;
        }

        /// <summary>
        /// Sends 0xD1/0x15. isStatic comes from the byte at 14+offset. The remaining text holds
        /// NUL-separated address, subnet, gateway and dns.
        /// </summary>
        public static RETURN_CODE config_getNetworkConfiguration(ref bool isStatic, 
                ref string address, ref string subnet, ref string gateway, ref string dns)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];

            commandBytes = Common.grsiP2Command((byte)0xD1, (byte)0x15);
            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, 2000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            int offset = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                    offset = 1;
            }
            if (response != null && response.Length > 12 && response[11 + offset] != 0)
                return Common.getIDGError(response[9], response[11 + offset]);
            ret = RETURN_CODE.SUCCESS;
            // Compares with the character '1', which is 0x31, so a raw byte 1 reads as false.
            isStatic = response[14 + offset] == '1' ? true : false;

            // The data is the declared length minus 2 bytes, read from 16+offset. The two bytes at
            // 14 and 15 are not part of it.
            byte[] bdata = new byte[response[12 + offset] * 256 + response[13 + offset] - 2];
            Array.Copy(response, 16 + offset, bdata, 0, bdata.Length);
            // NULs become '^' (0x5E) so Split can separate the fields. A '^' already present in
            // the data would split there too.
            for (int i = 0; i < bdata.Length; i++)
            {
                if (bdata[i] == 0x00)
                    bdata[i] = 0x5E;
            }

            string data = Encoding.UTF8.GetString(bdata);
            char[] delimiterChars = { '^' };
            // For example, "a\0b\0c\0d\0" becomes "a^b^c^d^" and splits into five parts, the last
            // one empty. Only the first four are assigned, and fields beyond the split count keep
            // the caller's values.
            string[] splitStr = data.Split(delimiterChars);
            if (splitStr.Length > 0)
                address = splitStr[0];
            if (splitStr.Length > 1)
                subnet = splitStr[1];
            if (splitStr.Length > 2)
                gateway = splitStr[2];
            if (splitStr.Length > 3)
                dns = splitStr[3];

            return ret;
        }

        /// <summary>
        /// With the default empty ip, the current device ip from IDT_Device._ip is used. Null is
        /// kept and later maps to "N/A".
        /// </summary>
        public static RETURN_CODE config_setWhiteList(byte[] data, string ip = "")
        {
            if (ip != null && ip.Length == 0)
                ip = IDT_Device._ip;

            IDTechComm _comm = Profile.getComm(IDT_Device.getDeviceType(),
                IDT_Device.getConnectionType(), ip);
            if (_comm == null)
                return RETURN_CODE.INIT_ERROR;

            return classDict(ip).config_setWhiteList(data, ip, _comm);
        }
        /// <summary>
        /// Runs three commands in order: 0x12/0x00 with {0}, then 0x91/0x15 with the blob, then
        /// 0x90/0x07 with {1}, pausing 200 ms between them. The first failure stops the sequence,
        /// so later steps are not sent.
        /// </summary>
        private RETURN_CODE config_setWhiteList(byte[] blob, string ip, IDTechComm comm)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            bool gotResponse = true;
            commandBytes = Common.grsiP2Command((byte)0x12, (byte)0x00, new byte[] { 0x00 });

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;


            RETURN_CODE ret = comm.executeCommand(commandBytes, ref response, gotResponse, 3000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;
            else if (response.Length == 1 && response[0] == 0x00)
                return RETURN_CODE.SUCCESS_NULL;

            // The offset is taken from the first reply only, and the same value is used when
            // reading the status of the second and third replies.
            int offset = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                    offset = 1;
            }
            if (response[11 + offset] != 0)
                return Common.getIDGError(response[9], response[11 + offset]);

            Common.pause(200);

            commandBytes = Common.grsiP2Command((byte)0x91, (byte)0x15, blob);
            ret = comm.executeCommand(commandBytes, ref response, gotResponse, 3000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;
            else if (response.Length == 1 && response[0] == 0x00)
                return RETURN_CODE.SUCCESS_NULL;

            if (response[11 + offset] != 0)
                return Common.getIDGError(response[9], response[11 + offset]);

            Common.pause(200);

            commandBytes = Common.grsiP2Command((byte)0x90, (byte)0x07,
                new byte[] { 0x01 });
            ret = comm.executeCommand(commandBytes, ref response, gotResponse, 3000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;
            else if (response.Length == 1 && response[0] == 0x00)
                return RETURN_CODE.SUCCESS_NULL;

            if (response[11 + offset] != 0)
                return Common.getIDGError(response[9], response[11 + offset]);

            return ret;
        }

        public static RETURN_CODE config_getSerialNumber(ref string sNumber, string ip)
        {
            if (ip != null && ip.Length == 0)
                ip = IDT_Device._ip;

            IDTechComm _comm = Profile.getComm(IDT_Device.getDeviceType(),
                IDT_Device.getConnectionType(), ip);
            if (_comm == null)
                return RETURN_CODE.INIT_ERROR;

            return classDict(ip).config_getSerialNumber(ref sNumber, ip, _comm);
        }
        /// <summary>
        /// Sends 0x12/0x01 and decodes the declared-length data as ASCII. All NUL characters are
        /// then removed, so "AB12\0\0" becomes "AB12".
        /// </summary>
        private RETURN_CODE config_getSerialNumber(ref string sNumber, string ip, IDTechComm comm)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            bool gotResponse = true;

            commandBytes = Common.grsiP2Command((byte)0x12, (byte)0x01);
            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = comm.executeCommand(commandBytes, ref response, gotResponse, 3000);
            if (ret != RETURN_CODE.SUCCESS)
                return ret;
            else if (response.Length == 1 && response[0] == 0x00)
                return RETURN_CODE.SUCCESS_NULL;

            int offset = 0;
            if (response.Length > 8)
            {
                if (response[8] == 0x33 || response[8] == 0x34)
                    offset = 1;
            }
            if (response[11 + offset] != 0)
                return Common.getIDGError(response[9], response[11 + offset]);

            byte[] bdata = new byte[response[12 + offset] * 256 + response[13 + offset]];
            Array.Copy(response, 14 + offset, bdata, 0, bdata.Length);

            sNumber = Encoding.ASCII.GetString(bdata);
            sNumber = sNumber.Replace("\0", string.Empty);
           
            return ret;
        }

        private static RETURN_CODE config_setSerialNumber(String serial)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;
            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, "");
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                }
                return RETURN_CODE.PARSE_ERROR;
            }
            return ret;
        }

        /// <summary>
        /// The command is 78 53 01 60 02 followed by one byte for MSR and one for ICC. A true
        /// argument sends 0x00 and false sends 0x01. The shared IDT_Device flags change only after
        /// the device accepts.
        /// </summary>
        public static RETURN_CODE config_setLEDController(bool firmwareControlMSRLED, 
                bool firmwareControlICCLED = true) // 1 = FW, 0 = HW
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = new byte[] { 0x78, 0x53, 0x01, 0x60, 0x02, (byte)(firmwareControlMSRLED ? 0x00 : 0x01), (byte)(firmwareControlICCLED ? 0x00 : 0x01) };
            bool gotResponse = true;

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, gotResponse, "");
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            // A reply not starting with 6 becomes a device error only when it is 3 or 6 bytes long
            // and starts with 0x15. The code is taken big-endian from bytes 1–2, and any other
            // reply is a PARSE_ERROR.
            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                }
                return RETURN_CODE.PARSE_ERROR;
            }

            // The shared flags keep the opposite sense: each is true when software, not firmware,
            // drives its LED.
            IDT_Device.softwareControlMSRLED = !firmwareControlMSRLED;
            IDT_Device.softwareControlICCLED = !firmwareControlICCLED;

            return ret;
        }

        /// <summary>
        /// Reads MSR from byte 5 and ICC from byte 6 of the reply, where 0x00 means firmware
        /// control. It also writes the opposite sense into the IDT_Device flags, so a read keeps
        /// the shared state in step with the device.
        /// </summary>
        public static RETURN_CODE config_getLEDController(ref bool firmwareControlMSRLED,
                ref bool firmwareControlICCLED)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = Common.getByteArray("78520160");
            bool gotResponse = true;

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, gotResponse, "");
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                }
                return RETURN_CODE.PARSE_ERROR;
            }

            if (response[5] == 0x00)
                firmwareControlMSRLED = true;
            else
                firmwareControlMSRLED = false;
            if (response[6] == 0x00)
                firmwareControlICCLED = true;
            else
                firmwareControlICCLED = false;

            IDT_Device.softwareControlMSRLED  = !firmwareControlMSRLED;
            IDT_Device.softwareControlICCLED = !firmwareControlICCLED;

            return ret;
        }

        /// <summary>
        /// The command is 78 53 01 61 01 followed by 0x00 for firmware control or 0x01 otherwise.
        /// On acceptance, IDT_Device.softwareControlBeeper is set to the opposite value.
        /// </summary>
        public static RETURN_CODE config_setBeeperController(bool firmwareControlBeeper)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = new byte[] { 0x78, 0x53, 0x01, 0x61, 0x01, (byte)(firmwareControlBeeper ? 0x00 : 0x01) };
            bool gotResponse = true;

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, gotResponse, "");
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                }
                return RETURN_CODE.PARSE_ERROR;
            }

            IDT_Device.softwareControlBeeper = !firmwareControlBeeper;

            return ret;
        }

        /// <summary>
        /// Reads byte 5 when the reply has one. A shorter reply leaves firmwareControlBeeper false,
        /// which sets the shared software-control flag to true.
        /// </summary>
        public static RETURN_CODE config_getBeeperController(ref bool firmwareControlBeeper)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = Common.getByteArray("78520161");
            bool gotResponse = true;

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, gotResponse, "");
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                }
                return RETURN_CODE.PARSE_ERROR;
            }

            if (response.Length > 5 && response[5] == 0x00)
                firmwareControlBeeper = true;
            else
                firmwareControlBeeper = false;

            IDT_Device.softwareControlBeeper = !firmwareControlBeeper;
            return ret;
        }

        /// <summary>
        /// Packs msr into bit 0 and icc into bit 1 of the last command byte. msr only gives 0x01,
        /// and both give 0x03. Unlike the getter, this does not update
        /// IDT_Device.isMSREncryptionEnabled.
        /// </summary>
        public static RETURN_CODE config_setEncryptionControl(bool msr, bool icc)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = new byte[] { 0x78, 0x53, 0x01, 0x62, 0x01, (byte)((msr ? 0x01 : 0x00) | (icc ? 0x02 : 0x00)) };

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;


            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, "");
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                }
                return RETURN_CODE.PARSE_ERROR;
            }

            return ret;
        }

        public static RETURN_CODE config_getEncryptionControl(ref bool msr, ref bool icc)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = Common.getByteArray("78520162");

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, "");
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            // This check also rejects a reply shorter than two bytes, even when it starts with 6.
            if (response[0] != 6 || response.Length < 2)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                }
                return RETURN_CODE.PARSE_ERROR;
            }

            // Only the low two bits are used: bit 0 is MSR, bit 1 is ICC.
            byte value = response[5];
            
            // The four branches cover every value of value & 0x03, so msr and icc are assigned on
            // every success.
            if ((value & 0x03) == 0)    // 0x00
            {
                msr = false;
                icc = false;
            }
            else if ((value & 0x03) == 1)
            {
                msr = true;
                icc = false;
            }
            else if ((value & 0x03) == 2)
            {
                msr = false;
                icc = true;
            }
            else if ((value & 0x03) == 3)
            {
                msr = true;
                icc = true;
            }
            
            // Only the MSR setting is copied into shared state. The ICC result is returned to the
            // caller only.
            IDT_Device.isMSREncryptionEnabled = msr;

            return ret;
        }

        /// <summary>
        /// Sends the setting code as the ASCII digit 0x30 + baud, so code 9 is sent as 0x39. The
        /// device type, protocol, connection and port are read before sending, so a reopen uses the
        /// settings that were in effect when the command went out.
        /// </summary>
        public static RETURN_CODE config_setBaudRate(int baud)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = new byte[] { 0x70, 0x53, 0x01, 0x41, 0x01, (byte)(0x30 + baud) };

            IDT_DEVICE_Types deviceType = IDT_Device.getDeviceType();
            DEVICE_PROTOCOL_Types prot = IDT_Device.getProtocolType();
            DEVICE_INTERFACE_Types conn = IDT_Device.getConnectionType();

            int port = IDT_Device.getSerialPort();

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, "");
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                }
                return RETURN_CODE.PARSE_ERROR;
            }

            // Only a serial connection is closed and reopened at the new rate. Other connection
            // types are left as they are after the device accepts.
            if (conn == DEVICE_INTERFACE_Types.COMM)
            {
                Profile.closeDevice(deviceType, DEVICE_INTERFACE_Types.COMM);

                int profileBaud = 0;
                // Codes 1, 5 and 8, and any value not listed, leave profileBaud at 0. For example,
                // code 6 reopens the port at 19200.
                switch (baud)
                {
                    case 1: profileBaud = 0; break;
                    case 2: profileBaud = 2400; break;
                    case 3: profileBaud = 4800; break;
                    case 4: profileBaud = 9600; break;
                    case 5: profileBaud = 0; break;
                    case 6: profileBaud = 19200; break;
                    case 7: profileBaud = 38400; break;
                    case 8: profileBaud = 0; break;
                    case 9: profileBaud = 115200; break;
                }

                IDT_Device.useSerialPort(deviceType, prot, port, profileBaud);
            }
            return ret;
        }

        /// <summary>
        /// Reads the single setting digit after a 6 reply, so that config_setBaudRate and this
        /// method exchange the same 1–9 codes.
        /// </summary>
        public static RETURN_CODE config_getBaudRate(ref int baud)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = Common.getByteArray("70520141");

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, "");
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            if (response[0] != 6)
            {
                if (response.Length == 3 || response.Length == 6)
                {
                    if (response[0] == 0x15)
                        return (RETURN_CODE)((response[1] << 8) + response[2]);
                }
                return RETURN_CODE.PARSE_ERROR;
            }

            // The review reply is 06 70 01 41 01 <digit>: the setting is one ASCII digit at byte 5.
            // For example, '9' (0x39) gives 9, the same code that config_setBaudRate maps to
            // 115200.
            baud = response[5] - 0x30;

            return ret;
        }

        /// <summary>
        /// Swipe and done values must each be 0 or 1, and delay must be 0–30. The frame is built
        /// before these checks, but it is sent only if they pass. The reply is not inspected, so
        /// only the send result is returned.
        /// </summary>
        public static RETURN_CODE config_setSwipeandDone(byte swipeVal, byte doneVal, byte delay)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = Common.grsiP2Command(0xF0, 0x10, new byte[] { swipeVal, doneVal, delay });

            if (swipeVal != 0 && swipeVal != 1)
                return RETURN_CODE.BAD_INPUT_ERROR;

            if (doneVal != 0 && doneVal != 1)
                return RETURN_CODE.BAD_INPUT_ERROR;

            if (delay > 30)
                return RETURN_CODE.BAD_INPUT_ERROR;

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, "");
            return ret;
        }

        /// <summary>
        /// Reads swipe, done and delay from bytes 14, 15 and 16 without an offset or status check.
        /// Each value is assigned only when the reply is long enough to hold it, so missing bytes
        /// leave the caller's values unchanged.
        /// </summary>
        public static RETURN_CODE config_getSwipeandDone(ref byte swipeVal, ref byte doneVal, ref byte delay)
        {
            byte[] response = new byte[1];
            byte[] commandBytes = new byte[1];
            commandBytes = Common.grsiP2Command(0xF0, 0x11);

            if (commandBytes.Length < 2)
                return RETURN_CODE.LENGTH_ERROR;

            RETURN_CODE ret = IDTechComm.sendCommand(commandBytes, ref response, true, "");
            if (ret != RETURN_CODE.SUCCESS)
                return ret;

            if (response.Length > 14)
                swipeVal = response[14];
            if (response.Length > 15)
                doneVal = response[15];
            if (response.Length > 16)
                delay = response[16];

            return ret;
        }
    }
}
