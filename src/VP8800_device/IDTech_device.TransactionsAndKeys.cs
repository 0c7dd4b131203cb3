/*
 * Sends single commands to the reader and decodes their replies: parameter reads, LED, buzzer and
 * light-sensor control, self-check scheduling, transaction start and cancel, and the RKI
 * key-setting and verification steps. Most methods build a frame with Common.grsiP2Command or a
 * fixed hex string, send it through IDTechComm.sendCommand or a given comm's executeCommand, and
 * read the reply at fixed byte offsets, passing a nonzero status byte to Common.getIDGError.
 * device_startTransaction and waitForInsert share static fields and comm.cardSwiped: the first
 * stores the start parameters and launches the second, which polls the contact reader and then
 * starts the EMV transaction. The key methods branch on IDT_Device.getProtocolType(), using
 * device_sendVivoCommandP2_ext for VIVOTECH and RKIUtility command strings sent through RunCommand
 * otherwise.
 */
using IDTechSDK;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VP8800_device
{
    public partial class IDTech_device
    {
        /// <summary>
        /// Reads the parameter set chosen by index, which must be 1 to 4, and returns it in tlv.
        /// tlv is replaced only when the reply carries a zero status byte.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_getDrlReaderRiskPara(byte index, ref byte[] tlv)
        {
            byte[] dataRead = new byte[1];
            byte[] cmdIo = new byte[1];
            // The frame is built before the index is checked, so an out-of-range index still
            // returns RETURN_CODE_ERR_INVALID_PARAMETER without anything being sent.
            cmdIo = Common.grsiP2Command(0x03, 0x0E, new byte[] { index });
            if (index < 0x01 || index > 0x04)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (cmdIo.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_PARAM_SIZE_ERR;
            }
            IDTechSDK.RETURN_CODE recode = IDTechSDK.IDTechComm.sendCommand(cmdIo, ref dataRead, true, "");
            // A one-byte reply holding 0x00 is reported as a timeout, whatever code sendCommand
            // returned.
            if (dataRead.Length == 1 && dataRead[0] == 0x00)
            {
                recode = IDTechSDK.RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }
            else
            {
                int indexAdj = 0;
                // When byte 8 of the reply is 0x33 or 0x34, the status byte is read one position
                // later, at index 12 instead of 11. The minimum reply length grows by one to
                // match.
                if (dataRead.Length > 8)
                {
                    if (dataRead[8] == 0x33 || dataRead[8] == 0x34)
                    {
                        indexAdj = 1;
                    }
                }

                if (dataRead.Length < 14 + indexAdj)
                {
                    recode = RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
                }
                else if (dataRead[11 + indexAdj] != 0x00)
                {
                    // Byte 9 of the reply and the status byte are passed together to
                    // Common.getIDGError to produce the returned code.
                    recode = Common.getIDGError(dataRead[9], dataRead[11 + indexAdj]);
                }
                else
                {
                    // The payload length is big-endian in bytes 12 and 13, and the data starts at
                    // byte 14. For example, bytes 0x01 and 0x02 give 258 bytes copied from indices
                    // 14 to 271.
                    tlv = new byte[dataRead[13] + dataRead[12] * 256];
                    Array.Copy(dataRead, 14, tlv, 0, tlv.Length);
                }
            }
            return recode;
        }

        /// <summary>
        /// Reads a parameter block with a request mask built from the four flags and returns it in
        /// tlv. The reply is decoded exactly as in device_getDrlReaderRiskPara.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_getMsrSecurePar(bool b0, bool b1, bool b2, bool b3, ref byte[] tlv)
        {
            IDTechComm comm = IDTechComm.currentComm("");
            byte[] cmdIo = new byte[1];
            byte[] dataRead = new byte[1];
            // Each flag sets one bit of p3: b0 sets 0x01, b1 sets 0x02, b2 sets 0x04 and b3 sets
            // 0x08. For example, b0 and b2 true give 0x05, and all four false send 0x00.
            byte p3 = 0x00;
            if (b0)
            {
                p3 = (0x01);
            }
            if (b1)
            {
                p3 = ((byte)(p3 | (0x02)));
            }
            if (b2)
            {
                p3 = ((byte)(p3 | (0x04)));
            }
            if (b3)
            {
                p3 = ((byte)(p3 | (0x08)));
            }
            // The mask is the last of the five bytes sent with this command. The first four bytes
            // are fixed.
            cmdIo = Common.grsiP2Command((byte)199, (byte)57, new byte[] { (byte)223, (byte)239, 0x04, 0x01, p3 });
            if (cmdIo.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_PARAM_SIZE_ERR;
            }
            IDTechSDK.RETURN_CODE recode = IDTechSDK.IDTechComm.sendCommand(cmdIo, ref dataRead, false, "");
            if (dataRead.Length == 1 && dataRead[0] == 0x00)
            {
                recode = IDTechSDK.RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT;
            }
            else
            {
                int indexAdj = 0;
                if (dataRead.Length > 8)
                {
                    if (dataRead[8] == 0x33 || dataRead[8] == 0x34)
                    {
                        indexAdj = 1;
                    }
                }

                if (dataRead.Length < 14 + indexAdj)
                {
                    recode = RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
                }
                else if (dataRead[11 + indexAdj] != 0x00)
                {
                    recode = Common.getIDGError(dataRead[9], dataRead[11 + indexAdj]);
                }
                else
                {
                    tlv = new byte[dataRead[13] + dataRead[12] * 256];
                    Array.Copy(dataRead, 14, tlv, 0, tlv.Length);
                }
            }
            return recode;
        }

        /// <summary>
        /// Makes the VP8800rkis session read swipes through the secure magnetic head. It returns
        /// RETURN_CODE_PARAM_SIZE_ERR when the current device is a different type, or when no
        /// DYNAMAGXvivopay comm exists over USB HID or OTG. Otherwise it reports success, even if
        /// no VP8800rkis comm is found afterwards.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_enableSecureHeadForMSII()
        {
            if (IDT_Device.getDeviceType() != IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_PARAM_SIZE_ERR;
            }
            // The connection type is saved before any switching, because setDeviceType below must
            // restore the same connection after the head is reinitialised.
            IDTechSDK.DEVICE_INTERFACE_Types connectionType = IDT_Device.getConnectionType();
            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_DYNAMAGXvivopay, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB_HID, "");
            if (comm == null)
            {
                // Check for OTG
                comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_DYNAMAGXvivopay, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_OTG, "");
            }
            if (comm == null)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_PARAM_SIZE_ERR;
            }
            // When the head is in the isSMKB state, a fixed byte sequence is written and the
            // device is closed. After a 10-second pause the secure mag is reinitialised and the
            // VP8800rkis device type is re-registered.
            if (comm.isSMKB)
            {
                comm.usb_com_Write(Common.getByteArray("02532301300340"));
                IDTechSDK.Profile.closeDevice(comm.getDeviceType(), comm.getDeviceConnection(), "");
                Common.pause(10000);
                IDTechSDK.Profile.initSecureMag();
                IDT_Device.setDeviceType(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis, connectionType, IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDTECH, "");
            }
            // The flag is set both on the head's comm and on the VP8800rkis comm looked up again
            // after the switch. The second lookup can return a different object from before the
            // reinitialisation.
            comm.useSecureMag = true;
            comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis, connectionType, "");
            if (comm != null)
            {
                comm.useSecureMag = true;
            }
            return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        /// <summary>
        /// Reads two one-byte PAN values from the reader. On an ACK reply the last two bytes become
        /// prePan and postPan, in that order.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_getPanLength(ref byte prePan, ref byte postPan)
        {
            byte[] cmdIo = new byte[1];
            byte[] dataRead = new byte[1];
            cmdIo = Common.getByteArray("72520120");
            if (cmdIo.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_PARAM_SIZE_ERR;
            }
            IDTechSDK.RETURN_CODE recode = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            // The reply is inspected only when sendCommand succeeds. Otherwise its code is
            // returned unchanged, and prePan and postPan stay as they were.
            recode = IDTechSDK.IDTechComm.sendCommand(cmdIo, ref dataRead, true, "");
            if (recode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return recode;
            }
            if (dataRead[0] != 0x06 || dataRead.Length < 2)
            {
                // A NAK (0x15) of 3 or 6 bytes carries a two-byte big-endian error code. For
                // example, 0x15 0x00 0x0A returns code 0x000A. Any other non-ACK reply gives
                // RETURN_CODE_FAILED.
                if (dataRead.Length == 3 || dataRead.Length == 6)
                {
                    if (dataRead[0] == 0x15)
                    {
                        return (RETURN_CODE)(dataRead[1] << 0x08) + dataRead[2];
                    }
                }
                recode = RETURN_CODE.RETURN_CODE_FAILED;
            }
            else
            {
                prePan = dataRead[dataRead.Length - 2];
                postPan = dataRead[dataRead.Length - 1];
            }
            return recode;
        }

        /// <summary>
        /// Reads the contact reader status byte over the given comm with a 3-second timeout. It is
        /// used by waitForInsert, which passes the comm it is polling.
        /// </summary>
        public static IDTechSDK.RETURN_CODE icc_getICCReaderStatus(ref byte status, IDTechSDK.IDTechComm comm)
        {
            byte[] cmdIo = new byte[1];
            byte[] dataRead = new byte[1];
            cmdIo = Common.getByteArray("724624");
            if (cmdIo.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_PARAM_SIZE_ERR;
            }
            IDTechSDK.RETURN_CODE recode = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            recode = comm.executeCommand(cmdIo, ref dataRead, true, 3000);
            if (recode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return recode;
            }
            else if (dataRead[0] != 0x06 || dataRead.Length < 2)
            {
                if (dataRead.Length == 3 || dataRead.Length == 6)
                {
                    if (dataRead[0] == 0x15)
                    {
                        return ((RETURN_CODE)(dataRead[1] << 0x08) + dataRead[2]);
                    }
                }
                recode = RETURN_CODE.RETURN_CODE_FAILED;
            }
            else
            {
                // Only the first byte after the ACK is kept. For example, the reply 0x06 0x02 0x00
                // sets status to 0x02.
                byte[] byteArray = new byte[dataRead.Length - 1];
                for (int i = 0; i < dataRead.Length - 1; i++)
                {
                    byteArray[i] = dataRead[i + 1];
                }

                status = byteArray[0];
            }
            return recode;
        }

        /// <summary>
        /// Runs on a background task started by device_startTransaction. It polls every 500 ms for
        /// as long as comm.cardSwiped stays true, so the loop also ends if another part of the
        /// program clears that flag.
        /// </summary>
        private static void waitForInsert(bool isFastEMV = false)
        {
            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB_HID, "");
            if (comm == null)
            {
                comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_OTG, "");
            }
            if (comm == null)
            {
                // With no VP8800rkis comm over USB HID or OTG, the method returns at once and no
                // transaction is started.
                return;
            }
            while (comm.cardSwiped)
            {
                Common.pause(500);
                byte status = 0x00;
                // A failed status read is not an error here; the loop just tries again after the
                // next pause.
                if (icc_getICCReaderStatus(ref status, comm) == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    if ((status & (byte)0x02) == (byte)0x02) // contact card inserted
                    {
                        // cardSwiped is cleared before the EMV start, so the loop ends and a
                        // second start is not triggered. A fixed byte sequence is then written to
                        // the DYNAMAGXvivopay comm, if one is found.
                        comm.cardSwiped = false;
                        comm.emvEvent = false;
                        comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_DYNAMAGXvivopay, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB_HID, "");
                        if (comm == null)
                        {
                            comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_DYNAMAGXvivopay, IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_OTG, "");
                        }
                        if (comm != null)
                        {
                            comm.usb_com_Write(Common.getByteArray("02531a0132037b"));
                        }
                        // Starts the EMV transaction with the amount, type, timeout and tags saved
                        // by device_startTransaction. The isFastEMV value is passed along from the
                        // launching call.
                        IDT_Device.sharedController.emv_startTransaction(IDTech_device._amount, IDTech_device._amtOther, IDTech_device._exponent, IDTech_device._type, IDTech_device._timeout, IDTech_device._tags, false, isFastEMV);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Checks the amounts and a timeout of 1 to 255 seconds, merges the amount and type into
        /// the tag list, and sends the start command. It returns as soon as the device
        /// acknowledges, or after 500 ms with no reply; transaction results arrive later. When
        /// options[3] is 0x01, it also starts waitForInsert in the background.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, byte[] options, bool isFastEMV = false, int transMode = 0)
        {
            if (amount < 0D || amount > 9999999999.99999D)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (amtOther < 0D || amtOther > 9999999999.99999D)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (timeout < 1 || timeout > 255)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            bool waitForCardInsert = false;
            byte[] cmdIo = new byte[1];
            byte[] dataRead = new byte[1];

            IDTechSDK.IDTechComm.setFastEMV(isFastEMV, "");
            IDTechSDK.IDTechComm.setSetEMV(false, "");

            // set default options
            if (options == null)
            {
                // A null options array gets the default 0x07 0x00 0x00 0x00. A caller-supplied
                // array is changed in place when transMode is 1 or 2.
                options = new byte[] { 0x07, 0x00, 0x00, 0x00 };
            }
            // transMode 1 replaces the first option byte with 0x0C, and transMode 2 replaces it
            // with 0x14. Any other value keeps the byte as given.
            if (transMode == 1)
            {
                options[0] = 0x0C;
            }
            if (transMode == 2)
            {
                options[0] = 0x14;
            }

            if (options.Length != 4)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (options[3] == 0x01)
            {
                waitForCardInsert = true;
            }

            // The timeout is given in seconds, and the listen timeout is set in milliseconds. For
            // example, 30 becomes 30000.
            IDTechSDK.IDTechComm.setListenTimeout(timeout * 1000, "");
            IDT_Device._timeout = timeout;

            if (tags == null)
            {
                tags = new byte[0];
            }
            Dictionary<string, string> dict = Common.processTLVUnencrypted(tags, false);
            string tmp;
            dict.TryGetValue("FFEE04", out tmp);
            dict.TryGetValue("DFEF72", out tmp);

            // Amount tags already present in tags take precedence over the amount arguments.
            if (!dict.TryGetValue("9F02", out tmp)) // Check to see if amnt(9F02) already exists in list
            {
                // The amount is scaled by 100, rounded with Math.Round and written as 12
                // zero-padded decimal digits, whatever the exponent argument is. For example,
                // 12.34 becomes 1234, giving "000000001234".
                long amtL = (long)Math.Round(amount * Math.Pow(10, 2));	// round
                dict.Add("9F02", amtL.ToString("D12"));
            }

            if (!dict.TryGetValue("9F03", out tmp)) // Check to see if amntOther(9F03) already exists in list
            {
                // 9F03 is added only for a positive amtOther, so zero leaves the tag out.
                if (amtOther > 0.0)
                {
                    long amtO = (long)Math.Round(amtOther * Math.Pow(10, 2));	// round
                    dict.Add("9F03", amtO.ToString("D12"));
                }
            }

            if (!dict.TryGetValue("9C", out tmp)) // Check to see if transaction type (9C) already exists in list
            {
                // The transaction type is written as two hex digits. For example, 0 gives "00" and
                // 32 gives "20".
                dict.Add("9C", type.ToString("X2"));
            }

            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), "");
            // Burst mode and auto-poll are switched off only when the call does not wait for card
            // insertion. bypassCheck is set before each of these two setting commands.
            if (waitForCardInsert == false)
            {
                // disable syncBurstMode
                if (comm != null)
                {
                    if (comm.burstMode == true)
                    {
                        IDT_Device.bypassCheck = true;
                        IDTech_device.device_setBurstMode(0x00);
                    }
                    if (comm.autoPoll == true)
                    {
                        IDT_Device.bypassCheck = true;
                        IDTech_device.device_setPollMode(0x01);
                    }
                }

                // reset ongoing sockedReceiveDataTask as commands may be already queued with long timeouts
                IDTechSDK.IDTechComm.possibleResponse("");
            }

            // The payload is the timeout as four hex digits, then the four option bytes, then the
            // encoded tags. For example, a 30-second timeout starts the payload with 0x00 0x1E.
            cmdIo = Common.grsiP2Command(0x02, 0x05, Common.getByteArray(
                timeout.ToString("X4")		// timeout
                + Common.getHexStringFromBytes(options)
                + Common.getHexStringFromBytes(IDTechSDK.Common.encodeTags(dict))));
            RETURN_CODE recode = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            if (cmdIo.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_PARAM_SIZE_ERR;
            }
            // The command waits only 500 ms. A timeout counts as success, so the lack of an
            // immediate reply does not fail the start.
            recode = IDTechSDK.IDTechComm.sendCommand(cmdIo, ref dataRead, false, 500, "");

            if (recode == RETURN_CODE.RETURN_CODE_ERR_TIMEDOUT)
            {
                recode = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }

            int indexAdj = 0;
            if (dataRead.Length > 8)
            {
                if (dataRead[8] == 0x33 || dataRead[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }
            // A status byte other than 0x00 or 0x63 is treated as an error, but only when byte 8
            // did not shift the offsets. On an error, the wait for additional data is cancelled
            // before the code is returned.
            if (indexAdj == 0 && dataRead.Length > (11 + indexAdj) && dataRead[11 + indexAdj] != 0x00 && dataRead[11 + indexAdj] != (byte)0x63)
            {
                IDTechComm.cancelWaitForAdditionalData("");
                recode = Common.getIDGError(dataRead[9], dataRead[11]);
            }
            else
            {
                if (waitForCardInsert)
                {
                    IDTechComm.cancelWaitForAdditionalData("");
                }
            }
            if (recode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return recode;
            }
            // In wait-for-insert mode the start parameters are kept and the reader is polled until
            // a card is seated; waitForInsert then starts the transaction with them.
            if (waitForCardInsert && comm != null)
            {
                _amount = amount;
                _amtOther = amtOther;
                _exponent = exponent;
                _type = type;
                _timeout = timeout;
                _tags = tags;
                comm.cardSwiped = true;
                // The lambda captures isFastEMV, while the other start parameters reach
                // waitForInsert through the static fields set just above.
                System.Threading.Tasks.Task.Factory.StartNew(() => waitForInsert(isFastEMV));
            }
            IDTechSDK.IDTechComm comm2 = IDTechComm.currentComm("");
            if (comm2 != null && waitForCardInsert == false)
            {
                comm2.emvEvent = true;   // For OTG & WIFI as data is returned by cmd return, not in Callback
            }
            return recode;
        }

        /// <summary>
        /// Sends the single calibration byte delta and returns the send result. That result is
        /// replaced only when a long enough reply has a nonzero status byte.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_calibrateParameters(byte delta)
        {
            RETURN_CODE recode = RETURN_CODE.RETURN_CODE_DO_SUCCESS;

            byte[] cmdIo, dataRead = new byte[1];
            byte[] p2 = { delta };

            cmdIo = Common.grsiP2Command(0x86, 0x01, p2);

            if (cmdIo.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_PARAM_SIZE_ERR;
            }
            // This isn't a long running process. Response is immediate. So use 20 second timeout
            recode = IDTechSDK.IDTechComm.sendCommand(cmdIo, ref dataRead, false, 20000, "");

            // Replies too short to hold the status byte leave the sendCommand code as the result.
            int indexAdj = 0;
            if (dataRead.Length > 8)
            {
                if (dataRead[8] == 0x33 || dataRead[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }
            if (dataRead.Length > (11 + indexAdj) && dataRead[11 + indexAdj] != 0x00)
            {
                recode = Common.getIDGError(dataRead[9], dataRead[11 + indexAdj]);
            }

            return recode;
        }

        /// <summary>
        /// Sends a data-less command and returns the sendCommand code. A reply long enough to hold
        /// a nonzero status byte replaces that code with the matching getIDGError code.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_disBlueLED()
        {
            byte[] cmdIo = new byte[1];
            cmdIo = Common.grsiP2Command(0xF0, 0xF6);
            byte[] dataRead = new byte[1];

            if (cmdIo.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_PARAM_SIZE_ERR;
            }

            IDTechSDK.RETURN_CODE recode = IDTechSDK.IDTechComm.sendCommand(cmdIo, ref dataRead, true, "");
            int indexAdj = 0;
            if (dataRead.Length > 8)
            {
                if (dataRead[8] == 0x33 || dataRead[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }
            if (dataRead.Length > (11 + indexAdj) && dataRead[11 + indexAdj] != 0x00)
            {
                recode = Common.getIDGError(dataRead[9], dataRead[11 + indexAdj]);
            }

            return recode;
        }

        /// <summary>
        /// dataCmd is passed to grsiP2Command unchanged as the command data. The reply is checked
        /// the same way as in device_disBlueLED.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_enaBlueLED(byte[] dataCmd)
        {
            byte[] cmdIo = new byte[1];
            cmdIo = Common.grsiP2Command(0xF0, 0xF7, dataCmd);
            byte[] dataRead = new byte[1];

            if (cmdIo.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_PARAM_SIZE_ERR;
            }

            IDTechSDK.RETURN_CODE recode = IDTechSDK.IDTechComm.sendCommand(cmdIo, ref dataRead, true, "");

            int indexAdj = 0;
            if (dataRead.Length > 8)
            {
                if (dataRead[8] == 0x33 || dataRead[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }
            if (dataRead.Length > (11 + indexAdj) && dataRead[11 + indexAdj] != 0x00)
            {
                recode = Common.getIDGError(dataRead[9], dataRead[11 + indexAdj]);
            }

            return recode;
        }

        /// <summary>
        /// Same send and status check as device_disBlueLED, with a different command byte.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_onYellowLED()
        {
            byte[] cmdIo = new byte[1];
            cmdIo = Common.grsiP2Command(0xF0, 0xFB);
            byte[] dataRead = new byte[1];

            if (cmdIo.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_PARAM_SIZE_ERR;
            }

            IDTechSDK.RETURN_CODE recode = IDTechSDK.IDTechComm.sendCommand(cmdIo, ref dataRead, true, "");
            int indexAdj = 0;
            if (dataRead.Length > 8)
            {
                if (dataRead[8] == 0x33 || dataRead[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }
            if (dataRead.Length > (11 + indexAdj) && dataRead[11 + indexAdj] != 0x00)
            {
                recode = Common.getIDGError(dataRead[9], dataRead[11 + indexAdj]);
            }

            return recode;
        }

        /// <summary>
        /// Same send and status check as device_disBlueLED, with a different command byte.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_offYellowLED()
        {
            byte[] cmdIo = new byte[1];
            cmdIo = Common.grsiP2Command(0xF0, 0xFA);
            byte[] dataRead = new byte[1];

            if (cmdIo.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_PARAM_SIZE_ERR;
            }

            IDTechSDK.RETURN_CODE recode = IDTechSDK.IDTechComm.sendCommand(cmdIo, ref dataRead, true, "");
            int indexAdj = 0;
            if (dataRead.Length > 8)
            {
                if (dataRead[8] == 0x33 || dataRead[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }
            if (dataRead.Length > (11 + indexAdj) && dataRead[11 + indexAdj] != 0x00)
            {
                recode = Common.getIDGError(dataRead[9], dataRead[11 + indexAdj]);
            }

            return recode;
        }

        /// <summary>
        /// Same send and status check as device_disBlueLED, with a different command byte.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_buzzerOnOff()
        {
            byte[] cmdIo = new byte[1];
            cmdIo = Common.grsiP2Command(0xF0, 0xFE);
            byte[] dataRead = new byte[1];

            if (cmdIo.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_PARAM_SIZE_ERR;
            }

            IDTechSDK.RETURN_CODE recode = IDTechSDK.IDTechComm.sendCommand(cmdIo, ref dataRead, true, "");
            int indexAdj = 0;
            if (dataRead.Length > 8)
            {
                if (dataRead[8] == 0x33 || dataRead[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }
            if (dataRead.Length > (11 + indexAdj) && dataRead[11 + indexAdj] != 0x00)
            {
                recode = Common.getIDGError(dataRead[9], dataRead[11 + indexAdj]);
            }

            return recode;
        }

        /// <summary>
        /// An empty ip is replaced by IDT_Device._ip, while a null ip is passed on as null. The
        /// call is then handed to the per-ip instance from classDict, together with the comm
        /// already looked up.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_getLightSensorVal(ref ushort lightVal, string ip)
        {
            if (ip != null && ip.Length == 0)
            {
                ip = IDT_Device._ip;
            }
            IDTechComm comm = IDTechSDK.Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);

            if (comm == null)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
            }
            return classDict(ip).device_getLightSensorVal(ref lightVal, ip, comm);
        }

        /// <summary>
        /// The light value is little-endian in bytes 14 and 15 of the reply. For example, 0x2C and
        /// 0x01 give 300. A reply of 15 bytes or fewer leaves lightVal unchanged.
        /// </summary>
        private IDTechSDK.RETURN_CODE device_getLightSensorVal(ref ushort lightVal, string ip, IDTechComm comm)
        {
            byte[] cmdIo = new byte[1];
            cmdIo = Common.grsiP2Command(0x83, 0x50);
            byte[] dataRead = new byte[1];

            if (cmdIo.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_PARAM_SIZE_ERR;
            }

            IDTechSDK.RETURN_CODE recode = comm.executeCommand(cmdIo, ref dataRead, true, 3000);

            int indexAdj = 0;
            if (dataRead.Length > 8)
            {
                if (dataRead[8] == 0x33 || dataRead[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }
            if (dataRead.Length > (11 + indexAdj) && dataRead[11 + indexAdj] != 0x00)
            {
                return Common.getIDGError(dataRead[9], dataRead[11 + indexAdj]);
            }
            if (dataRead.Length > 15)
            {
                lightVal = (ushort)(dataRead[15] * 256 + dataRead[14]);
            }

            return recode;
        }

        /// <summary>
        /// Resolves ip and the comm as device_getLightSensorVal does, then delegates to the per-ip
        /// instance.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_setSelfCheckTime(byte hours, byte minutes, string ip)
        {
            if (ip != null && ip.Length == 0)
            {
                ip = IDT_Device._ip;
            }
            IDTechComm comm = IDTechSDK.Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), ip);
            if (comm == null)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_ERR_DISCONNECT;
            }
            return classDict(ip)._device_setSelfCheckTime(hours, minutes, ip, comm);
        }

        /// <summary>
        /// The time is checked here, after the comm lookup, so a disconnected device reports
        /// RETURN_CODE_ERR_DISCONNECT even when the hour or minute is out of range.
        /// </summary>
        private IDTechSDK.RETURN_CODE _device_setSelfCheckTime(byte hours, byte minutes, string ip, IDTechSDK.IDTechComm comm)
        {
            if (hours > 23)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            if (minutes > 59)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_ERR_INVALID_PARAMETER;
            }
            // The secure flag is read before the socket is closed, so the reconnect below uses the
            // same setting.
            bool secure = comm.isSecure;
            byte[] cmdIo = new byte[1];
            byte[] dataRead = new byte[1];
            byte[] p2 = new byte[2];
            // Hours and minutes are sent as BCD. For example, 23 becomes 0x23 and 5 becomes 0x05.
            p2[0] = Common.DecToBcd(hours);
            p2[1] = Common.DecToBcd(minutes);

            cmdIo = Common.grsiP2Command(0x25, 0x07, p2);

            IDTechSDK.RETURN_CODE recode = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            if (cmdIo.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.RETURN_CODE_PARAM_SIZE_ERR;
            }

            recode = comm.executeCommand(cmdIo, ref dataRead, true, 3000);

            int indexAdj = 0;
            if (dataRead.Length > 8)
            {
                if (dataRead[8] == 0x33 || dataRead[8] == 0x34)
                {
                    indexAdj = 1;
                }
            }

            if (dataRead.Length > (11 + indexAdj) && dataRead[11 + indexAdj] != 0x00)
            {
                return Common.getIDGError(dataRead[9], dataRead[11 + indexAdj]);
            }
            // After a reply without an error status, the socket is closed. It is reopened after a
            // 10-second pause, as a VP8800rkiew with the VIVOTECH protocol, so this call blocks
            // for at least that long.
            IDT_Device.ip_closeSocket(ip, IDT_DEVICE_Types.IDT_DEVICE_VP8800rkiew, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);

            Common.pause(10000);
            IDT_Device.SharedController.ip_connectToSocket(ip, secure, IDT_DEVICE_Types.IDT_DEVICE_VP8800rkiew, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);
            return recode;
        }

        /// <summary>
        /// Both cancels are always sent, and the call succeeds if either one does. When both fail,
        /// the contactless cancel's code is returned.
        /// </summary>
        public static IDTechSDK.RETURN_CODE device_cancelTransaction()
        {
            IDTechSDK.RETURN_CODE recode = IDT_Device.sharedController.emv_cancelTransaction();
            IDTechSDK.RETURN_CODE recode2 = IDT_Device.sharedController.ctls_cancelTransaction();
            if (recode == RETURN_CODE.RETURN_CODE_DO_SUCCESS || recode2 == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            return recode2;
        }

        /// <summary>
        /// Reads the device certificate into certCSK. Over VIVOTECH the reply data goes straight
        /// into certCSK; otherwise an RKI command string with no input data is sent with a
        /// 10-second timeout.
        /// </summary>
        public static RETURN_CODE GetDeviceCert(ref byte[] certCSK)
        {
            byte[] dataCmd = null;
            int timeout = 30000;
            RETURN_CODE recode;

            if (IDT_Device.getProtocolType() == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH)
            {
                recode = device_sendVivoCommandP2_ext(Common.getByteArray("92")[0], Common.getByteArray("00")[0], dataCmd, ref certCSK, timeout, false);
            }
            else
            {
                recode = RETURN_CODE.RETURN_CODE_TRANSMIT_ERR;
                byte[] reply = new byte[1];

                RKIUtility.RKI rkiKey = new RKIUtility.RKI();
                string commandstring = "";

                string[] InputData = new string[0];

                rkiKey.createCommandString(InputData, "0x76", "0x32", ref commandstring);

                recode = IDTechComm.sendCommand(Common.getByteArray(commandstring), ref reply, true, 10000, "");
                if (recode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    return recode;
                // A NAK of 3, 6 or 7 bytes yields its embedded two-byte error code; any reply
                // other than an ACK ends the request without a certificate.
                if (reply[0] != 0x06 || reply.Length < 2)
                {
                    if (reply.Length == 3 || reply.Length == 6 || reply.Length == 7)
                    {
                        if (reply[0] == 0x15)
                        {
                            return (RETURN_CODE)(reply[1] << 8) + reply[2];
                        }
                    }
                    return RETURN_CODE.RETURN_CODE_BAD_RESPONSE;
                }
                // Here the length is little-endian in bytes 4 and 5, and the data starts at byte
                // 6. For example, 0x00 and 0x02 give 512 bytes.
                certCSK = new byte[reply[4] + reply[5] * 256];
                Array.Copy(reply, 6, certCSK, 0, certCSK.Length);
            }
            return recode;
        }

        /// <summary>
        /// Sends the key-setting command built from the given fields, and records a summary in
        /// responselog. commandstring receives the built command in both protocol branches.
        /// </summary>
        public static RETURN_CODE RKI_SetKeysPKI(string rkmsKN, string rkmsAP, string rkmsKB, string rkmsKA, string rmksNonce, string rkmsSC, ref string commandstring, ref string responselog)
        {
            byte[] dataRead = new byte[1];
            byte[] dataCmd = new byte[1];
            int timeout = 3000;

            RKIUtility.RKI rkiKey = new RKIUtility.RKI();

            RETURN_CODE recode = RETURN_CODE.RETURN_CODE_TERMINAL_COMMUNICATION_ERROR;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            responselog = "";
            if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH)
            {
                // If cmdStringSetKeyIDG returns false, nothing is sent and the initial
                // communication-error code is returned.
                if (rkiKey.cmdStringSetKeyIDG(rkmsKN, rkmsAP, rkmsKB, rkmsKA, rmksNonce, rkmsSC, ref commandstring, ref responselog) == true)
                {
                    dataCmd = Common.getByteArray(commandstring);

                    recode = device_sendVivoCommandP2_ext(Common.getByteArray("92")[0], Common.getByteArray("03")[0], dataCmd, ref dataRead, timeout, false);
                    if (recode == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        responselog = ("Set Key command was successful. \r\n");
                    }
                    else
                    {
                        responselog = ("IDG - Set Keys failed.   \r\n");
                        // The failure text includes the returned code in hex and its text from
                        // errorCode.getErrorString.
                        responselog += ("Error: 0x" + ((ushort)recode).ToString("X") + ": " +
                                        errorCode.getErrorString(recode) + "\r\n");
                    }
                }
            }
            else
            {
                if (rkiKey.cmdStringSetKey(rkmsKN, rkmsAP, rkmsKB, rkmsKA, rmksNonce, rkmsSC, ref commandstring) == false)
                {
                    responselog = (("Command error Set Keys"));
                    return RETURN_CODE.RETURN_CODE_TERMINAL_ERR_INVALID_COMMAND;
                }
                // In this branch recode is never reassigned. So an empty command, a failed
                // RunCommand or a reply that parseSetKeys rejects all return
                // RETURN_CODE_TERMINAL_COMMUNICATION_ERROR.
                if (!string.IsNullOrEmpty(commandstring))
                {
                    if (RunCommand(commandstring, ref dataRead, "Set Keys", ref responselog))
                    {
                        if (rkiKey.parseSetKeys(dataRead))
                        {
                            responselog = ("Set Key command was successful. \r\n");
                            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                        }
                        else
                        {
                            responselog = ("NGA - Set Key command failed. \r\n");
                        }
                    }
                }
            }
            return recode;
        }

        /// <summary>
        /// Asks the device to verify the keys against rmksNonce, and returns the ASN data,
        /// signature and device nonce as hex strings. outputlog is written only when a response is
        /// parsed, or before the NGA command is sent.
        /// </summary>
        public static RETURN_CODE RKI_KeyVerification(string rmksNonce, ref string pedkKV, ref string pedkKA, ref string pedknonce, ref string responselog, ref string outputlog)
        {
            byte[] dataRead = new byte[1];
            byte[] pedasn = new byte[1];
            byte[] dataCmd = new byte[1];
            int timeout = 30000;
            string responseData;
            responselog = "";
            byte[] pedAdata = null;
            byte[] pedASIGN = null;
            byte[] nonceDEVICE = null;
            string commandstring = "";

            RKIUtility.RKI rkiKey = new RKIUtility.RKI();

            RETURN_CODE recode = RETURN_CODE.RETURN_CODE_TERMINAL_COMMUNICATION_ERROR;

            DEVICE_PROTOCOL_Types protocol = IDT_Device.getProtocolType();

            responselog = "";
            if (protocol == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH)
            {
                if (rkiKey.cmdStringKeyVerificationIDG(rmksNonce, ref commandstring, ref responselog) == false)
                {
                    return RETURN_CODE.RETURN_CODE_TERMINAL_ERR_INVALID_COMMAND;
                }

                dataCmd = Common.getByteArray(commandstring);

                // The raw reply is logged in hex before its status is checked, so responselog
                // holds the reply even when parsing later replaces the text.
                recode = device_sendVivoCommandP2_ext(Common.getByteArray("92")[0], Common.getByteArray("04")[0], dataCmd, ref dataRead, timeout, false);
                responseData = Common.getHexStringFromBytes(dataRead).ToUpper();
                responselog = ("Key Verification Device returned:   \r\n");
                responselog += (responseData + "\r\n");

                if (recode == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    if (dataRead.Length == 0)
                    {
                        responselog = ("Keys verification failed. No data returned. \r\n");
                        return RETURN_CODE.RETURN_CODE_TERMINAL_ERR_INVALID_COMMAND;
                    }
                    try
                    {
                        int offset = 0;
                        // The reply holds three fields, each prefixed by a two-byte big-endian
                        // length: ASN data, device nonce and signature. For example, 00 03 + 3
                        // bytes, then 00 02 + 2 bytes, reads the nonce length from bytes 5 and 6
                        // and the nonce data from byte 7.
                        pedAdata = new byte[dataRead[1] + dataRead[0] * 256];
                        offset = pedAdata.Length;
                        nonceDEVICE = new byte[dataRead[3 + offset] + dataRead[2 + offset] * 256];
                        offset = pedAdata.Length + nonceDEVICE.Length;
                        pedASIGN = new byte[dataRead[5 + offset] + dataRead[4 + offset] * 256];

                        if (pedAdata.Count() == 0)
                        {
                            responselog += (("Keys verification failed. Missing ASN.1. \r\n"));
                            return RETURN_CODE.RETURN_CODE_TERMINAL_ERR_INVALID_COMMAND;
                        }

                        Array.Copy(dataRead, 2, pedAdata, 0, pedAdata.Length);
                        Array.Copy(dataRead, 4 + pedAdata.Length, nonceDEVICE, 0, nonceDEVICE.Length);
                        Array.Copy(dataRead, 6 + pedAdata.Length + nonceDEVICE.Length, pedASIGN, 0, pedASIGN.Length);

                        pedkKV = Common.getHexStringFromBytes(pedAdata);
                        outputlog = ("PEDV ASN:" + pedkKV.ToUpper() + "\r\n");
                        pedkKA = Common.getHexStringFromBytes(pedASIGN);
                        outputlog += ("PEDV SIGN:" + pedkKA.ToUpper() + "\r\n");
                        pedknonce = Common.getHexStringFromBytes(nonceDEVICE);
                        outputlog += ("PEDV NONCE-DEVICE:" + pedknonce.ToUpper() + "\r\n");
                        responselog = ("Keys verified successfully. \r\n");
                    }
                    catch (Exception)
                    {
                        responselog = ("IDG - Device keys verification failed.   \r\n");
                        responselog += ("Error: System.IndexOutOfRangeException: Index was outside the bounds of the array.");
                        return RETURN_CODE.RETURN_CODE_TERMINAL_ERR_INVALID_COMMAND;
                    }

                }
                else
                {
                    responselog = ("IDG - Device keys verification failed.   \r\n");
                }
            }
            else
            {
                // Over NGA, a false result from cmdStringKeyVerification returns before anything
                // is sent. A failed RunCommand leaves recode at
                // RETURN_CODE_TERMINAL_COMMUNICATION_ERROR.
                if (rkiKey.cmdStringKeyVerification(rmksNonce, ref commandstring) == false)
                {
                    responselog = (("NGA - Device keys verification failed. \r\n"));
                    return RETURN_CODE.RETURN_CODE_TERMINAL_ERR_INVALID_COMMAND;
                }

                if (!string.IsNullOrEmpty(commandstring))
                {
                    outputlog = ("KEY VERIFICATION COMMAND:" + commandstring.ToUpper() + "\r\n");
                    outputlog += ("Preparing PEDV SIGN Keys..\r\n");
                    if (RunCommand(commandstring, ref pedasn, "Key Verification", ref responselog))
                    {

                        // Over NGA, success is set as soon as the command returns data; a reply
                        // that parseKeyVerification rejects turns it into a failure below.
                        recode = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                        responseData = Common.getHexStringFromBytes(pedasn);
                        outputlog += responseData + "\r\n";
                        if (rkiKey.parseKeyVerification(pedasn, ref pedAdata, ref nonceDEVICE, ref pedASIGN))
                        {
                            pedkKV = Common.getHexStringFromBytes(pedAdata);
                            outputlog += "PEDV ASN:" + pedkKV.ToUpper() + "\r\n";
                            pedkKA = Common.getHexStringFromBytes(pedASIGN);
                            outputlog += "PEDV SIGN:" + pedkKA.ToUpper() + "\r\n";
                            pedknonce = Common.getHexStringFromBytes(nonceDEVICE);
                            outputlog += "PEDK NONCE:" + pedknonce.ToUpper() + "\r\n";
                            responselog = "Device verified keys successfully. r\n";
                        }
                        else
                        {
                            responseData = Common.getHexStringFromBytes(pedasn);
                            responselog = ("NGA - Device keys verification failed:\r\n");
                            responselog += (responseData + "\r\n");
                            recode = RETURN_CODE.RETURN_CODE_TERMINAL_ERR_INVALID_COMMAND;
                        }
                    }
                }
            }
            return recode;
        }

        /// <summary>
        /// Sends a fixed raw command with a 15-second timeout and returns the send result. The
        /// response bytes are discarded.
        /// </summary>
        public static RETURN_CODE StartSecureTask(ref string strResponse)
        {
            byte[] dataResponse = null;

            return device_sendDataCommand_ext("5669564F7465636832001200000100B8CA", false, ref dataResponse, 15000, false);
        }

        public static RETURN_CODE EndSecureTask(ref string strResponse)
        {
            byte[] dataResponse = new byte[1];

            /*END SECURE TASKS WHEN REQUIRED SERVICES COMPLETE
             * EXECUTE WHILE PAYMENT ENABLED
             */

            return device_sendDataCommand_ext("5669564F74656368320090070001019F95", false, ref dataResponse, 15000, false);
        }

        /// <summary>
        /// Sends hexString with a 15-second timeout. On a successful send, responselog is replaced
        /// with a header naming commandName, plus the response hex if there is one. When the send
        /// fails, responselog is left untouched.
        /// </summary>
        private static bool RunCommand(string hexString, ref byte[] response, string commandName, ref string responselog)
        {
            RETURN_CODE recode = device_sendDataCommand_ext(hexString, false, ref response, 15000, false);
            if (recode == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                responselog = commandName + ":\r\n";
                if (response.Length == 0)
                {
                    responselog += ("No data returned.\r\n");
                }
                else
                {
                    responselog += (commandName + " response:\r\n");
                    responselog += (Common.getHexStringFromBytes(response) + "\r\n");
                    return true; // only case in which returning true
                }
            }
            return false;
        }
    }
}
