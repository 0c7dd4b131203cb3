/*
 * Sends commands to a card reader through the IDTechSDK transport and turns each raw reply into a
 * RETURN_CODE, plus output values where the command returns data. Static entry points either call
 * IDTechComm.sendCommand directly or look up an IDTechComm from Profile for an address and forward
 * to the per-address instance that classDict returns. Most replies are checked the same way: the
 * fields shift one byte later when byte 8 is 0x33 or 0x34, and a nonzero status byte at 11 plus
 * that shift is turned into an error by Common.getIDGError. A file transfer stores the file in
 * instance fields and sends it in 2000-byte blocks on a background task, reporting progress only
 * through IDT_Device.sendFileTransferCallback. Card-removal listening and device_controlLED share
 * IDT_Device._ledStatus, and device_controlLED clears it to 0.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

using IDTechSDK;

namespace VP8800_device
{
    public partial class IDTech_device
    {
        /// <summary>
        /// Sends a fixed command built from a hex string and, when the reply passes the status
        /// check, gives the caller a new six-byte array copied from reply offset 6. On any failure,
        /// status keeps whatever the caller passed in.
        /// </summary>
        public static RETURN_CODE device_pollCardReader(ref byte[] status)
        {
            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];

            //	CMD
            commandOut = Common.getByteArray("784631");
            // A command shorter than two bytes is rejected before anything reaches the device; the
            // same guard follows every command build in this class.
            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }

            // The reply comes back through recvBuffer, so the one-byte array it starts with is
            // only a placeholder.
            RETURN_CODE rt = IDTechComm.sendCommand(commandOut, ref recvBuffer, true, "");

	        // A transport failure is returned unchanged, and the reply bytes are not examined.
	        if(rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            //	rStatus (1B)
            if (recvBuffer[0] != 0x06 || recvBuffer.Length < 7)
            {
                // This point is reached when the first byte is not 0x06 or the reply is under 7
                // bytes. Only a 3- or 6-byte reply that starts with 0x15 carries a device error
                // code. Every other failing reply becomes COMM_ERROR.
                if (recvBuffer.Length == 3 || recvBuffer.Length == 6)
                {
                    if (recvBuffer[0] == 0x15)
                    {
                        // Bytes 1 and 2 form a big-endian code that is cast straight to
                        // RETURN_CODE. For example, 0x15 0x01 0x02 gives (1 << 8) + 2 = 258.
                        return ((RETURN_CODE)((recvBuffer[1] << 8) + recvBuffer[2]));
                    }
                }
                return RETURN_CODE.RETURN_CODE_COMM_ERROR;
            }

            status = new byte[6];
            Array.Copy(recvBuffer, 6, status, 0, 6);

	        return rt;
        }

        /*

        The first character is 0, then the remaining three bytes should be the ASCII representation of the voltage.
        (For example, 33 (‘3’) 53 (‘5’) 50 (‘2’))).

      */

        public static RETURN_CODE device_getBatteryVoltage(ref String voltage)
        {
            // Uses the same status and error-code handling as device_pollCardReader, but accepts
            // any reply of two or more bytes that starts with 0x06.
            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];

            //	CMD
            commandOut = Common.getByteArray("784630");
            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(commandOut, ref recvBuffer, true, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            //	rStatus (1B)
            if (recvBuffer[0] != 0x06 || recvBuffer.Length < 2)
            {
                if (recvBuffer.Length == 3 || recvBuffer.Length == 6)
                {
                    if (recvBuffer[0] == 0x15)
                    {
                        return ((RETURN_CODE)((recvBuffer[1] << 8) + recvBuffer[2]));
                    }
                }
                return RETURN_CODE.RETURN_CODE_COMM_ERROR;
            }

            // Every byte after the status byte becomes the payload, so a 5-byte reply gives a
            // 4-byte payload.
            byte[] strVoltage = new byte[recvBuffer.Length - 1];
            for (int i = 0; i < recvBuffer.Length - 1; i++)
            {
                strVoltage[i] = recvBuffer[i+1];
            }

            // Only a payload of exactly four bytes is decoded as UTF-8. For example, 0x30 0x33
            // 0x35 0x32 becomes "0352". Any other length leaves an empty string, and the method
            // still returns success.
            if (strVoltage.Length == 4)
            {
                voltage = Encoding.UTF8.GetString(strVoltage);
            }
            else
            {
                voltage = "";
            }



            return rt;
        }

        /// <summary>
        /// Reads the device clock with a fixed command. When the reply starts with 0x06, six bytes
        /// from reply offset 5 go into a new dateTime array.
        /// </summary>
        public static RETURN_CODE device_getDateTime(ref byte[] dateTime)
        {
            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];

            //	CMD
            commandOut = Common.getByteArray("78520150");
            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(commandOut, ref recvBuffer, true, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            //	rStatus (1B)
            if (recvBuffer[0] != 0x06)
            {
                // Failing replies are mapped the same way as in device_pollCardReader: 0x15 with a
                // 3- or 6-byte length gives the embedded code, and anything else gives COMM_ERROR.
                if (recvBuffer.Length == 3 || recvBuffer.Length == 6)
                {
                    if (recvBuffer[0] == 0x15)
                    {
                        return ((RETURN_CODE)((recvBuffer[1] << 8) + recvBuffer[2]));
                    }
                }
                return RETURN_CODE.RETURN_CODE_COMM_ERROR;
            }

            dateTime = new byte[6];
            Array.Copy(recvBuffer, 5, dateTime, 0, 6);

            return rt;
        }

        /// <summary>
        /// Writes the local clock to the device. Year, month, day, hour, minute and second each
        /// become one BCD byte through Common.DecToBcd, placed after a five-byte command prefix.
        /// </summary>
        public static RETURN_CODE device_setDateTime()
        {
            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];

            //	CMD
            DateTime now = DateTime.Now;
            // now.Year % 100 keeps only the last two digits of the year, so a year ending in 31 is
            // sent as 31. DateTime.Now is read once, so all six fields come from the same moment.
            commandOut = new byte[] { 0x78, 0x53, 0x01, 0x50, 0x06, Common.DecToBcd(now.Year % 100), Common.DecToBcd(now.Month), Common.DecToBcd(now.Day), Common.DecToBcd(now.Hour), Common.DecToBcd(now.Minute), Common.DecToBcd(now.Second) };
            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }

            // Only the transport result is returned. The reply bytes are never inspected, so a
            // device-side rejection is not reported here.
            RETURN_CODE rt = IDTechComm.sendCommand(commandOut, ref recvBuffer, true, "");


            return rt;
        }



        /// <summary>
        /// Blocks the calling thread while it watches for card removal, driven by
        /// IDT_Device._ledStatus: 0 means stop, 1 means a card may still be present, and 2 means
        /// polling. When the reader reports status 0, it turns the ICC LED control off, sets the
        /// flag to 0 and raises a CARD_DETECTION notification through IDT_Device.sendCallback.
        /// </summary>
        public static void device_listenForCardRemoval()
        {
            byte cardStatus = 0;
            if (IDT_Device._ledStatus == 0)
                return; // this flag masked off by device_controlLED - listen for card removal ended
            // The flag is read again after this 500 ms wait, so a device_controlLED call made in
            // the meantime ends the listen before any polling starts.
            Common.pause(500);
            // Only status 1 is promoted to 2. Any other value apart from 2 skips the loop, so the
            // method returns without polling.
            if (IDT_Device._ledStatus == 1)
            {
                // card possibly still inserted
                device_controlLED_ICC(2, 500);
                IDT_Device._ledStatus = 2;
            }
            while (IDT_Device._ledStatus == 2)
            {
                // The reader status is read into cardStatus on each pass through the shared
                // controller, and 0 is treated as card removed.
                IDT_Device.sharedController.icc_getICCReaderStatus(ref cardStatus);
                if (cardStatus == 0)
                {
                    // card removed
                    device_controlLED_ICC(0, 0);
                    IDT_Device._ledStatus = 0;
                    IDTTransactionData transData = new IDTTransactionData();
                    transData.Notification = EVENT_NOTIFICATION_Types.CARD_DETECTION;
                    IDT_Device.sendCallback(DeviceState.DETECTION_STATE, null, transData, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
                    // After the notification the loop still waits 50 ms and then 500 ms before the
                    // while test sees flag 0 and exits.
                    Common.pause(50);
                }
                Common.pause(500);
            }
        }

        /// <summary>
        /// An empty address is replaced by IDT_Device._ip, while null is passed on as it is, and
        /// classDict maps null to "N/A". If Profile has no comm for this device type, connection
        /// and address, the result is ERROR_DEVICE_NOT_OPEN. The other static wrappers that take an
        /// address use the same steps.
        /// </summary>
        public static RETURN_CODE device_pingDevice(string ip="")
        {
            if (ip != null && ip.Length == 0)
                ip = IDT_Device._ip;
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(),IDT_Device.getConnectionType(),ip);
            if(comm == null)
                return RETURN_CODE.RETURN_CODE_ERROR_DEVICE_NOT_OPEN;
            return classDict(ip).device_pingDevice(ip,comm);
        }
        /// <summary>
        /// Sends command 0x18 with sub-command 0x01 and a 3000 ms timeout on the given comm. It
        /// decides success from the reply's status byte, not from the transport result alone.
        /// </summary>
        RETURN_CODE device_pingDevice(string ip, IDTechComm comm)
        {
            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];
            commandOut = Common.grsiP2Command(0x18, 1);

            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }

            RETURN_CODE rt = comm.executeCommand(commandOut,ref recvBuffer,true,3000);

	        if(rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // When byte 8 is 0x33 or 0x34, every later field sits one byte further on. For
            // example, the status byte is read at 12 instead of 11. Replies of 8 bytes or fewer
            // never shift.
            int indexAdj = 0;
            if (recvBuffer.Length > 8)
            {
                if(recvBuffer[8] == 0x33 || recvBuffer[8] == 0x34)
                    indexAdj = 1;
            }
            // A status of 0x00, or 0x63 at the unshifted index 11, both count as a successful
            // ping; a reply too short to hold the status does not.
            if (recvBuffer.Length > 11 + indexAdj && (recvBuffer[11+indexAdj] == 0x00 || recvBuffer[11] == 0x63))
            {
                // Success here always replaces whatever the transport returned, and a failed
                // status always becomes COMM_ERROR rather than a mapped device error.
                rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
	        else
	        {
                rt = RETURN_CODE.RETURN_CODE_COMM_ERROR;
		        return rt;
	        }

	        return rt;

        }

        /// <summary>
        /// Clears IDT_Device._ledStatus to 0 before anything is sent. This ends a
        /// device_listenForCardRemoval loop on another thread even if the LED command then fails or
        /// no comm is found afterwards.
        /// </summary>
        public static RETURN_CODE device_controlLED(byte indexLED, byte control, int intervalOn=500, int intervalOff=500, string ip="")
        {
            if (ip != null && ip.Length == 0)
                ip = IDT_Device._ip;
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_ERROR_DEVICE_NOT_OPEN;
            IDT_Device._ledStatus = 0;
            return classDict(ip).device_controlLED(indexLED, control, intervalOn = 500, intervalOff = 500, ip, comm);
        }
        /// <summary>
        /// Sends command 0x0A with sub-command 0x02 and a two-byte payload of LED index then
        /// control value. The interval and address parameters are not used in building the command.
        /// </summary>
        RETURN_CODE device_controlLED(byte indexLED, byte control, int intervalOn=500, int intervalOff=500, string ip="", IDTechComm comm = null)
        {
            byte[] controlSequence = new byte[2] { indexLED, control };
            // The reply buffer starts out as the payload array and is then filled by the transport
            // call.
            byte[] recvBuffer = controlSequence;
            byte[] commandOut = new byte[1];
            commandOut = Common.grsiP2Command(0x0A, 2, controlSequence);

            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }

            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            // While the comm is listening for EMV, the command goes through insertCommand, which
            // takes no timeout. Otherwise it uses executeCommand with 3000 ms.
            if (comm.isListeningForEMV())
            {
                rt = comm.insertCommand(commandOut, ref recvBuffer, true);
            }
            else
            {
                rt = comm.executeCommand(commandOut, ref recvBuffer, true, 3000);
            }

            if(rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // A single 0x00 byte back is reported as ACK_ONLY instead of success, so callers that
            // need a full reply can tell the difference.
            if (recvBuffer.Length == 1 && recvBuffer[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_ACK_ONLY;
            }

            int indexAdj = 0;
            if (recvBuffer.Length > 8)
            {
                if(recvBuffer[8] == 0x33 || recvBuffer[8] == 0x34)
                    indexAdj = 1;
            }
            // The status byte is only checked in replies longer than 12 bytes, so shorter replies
            // that passed the transport count as success. A nonzero status is mapped with byte 9
            // through Common.getIDGError.
            if (recvBuffer != null && recvBuffer.Length > 12 && recvBuffer[11+indexAdj] != 0x00)
            {
                return Common.getIDGError(recvBuffer[9],recvBuffer[11+indexAdj]);
            }

	        return rt;
        }

        /// <summary>
        /// Only indicators 0 to 3 are accepted. Indicator 1 uses a payload-free sub-command, 0xFB
        /// to enable and 0xFA to disable. Indicators 0, 2 and 3 use sub-command 0xFF with a payload
        /// of the indicator and 1 or 0, so enabling indicator 2 sends 02 01.
        /// </summary>
        public static RETURN_CODE device_controlIndicator(int indicator, bool enable)
        {
            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];

            if (indicator < 0 || indicator > 3)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            if (indicator == 0x01)
                commandOut = Common.grsiP2Command(0xF0, (byte)(enable?0xFB:0xFA));
            else
                commandOut = Common.grsiP2Command(0xF0, 0xFF, new byte[] { (byte)indicator, (byte)(enable?0x01:0x00) });

            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }


            // Goes through the static transport with a 2000 ms timeout instead of a per-address
            // comm.
            RETURN_CODE rt = IDTechComm.sendCommand(commandOut,ref recvBuffer,true,2000,"");

            if(rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            int indexAdj = 0;
            if (recvBuffer.Length > 8)
            {
                if(recvBuffer[8] == 0x33 || recvBuffer[8] == 0x34)
                    indexAdj = 1;
            }
            if (recvBuffer != null && recvBuffer.Length > 12 && recvBuffer[11+indexAdj] != 0x00)
            {
                return Common.getIDGError(recvBuffer[9],recvBuffer[11+indexAdj]);
            }

            // Any reply that gets past the status check, including a short one, ends as
            // DO_SUCCESS.
            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

	        return rt;
        }

        /// <summary>
        /// Resolves the address and comm as device_pingDevice does. Unlike that method, the address
        /// has no default value.
        /// </summary>
        public static RETURN_CODE device_deleteFile(string fileName, string ip)
        {
            if (ip != null && ip.Length == 0)
                ip = IDT_Device._ip;
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_ERROR_DEVICE_NOT_OPEN;
            return classDict(ip).device_deleteFile(fileName, ip, comm);
        }
        /// <summary>
        /// Rejects a null or empty name, then sends command 0x83 with sub-command 0x1F. The payload
        /// is the encoded name with a zero byte added, so "a.txt" goes out as its five characters
        /// and a terminating 0x00.
        /// </summary>
        RETURN_CODE device_deleteFile(string filename, string ip, IDTechComm comm)
        {
            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];

            if (filename == null || filename.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            commandOut = Common.grsiP2Command(0x83, 0x1F, Common.EncodeStringToBytes(filename+'\0'));

            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }

            RETURN_CODE rt = comm.executeCommand(commandOut,ref recvBuffer,true,2000);

            if(rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            int indexAdj = 0;
            if (recvBuffer.Length > 8)
            {
                if(recvBuffer[8] == 0x33 || recvBuffer[8] == 0x34)
                    indexAdj = 1;
            }
            if (recvBuffer != null && recvBuffer.Length > 12 && recvBuffer[11+indexAdj] != 0x00)
            {
                return Common.getIDGError(recvBuffer[9],recvBuffer[11+indexAdj]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

	        return rt;
        }

        public static RETURN_CODE device_deleteDirectory(string filename, string ip)
        {
            if (ip != null && ip.Length == 0)
                ip = IDT_Device._ip;
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_ERROR_DEVICE_NOT_OPEN;
            return classDict(ip).device_deleteDirectory(filename, ip, comm);
        }
        /// <summary>
        /// Deletes a directory with sub-command 0x26 and uses the same reply check as
        /// device_deleteFile.
        /// </summary>
        RETURN_CODE device_deleteDirectory(string filename, string ip, IDTechComm comm)
        {
            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];

            // Unlike device_deleteFile, a null name is allowed. It becomes empty, so the payload
            // is only the zero terminator.
            if (filename == null)
            {
                filename = "";
            }

            commandOut = Common.grsiP2Command(0x83, 0x26, Common.EncodeStringToBytes(filename+'\0'));

            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }

            RETURN_CODE rt = comm.executeCommand(commandOut,ref recvBuffer,true,2000);

            if(rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            int indexAdj = 0;
            if (recvBuffer.Length > 8)
            {
                if(recvBuffer[8] == 0x33 || recvBuffer[8] == 0x34)
                    indexAdj = 1;
            }
            if (recvBuffer != null && recvBuffer.Length > 12 && recvBuffer[11+indexAdj] != 0x00)
            {
                return Common.getIDGError(recvBuffer[9],recvBuffer[11+indexAdj]);
            }
            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
	        return rt;
        }

        public static RETURN_CODE device_listDirectory(string directoryName, bool recursive, bool onSD, ref string directory, string ip)
        {
            if (ip != null && ip.Length == 0)
                ip = IDT_Device._ip;
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_ERROR_DEVICE_NOT_OPEN;
            return classDict(ip).device_listDirectory(directoryName, recursive, onSD, ref directory, ip, comm);
        }
        /// <summary>
        /// Lists a directory with sub-command 0x22 and returns the listing as ASCII text through
        /// directory.
        /// </summary>
        RETURN_CODE device_listDirectory(string directoryName, bool recursive, bool onSD, ref string directory, string ip, IDTechComm comm)
        {
            if (directoryName == null)
                directoryName = "";

            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];

            commandOut = Common.grsiP2Command(0x83, 0x22, Common.EncodeStringToBytes((recursive ? "10" : "00")+'\0'+(onSD ? "SD://" : "")+directoryName+'\0'));

            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }

            RETURN_CODE rt = comm.executeCommand(commandOut,ref recvBuffer,true,2000);

            if(rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            int indexAdj = 0;
            if (recvBuffer.Length > 8)
            {
                if(recvBuffer[8] == 0x33 || recvBuffer[8] == 0x34)
                    indexAdj = 1;
            }
            if (recvBuffer != null && recvBuffer.Length > 12 && recvBuffer[11+indexAdj] != 0x00)
            {
                return Common.getIDGError(recvBuffer[9],recvBuffer[11+indexAdj]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            // The listing length is a big-endian pair at bytes 12 and 13 plus the shift. For
            // example, 0x01 0x2C gives 256 + 44 = 300 bytes, which are read from offset 14 onward.
            byte[] dirInfo = new byte[recvBuffer[12+indexAdj] * 256 + recvBuffer[13+indexAdj]];
            // A zero-length listing is reported as the literal "{EMPTY}" rather than an empty
            // string, and the method still returns success.
            if (dirInfo.Length == 0)
            {
                directory = "{EMPTY}";
                return rt;
            }

            Array.Copy(recvBuffer, 14 + indexAdj, dirInfo, 0, dirInfo.Length);

            // Zero bytes at the end of the listing are trimmed after the ASCII decode.
            directory = (System.Text.Encoding.ASCII.GetString(dirInfo)).TrimEnd('\0');

	        return rt;
        }

        /// <summary>
        /// Creates a directory with sub-command 0x25 and a zero-terminated name. A null or empty
        /// name is rejected. It uses the static transport rather than a per-address comm.
        /// </summary>
        public static RETURN_CODE device_createDirectory(string directoryName)
        {
            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];

            if (directoryName == null || directoryName.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            commandOut = Common.grsiP2Command(0x83, 0x25, Common.EncodeStringToBytes(directoryName+'\0'));

            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(commandOut, ref recvBuffer, true, 2000,"");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            int indexAdj = 0;
            if (recvBuffer.Length > 8)
            {
                if(recvBuffer[8] == 0x33 || recvBuffer[8] == 0x34)
                    indexAdj = 1;
            }
            if (recvBuffer != null && recvBuffer.Length > 12 && recvBuffer[11+indexAdj] != 0x00)
            {
                return Common.getIDGError(recvBuffer[9],recvBuffer[11+indexAdj]);
            }
            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
	        return rt;
        }

        /// <summary>
        /// Runs on the task that device_transferFile starts, reading _file and _fileName from this
        /// instance. Each block is at most messLen bytes and is prefixed by the text name, zero,
        /// total file length, zero, flag, zero. The first block's flag is "3" if it is the only
        /// block and "2" if more follow. Later blocks use "0" while more follow and "1" for the
        /// last. Every outcome is reported through sendFileTransferCallback, never through a return
        /// value.
        /// </summary>
        void transferFile(IDTechComm currentComm)
        {
            int messLen = 2000;
            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];

            int i = 0;
            byte[] fileBlock = null;
            byte[] sendBuffer = null;
            string moreFlag = null;

            // Ceiling division gives the block count. A 4500-byte file gives (4500 + 1999) / 2000
            // = 3 blocks, and a 2000-byte file gives exactly 1.
            int packetCount = (_file.Length + messLen - 1) / messLen;
            // Bytes 3..5 hold this total big-endian, and bytes 0..2 hold the running block
            // counter.
            byte[] status = new byte[] { 0x00, 0x00, 0x00, (byte)((packetCount >> 16) & 0xff), (byte)((packetCount >> 8) & 0xff), (byte)(packetCount & 0xff) };
            // The status array starts with a zero counter in bytes 0 to 2 next to the total, so
            // early failure callbacks report zero blocks sent.
            int packetNumber = 0;

            moreFlag = "3";
            if (_file.Length > messLen)
            {
                moreFlag = "2";
            }

            // The header repeats the full file length in every block, not the size of that block.
            fileBlock = Common.EncodeStringToBytes(_fileName + (char)0x00 + System.Convert.ToString(_file.Length) + (char)0x00 + moreFlag + (char)0x00);

           
            sendBuffer = null;
            if (_file.Length > messLen)
            {
                sendBuffer = new byte[fileBlock.Length + messLen];
                Array.Copy(fileBlock, sendBuffer, fileBlock.Length);
                Array.Copy(_file, 0, sendBuffer, fileBlock.Length, messLen);
                // i holds the next file offset to send, and -1 means nothing remains. That value
                // is what skips the loop below for single-block files.
                i = messLen;
            }
            else
            {
                sendBuffer = new byte[fileBlock.Length + _file.Length];
                Array.Copy(fileBlock, sendBuffer, fileBlock.Length);
                Array.Copy(_file, 0, sendBuffer, fileBlock.Length, _file.Length);
                i = -1;
            }

	        commandOut = Common.grsiP2Command(0x83, 0x24, sendBuffer);
            // fileTransfer is set on the comm before the first send, and every exit path below
            // clears it again.
            if (currentComm != null)
            {
                currentComm.fileTransfer = true;
            }

	        if(commandOut.Length < 2)
	        {
                if (currentComm != null)
                {
                    currentComm.fileTransfer = false;
                }
                IDT_Device.sendFileTransferCallback(currentComm.getDeviceType(), status, RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS, currentComm.getIP());
		        return;
	        }

            RETURN_CODE rt = currentComm.executeCommand(commandOut,ref recvBuffer,true,2000);

	        if(rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
	        {
                if (currentComm != null)
                {
                    currentComm.fileTransfer = false;
                }
                IDT_Device.sendFileTransferCallback(currentComm.getDeviceType(), status, rt, currentComm.getIP());

		        return;
	        }

            // The shift worked out from the first reply is reused to read every later block's
            // reply.
            int indexAdj = 0;
            if (recvBuffer.Length > 8)
            {
                if(recvBuffer[8] == 0x33 || recvBuffer[8] == 0x34)
                    indexAdj = 1;
            }
            // A reply too short to hold the status byte is reported as BAD_RESPONSE. A nonzero
            // status is mapped through Common.getIDGError. Either one stops the transfer.
            if (recvBuffer.Length <= 11 + indexAdj || recvBuffer[11+indexAdj] != 0x00)
	        {
                if (currentComm != null)
                {
                    currentComm.fileTransfer = false;
                }
                IDT_Device.sendFileTransferCallback(currentComm.getDeviceType(), status, recvBuffer.Length <= 11 + indexAdj ? RETURN_CODE.RETURN_CODE_BAD_RESPONSE : Common.getIDGError(recvBuffer[9],recvBuffer[11+indexAdj]), currentComm.getIP());
                return;
	        }

	        packetNumber++;
	        // The first success sets the low counter byte to 1 directly and reports
	        // BLOCK_COMPLETE. Later blocks report BLOCK_PARTIAL.
	        status[2] = 1;
            IDT_Device.sendFileTransferCallback(currentComm.getDeviceType(), status, RETURN_CODE.RETURN_CODE_FILE_TRANSFER_BLOCK_COMPLETE, currentComm.getIP());

            bool lastBlock = false;
	        if(i > 0)
	        {
                do
                {
                    moreFlag = "1";
                    lastBlock = true;

                    // The flag and the slice size use the same test. When exactly messLen bytes
                    // remain, they go out as the last block with flag "1". For a 4000-byte file,
                    // the first block carries 2000 bytes with "2" and the second carries 2000
                    // bytes with "1".
                    if ((_file.Length - i) > messLen)
                    {
                        moreFlag = "0";
                        lastBlock = false;
                    }

                    fileBlock = Common.EncodeStringToBytes(_fileName + (char)0x00 + System.Convert.ToString(_file.Length) + (char)0x00 + moreFlag + (char)0x00);

                    sendBuffer = null;
                    if ((_file.Length - i) > messLen)
                    {
                        sendBuffer = new byte[fileBlock.Length + messLen];
                        Array.Copy(fileBlock, sendBuffer, fileBlock.Length);
                        Array.Copy(_file, i, sendBuffer, fileBlock.Length, messLen);
                        i += messLen;
                    }
                    else
                    {
                        sendBuffer = new byte[fileBlock.Length + _file.Length - i];
                        Array.Copy(fileBlock, sendBuffer, fileBlock.Length);
                        Array.Copy(_file, i, sendBuffer, fileBlock.Length, _file.Length - i);
                        i = -1;
                    }

                    // Later blocks are sent without the short-command guard used for the first
                    // block.
                    commandOut = Common.grsiP2Command(0x83, 0x24, sendBuffer);
                    rt = currentComm.executeCommand(commandOut,ref recvBuffer,true,2000);

                    if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        if (currentComm != null)
                        {
                            currentComm.fileTransfer = false;
                        }
                        IDT_Device.sendFileTransferCallback(currentComm.getDeviceType(), status, rt, currentComm.getIP());

                        return;
                    }

                    if (recvBuffer.Length <= 11 + indexAdj || recvBuffer[11 + indexAdj] != 0x00)
                    {
                        if (currentComm != null)
                        {
                            currentComm.fileTransfer = false;
                        }
                        IDT_Device.sendFileTransferCallback(currentComm.getDeviceType(), status, recvBuffer.Length <= 11 + indexAdj ? RETURN_CODE.RETURN_CODE_BAD_RESPONSE : Common.getIDGError(recvBuffer[9], recvBuffer[11 + indexAdj]), currentComm.getIP());

                        return;
                    }

                    packetNumber++;
                    // The running count is split into three big-endian bytes, the same layout as
                    // the total in bytes 3 to 5. For a 4500-byte file the counter reads 2 and then
                    // 3.
                    status[0] = (byte)((packetNumber >> 16) & 0xff);
                    status[1] = (byte)((packetNumber >> 8) & 0xff);
                    status[2] = (byte)(packetNumber & 0xff);

                    IDT_Device.sendFileTransferCallback(currentComm.getDeviceType(), status, RETURN_CODE.RETURN_CODE_FILE_TRANSFER_BLOCK_PARTIAL, currentComm.getIP());

                } while (lastBlock == false);
	        }

            // The final callback always carries the last counter. A single-block file reports 1 of
            // 1, and a 4500-byte file reports 3 of 3.
            status[0] = (byte)((packetNumber >> 16) & 0xff);
            status[1] = (byte)((packetNumber >> 8) & 0xff);
            status[2] = (byte)(packetNumber & 0xff);

            IDT_Device.sendFileTransferCallback(currentComm.getDeviceType(), status, RETURN_CODE.RETURN_CODE_FILE_TRANSFER_BLOCK_COMPLETE_FINAL, currentComm.getIP());
            if (currentComm != null)
            {
                currentComm.fileTransfer = false;
            }
        }

        /// <summary>
        /// Resolves the address and comm as device_pingDevice does, then forwards to the
        /// per-address instance.
        /// </summary>
        public static RETURN_CODE device_transferFile(string fileName, byte[] file, string ip)
        {
            if (ip != null && ip.Length == 0)
                ip = IDT_Device._ip;
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_ERROR_DEVICE_NOT_OPEN;
            return classDict(ip).device_transferFile(fileName, file, ip, comm);
        }
        /// <summary>
        /// Validates the name and data, checks free space, stores a copy of the file and starts the
        /// background transfer. The return value only says whether the transfer was started. Block
        /// results arrive later through callbacks.
        /// </summary>
        RETURN_CODE device_transferFile(string fileName, byte[] file, string ip, IDTechComm comm)
        {

            if (fileName == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            if (fileName.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            if (file == null)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            if (file.Length == 0)
            {
                return RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }

            int free = 0;
            int used = 0;

            // The free-space query uses the static transport, not the comm that was passed in, and
            // any failure from it is returned before anything is stored.
            RETURN_CODE rt = device_getDriveFreeSpace(ref free, ref used);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // The file length is compared directly with the free figure that the device reports.
            if (file.Length > free)
            {
                return RETURN_CODE.RETURN_CODE_INSUFFICIENT_STORAGE_FOR_FILE_TRANSFER;
            }


            // These fields belong to the instance for this address and are read by transferFile
            // while it runs on the task.
            _fileName = fileName;

            // Array.Copy makes a separate array, so changes the caller makes to file after this
            // point do not reach the transfer.
            _file = new byte[file.Length];
            Array.Copy(file, _file, _file.Length);

            // Starts transferFile on the default scheduler with no cancellation, and returns
            // without waiting for it to finish.
            Task.Factory.StartNew(() => {transferFile(comm);   },
                  CancellationToken.None,
                  TaskCreationOptions.None,
                  TaskScheduler.Default);


            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;

        }

        /// <summary>
        /// Reads the drive space with command 0x83 and sub-command 0x23. The reply data holds two
        /// zero-terminated decimal strings, free first and then used.
        /// </summary>
        public static RETURN_CODE device_getDriveFreeSpace(ref int free, ref int used)
        {
            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];

            commandOut = Common.grsiP2Command(0x83, 0x23);

            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(commandOut, ref recvBuffer, true, 2000,"");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            int indexAdj = 0;
            if (recvBuffer.Length > 8)
            {
                if(recvBuffer[8] == 0x33 || recvBuffer[8] == 0x34)
                    indexAdj = 1;
            }
            if (recvBuffer != null && recvBuffer.Length > 12 && recvBuffer[11+indexAdj] != 0x00)
            {
                return Common.getIDGError(recvBuffer[9], recvBuffer[11+indexAdj]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            // The data length is the big-endian pair at bytes 12 and 13 plus the shift, and the
            // data starts at byte 14 plus the shift, the same layout as device_listDirectory.
            byte[] diskInfo = new byte[recvBuffer[12+indexAdj] * 256 + recvBuffer[13+indexAdj]];
            Array.Copy(recvBuffer, 14 + indexAdj, diskInfo, 0, diskInfo.Length);
            string freeS = "";
            int count = 0;
            // Digits are collected up to the first zero byte, and count ends on the index of the
            // last digit. For the data "1024\0512\0", the loop collects "1024" and count ends at
            // 3.
            for (int i = 0; i < diskInfo.Length && diskInfo[i] != 0x00; i++)
            {
                freeS += ((char)diskInfo[i]);
                count = i;
            }

            free = System.Convert.ToInt32(freeS);
            // Adding 2 skips past the zero terminator, so in that example the used field starts at
            // index 5 and reads "512".
            count += 2;

            string usedS = "";
            for (int i = count; i < diskInfo.Length && diskInfo[i] != 0x00; i++)
            {
                usedS += ((char)diskInfo[i]);
            }

            // An empty field reaches Convert.ToInt32 as an empty string, which throws
            // FormatException instead of returning a code.
            used = System.Convert.ToInt32(usedS);


            return rt;
        }

        /// <summary>
        /// Sends command 0x01 with sub-command 0x02 and the fixed payload 0xFF, buzzer, led, then 1
        /// or 0 for ledON. device_controlUserInterface sends the same command with caller-supplied
        /// bytes.
        /// </summary>
        public static RETURN_CODE device_setBuzzerLED(byte buzzer, byte led, bool ledON)
        {
            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];


            commandOut = Common.grsiP2Command(0x01, 0x02, new byte[] { 0xFF, buzzer, led, (byte)(ledON == true ? 0x01 : 0x00) });

            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }


            RETURN_CODE rt = IDTechComm.sendCommand(commandOut,ref recvBuffer,true,2000, "");

            if(rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            int indexAdj = 0;
            if (recvBuffer.Length > 8)
            {
                if(recvBuffer[8] == 0x33 || recvBuffer[8] == 0x34)
                    indexAdj = 1;
            }
            if (recvBuffer != null && recvBuffer.Length > 12 && recvBuffer[11+indexAdj] != 0x00)
            {
                return Common.getIDGError(recvBuffer[9],recvBuffer[11+indexAdj]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Sends command 0xF0 with sub-command 0xFE and no payload, using the transport's default
        /// timeout.
        /// </summary>
        public static RETURN_CODE device_buzzer()
        {
            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];

            commandOut = Common.grsiP2Command(0xF0, 0xFE);

            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(commandOut, ref recvBuffer, true,"");

            if(rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

	        // As in device_controlLED, a single 0x00 reply byte is reported as ACK_ONLY.
	        if(recvBuffer.Length == 1 && recvBuffer[0] == 0x00)
	        {
		        return RETURN_CODE.RETURN_CODE_ACK_ONLY;
	        }


            int indexAdj = 0;
            if (recvBuffer.Length > 8)
            {
                if(recvBuffer[8] == 0x33 || recvBuffer[8] == 0x34)
                    indexAdj = 1;
            }
            if (recvBuffer != null && recvBuffer.Length > 12 && recvBuffer[11+indexAdj] != 0x00)
            {
                return Common.getIDGError(recvBuffer[9], recvBuffer[11+indexAdj]);
            }

	        return rt;
        }

        /// <summary>
        /// Sends command 0xF0 with sub-command 0x04 and a two-byte payload of 1 or 0 for stopMode,
        /// then 1 or 0 for wakeOnTrans.
        /// </summary>
        public static RETURN_CODE device_lowPowerMode(bool stopMode, bool wakeOnTrans)
        {
            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];
            commandOut = Common.grsiP2Command(0xF0, 0x04, new byte[] { (byte)(stopMode ? 0x01 : 0x00), (byte)(wakeOnTrans ? 0x01 : 0x00) });

            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(commandOut, ref recvBuffer, true, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            if (recvBuffer.Length == 1 && recvBuffer[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_ACK_ONLY;
            }

            int indexAdj = 0;
            if (recvBuffer.Length > 8)
            {
                if(recvBuffer[8] == 0x33 || recvBuffer[8] == 0x34)
                    indexAdj = 1;
            }
            if (recvBuffer != null && recvBuffer.Length > 12 && recvBuffer[11+indexAdj] != 0x00)
            {
                return Common.getIDGError(recvBuffer[9], recvBuffer[11 + indexAdj]);
            }

            return rt;
        }

        /// <summary>
        /// Passes values unchanged as the payload of command 0x01 with sub-command 0x02 and applies
        /// the usual status check.
        /// </summary>
        public static RETURN_CODE device_controlUserInterface(byte[] values)
        {
            byte[] recvBuffer = new byte[1];
            byte[] commandOut = new byte[1];

            commandOut = Common.grsiP2Command(0x01, 0x02, values);

            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }

            RETURN_CODE rt = IDTechComm.sendCommand(commandOut, ref recvBuffer, true, 2000, "");

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            int indexAdj = 0;
            if (recvBuffer.Length > 8)
            {
                if(recvBuffer[8] == 0x33 || recvBuffer[8] == 0x34)
                    indexAdj = 1;
            }
            if (recvBuffer != null && recvBuffer.Length > 12 && recvBuffer[11+indexAdj] != 0x00)
            {
                return Common.getIDGError(recvBuffer[9],recvBuffer[11+indexAdj]);
            }

            rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            return rt;
        }

        /// <summary>
        /// Uses timeout 0, which selects the transport's default-timeout overload, and waits for a
        /// reply.
        /// </summary>
        public static RETURN_CODE device_sendVivoCommandP2(byte command, byte subCommand, byte[] data, ref byte[] response)
        {
            return device_sendVivoCommandP2_ext(command, subCommand, data, ref response, 0, false);
        }

        /// <summary>
        /// Sends any command and sub-command, with data as an optional payload, and copies the
        /// reply's data section into response. The data variable is then reused as the reply
        /// buffer, so the status checks below read the reply, not the payload.
        /// </summary>
        public static RETURN_CODE device_sendVivoCommandP2_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool noResponse)
        {
            byte[] commandOut = new byte[1];

            // A null or empty payload sends the bare command with no data.
            if (data != null)
            {
                if (data.Length != 0)
                    commandOut = Common.grsiP2Command(command, subCommand, data);
                else
                    commandOut = Common.grsiP2Command(command, subCommand);
            }
            else
                commandOut = Common.grsiP2Command(command, subCommand);


            if (commandOut.Length < 2)
            {
                return RETURN_CODE.RETURN_CODE_INVALID_ARGUMENTS;
            }

            // With noResponse set, IDTechComm.noResponse is called before sending, and the method
            // returns success whatever the send result was.
            if (noResponse)
            {
                IDTechComm.noResponse("");
            }

            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            // Only a positive timeout picks the overload with a timeout argument. Zero or negative
            // values use the default.
            if (timeout > 0)
            {
                rt = IDTechComm.sendCommand(commandOut, ref data, true, timeout, "");
            }
            else
            {
                rt = IDTechComm.sendCommand(commandOut, ref data, true, "");
            }
            if (noResponse)
            {
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }

            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return rt;
            }

            // A single 0x00 reply is ACK_ONLY and leaves response unchanged.
            if (data.Length == 1 && data[0] == 0x00)
            {
                return RETURN_CODE.RETURN_CODE_ACK_ONLY;
            }

            int indexAdj = 0;
            if (data.Length > 8)
            {
                if(data[8] == 0x33 || data[8] == 0x34)
                    indexAdj = 1;
            }
            // As in the other commands, the status byte is only checked in replies longer than 12
            // bytes.
            if (data != null && data.Length > 12 && data[11+indexAdj] != 0x00)
            {
                return Common.getIDGError(data[9],data[11+indexAdj]);
            }
            // response is filled only for replies that carry data (the transport has removed the
            // CRC), taking everything from byte 14 (shifted by indexAdj) onward. Otherwise it keeps
            // its previous value.
            if (data.Length > 14 + indexAdj)
            {
                response = new byte[data.Length - (14 + indexAdj)];
                Array.Copy(data, 14 + indexAdj, response, 0, response.Length);
            }

            return rt;
        }

        /// <summary>
        /// Maps an address key to its IDTech_device instance. It is created lazily and only read or
        /// changed inside dictLock by classDict.
        /// </summary>
        private static Dictionary<string, IDTech_device> _classDict;
        private static object dictLock = new object();
        /// <summary>
        /// The file bytes and name held for this instance's background transfer, set by
        /// device_transferFile and read by transferFile.
        /// </summary>
        private byte[] _file;
        private string _fileName;
        private static double _amount;
        private static double _amtOther;
        private static int _exponent;
        private static int _type;
        private static int _timeout;
        private static byte[] _tags;

        /// <summary>
        /// Returns the instance for this address and creates it on first use. Null or empty
        /// addresses share the "N/A" entry; in single-instance mode every address maps to "SINGLE".
        /// </summary>
        public static IDTech_device classDict(string ip)
        {
            // The lookup and the insert happen under one lock, so two threads asking for the same
            // key get the same instance.
            lock (dictLock)
            {
                if (IDT_Device.singleClassInstance)
                    ip = "SINGLE";

                if (ip == null || ip.Length == 0)
                    ip = "N/A";

                if (_classDict == null)
                    _classDict = new Dictionary<string, IDTech_device>();

                // A new key gets a fresh instance that stays in the dictionary. Keys are never
                // removed here.
                if (!_classDict.ContainsKey(ip))
                {
                    IDTech_device obj = new IDTech_device();

                    _classDict.Add(ip, obj);
                    return obj;
                }
                else
                    return _classDict[ip];
            }
        }

        /// <summary>
        /// Turns burst mode on (mode 1) or off (mode 0) with IDG 04-00 and the burst-mode tag FFF7.
        /// </summary>
        public static RETURN_CODE device_setBurstMode(byte mode)
        {
            return setReaderMode(Common.grsiP2Command(0x04, 0x00, new byte[] { 0xFF, 0xF7, 0x01, mode }), c => c.burstMode = mode != 0);
        }

        /// <summary>
        /// Sets the poll mode with IDG 01-01: 0 is auto poll, 1 is poll on demand.
        /// </summary>
        public static RETURN_CODE device_setPollMode(byte mode)
        {
            return setReaderMode(Common.grsiP2Command(0x01, 0x01, new byte[] { mode }), c => c.autoPoll = mode == 0);
        }

        /// <summary>
        /// Sends a mode command on the comm from Profile for an empty address and reports
        /// ERR_DISCONNECT when none exists. It needs a reply of at least 14 bytes plus the shift,
        /// which is stricter than the other commands here. apply changes the comm's flag only after
        /// the reader returns status 0. For example, device_setPollMode(0) sets autoPoll to true,
        /// and any nonzero burst mode sets burstMode to true.
        /// </summary>
        private static RETURN_CODE setReaderMode(byte[] command, Action<IDTechComm> apply)
        {
            IDTechComm comm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), "");
            if (comm == null)
                return RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
            byte[] response = new byte[1];
            RETURN_CODE rt = comm.executeCommand(command, ref response, true, 3000);
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;
            // This is the same one-byte shift used throughout the class when byte 8 is 0x33 or
            // 0x34.
            int indexAdj = (response.Length > 8 && (response[8] == 0x33 || response[8] == 0x34)) ? 1 : 0;
            if (response.Length < 14 + indexAdj)
                return RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
            if (response[11 + indexAdj] != 0x00)
                return Common.getIDGError(response[9], response[11 + indexAdj]);
            // Runs only after a zero status, so a rejected or short reply leaves the comm's flags
            // as they were.
            apply(comm);
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }
    }
}
