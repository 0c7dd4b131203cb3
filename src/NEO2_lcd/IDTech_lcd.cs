/*
 * Drives a device's display through request and reply commands: it builds screens and on-screen
 * items, queries them, and sets the backlight, images and text lines. Most public static methods
 * replace an empty address with IDT_Device._ip and fetch a connection from Profile.getComm,
 * returning a disconnect code when there is none. They then forward to a private instance method
 * on the object classDict keeps for that address. Those methods pack zero-terminated ASCII names
 * into a payload, wrap it with Common.grsiP2Command, send it, and read status and fields at fixed
 * reply offsets. Most other methods send through the address-free IDTechComm.sendCommand, and
 * lcd_addItem and lcd_removeItem keep the connection's callback tables in step.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Timers;
using System.Diagnostics;
using System.Reflection;
using NEO2_lcd;
using IDTechSDK;


namespace NEO2_lcd
{
    /// <summary>
    /// One instance per connection key. Each public static method resolves the connection, then
    /// hands the work to the instance stored in classDict under the same key.
    /// </summary>
    public class IDTech_lcd
    {
        /// <summary>
        /// Maps each connection key ("SINGLE", "N/A" or the address string) to its instance. It
        /// stays null until the first classDict call and is read or written only inside classDict
        /// while dictLock is held.
        /// </summary>
        private static Dictionary<string, IDTech_lcd> _classDict;
        /// <summary>
        /// Returns the instance for a key and creates it on first use. Repeated calls with the same
        /// key always return the same object.
        /// </summary>
        public static IDTech_lcd classDict(string ip)
        {
            // Taking the lock makes the look-up and the add one step. Without it, two threads
            // asking for the same new key could both miss in ContainsKey, and the second Add would
            // throw for a duplicate key.
            lock (dictLock)
            {
                // In single-instance mode the caller's key is discarded, so every caller shares
                // the one "SINGLE" entry.
                if (IDT_Device.singleClassInstance) { ip = "SINGLE"; }
                // A null or empty key is stored as "N/A", so all callers without an address share
                // one instance.
                if (ip == null || ip.Length == 0) { ip = "N/A"; }
                // The dictionary is created lazily inside the lock, so two threads cannot both
                // create it or add the same key twice.
                if (_classDict == null) { _classDict = new Dictionary<string, IDTech_lcd>(); }
                // The key has already been normalised, so "" and null both arrive here as "N/A",
                // and in single-instance mode every address arrives as "SINGLE".
                if (!(_classDict.ContainsKey(ip)))
                {
                        // Instances are created only here, on the first request for a key. The
                        // instance methods read no instance state, so an instance only decides
                        // which object a call runs on.
                        IDTech_lcd _class = new IDTech_lcd();
                        _classDict.Add(ip, _class);
                        return (_class);
                }
                else
                {
                        // A later call with an equal key string returns this stored object, not a
                        // new one.
                        return (_classDict[ip]);
                }
            }
        }

        /// <summary>
        /// Static field initializers run before any static method, so the lock object exists before
        /// classDict first takes it.
        /// </summary>
        private static Object dictLock = new Object();

        /// <summary>
        /// Reads the version resource of the file holding the executing assembly. If ProductName or
        /// FileVersion is null, string.Format writes it as empty text.
        /// </summary>
        public static string DLL_Version()
        {
            string _appName;
            string _version;
            // GetExecutingAssembly is the assembly that contains this code, not the calling
            // application, so the text describes this library's own file.
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            _appName = fileVersionInfo.ProductName;
            _version = fileVersionInfo.FileVersion;

            // The result has the form "product, Version fileversion" and ends with a carriage
            // return and line feed, so callers can append it straight to a log.
            return (string.Format("{0}, Version {1}\r\n", _appName, _version));
        }

        /// <summary>
        /// Sends a single flag byte, 0x01 for true and 0x00 for false, as command 0xF0 0xE0. The
        /// call takes no address and uses the shared static send path.
        /// </summary>
        public static RETURN_CODE lcd_customDisplayMode(bool enable)
        {
            // The one-byte array is only a starting value. sendCommand replaces it through the ref
            // parameter, and every later read uses the reply array.
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];
            // The one-byte array assigned above is overwritten here and never used. Every method
            // in this file starts its two buffers the same way.
            commandBuf = Common.grsiP2Command(0xF0, 0xE0, new byte[] { (byte)(enable ? 0x01 : 0x00) });

            // A built command shorter than two bytes is treated as a failed build and returned as
            // the raw code 4095 before anything is sent.
            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;

            // A nonzero code from the send is handed straight to the caller, and the reply is not
            // examined.
            rc = IDTechComm.sendCommand(commandBuf, ref respBuffer, true, 2000, "");
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            // For example, a 14-byte reply with 0x34 at byte 8 gives xtra 1, so the status is read
            // from byte 12 rather than byte 11.
            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            // With xtra 0, a 13-byte reply is checked at byte 11. With xtra 1 the check reads byte
            // 12, which in a 13-byte reply is the last byte.
            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            // Reaching this line means the send succeeded and no nonzero status was found in a
            // reply long enough to be checked.
            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }


        /// <summary>
        /// Unlike most methods here, the reply's status byte is never inspected. Success means only
        /// that sendCommand returned success. The captured data is expected to arrive as a
        /// signature event, not in this reply.
        /// </summary>
        public static RETURN_CODE lcd_captureSignature(int timeout, int format)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];
            // timeout and format are each cast to one byte, so a timeout of 30 is sent as 0x1E.
            commandBuf = Common.grsiP2Command(0xF0, 0xE1, new byte[] { (byte)timeout, (byte)format });

            // The listen timeout is the caller's timeout in seconds plus 5, converted to
            // milliseconds; for example 30 becomes 35000.
            IDTechComm.setListenTimeout((timeout + 5) * 1000, "");
            // The stored value is the caller's seconds count without the extra 5 seconds added to
            // the listen timeout.
            IDT_Device._timeout = timeout;

            // The listen timeout and _timeout are already set at this point, and they remain set
            // if the method returns here.
            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            // Additional-data waiting is turned off and the signature event flag is set before
            // sending, so the reply is routed as a signature event.
            IDTechComm.waitForAdditionalData(false, "");
            // This method sets sigEvent but never clears it.
            IDT_Device.sigEvent = true;

            rc = IDTechComm.sendCommand(commandBuf, ref respBuffer, true, 2000, "");

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// cloneID passes by ref through both layers, so a value the instance method reads from the
        /// reply reaches the caller's variable.
        /// </summary>
        public static RETURN_CODE lcd_cloneScreen(string screenName, string cloneName, ref ushort cloneID, string ip)
        {
            // An empty address is replaced by the device's current address. A null address is
            // passed on and ends up under the "N/A" key in classDict.
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            // The connection is chosen from the device type, the connection type and the
            // normalised address. The same address then becomes the classDict key.
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            // Every instance method needs a live connection, so a missing one is reported as a
            // disconnect before anything is built.
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            // The comm found above is passed down, so the instance method sends on that connection
            // and does not look one up again.
            return classDict(ip).lcd_cloneScreen(screenName, cloneName, ref cloneID, ip, comm);
        }
        /// <summary>
        /// Sends both names as command 0x61 0x0D and returns the new ID from the reply. cloneName
        /// must be non-null, because its Length is read when the buffer is sized.
        /// </summary>
        private RETURN_CODE lcd_cloneScreen(string screenName, string cloneName, ref ushort cloneID, string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // An empty or null screen name is rejected before any buffer is built, so nothing is
            // sent.
            if (screenName == null || screenName.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            // One byte per character plus a terminator for each name. This matches convertCString
            // because ASCII encoding gives exactly one byte per char.
            byte[] data = new byte[screenName.Length + 1 + cloneName.Length + 1];
            // For example, "Main" becomes five bytes: four characters and the terminator.
            byte[] arr = convertCString(screenName);
            // The screen name goes at offset 0. For "Main" and "Copy" the 10-byte payload holds
            // the screen name at bytes 0 to 4 and the clone name at bytes 5 to 9.
            Array.Copy(arr, data, arr.Length);

            byte[] arr2 = convertCString(cloneName);
            // The clone name goes straight after the screen name's terminator.
            Array.Copy(arr2, 0, data, arr.Length, arr2.Length);

            // The payload is passed to Common.grsiP2Command together with the command bytes 0x61
            // 0x0D.
            commandBuf = Common.grsiP2Command(0x61, 0x0D, data);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            // The send goes through this connection's executeCommand and waits 2000 ms.
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            // When byte 8 is 0x33 or 0x34, the reply carries one extra byte, so the status byte is
            // read at 12 instead of 11.
            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            // The status byte is checked only when the reply is longer than 12 bytes; a shorter
            // successful reply counts as success. A nonzero status is mapped through byte 9 plus
            // the status byte.
            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            // The ID is big-endian in bytes 14 and 15; for example 0x01, 0x2C gives 300. If the
            // reply is shorter, cloneID keeps the caller's value.
            if (respBuffer.Length > 15)
                cloneID = (ushort)(respBuffer[14] * 0x0100 + respBuffer[15]);

            // A reply of 15 bytes or fewer also ends here with success, even though no clone ID
            // was read.
            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// Returns the string as ASCII with a trailing zero; for example "abc" becomes 61 62 63 00.
        /// Characters outside ASCII become '?' under the standard ASCII encoder.
        /// </summary>
        private static byte[] convertCString(string str)
        {
            // A null string makes GetBytes throw ArgumentNullException, so callers passing names
            // here must check for null first if they want an error code instead.
            byte[] convert = Encoding.ASCII.GetBytes(str);

            // The array is one byte longer than the encoded text to hold the terminator. For "OK"
            // that is 3 bytes.
            byte[] newArray = new byte[convert.Length + 1];
            Array.Copy(convert, newArray, convert.Length);
            // A new byte array is already zero-filled, so this line only writes the terminator
            // explicitly.
            newArray[newArray.Length - 1] = 0;

            return newArray;
        }

        /// <summary>
        /// screenID is returned by ref. The caller's value is overwritten only when the reply is
        /// long enough to contain an ID.
        /// </summary>
        public static RETURN_CODE lcd_createScreen(string screenName, ref ushort screenID, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_createScreen(screenName, ref screenID, ip, comm);
        }
        /// <summary>
        /// Creates a screen with the given name; the new screen ID is returned from bytes 14 and 15
        /// when present.
        /// </summary>
        private RETURN_CODE lcd_createScreen(string screenName, ref ushort screenID, string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];
            
            // The name is not checked here. A null name throws inside convertCString, and an empty
            // name is sent as a single zero byte.
            commandBuf = Common.grsiP2Command(0x61, 0x0A, convertCString(screenName));

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            // The request is command 0x61 0x0A, sent on the passed connection with a 2000 ms wait.
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            // The ID offsets here do not move with xtra; only the status byte does. For example,
            // reply bytes 0x00, 0x07 at 14 and 15 give ID 7.
            if (respBuffer.Length > 15)
                screenID = (ushort)(respBuffer[14] * 0x0100 + respBuffer[15]);

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// The address is normalised and the connection is checked in the same way as every other
        /// address-taking wrapper.
        /// </summary>
        public static RETURN_CODE lcd_destroyScreen(string screenName, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_destroyScreen(screenName, ip, comm);
        }
        /// <summary>
        /// Sends the zero-terminated screen name as command 0x61 0x0B and reports only the status.
        /// No callbacks are touched here.
        /// </summary>
        private RETURN_CODE lcd_destroyScreen(string screenName, string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // The name is not checked for null or empty here, unlike lcd_showScreen. A null name
            // throws inside convertCString.
            byte[] screenName_bytes = convertCString(screenName);
            
            commandBuf = Common.grsiP2Command(0x61, 0x0B, screenName_bytes);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            // Nothing is read from this reply apart from the status check below.
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// screenName is a ref parameter, so it changes only when the instance method finds a name
        /// in the reply.
        /// </summary>
        public static RETURN_CODE lcd_getActiveScreen(ref string screenName, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_getActiveScreen(ref screenName, ip, comm);
        }
        /// <summary>
        /// Returns the name of the screen currently shown.
        /// </summary>
        private RETURN_CODE lcd_getActiveScreen(ref string screenName, string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];
            
            // Command 0x61 0x0C carries no payload; null is passed as the data.
            commandBuf = Common.grsiP2Command(0x61, 0x0C, null);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);
                    
            // A reply of 15 bytes or fewer leaves screenName holding the caller's value, while the
            // method still returns success.
            if (respBuffer.Length > 15)
            {
                // The name runs from byte 16 up to, but not including, the last byte. For example,
                // a 22-byte reply gives the 5 bytes at 16 through 20.
                byte[] name = new byte[respBuffer.Length - 17];
                Array.Copy(respBuffer, 16, name, 0, name.Length);
                // The name was sent as ASCII but is decoded as UTF-8. ASCII bytes decode the same
                // either way.
                screenName = System.Text.Encoding.UTF8.GetString(name);
            }

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// The show request is routed through the instance stored for the normalised address.
        /// </summary>
        public static RETURN_CODE lcd_showScreen(string screenName, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_showScreen(screenName, ip, comm);
        }
        /// <summary>
        /// Sends the zero-terminated name as command 0x61 0x05 and returns only the status.
        /// </summary>
        private RETURN_CODE lcd_showScreen(string screenName, string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // Null or empty names are refused here with invalid-parameter and never reach the
            // device.
            if (screenName == null || screenName.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            // For "Main" the payload is 5 bytes: four letters and the zero.
            commandBuf = Common.grsiP2Command(0x61, 0x05, convertCString(screenName));

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);
                      
            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// The LED bytes and the placement values are checked only in the instance method, after a
        /// connection has been found.
        /// </summary>
        public static RETURN_CODE lcd_addLED(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ref lcdItem returnItem, byte[] LED, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_addLED(screenName, objectName, alignment, xCord, yCord, ref returnItem, LED, ip, comm);
        }
        /// <summary>
        /// Adds a status icon as item type 6. The four LED bytes are sent after the position
        /// fields.
        /// </summary>
        private RETURN_CODE lcd_addLED(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ref lcdItem returnItem, byte[] LED, string ip, IDTechComm comm)
        {
            // Limits used by every placement call: alignment 0 to 4, x 0 to 271, y 0 to 479, which
            // fits a 272 by 480 grid.
            if (alignment < 0 || alignment > 4)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // The same x and y limits are repeated in every placement wrapper and in
            // lcd_updatePosition; they must be changed in all places together.
            if (xCord < 0 || xCord > 271)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (yCord < 0 || yCord > 479)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // A null or wrong-length array is rejected here. lcd_addItem copies exactly 4 bytes
            // for type 6 and would fail on a shorter array.
            if (LED == null || LED.Length != 4)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // The instance is looked up again by ip. For the same key classDict returns this same
            // object. Label and callback are null because type 6 is neither a labelled type nor a
            // button type.
            return classDict(ip).lcd_addItem(screenName, objectName, 6, alignment, xCord, yCord, 0, 0, 0, null, null, ref returnItem, null, ip, null, LED, comm);
        }

        /// <summary>
        /// The Ethernet wrapper takes no label or extra data beyond screen, name and position.
        /// </summary>
        public static RETURN_CODE lcd_addEthernet(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ref lcdItem returnItem, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_addEthernet(screenName, objectName, alignment, xCord, yCord, ref returnItem, ip, comm);
        }
        /// <summary>
        /// Adds an Ethernet status icon as item type 5, which carries no label or extra data.
        /// </summary>
        private RETURN_CODE lcd_addEthernet(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ref lcdItem returnItem, string ip, IDTechComm comm)
        {
            if (alignment < 0 || alignment > 4)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (xCord < 0 || xCord > 271)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (yCord < 0 || yCord > 479)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // Type 5 adds nothing to the base size. For "Main" and "Net" the payload is 5 + 4 + 6
            // = 15 bytes.
            return classDict(ip).lcd_addItem(screenName, objectName, 5, alignment, xCord, yCord, 0, 0, 0, null, null, ref returnItem, null, ip, null, null, comm);
        }

        /// <summary>
        /// callback is carried down to lcd_addItem, which stores it on the connection after the
        /// device accepts the button.
        /// </summary>
        public static RETURN_CODE lcd_addButton(string screenName, string buttonName, byte type, byte alignment, ushort xCord, ushort yCord, string label, ref lcdItem returnItem, buttonCallback callback, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_addButton(screenName, buttonName, type, alignment, xCord, yCord, label, ref returnItem, callback, ip, comm);
        }
        /// <summary>
        /// Validates a button of type 1 to 3 and passes it to lcd_addItem together with its
        /// callback.
        /// </summary>
        private RETURN_CODE lcd_addButton(string screenName, string buttonName, byte type, byte alignment, ushort xCord, ushort yCord, string label, ref lcdItem returnItem, buttonCallback callback, string ip, IDTechComm comm)
        {
            // Button types are 1 to 3. Only type 3 may be added without a label.
            if (type < 1 || type > 3)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (alignment < 0 || alignment > 4)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (xCord < 0 || xCord > 271)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (yCord < 0 || yCord > 479)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // For type 3 the label is not sent even when one is given, because lcd_addItem sizes
            // and copies a label only for types 0, 1, 2 and 8.
            if (label == null || label.Length == 0)
                if (type != 3)
                    return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            // lcd_addItem registers the callback for types 1 to 3 even when callback is null.
            return classDict(ip).lcd_addItem(screenName, buttonName, type, alignment, xCord, yCord, 0, 0, 0, null, label, ref returnItem, callback, ip, null, null, comm);
        }

        /// <summary>
        /// All text-item limits are applied in the instance method, after the connection is found.
        /// </summary>
        public static RETURN_CODE lcd_addText(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ushort width, ushort height, byte fontID, byte[] color, string label, ref lcdItem returnItem, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_addText(screenName, objectName, alignment, xCord, yCord, width, height, fontID, color, label, ref returnItem, ip, comm);
        }
        /// <summary>
        /// Text items are type 0, the only type that carries width, height, font and colour.
        /// </summary>
        private RETURN_CODE lcd_addText(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, ushort width, ushort height, byte fontID, byte[] color, string label, ref lcdItem returnItem, string ip, IDTechComm comm)
        {
            if (alignment < 0 || alignment > 4)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (xCord < 0 || xCord > 271)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (yCord < 0 || yCord > 479)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // Width and height may reach 272 and 480, one more than the largest coordinate, so a
            // box can start at 0 and span the whole screen.
            if (width < 1 || width > 272)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // Height may be anywhere from 1 to 480, and width from 1 to 272.
            if (height < 1 || height > 480)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // Font IDs are limited to 0 to 41. A byte is never negative, so the lower limit always
            // passes.
            if (fontID < 0 || fontID > 41)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // The colour is always exactly four bytes and is copied byte for byte into the
            // request.
            if (color == null || color.Length != 4)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // An empty label is refused for text items, unlike type 3 buttons, which may omit it.
            if (label == null || label.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            // For type 0 the payload grows by 9 bytes for width, height, font and colour, plus the
            // label and its terminator.
            return classDict(ip).lcd_addItem(screenName, objectName, 0, alignment, xCord, yCord, width, height, fontID, color, label, ref returnItem, null, ip, null, null, comm);
        }

        /// <summary>
        /// The file name travels the same path as a label and is limited to 31 characters by the
        /// instance method.
        /// </summary>
        public static RETURN_CODE lcd_addImage(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, string filename, ref lcdItem returnItem, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_addImage(screenName, objectName, alignment, xCord, yCord, filename, ref returnItem, ip, comm);
        }
        /// <summary>
        /// Images are item type 8. The file name travels in the label field, so it gets the same
        /// zero terminator; it must be 1 to 31 characters long.
        /// </summary>
        private RETURN_CODE lcd_addImage(string screenName, string objectName, byte alignment, ushort xCord, ushort yCord, string filename, ref lcdItem returnItem, string ip, IDTechComm comm)
        {
            if (alignment < 0 || alignment > 4)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (xCord < 0 || xCord > 271)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (yCord < 0 || yCord > 479)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            // The 31-character limit covers the name without its terminator, so the field on the
            // wire can be at most 32 bytes.
            if (filename == null || filename.Length == 0 || filename.Length > 31)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            // Type 8 is one of the labelled types, so lcd_addItem counts filename.Length + 1 bytes
            // for it.
            return classDict(ip).lcd_addItem(screenName, objectName, 8, alignment, xCord, yCord, 0, 0, 0, null, filename, ref returnItem, null, ip, null, null, comm);
        }

        /// <summary>
        /// This public entry applies none of the range checks the typed wrappers do. Type,
        /// position, font and colour go to the device as given. An empty ip, the default, becomes
        /// IDT_Device._ip.
        /// </summary>
        public static RETURN_CODE lcd_addItem(string screenName, string objectName, byte type, byte alignment, ushort xCord, ushort yCord, ushort width, ushort height, byte fontID, byte[] color, string label, ref lcdItem returnItem, buttonCallback callback = null, string ip = "", tenKeyCallback callback2 = null, byte[] LED = null)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            // Both callbacks and the LED bytes are passed on unchanged, and the instance method
            // uses them according to type.
            return classDict(ip).lcd_addItem(screenName, objectName, type, alignment, xCord, yCord, width, height, fontID, color, label, ref returnItem, callback, ip, callback2, LED, comm);
        }
        /// <summary>
        /// Builds the add-object request: screen name, object name, type, alignment, then x and y
        /// as 16-bit values, followed by the type-specific tail.
        /// </summary>
        private RETURN_CODE lcd_addItem(string screenName, string objectName, byte type, byte alignment, ushort xCord, ushort yCord, ushort width, ushort height, byte fontID, byte[] color, string label, ref lcdItem returnItem, buttonCallback callback = null, string ip = "", tenKeyCallback callback2 = null, byte[] LED = null, IDTechComm comm = null)
        {
            // The public wrapper already returns on a null connection. This check covers calls
            // from the typed wrappers, which pass comm on directly.
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // Example: screen "Main" (5 bytes) and object "OK" (3 bytes) plus 6 header bytes make
            // 14. A type 1 button labelled "Go" adds 3, giving 17. A type 0 text item also adds 9
            // for width, height, font and colour.
            int size = screenName.Length + 1 + objectName.Length + 1 + 6;
            // The LED bytes go only with type 6, and the copy below also checks for 0x06, so the
            // size and the copy agree.
            if (type == 0x06)
                size += 4;
            // label is read only for these four types, so it may be null for every other type.
            if ((type == 0x00 || type == 0x01 || type == 0x02 || type == 0x08))
                size += (label.Length + 1);
            if (type == 0x00)
                size += 9;
            // The buffer is sized exactly, so every byte is written by the copies below.
            byte[] data = new byte[size];

            int offset = 0;
            // Screen and object names must be non-null, because their Length is used in the size
            // calculation above.
            byte[] sn = convertCString(screenName);
            Array.Copy(sn, data, sn.Length);
            offset += sn.Length;
            byte[] on = convertCString(objectName);
            Array.Copy(on, 0, data, offset, on.Length);
            offset += on.Length;
            // The type and alignment bytes follow the object name's terminator directly.
            data[offset++] = type;
            data[offset++] = alignment;
            // Coordinates are sent low byte first, while IDs in replies are read high byte first;
            // for example x = 271 is sent as 0x0F, 0x01.
            data[offset++] = (byte)(xCord & 0xFF);
            data[offset++] = (byte)((xCord >> 8) & 0xFF);
            data[offset++] = (byte)(yCord & 0xFF);
            data[offset++] = (byte)((yCord >> 8) & 0xFF);
            // Width and height are sent low byte first, like the coordinates. For example, width
            // 272 becomes 0x10, 0x01.
            if (type == 0x00)
            {
                data[offset++] = (byte)(width & 0xFF);
                data[offset++] = (byte)((width >> 8) & 0xFF);
                data[offset++] = (byte)(height & 0xFF);
                data[offset++] = (byte)((height >> 8) & 0xFF);
                // fontID and the four colour bytes are appended without conversion, so a type 0
                // call needs a non-null colour array of at least four bytes.
                data[offset++] = fontID;
                data[offset++] = color[0];
                data[offset++] = color[1];
                data[offset++] = color[2];
                data[offset++] = color[3];
            }
            // The set of types that carry a label must match the size calculation above, or the
            // copy overruns or leaves unused bytes.
            if (type == 0x00 || type == 0x01 || type == 0x02 || type == 0x08)
            {
                byte[] lbl = convertCString(label);
                Array.Copy(lbl, 0, data, offset, lbl.Length);
                offset += lbl.Length;
            }
            if (type == 0x06)
            {
                // For type 6, LED must hold at least four bytes. The public lcd_addItem does not
                // check this, but lcd_addLED does.
                Array.Copy(LED, 0, data, offset, 4);
                offset += 4;
            }

            // Every item type shares command 0x61 0x07; the type byte inside the payload tells
            // them apart.
            commandBuf = Common.grsiP2Command(0x61, 0x07, data);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;

            // The first attempt waits 1000 ms. Only the return code 0x8100 triggers a single
            // resend, which waits 3000 ms.
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 1000);

            // The retry resends the same commandBuf, and its reply replaces whatever the first
            // attempt left in respBuffer.
            if (rc == (RETURN_CODE)0x8100)
            {
                rc = comm.executeCommand(commandBuf, ref respBuffer, true, 3000);
            }

            // A failure on the retry, or any other code on the first attempt, returns here before
            // the reply is parsed.
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;
            
            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            // returnItem is replaced only after a successful reply. Any field the reply is too
            // short to cover keeps its default of 0.
            returnItem = new lcdItem();
            // The names stored are the caller's strings, not values read back from the reply.
            returnItem.screenName = screenName;
            returnItem.objectName = objectName;
            // The screen ID and object ID are big-endian 16-bit values; the top-left and
            // bottom-right corners that follow are little-endian, as the coordinates were sent.
            if (respBuffer.Length > 15)
                returnItem.screenID = (ushort)(respBuffer[14] * 0x0100 + respBuffer[15]);
            // For example, reply bytes 0x00, 0x03 at 16 and 17 give object ID 3.
            if (respBuffer.Length > 17)
                returnItem.objectID = (ushort)(respBuffer[16] * 0x0100 + respBuffer[17]);
            // For example, bytes 0x0F, 0x01 at 18 and 19 give a top-left x of 271, matching how x
            // was sent.
            if (respBuffer.Length > 19)
                returnItem.topLeftX = (ushort)(respBuffer[19] * 0x0100 + respBuffer[18]);
            if (respBuffer.Length > 21)
                returnItem.topLeftY = (ushort)(respBuffer[21] * 0x0100 + respBuffer[20]);
            if (respBuffer.Length > 23)
                returnItem.bottomRightX = (ushort)(respBuffer[23] * 0x0100 + respBuffer[22]);
            if (respBuffer.Length > 25)
                returnItem.bottomRightY = (ushort)(respBuffer[25] * 0x0100 + respBuffer[24]);

            // Button callbacks are keyed by screen name joined to object name. lcd_removeItem
            // removes them with the same key, so both places must build it the same way.
            if (type == 0x01 || type == 0x02 || type == 0x03) // IF IT IS A BUTTON, ADD CALLBACK TO DICT
                IDTechComm.currentComm(ip).addButtonToDict(screenName + objectName, callback);
            // A ten-key callback is kept per screen; lcd_removeItem removes it by screen name.
            if (callback2 != null)
                IDTechComm.currentComm(ip).addTenKeyToDict(screenName, callback2);

            // The callbacks have already been registered by this point, so success is returned
            // only after the connection holds them.
            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// The label update is routed through the per-address instance like the other item calls.
        /// </summary>
        public static RETURN_CODE lcd_updateLabel(string screenName, string objectName, string label, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_updateLabel(screenName, objectName, label, ip, comm);
        }
        /// <summary>
        /// Label, colour and position updates share command 0x61 0x08; the byte after the object
        /// name selects the kind, 0x00 being the label.
        /// </summary>
        private RETURN_CODE lcd_updateLabel(string screenName, string objectName, string label, string ip, IDTechComm comm)
        {
            // The label is checked, but the two names are not. A null name throws when the buffer
            // is sized.
            if (label == null || label.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // The sum is both names with terminators, one selector byte, then the label with its
            // terminator.
            byte[] data = new byte[screenName.Length + 1 + objectName.Length + 1 + 1 + label.Length + 1];
            int offset = 0;
            byte[] sn = convertCString(screenName);
            Array.Copy(sn, data, sn.Length);
            offset += sn.Length;
            byte[] on = convertCString(objectName);
            Array.Copy(on, 0, data, offset, on.Length);
            offset += on.Length;
            // The label selector is written between the object name's terminator and the new
            // label.
            data[offset++] = 0x00;
            byte[] lbl = convertCString(label);
            Array.Copy(lbl, 0, data, offset, lbl.Length);
            offset += lbl.Length;

            // Label, colour and position updates are distinguished only by the selector byte
            // inside this payload.
            commandBuf = Common.grsiP2Command(0x61, 0x08, data);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        public static RETURN_CODE lcd_updateColor(string screenName, string objectName, byte[] color, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_updateColor(screenName, objectName, color, ip, comm);
        }
        /// <summary>
        /// Sends the four colour bytes for one object with selector 0x01 and reports only the
        /// status.
        /// </summary>
        private RETURN_CODE lcd_updateColor(string screenName, string objectName, byte[] color, string ip, IDTechComm comm)
        {
            // A colour that is null or not exactly four bytes is refused before any buffer is
            // built.
            if (color == null || color.Length != 4)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // Selector 0x01 is followed by the four colour bytes.
            byte[] data = new byte[screenName.Length + 1 + objectName.Length + 1 + 1 + 4];
            int offset = 0;
            byte[] sn = convertCString(screenName);
            Array.Copy(sn, data, sn.Length);
            offset += sn.Length;
            byte[] on = convertCString(objectName);
            Array.Copy(on, 0, data, offset, on.Length);
            offset += on.Length;
            // Colour bytes go in caller order, the same order lcd_addText uses when creating a
            // text item.
            data[offset++] = 0x01;
            data[offset++] = color[0];
            data[offset++] = color[1];
            data[offset++] = color[2];
            data[offset++] = color[3];

            commandBuf = Common.grsiP2Command(0x61, 0x08, data);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        public static RETURN_CODE lcd_updatePosition(string screenName, string objectName, byte alignment, ushort new_xCord, ushort new_yCord, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_updatePosition(screenName, objectName, alignment, new_xCord, new_yCord, ip, comm);
        }
        /// <summary>
        /// Checks the new placement with the same limits as item creation, then sends it with
        /// selector 0x02.
        /// </summary>
        private RETURN_CODE lcd_updatePosition(string screenName, string objectName, byte alignment, ushort new_xCord, ushort new_yCord, string ip, IDTechComm comm)
        {
            if (alignment < 0 || alignment > 4)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (new_xCord < 0 || new_xCord > 271)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (new_yCord < 0 || new_yCord > 479)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // Selector 0x02 is followed by alignment and x and y, each sent low byte first, for 5
            // bytes in all.
            byte[] data = new byte[screenName.Length + 1 + objectName.Length + 1 + 1 + 5];
            int offset = 0;
            byte[] sn = convertCString(screenName);
            Array.Copy(sn, data, sn.Length);
            offset += sn.Length;
            byte[] on = convertCString(objectName);
            Array.Copy(on, 0, data, offset, on.Length);
            offset += on.Length;
            data[offset++] = 0x02;
            data[offset++] = alignment;
            // For example, x = 271 is sent as 0x0F, 0x01, and y = 479 as 0xDF, 0x01.
            data[offset++] = (byte)(new_xCord & 0xFF);
            data[offset++] = (byte)((new_xCord >> 8) & 0xFF);
            data[offset++] = (byte)(new_yCord & 0xFF);
            data[offset++] = (byte)((new_yCord >> 8) & 0xFF);

            // The position update uses command 0x61 0x08, the same as the label and colour
            // updates.
            commandBuf = Common.grsiP2Command(0x61, 0x08, data);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        public static RETURN_CODE lcd_removeItem(string screenName, string objectName, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_removeItem(screenName, objectName, ip, comm);
        }
        /// <summary>
        /// Sends both names as command 0x61 0x09 and, when the device reports no error, removes the
        /// callbacks registered by lcd_addItem.
        /// </summary>
        private RETURN_CODE lcd_removeItem(string screenName, string objectName, string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // For "Main" and "OK" the payload is 8 bytes, with no selector or type byte.
            byte[] data = new byte[screenName.Length + 1 + objectName.Length + 1];

            byte[] sn = convertCString(screenName);
            Array.Copy(sn, data, sn.Length);

            byte[] on = convertCString(objectName);
            // The object name starts right after the screen name's terminator, at index sn.Length.
            Array.Copy(on, 0, data, sn.Length, on.Length);

            // Only the two names identify the object; no IDs are sent.
            commandBuf = Common.grsiP2Command(0x61, 0x09, data);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            // If the send fails, the method returns below before reaching the callback removal, so
            // the callback tables stay unchanged.
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);
            
                // After a successful removal, the button callback for this object is dropped,
                // along with any ten-key entry for the whole screen.
                IDTechComm.currentComm(ip).removeButtonFromDict(screenName + objectName);
                IDTechComm.currentComm(ip).removeTenKeyFromDict(screenName);
                    
            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        public static RETURN_CODE lcd_getButtonEvent(ref ushort screenID, ref ushort objectID, ref string screenName, ref string objectName, ref bool isLongPress, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_getButtonEvent(ref screenID, ref objectID, ref screenName, ref objectName, ref isLongPress, ip, comm);
        }
        /// <summary>
        /// The ID and name outputs change only when the reply is longer than 17 bytes. A shorter
        /// successful reply returns success with all ref values left as the caller set them.
        /// </summary>
        private RETURN_CODE lcd_getButtonEvent(ref ushort screenID, ref ushort objectID, ref string screenName, ref string objectName, ref bool isLongPress, string ip, IDTechComm comm)
        {
            // This request is sent with data-after-ack off and a 1500 ms wait.
            bool dataAfterAck = false;
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];
            
            // Command 0x61 0x06 carries no payload, and each call asks for one event.
            commandBuf = Common.grsiP2Command(0x61, 0x06, null);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            // The 1500 ms wait is shorter than the 2000 ms used by most calls here.
            rc = comm.executeCommand(commandBuf, ref respBuffer, dataAfterAck, 1500);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            // A reply of a single zero byte means no press arrived in time and is reported as a
            // timeout.
            if (respBuffer.Length == 1 && respBuffer[0] == 0x00)
                return RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;

            // The same xtra value also moves the ID and name offsets below, unlike the other
            // parsers in this file.
            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer[11 + xtra] != 0x00)
                return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);
            
            if (respBuffer.Length > 17)
            {
                // With xtra 1, bytes 15 and 16 holding 0x00, 0x03 give screen ID 3.
                screenID = (ushort)(respBuffer[14 + xtra] * 0x0100 + respBuffer[15 + xtra]);
                objectID = (ushort)(respBuffer[16 + xtra] * 0x0100 + respBuffer[17 + xtra]);

                // Object ID 0xFFFF carries no names, so both names are cleared.
                if (respBuffer[16 + xtra] == 0xFF && respBuffer[17 + xtra] == 0xFF)
                {
                   screenName = "";
                   objectName = "";
                }
                else
                {
                    // The screen name is a zero-terminated string starting at byte 18 (19 in the
                    // extended layout), and the object name follows its terminator. For example,
                    // "M\0B\0" at 18 gives screen "M" and object "B".
                    int offset = 18 + xtra;
                    // After this loop, offset points at the screen name's terminating zero.
                    for (; respBuffer[offset] != 0x00 && offset <= respBuffer.Length; offset++);

                    // The length is the distance from the name's first byte to its terminator. For
                    // "M" followed by a zero at 18 this is 1.
                    byte[] name = new byte[offset - 18 - xtra];
                    Array.Copy(respBuffer, 18 + xtra, name, 0, name.Length);
                    screenName = System.Text.Encoding.UTF8.GetString(name);

                    // The pre-increment steps past the screen name's terminator, so start is the
                    // object name's first byte.
                    int start = ++offset;
                    for (; respBuffer[offset] != 0x00 && offset <= respBuffer.Length; offset++);

                    // For object "B" at 20 with a zero at 21, name2 is 1 byte long.
                    byte[] name2 = new byte[offset - start];
                    Array.Copy(respBuffer, start, name2, 0, name2.Length);
                    objectName = System.Text.Encoding.UTF8.GetString(name2);
                }

                // The long-press flag is the third byte from the end; a value of 0x01 means a long
                // press.
                isLongPress = respBuffer[respBuffer.Length - 3] == 0x01 ? true : false;
            }

            // rc is still the success code from the send here, since every error path returned
            // earlier.
            return rc;
        }

        /// <summary>
        /// The command is sent on the connection for this address, and only the status is returned.
        /// </summary>
        public static RETURN_CODE lcd_storeScreenInfo(string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_storeScreenInfo(ip, comm);
        }
        /// <summary>
        /// Sends command 0x61 0x0E with no payload and reads only the status.
        /// </summary>
        private RETURN_CODE lcd_storeScreenInfo(string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            commandBuf = Common.grsiP2Command(0x61, 0x0E, null);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// The address is normalised and routed the same way as the other screen calls.
        /// </summary>
        public static RETURN_CODE lcd_loadScreenInfo(string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_loadScreenInfo(ip, comm);
        }
        /// <summary>
        /// Sends command 0x61 0x0F with no payload. Nothing beyond the status is read from the
        /// reply.
        /// </summary>
        private RETURN_CODE lcd_loadScreenInfo(string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            commandBuf = Common.grsiP2Command(0x61, 0x0F, null);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// Routes the request to the instance stored for the address.
        /// </summary>
        public static RETURN_CODE lcd_clearScreenInfo(string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_clearScreenInfo(ip, comm);
        }
        /// <summary>
        /// Sends command 0x61 0x10 with no payload and reports only the status.
        /// </summary>
        private RETURN_CODE lcd_clearScreenInfo(string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            commandBuf = Common.grsiP2Command(0x61, 0x10, null);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// Both outputs are passed by ref. returnScreens is replaced with a new dictionary whenever
        /// the reply shows no error.
        /// </summary>
        public static RETURN_CODE lcd_getAllScreens(ref byte screenNumbers, ref Dictionary<ushort, string> returnScreens, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_getAllScreens(ref screenNumbers, ref returnScreens, ip, comm);
        }
        /// <summary>
        /// Requests the screen list as command 0x61 0x11 and parses the count and the ID-to-name
        /// entries from the reply.
        /// </summary>
        private RETURN_CODE lcd_getAllScreens(ref byte screenNumbers, ref Dictionary<ushort, string> returnScreens, string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            commandBuf = Common.grsiP2Command(0x61, 0x11, null);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            // Byte 14 holds the count as the device reports it. It is not checked against the
            // number of entries parsed.
            if (respBuffer.Length > 14)
                screenNumbers = respBuffer[14];

            // The dictionary is always replaced, so a reply without entries gives an empty
            // dictionary rather than keeping old contents.
            returnScreens = new Dictionary<ushort, string>();
            // Entries are parsed only when the reply is longer than 16 bytes, so a 16-byte reply
            // gives an empty dictionary while still setting the count.
            if (respBuffer.Length > 16)
            {
                // Each entry is a 2-byte big-endian ID followed by a zero-terminated UTF-8 name.
                // The loop's own x++ steps over the terminator to the next entry.
                for (int x = 15; x < respBuffer.Length; x++)
                {
                    // For example, bytes 00 02 'A' 00 give ID 2 with name "A".
                    ushort id = (ushort)(respBuffer[x++] * 0x0100 + respBuffer[x++]);
                    // start is the index just past the two ID bytes, where the name begins.
                    int start = x;
                    for (; respBuffer[x] != 0x00 && x < respBuffer.Length; x++);

                    // Tracing 00 01 'A' 00 00 02 'B' 00 from byte 15: the first name is read at 17
                    // and the scan stops at 18. The loop's x++ moves to 19, and the second entry
                    // gives ID 2 with name "B".
                    byte[] name = new byte[x - start];
                    Array.Copy(respBuffer, start, name, 0, name.Length);
                    string s = System.Text.Encoding.UTF8.GetString(name);
                    // If an ID appears twice, the later name wins.
                    if (returnScreens.ContainsKey(id))
                        returnScreens.Remove(id);
                    // Add cannot throw for a duplicate here, because any existing entry with this
                    // ID was removed first.
                    returnScreens.Add(id, s);
                }
            }

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// An empty ip becomes IDT_Device._ip before the screen name is checked in the instance
        /// method.
        /// </summary>
        public static RETURN_CODE lcd_getAllObjects(string screenName, ref byte objectNumbers, ref Dictionary<ushort, string> returnObjects, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_getAllObjects(screenName, ref objectNumbers, ref returnObjects, ip, comm);
        }
        /// <summary>
        /// Lists the objects on one named screen using command 0x61 0x12 and the same count and
        /// entry parsing as lcd_getAllScreens.
        /// </summary>
        private RETURN_CODE lcd_getAllObjects(string screenName, ref byte objectNumbers, ref Dictionary<ushort, string> returnObjects, string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // The screen name is required here, because it is the whole request payload.
            if (screenName == null || screenName.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            commandBuf = Common.grsiP2Command(0x61, 0x12, convertCString(screenName));

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            // objectNumbers stays at the caller's value when the reply is 14 bytes or shorter.
            if (respBuffer.Length > 14)
                objectNumbers = respBuffer[14];

            // The dictionary is replaced even when no entries follow, so the caller never sees
            // entries from an earlier call.
            returnObjects = new Dictionary<ushort, string>();
            if (respBuffer.Length > 16)
            {
                // Objects use the same entry layout as screens: a big-endian ID, then a
                // zero-terminated name.
                for (int x = 15; x < respBuffer.Length; x++)
                {
                    ushort id = (ushort)(respBuffer[x++] * 0x0100 + respBuffer[x++]);
                    int start = x;
                    for (; respBuffer[x] != 0x00 && x < respBuffer.Length; x++);

                    byte[] name = new byte[x - start];
                    Array.Copy(respBuffer, start, name, 0, name.Length);
                    string s = System.Text.Encoding.UTF8.GetString(name);
                    if (returnObjects.ContainsKey(id))
                        returnObjects.Remove(id);
                    // The key is the object ID taken from the reply. Names are not used as keys,
                    // so two objects may share a name.
                    returnObjects.Add(id, s);
                }
            }

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// The single result byte is returned by ref and changes only when the reply carries it.
        /// </summary>
        public static RETURN_CODE lcd_queryScreenbyName(string screenName, ref byte result, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_queryScreenbyName(screenName, ref result, ip, comm);
        }
        /// <summary>
        /// Sends the zero-terminated screen name as command 0x61 0x13 and returns the device's
        /// result byte.
        /// </summary>
        private RETURN_CODE lcd_queryScreenbyName(string screenName, ref byte result, string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // Null or empty names are refused here with invalid-parameter, before anything is
            // sent.
            if (screenName == null || screenName.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            commandBuf = Common.grsiP2Command(0x61, 0x13, convertCString(screenName));

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            // The result byte is passed on raw, as the device reports it.
            if (respBuffer.Length > 14)
                result = respBuffer[14];

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// The name list is returned by ref as a new List whenever the reply shows no error.
        /// </summary>
        public static RETURN_CODE lcd_queryObjectbyName(string screenName, ref byte objectNumbers, ref List<string> returnItems, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_queryObjectbyName(screenName, ref objectNumbers, ref returnItems, ip, comm);
        }
        /// <summary>
        /// Sends the screen name as command 0x61 0x14 and collects the strings that follow the
        /// count byte.
        /// </summary>
        private RETURN_CODE lcd_queryObjectbyName(string screenName, ref byte objectNumbers, ref List<string> returnItems, string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            if (screenName == null || screenName.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            commandBuf = Common.grsiP2Command(0x61, 0x14, convertCString(screenName));

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            if (respBuffer.Length > 14)
                objectNumbers = respBuffer[14];

            // The list is always replaced. It holds zero-terminated UTF-8 strings starting at byte
            // 15, in reply order.
            returnItems = new List<string>();
            // Unlike the dictionary parsers, the list starts at byte 15 with no ID prefix on each
            // entry.
            if (respBuffer.Length > 15)
            {
                // Tracing a 19-byte reply with 'A' 00 'B' 00 from byte 15: the first name ends at
                // 16. x++ moves to 17, the second ends at 18, and x++ reaches 19, which ends the
                // loop with ["A", "B"].
                for (int x = 15; x < respBuffer.Length; x++)
                {
                    int start = x;
                    for (; respBuffer[x] != 0x00 && x < respBuffer.Length; x++);

                    // Two zero bytes in a row give an entry of length 0, which is added as an
                    // empty string.
                    byte[] name = new byte[x - start];
                    Array.Copy(respBuffer, start, name, 0, name.Length);

                    string s = System.Text.Encoding.UTF8.GetString(name);
                    returnItems.Add(s);

                }
            }

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// result and screenName are both returned by ref from the instance method.
        /// </summary>
        public static RETURN_CODE lcd_queryScreenbyID(ushort screenID, ref byte result, ref string screenName, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_queryScreenbyID(screenID, ref result, ref screenName, ip, comm);
        }
        /// <summary>
        /// Sends a two-byte screen ID as command 0x61 0x15 and returns the result byte and the
        /// screen name.
        /// </summary>
        private RETURN_CODE lcd_queryScreenbyID(ushort screenID, ref byte result, ref string screenName, string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // The screen ID is sent high byte first; for example 300 is sent as 0x01, 0x2C.
            commandBuf = Common.grsiP2Command(0x61, 0x15, new byte[] { ((byte)(screenID >> 8)), ((byte)(screenID & 0xFF)) });

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            if (respBuffer.Length > 14)
                result = respBuffer[14];

            // screenName is cleared before parsing, so a short reply yields "" here, while
            // lcd_getActiveScreen keeps the caller's value instead.
            screenName = "";
            if (respBuffer.Length > 15)
            {
                // The name runs from byte 15 up to, but not including, the last byte of the reply.
                byte[] name = new byte[respBuffer.Length - 16];
                Array.Copy(respBuffer, 15, name, 0, name.Length);
                screenName = System.Text.Encoding.UTF8.GetString(name);
            }

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// The list and count are filled by the instance method and returned by ref.
        /// </summary>
        public static RETURN_CODE lcd_queryObjectbyID(ushort objectID, ref byte objectNumbers, ref List<string> returnItems, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_queryObjectbyID(objectID, ref objectNumbers, ref returnItems, ip, comm);
        }
        /// <summary>
        /// Sends a two-byte object ID as command 0x61 0x16 and parses the reply the same way as
        /// lcd_queryObjectbyName.
        /// </summary>
        private RETURN_CODE lcd_queryObjectbyID(ushort objectID, ref byte objectNumbers, ref List<string> returnItems, string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // The object ID is sent high byte first, the same as screen IDs.
            commandBuf = Common.grsiP2Command(0x61, 0x16, new byte[] { ((byte)(objectID >> 8)), ((byte)(objectID & 0xFF)) });

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            if (respBuffer.Length > 14)
                objectNumbers = respBuffer[14];

            // A new list replaces the caller's list once the reply passes the status check, even
            // when no names follow.
            returnItems = new List<string>();
            if (respBuffer.Length > 15)
            {
                for (int x = 15; x < respBuffer.Length; x++)
                {
                    int start = x;
                    for (; respBuffer[x] != 0x00 && x < respBuffer.Length; x++);

                    byte[] name = new byte[x - start];
                    Array.Copy(respBuffer, start, name, 0, name.Length);

                    string s = System.Text.Encoding.UTF8.GetString(name);
                    returnItems.Add(s);

                }
            }

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// The range handling happens in the instance method, after the connection is found.
        /// </summary>
        public static RETURN_CODE lcd_setBacklight(byte backlightVal, string ip)
        {
            if (ip != null && ip.Length == 0) { ip = IDT_Device._ip; }
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null) { return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT; }

            return classDict(ip).lcd_setBacklight(backlightVal, ip, comm);
        }
        /// <summary>
        /// Sends one brightness byte as command 0x83 0x2F after clamping and checking it.
        /// </summary>
        private RETURN_CODE lcd_setBacklight(byte backlightVal, string ip, IDTechComm comm)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // Values above 100 are rejected with code 0xD0A, and values below 10 are raised to 10,
            // so the device only ever receives 10 to 100; for example 5 is sent as 10.
            if (backlightVal > 100)
                return (RETURN_CODE)0xD0A;
            else if (backlightVal < 10)
                backlightVal = 10;

            // For example, 100 is sent as the single byte 0x64.
            commandBuf = Common.grsiP2Command(0x83, 0x2f, new byte[] { backlightVal });


            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = comm.executeCommand(commandBuf, ref respBuffer, true, 2000);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// Legacy call kept for compatibility. It sends through the shared static path rather than
        /// a per-address connection.
        /// </summary>
        public static RETURN_CODE lcd_setForeBackColor(byte[] foreRGB, byte[] backRGB)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];
            // Each array goes through Common.getHexStringFromBytes, the two texts are joined with
            // foreRGB first, and Common.getByteArray turns the result back into the payload.
            commandBuf = Common.grsiP2Command(0xF0, 0xE2, Common.getByteArray(Common.getHexStringFromBytes(foreRGB) + Common.getHexStringFromBytes(backRGB)));
            
            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            // The third argument is true and the wait is 2000 ms, the same as the per-address
            // calls.
            rc = IDTechComm.sendCommand(commandBuf, ref respBuffer, true, 2000, "");
            
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            
            // After success the display is cleared as well. The result of that clear is not
            // returned.
            lcd_clearDisplay(0);

            return (rc);
            
        }

        /// <summary>
        /// Sends command 0xF0 0xE3 with no payload over the static path and checks the status in
        /// the usual way.
        /// </summary>
        public static RETURN_CODE lcd_resetInitialState()
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];
            // This is the two-argument grsiP2Command call, used for commands that carry no data.
            commandBuf = Common.grsiP2Command(0xF0, 0xE3);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = IDTechComm.sendCommand(commandBuf, ref respBuffer, true, 2000, "");
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11+xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11+xtra]);

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// Legacy call. It sends the same clear command as lcd_clearAllLines.
        /// </summary>
        public static RETURN_CODE lcd_clearDisplay(int lineNumber)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            commandBuf = Common.grsiP2Command(0xF0, 0xF9);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            // This sendCommand overload takes no timeout, unlike the 2000 ms calls elsewhere in
            // the file.
            rc = IDTechComm.sendCommand(commandBuf, ref respBuffer, true, "");
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            // This status read has no length check, unlike the other methods.
            if (respBuffer[11 + xtra] != 0x00)
                return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            // rc can only be the success code at this point.
            return rc;
        }

        /// <summary>
        /// Sends command 0xF0 0xF9 over the static path, with the usual length-guarded status
        /// check.
        /// </summary>
        public static RETURN_CODE lcd_clearAllLines()
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            commandBuf = Common.grsiP2Command(0xF0, 0xF9);

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            // No timeout is passed here either, the same as in lcd_clearDisplay.
            rc = IDTechComm.sendCommand(commandBuf, ref respBuffer, true, "");
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);


            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// Sends the prompt as a raw command built from hex text, without grsiP2Command. The reply
        /// is judged by its first byte rather than by the status offset.
        /// </summary>
        public static RETURN_CODE lcd_savePrompt(int promptNumber, string prompt)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];
            // promptNumber becomes two uppercase hex digits, for example 10 becomes "0A". The
            // prompt text is encoded as ASCII and appended as hex, so a null prompt throws.
            commandBuf = Common.getByteArray("8A4624" + promptNumber.ToString("X2") + Common.getHexStringFromBytes(Encoding.ASCII.GetBytes(prompt)));

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = IDTechComm.sendCommand(commandBuf, ref respBuffer, true, "");
            // A failed send returns here, before the acknowledge check below reads the reply.
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            // Legacy replies start with 0x06 on acknowledge. A NAK (0x15) of 3 or 6 bytes carries
            // a big-endian error code in bytes 1 and 2; for example 15 01 02 gives 0x0102. Any
            // other reply gives 0x0A.
            if (respBuffer[0] != 0x06)
            {
                // Only replies of exactly 3 or 6 bytes are examined for a NAK. Any other length
                // that does not start with 0x06 falls through to 0x0A.
                if (respBuffer.Length == 3 || respBuffer.Length == 6)
                {
                    if (respBuffer[0] == (0x15))//NAK
                    {
                        return (RETURN_CODE)(respBuffer[1] * 0x100 + respBuffer[2]); //error code
                    }
                }

                // The code 0x0A is returned without further decoding.
                return (RETURN_CODE)0x0A;
            }

            // A reply starting with 0x06 returns the send's success code unchanged.
            return rc;
        }

        /// <summary>
        /// Builds a raw command from hex text and checks the reply for acknowledge, as
        /// lcd_savePrompt does.
        /// </summary>
        public static RETURN_CODE lcd_displayPrompt(int promptNumber, int lineNumber)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];
            commandBuf = Common.getByteArray("8A4625" + lineNumber.ToString("X2") + promptNumber.ToString("X2"));

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = IDTechComm.sendCommand(commandBuf, ref respBuffer, true, "");
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            // 0x06 at the start counts as success whatever follows it.
            if (respBuffer[0] != 0x06)
            {
                if (respBuffer.Length == 3 || respBuffer.Length == 6)
                {
                    if (respBuffer[0] == (0x15))//NAK
                    {
                        return (RETURN_CODE)(respBuffer[1] * 0x100 + respBuffer[2]); //error code
                    }
                }

                return (RETURN_CODE)0x0A;
            }

            return rc;
        }

        /// <summary>
        /// Writes text to one of two lines with commands 0xF0 0xFC and 0xF0 0xFD over the static
        /// path.
        /// </summary>
        public static RETURN_CODE lcd_displayMessage(int lineNumber, string message)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // Only lines 1 and 2 exist. Line 1 takes up to 32 characters and line 2 up to 16, each
            // sent with its own command code.
            if (lineNumber < 1 || lineNumber > 2)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            if (message == null || message.Length == 0 || (lineNumber == 2 && message.Length > 16))
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            if (message == null || message.Length == 0 || (lineNumber == 1 && message.Length > 32))
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            // The text is sent as ASCII with no terminator. Non-ASCII characters become '?'.
            if (lineNumber == 1)
                commandBuf = Common.grsiP2Command(0xF0, 0xFC, Encoding.ASCII.GetBytes(message));
            if (lineNumber == 2)
                commandBuf = Common.grsiP2Command(0xF0, 0xFD, Encoding.ASCII.GetBytes(message));


            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            // The send uses the overload without a timeout, and the reply is then checked at the
            // usual status offset.
            rc = IDTechComm.sendCommand(commandBuf, ref respBuffer, true, "");
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// Sends a fixed six-byte raw command whose last byte is 0x01 to enable or 0x00 to disable.
        /// </summary>
        public static RETURN_CODE lcd_enableBacklight(bool enable)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];
            // The buffer is built directly, so the length guard below always passes for this
            // method.
            commandBuf = new byte[] { 0x8A, 0x53, 0x01, 0x04, 0x01, (byte)(enable ? 0x01 : 0x00) };

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = IDTechComm.sendCommand(commandBuf, ref respBuffer, true, "");
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            // The reply is checked for acknowledge in the same way as the prompt methods.
            if (respBuffer[0] != 0x06)
            {
                if (respBuffer.Length == 3 || respBuffer.Length == 6)
                {
                    if (respBuffer[0] == (0x15))//NAK
                    {
                        return (RETURN_CODE)(respBuffer[1] * 0x100 + respBuffer[2]); //error code
                    }
                }

                return (RETURN_CODE)0x0A;
            }

            return rc;
        }

        /// <summary>
        /// Reads the backlight state with a raw command and stores it in enabled only after an
        /// acknowledge.
        /// </summary>
        public static RETURN_CODE lcd_getBacklightStatus(ref bool enabled)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];
            // The fixed hex text "8A520104" is converted to the command bytes by
            // Common.getByteArray.
            commandBuf = Common.getByteArray("8A520104");

            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = IDTechComm.sendCommand(commandBuf, ref respBuffer, true, "");
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            // On a NAK or an unexpected reply, the method returns before enabled is written, so
            // the caller's value is kept.
            if (respBuffer[0] != 0x06)
            {
                if (respBuffer.Length == 3 || respBuffer.Length == 6)
                {
                    if (respBuffer[0] == (0x15))//NAK
                    {
                        return (RETURN_CODE)(respBuffer[1] * 0x100 + respBuffer[2]); //error code
                    }
                }

                return (RETURN_CODE)0x0A;
            }

            // Byte 5 of the acknowledged reply is the backlight state, and any nonzero value means
            // enabled.
            enabled = (respBuffer[5] == (byte)0 ? false : true);

            return rc;
        }

        /// <summary>
        /// Sets or clears a background image with command 0x83 0x30, passing its fields as
        /// zero-terminated text.
        /// </summary>
        public static RETURN_CODE lcd_setBackgroundImage(string file, bool enable)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // The payload is "1", zero, the file name, zero to enable, or "0", zero to disable.
            // The name must be 1 to 127 characters.
            if (enable)
            {
                // The file name is checked only when enabling. Disabling ignores it.
                if (file == null)
                    return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
                if (file.Length == 0 || file.Length > 127)
                    return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

                // For a file "bg.png" the text is "1", a zero, "bg.png", a zero. respBuffer holds
                // this payload until the send replaces it with the reply.
                respBuffer = Common.EncodeStringToBytes("1" + "\0" + file + "\0");
            }
            else
                respBuffer = Common.EncodeStringToBytes("0" + "\0");


            // The payload held in respBuffer is wrapped here, before the same variable is reused
            // for the reply.
            commandBuf = Common.grsiP2Command(0x83, 0x30, respBuffer);
            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            // sendCommand replaces respBuffer through ref, so the status check below reads the
            // reply and not the payload.
            rc = IDTechComm.sendCommand(commandBuf, ref respBuffer, true, 2000, "");

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// Shows one image with command 0x83 0x31, sending the position, a flag digit and the file
        /// name as zero-terminated text. posMode is not range-checked here.
        /// </summary>
        public static RETURN_CODE lcd_setDisplayImage(string file, int posX, int posY, int posMode, bool touchEnable, bool clearScreen)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // A null or empty file name is refused before the flags are computed.
            if (file == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (file.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            // Flag layout: bit 0 clears the screen, bits 1 and 2 hold posMode, and bit 3 enables
            // touch. For example, posMode 2 with clear and touch gives 4 + 1 + 8 = 13, sent as
            // "D".
            int value = 2 * posMode;
            // For posMode 1 with clearScreen only, the value becomes 2 + 1 = 3, sent as "3".
            if (clearScreen)
                value += 1;
            if (touchEnable)
                value += 8;

            // For values 0 to 9 the digit comes from Convert.ToString, and for 10 to 15 from the
            // switch below.
            string hex = "";
            // The value is sent as one hex digit; a value above 15 leaves the digit empty.
            if (value < 10)
                hex = Convert.ToString(value);
            else
            {
                // A value outside 10 to 15 matches no case, so hex stays empty and the flags field
                // is sent as a bare zero byte.
                switch (value)
                {
                    case 10: hex = "A";
                        break;
                    case 11: hex = "B";
                        break;
                    case 12: hex = "C";
                        break;
                    case 13: hex = "D";
                        break;
                    case 14: hex = "E";
                        break;
                    case 15: hex = "F";
                        break;
                }
            }

            // The fields are sent as zero-terminated text: x, y, flags, then the file name.
            respBuffer = Common.EncodeStringToBytes(Convert.ToString(posX) + "\0" + Convert.ToString(posY) + "\0" +
                                                    hex + "\0" + file + "\0");

            // For an image at 10, 20 with value 13, the text is "10", "20", "D" and the file name,
            // each followed by a zero.
            commandBuf = Common.grsiP2Command(0x83, 0x31, respBuffer);
            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            rc = IDTechComm.sendCommand(commandBuf, ref respBuffer, true, 2000, "");

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

        /// <summary>
        /// Starts a slide show with command 0x83 0x32, sending the position, two hex flag digits,
        /// delay, loops and the file list as zero-terminated text.
        /// </summary>
        public static RETURN_CODE lcd_startSlideShow(string files, int posX, int posY, int posMode, bool touchEnable, bool recursion, bool touchTerminate, int delay, int loops, bool clearScreen)
        {
            byte[] respBuffer = new byte[1];
            byte[] commandBuf = new byte[1];

            // A null or empty file list is refused here, before posMode is checked.
            if (files == null)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            if (files.Length == 0)
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;

            // posMode is limited to 0 to 2, so it fits in bits 1 and 2 of the flags.
            if (!(posMode >= 0 && posMode <= 2))
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;


            // Flags: 0x01 clear, 0x08 touch, 0x10 recursion, 0x20 touch terminates, plus 2 times
            // posMode. For example clear, touch and recursion with posMode 1 give 1 + 8 + 16 + 2 =
            // 27, sent as "1B".
            int value = 0;

            if (clearScreen)
                value += 1;
            if (touchEnable)
                value += 8;
            if (recursion)
                value += 0x10;
            if (touchTerminate)
                value += 0x20;
            value += 2 * posMode;

            // The flag byte is turned into hex text by Common.getHexStringFromBytes. The largest
            // value, 1 + 8 + 16 + 32 + 4 = 61, still fits in one byte.
            string hex = Common.getHexStringFromBytes(new byte[] { (byte)value });


            // The fields are sent as zero-terminated text: x, y, flags, delay, loops, then the
            // file list.
            respBuffer = Common.EncodeStringToBytes(Convert.ToString(posX) + "\0" + Convert.ToString(posY) + "\0" +
                                                    hex + "\0" +

                                                    Convert.ToString(delay) + "\0" +
                                                    Convert.ToString(loops) + "\0" +

                                                    files + "\0");

            // The text payload held in respBuffer is wrapped here, and the send below replaces
            // respBuffer with the reply.
            commandBuf = Common.grsiP2Command(0x83, 0x32, respBuffer);
            if (commandBuf.Length < 2)
                return (RETURN_CODE)4095;

            RETURN_CODE rc;
            // A failed send returns its code directly, and the reply offsets are read only after
            // success.
            rc = IDTechComm.sendCommand(commandBuf, ref respBuffer, true, 2000, "");

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rc;

            int xtra = 0;
            if (respBuffer.Length > 8)
                if (respBuffer[8] == 0x33 || respBuffer[8] == 0x34)
                    xtra = 1;

            if (respBuffer != null)
                if (respBuffer.Length > 12)
                    if (respBuffer[11 + xtra] != 0x00)
                        return Common.getIDGError(respBuffer[9], respBuffer[11 + xtra]);

            rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            return (rc);
        }

    }
}
