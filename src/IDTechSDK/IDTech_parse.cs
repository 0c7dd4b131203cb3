/*
 * Parses what IDTech card readers send and passes the result on to the link's callbacks or the
 * application's callback. processReceivedData sorts each buffer into one of five kinds: a
 * notification, an IDG frame, an NGA reply, an NGA NAK or an NGA swipe frame. It unwraps the
 * buffer and fills an IDTTransactionData through the MSR parsers or Common.processTLVStream.
 * Swipes go to deliverSwipe, and TLV results go to sendCallback, sometimes after background
 * authentication or card-removal listening is started. processFastEMV handles a fast EMV fallback:
 * on a manual-capture request it reads tags, waits for card removal, cancels and arms a swipe, and
 * the next swipe comes back through deliverSwipe to be merged with those tags. The fields
 * _captureSwipe, _swipeCaptured and _cardTLV carry that state from one received buffer to the
 * next.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Security.Cryptography;
using System.IO.Ports;
using System.Collections.Generic;

namespace IDTechSDK
{
    /// <summary>
    /// One instance keeps fallback state across calls, so swipes and EMV results must reach the
    /// same instance for a fallback to complete.
    /// </summary>
    public class IDTech_parse
    {
        /// <summary>
        /// Set from byte 3 of an NGA success reply that has a body, just before the TLV that
        /// follows it is cut out.
        /// </summary>
        private byte attributeByte;
        /// <summary>
        /// Becomes true once a fallback swipe has been started successfully. deliverSwipe clears
        /// it, sets _swipeCaptured, and sends the swipe into processFastEMV instead of to the MSR
        /// callbacks.
        /// </summary>
        private bool _captureSwipe;
        /// <summary>
        /// True from the moment a fallback swipe is caught until processFastEMV sends the merged
        /// result. While it is set, processFastEMV does not read tags again and reuses the _cardTLV
        /// it read before the card was removed.
        /// </summary>
        private bool _swipeCaptured;
        /// <summary>
        /// Holds the tags that processFastEMV reads from the reader. It is replaced with a new
        /// object before each read and kept between calls, so the later swipe merge can still use
        /// them.
        /// </summary>
        private IDTTransactionData _cardTLV;
        /// <summary>
        /// When this holds tags, each of its values replaces the entry with the same key in the
        /// merged tag set. Tags it has that the merged set lacks are ignored.
        /// </summary>
        private byte[] firstGenACTags;


        #region parsers

        /// <summary>
        /// Marks the capture as clear and contactless, reads the three track lengths from bytes 3
        /// to 5, and reads the tracks from offset 9, skipping a 0x0D after any track. For example,
        /// lengths 10, 20 and 0 give track 1 at bytes 9 to 18 and, if byte 19 is 0x0D, track 2 at
        /// bytes 20 to 39.
        /// </summary>
        void parserPlaintextNGAMSRFormat(IDTTransactionData cData, byte[] resData)
        {
            cData.captureEncryptType = CAPTURE_ENCRYPT_TYPE.Clear;
            cData.captureCardType = CAPTURE_CARD_TYPE.Unmake;
            cData.isCTLS = (int)CONTACTLESS_Types.Contactless_Only;

            // A frame this short cannot hold the length bytes, so only the defaults above are set
            // and Event stays unset.
            if (resData.Length < 6)
            {
                return;
            }

            cData.msr_track1Length = resData[3];
            cData.msr_track2Length = resData[4];
            cData.msr_track3Length = resData[5];
            
            // Track data begins at offset 9, so bytes 6 to 8 are never read.
            int loc = 9;

            if (cData.msr_track1Length > 0)
            {
                // A track that would run past the end stops parsing there, leaving msr_rawData and
                // Event unset.
                if (loc + cData.msr_track1Length > resData.Length)
                {
                    return;
                }
                cData.msr_track1 = Common.byteToString(resData, loc, cData.msr_track1Length);

                loc += cData.msr_track1Length;
                // The carriage-return separator is skipped only when it is present, so frames with
                // or without it both parse.
                if (loc < resData.Length &&
                    resData[loc] == 0x0d)
                {
                    loc++;
                }
            }

            if (cData.msr_track2Length > 0)
            {
                if (loc + cData.msr_track2Length > resData.Length)
                {
                    return;
                }
                cData.msr_track2 = Common.byteToString(resData, loc, cData.msr_track2Length);

                // The character at index 4 after the first '=' decides ICC presence. For example,
                // "=2512201" gives card[4] = '2', which marks the ICC present; a '6' does the
                // same.
                string[] cardData = cData.msr_track2.Split('=');
                if (cardData != null &&
                    cardData.Length > 1)
                {
                    string card = cardData[1];
                    if (card.Length >= 5)
                    {
                        char code = card[4];
                        if (code == '2' || code =='6')
                        {
                            cData.iccPresent = (int)ICC_Present_Types.ICC_Present;
                        }

                        // A track 2 with at least five characters after '=' never leaves the
                        // ICC_NOT_Present value in place. It becomes ICC_No_Value_From_Device when
                        // no '2' or '6' was found.
                        if (cData.iccPresent == (int)ICC_Present_Types.ICC_NOT_Present)
                        {
                            cData.iccPresent = (int)ICC_Present_Types.ICC_No_Value_From_Device;
                        }
                    }
                }

                loc += cData.msr_track2Length;
                if (loc < resData.Length &&
                    resData[loc] == 0x0d)
                {
                    loc++;
                }
            }

            if (cData.msr_track3Length > 0)
            {
                if (loc + cData.msr_track3Length > resData.Length)
                {
                    return;
                }
                cData.msr_track3 = Common.byteToString(resData, loc, cData.msr_track3Length);

                loc += cData.msr_track3Length;
                if (loc < resData.Length &&
                    resData[loc] == 0x0d)
                {
                    loc++;
                }
            }

            // The whole frame is copied into msr_rawData. processFastEMV later tests this field to
            // treat a result as a swipe and to build DFEE23.
            cData.msr_rawData = new byte[resData.Length];
            Array.Copy(resData, cData.msr_rawData, resData.Length);

            // Event is set only when every announced track fits in the frame. deliverSwipe still
            // checks the track fields and reports a decode error when all of them are null.
            cData.Event = EVENT_TRANSACTION_DATA_Types.EVENT_TRANSACTION_DATA_CARD_DATA;

        }

        /// <summary>
        /// Reads this layout: byte 0 attributes, byte 5 encode status, bytes 6 to 8 track lengths,
        /// byte 9 track-present flags, byte 10 encryption flags. From offset 11 come clear tracks,
        /// padded encrypted tracks, an 8-byte session block, 20-byte hashes, a 10-character serial
        /// and a 10-byte KSN, each only if flagged. Each section is checked for fit, and the first
        /// one that does not fit ends parsing with later fields left unset.
        /// </summary>
        void parserUniPayEncryptionMSRFormat(IDTTransactionData cData, byte[] resData)
        {
            // The array is stored by reference before the length check, so even a frame that is
            // too short keeps its raw data for processFastEMV.
            cData.msr_rawData = resData;

            // Fewer than 11 bytes cannot hold the fixed header, so no other field is set.
            if (resData.Length < 11)
            {
                return;
            }

            // This check and the next one test the same bit: set means 2-byte encryption with
            // 16-byte blocks, clear means 1-byte encryption with 8-byte blocks.
            if ((resData[0] & (byte)ATTRIBUTE_BYTE_Types._2Byte_Encrypt) == (byte)ATTRIBUTE_BYTE_Types._2Byte_Encrypt)
            {
                cData.captureEncryptType = CAPTURE_ENCRYPT_TYPE.Encrypt_2Byte;
            }

            if ((resData[0] & (byte)ATTRIBUTE_BYTE_Types._2Byte_Encrypt) == 0x0)
            {
                cData.captureEncryptType = CAPTURE_ENCRYPT_TYPE.Encrypt_1Byte;
            }

            // The other attribute bits of byte 0 are applied by
            // IDTTransactionData.setTransactionAttributes.
            IDTTransactionData.setTransactionAttributes(resData[0], ref cData, 0x0);

            cData.msr_captureEncodeStatus = resData[5];

            int track1Len = resData[6];
            int track2Len = resData[7];
            int track3Len = resData[8];

            char trackData = (char)resData[9];
            char trackEncrypt = (char)resData[10];

            // Encrypted tracks take their clear length rounded up to a multiple of blockLen.
            int blockLen = 8;
            if (cData.captureEncryptType == CAPTURE_ENCRYPT_TYPE.Encrypt_2Byte)
            {
                blockLen = 16;
            }
            
            // Bit 0x20 of the track-present byte marks the ICC as present. Otherwise
            // ICC_NOT_Present is replaced by ICC_No_Value_From_Device below.
            if ((trackData & 0x20) == 0x20)
            {
                cData.iccPresent = (int)ICC_Present_Types.ICC_Present;
            }

            if (cData.iccPresent == (int)ICC_Present_Types.ICC_NOT_Present)
            {
                cData.iccPresent = (int)ICC_Present_Types.ICC_No_Value_From_Device;
            }

            // cur walks forward through the sections, which must follow in the order tested below.
            int cur = 11;
            if ((trackData & (byte)TRACK_DATA._1_ANSITrack1Exist) == (byte)TRACK_DATA._1_ANSITrack1Exist)
            {
                if (cur + track1Len > resData.Length)
                {
                    return;
                }
                // Each clear track byte becomes one char, with no character-set decoding.
                char[] c = new char[track1Len];
                for (int i = 0; i < c.Length; i++)
                {
                    c[i] = (char)resData[cur + i];
                }

                cur += track1Len;
                cData.msr_track1 = new string(c);
                cData.msr_track1Length = track1Len;
            }

            if ((trackData & (byte)TRACK_DATA._2_ANSITrack2Exist) == (byte)TRACK_DATA._2_ANSITrack2Exist)
            {
                if (cur + track2Len > resData.Length)
                {
                    return;
                }
                char[] c = new char[track2Len];
                for (int i = 0; i < c.Length; i++)
                {
                    c[i] = (char)resData[cur + i];
                }

                cur += track2Len;
                cData.msr_track2 = new string(c);
                cData.msr_track2Length = track2Len;
            }

            if ((trackData & (byte)TRACK_DATA._4_ANSITrack3Exist) == (byte)TRACK_DATA._4_ANSITrack3Exist)
            {
                if (cur + track3Len > resData.Length)
                {
                    return;
                }
                char[] c = new char[track3Len];
                for (int i = 0; i < c.Length; i++)
                {
                    c[i] = (char)resData[cur + i];
                }

                cur += track3Len;

                cData.msr_track3 = new string(c);
                cData.msr_track3Length = track3Len;
            }

            if ((trackEncrypt & (byte)TRACK_ENCRYPT._1_ANSITrack1Encrypt) == (byte)TRACK_ENCRYPT._1_ANSITrack1Encrypt)
            {
                // Padding up to the block size: a 37-byte track with 8-byte blocks gives 8 - 5 =
                // 3, so 40 bytes are read. With 16-byte blocks it gives 16 - 5 = 11, so 48 bytes.
                // A 40-byte track with 8-byte blocks gets 8, which is reset to 0, so exactly 40
                // bytes are read.
                int length = blockLen - (track1Len % blockLen);
                if (length == blockLen)
                {
                    length = 0;
                }
                length += track1Len;

                if (cur + length > resData.Length)
                {
                    return;
                }

                byte[] track1 = new byte[length];
                for (int i = 0; i < track1.Length; i++)
                {
                    track1[i] = resData[cur + i];
                }
                cur += length;
                cData.msr_encTrack1 = track1;
            }

            if ((trackEncrypt & (byte)TRACK_ENCRYPT._2_ANSITrack2Encrypt) == (byte)TRACK_ENCRYPT._2_ANSITrack2Encrypt)
            {
                int length = blockLen - (track2Len % blockLen);
                if (length == blockLen)
                {
                    length = 0;
                }
                length += track2Len;

                if (cur + length > resData.Length)
                {
                    return;
                }

                byte[] track2 = new byte[length];
                for (int i = 0; i < track2.Length; i++)
                {
                    track2[i] = resData[cur + i];
                }
                cur += length;
                cData.msr_encTrack2 = track2;
            }

            if ((trackEncrypt & (byte)TRACK_ENCRYPT._4_ANSITrack3Encrypt) == (byte)TRACK_ENCRYPT._4_ANSITrack3Encrypt)
            {

                int length = blockLen - (track3Len % blockLen);
                if (length == blockLen)
                {
                    length = 0;
                }
                length += track3Len;

                if (cur + length > resData.Length)
                {
                    return;
                }

                byte[] track3 = new byte[length];
                for (int i = 0; i < track3.Length; i++)
                {
                    track3[i] = resData[cur + i];
                }
                cur += length;
                cData.msr_encTrack3 = track3;
            }

            // An 8-byte block is stored as the session ID when the _64_Datablock flag is set.
            if ((trackEncrypt & (byte)TRACK_ENCRYPT._64_Datablock) == (byte)TRACK_ENCRYPT._64_Datablock)
            {
                if (cur + 8 > resData.Length)
                {
                    return;
                }
                byte[] block = new byte[8];
                for (int i = 0; i < block.Length; i++)
                {
                    block[i] = resData[cur + i];
                }
                cur += 8;
                cData.msr_sessionID = block;
            }

            // Flags 8, 16 and 32 each add one 20-byte hash, for tracks 1, 2 and 3, read in that
            // order.
            if ((trackEncrypt & (byte)TRACK_ENCRYPT._8_TrackHashExist) == (byte)TRACK_ENCRYPT._8_TrackHashExist)
            {
                if (cur + 20 > resData.Length)
                {
                    return;
                }
                byte[] hashData = new byte[20];
                for (int i = 0; i < hashData.Length; i++)
                {
                    hashData[i] = resData[cur + i];
                }
                cur += hashData.Length;

                cData.msr_hashTrack1 = hashData;
            }

            if ((trackEncrypt & (byte)TRACK_ENCRYPT._16_TrackHashExist) == (byte)TRACK_ENCRYPT._16_TrackHashExist)
            {
                if (cur + 20 > resData.Length)
                {
                    return;
                }
                byte[] hashData = new byte[20];
                for (int i = 0; i < hashData.Length; i++)
                {
                    hashData[i] = resData[cur + i];
                }
                cur += hashData.Length;

                cData.msr_hashTrack2 = hashData;
            }

            if ((trackEncrypt & (byte)TRACK_ENCRYPT._32_TrackHashExist) == (byte)TRACK_ENCRYPT._32_TrackHashExist)
            {
                if (cur + 20 > resData.Length)
                {
                    return;
                }
                byte[] hashData = new byte[20];
                for (int i = 0; i < hashData.Length; i++)
                {
                    hashData[i] = resData[cur + i];
                }
                cur += hashData.Length;

                cData.msr_hashTrack3 = hashData;
            }

            // The serial is read only when more than ten bytes remain. With exactly ten remaining
            // it is left unset.
            if (resData.Length - cur > 10)
            {
                char[] c = new char[10];
                for (int i = 0; i < c.Length; i++)
                {
                    c[i] = (char)resData[cur + i];
                }
                cur += 10;
                cData.device_RSN = new string(c);
            }

            // The KSN needs the _128_IPAD flag and, after the serial has been read, still more
            // than ten bytes left. In practice that means a serial and at least 11 further bytes.
            if ((trackEncrypt & (byte)TRACK_ENCRYPT._128_IPAD) == (byte)TRACK_ENCRYPT._128_IPAD &&
                resData.Length - cur > 10)
            {
                byte[] ksn = new byte[10];
                for (int i = 0; i < ksn.Length; i++)
                {
                    ksn[i] = resData[cur + i];
                }
                cur += ksn.Length; ;
                cData.msr_KSN = ksn;
            }

            return;
        }

        /// <summary>
        /// Has no length check: resData[1] is read, and processReceivedData calls it only with
        /// payloads longer than one byte. c holds every byte after the attribute byte.
        /// </summary>
        void parserUniPayPlaintextMSRFormat(IDTTransactionData cData, byte[] resData)
        {
            char[] c = new char[resData.Length - 1];
            for (int i = 0; i < c.Length; i++)
            {
                c[i] = (char)resData[i + 1];
            }

            // The encrypt type is worked out arithmetically: the _2Byte_Encrypt bit is shifted
            // right by one and one is added. So the enum values must match that result.
            cData.captureEncryptType = (CAPTURE_ENCRYPT_TYPE)(((resData[0] & (byte)ATTRIBUTE_BYTE_Types._2Byte_Encrypt) >> 1) + 1);

            IDTTransactionData.setTransactionAttributes(resData[0], ref cData, 0x0);

            // Tracks are split out only when the data after the attribute byte starts with '%'.
            // Otherwise all tracks stay null, and deliverSwipe reports a decode error.
            if (resData[1] == '%')
            {
                string s = new string(c);
                // Each track ends at '?', which Split drops and the code adds back. For example,
                // "%B1^X?;1=45?" splits into "%B1^X", ";1=45" and "", giving two tracks; the empty
                // third piece fails the Length > 1 test.
                string[] track = s.Split('?');

                // The card type is AAMVA unless the third track itself starts with '%', in which
                // case it becomes Euro.
                cData.msr_cardType = CAPTURE_ENCODE_TYPE.AAMVA;
                if (track.Count() > 0 &&
                    track[0].Length > 1)
                {
                    cData.msr_track1 = track[0] + "?";
                    cData.msr_track1Length = cData.msr_track1.Length;
                }

                if (track.Count() > 1 &&
                    track[1].Length > 1)
                {
                    cData.msr_track2 = track[1] + "?";
                    cData.msr_track2Length = cData.msr_track2.Length;
                }

                if (track.Count() > 2 &&
                    track[2].Length > 1)
                {
                    cData.msr_track3 = track[2] + "?";
                    cData.msr_track3Length = cData.msr_track3.Length;

                    if (cData.msr_track3.StartsWith("%"))
                    {
                        cData.msr_cardType = CAPTURE_ENCODE_TYPE.Euro;
                    }
                }
            }
        }

        /// <summary>
        /// An enhanced encrypted MSR frame led by its card encode type as attribute byte (built by
        /// Common.parserEnhancedEncryptionMSRFormat) has the UniPay encrypted layout.
        /// </summary>
        internal void parserEnhancedMSRFormat(IDTTransactionData cData, byte[] attributedData)
        {
            parserUniPayEncryptionMSRFormat(cData, attributedData);
        }

        #endregion

        #region process received data
        /// <summary>
        /// Hands data the reader sent on to the parsers: a notification; an IDG frame, whose payload
        /// is a swipe while one is armed on the link and EMV tags otherwise; an NGA result body
        /// (06 RespCode(2) Attribution TLV) or NAK; an NGA swipe frame (02 LenL LenH …), plaintext or,
        /// with the encode type's 0x80 bit, enhanced encrypted. The result reaches the swipe
        /// callbacks of the link or the application's callback.
        /// </summary>
        public void processReceivedData(IDT_DEVICE_Types type, byte[] data, IDTechComm comm)
        {
            // Buffers of zero or one byte are dropped without any callback.
            if (data == null || data.Length <= 1)
            {
                return;
            }
            // The link's IP routes the status reset and callbacks; it is an empty string when
            // there is no link.
            string ip = comm == null ? "" : comm.IP;
            // A recognized notification is consumed here and is never parsed as card data.
            if (processNotification(data, ip))
            {
                return;
            }

            IDTTransactionData cData = new IDTTransactionData();
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            byte[] tlv = null;
            bool swipe = false;

            // A whole NGA frame that carries a reply body or an IDG frame is read through its
            // body; a swipe frame is read whole.
            if (data[0] == 0x02 && data.Length >= 6 && data[data.Length - 1] == 0x03 && data[1] + (data[2] << 8) == data.Length - 6 &&
                (data[3] == 0x06 || data[3] == 0x15 || data[3] == 0x56))
            {
                // Unwraps an NGA frame: the little-endian length in bytes 1 and 2 must equal the
                // total length minus 6, and the last byte must be 0x03. The body keeps bytes from
                // offset 3 and drops the two bytes before the final 0x03. A 9-byte frame, for
                // example, keeps bytes 3 to 5.
                data = Common.SubArray(data, 3, data.Length - 6);
                if (data.Length <= 1)
                {
                    return;
                }
            }

            // IDG frames start with 0x56 and need at least 14 bytes. Byte 9 and the status byte
            // feed the error lookup.
            if (data[0] == 0x56 && data.Length >= 14)
            {
                // When byte 8 is 0x33 or 0x34 the header is one byte longer, so the status byte
                // moves from 11 to 12 and the payload from 14 to 15.
                int adj = (data[8] == 0x33 || data[8] == 0x34) ? 1 : 0;
                byte[] payload = data.Length > 14 + adj ? Common.SubArray(data, 14 + adj, data.Length - 14 - adj) : new byte[0];
                // A non-zero status gives an error code and no payload is parsed. tlv stays null,
                // so TransactionFailed is reported.
                if (data[11 + adj] != 0x00)
                {
                    rc = Common.getIDGError(data[9], data[11 + adj]);
                }
                else if (comm != null && comm.cardSwiped && payload.Length > 1)
                {
                    // A payload counts as a swipe only while the link has a swipe armed. Otherwise
                    // it is read as contactless or TLV data.
                    swipe = true;
                    // The _128_IPAD_MASK bit of the attribute byte selects the encrypted layout
                    // over the plaintext one.
                    if ((payload[0] & (byte)ATTRIBUTE_BYTE_Types._128_IPAD_MASK) == (byte)ATTRIBUTE_BYTE_Types._128_IPAD_MASK)
                    {
                        parserUniPayEncryptionMSRFormat(cData, payload);
                    }
                    else
                    {
                        parserUniPayPlaintextMSRFormat(cData, payload);
                    }
                }
                else if (type == IDT_DEVICE_Types.IDT_DEVICE_VENDIII || type == IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III)
                {
                    // A contactless result: track 1, track 2 and the clearing record, each behind
                    // a length byte, then the TLV.
                    cData.isCTLS = (int)CONTACTLESS_Types.Contactless_Only;
                    // Each string is read behind its own length byte. A zero length leaves that
                    // entry null.
                    string[] tracks = new string[3];
                    int pos = 0;
                    // The loop stops before any length byte that would run past the payload. For
                    // example, 03 'a' 'b' 'c' 00 02 'x' 'y' gives "abc", null and "xy", and the
                    // TLV begins at index 8.
                    for (int i = 0; i < tracks.Length && pos < payload.Length && pos + 1 + payload[pos] <= payload.Length; i++)
                    {
                        int len = payload[pos++];
                        tracks[i] = len > 0 ? Common.byteToString(payload, pos, len) : null;
                        pos += len;
                    }
                    // Only the first two strings are kept. The third only moves pos past it.
                    cData.msr_track1 = tracks[0];
                    cData.msr_track2 = tracks[1];
                    tlv = Common.SubArray(payload, pos, payload.Length - pos);
                    // Tracks read while the current device waits for a swipe answer that swipe.
                    IDTechComm current = IDTechComm.currentComm("");
                    // Only a KIOSK_III with a swipe armed on the current device, and at least one
                    // track read, delivers the tracks as a swipe. It keeps the payload as raw
                    // data, and its TLV is discarded.
                    if (type == IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III && current != null && current.cardSwiped && (tracks[0] != null || tracks[1] != null))
                    {
                        cData.msr_rawData = payload;
                        cData.Event = EVENT_TRANSACTION_DATA_Types.EVENT_TRANSACTION_DATA_CARD_DATA;
                        deliverSwipe(cData, current);
                        return;
                    }
                }
                else
                {
                    // For other devices the whole payload is TLV.
                    tlv = payload;
                }
            }
            else if (data[0] == 0x06 || data[0] == 0x15)
            {
                // A NAK, or an ACK too short to hold an attribute byte, has no body. Its code
                // comes from bytes 1 and 2 when they are present, and is RETURN_CODE_FAILED
                // otherwise.
                if (data[0] == 0x15 || data.Length < 4)
                {
                    rc = data.Length >= 3 ? (RETURN_CODE)((data[1] << 8) + data[2]) : RETURN_CODE.RETURN_CODE_FAILED;
                }
                else
                {
                    // The code is big-endian: bytes 0x01 0x23 give 0x0123. The TLV starts after
                    // the attribute byte at index 3.
                    rc = (RETURN_CODE)((data[1] << 8) + data[2]);
                    attributeByte = data[3];
                    tlv = Common.SubArray(data, 4, data.Length - 4);
                }
            }
            else if (data[0] == 0x02 && data.Length >= 6)
            {
                // Swipe frames were not unwrapped above, so byte 3 here is the frame's encode
                // type, and its 0x80 bit selects the enhanced encrypted parser.
                swipe = true;
                if ((data[3] & 0x80) == 0x80)
                {
                    Common.parserEnhancedEncryptionMSRFormat(cData, data, false);
                }
                else
                {
                    parserPlaintextNGAMSRFormat(cData, data);
                }
            }
            else
            {
                // Any other leading byte is ignored, with no callback.
                return;
            }

            if (swipe)
            {
                // Every swipe ends here, whether its parse succeeded or not.
                deliverSwipe(cData, comm);
                return;
            }

            // The result of a start or activate (not of an authenticate or complete) goes on to
            // authentication by itself when the application asked for that.
            bool authenticate = IDT_Device._autoAuthenticate && comm != null && comm.startResultAwaited && rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            // authenticate is fixed before processFastEMV runs, but an early return from that call
            // skips the authentication below.
            if (tlv != null)
            {
                // The TLV is parsed into cData, and the result code follows rc alone: success
                // gives SuccessfulICC, anything else Failed.
                Common.processTLVStream(tlv, ref cData, true);
                cData.Event = EVENT_TRANSACTION_DATA_Types.EVENT_TRANSACTION_DATA_EMV_DATA;
                cData.emv_resultCode = rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS ? EMV_RESULT_CODE.SuccessfulICC : EMV_RESULT_CODE.Failed;
                // processFastEMV returns true only after it has armed a fallback swipe. In that
                // case no callback is sent and the link's flags stay as they are until the swipe
                // arrives.
                if (comm != null && processFastEMV(ref cData, comm))
                {
                    return;
                }
                IDT_Device.sendCallback(DeviceState.TransactionData, null, cData, null, rc, ip);
                // The card of a VP8800's contact transaction may still be inserted: its removal is
                // listened for (until device_controlLED masks the flag off).
                if (!authenticate && cData.isCTLS == (int)CONTACTLESS_Types.Contact_Only &&
                    (type == IDT_DEVICE_Types.IDT_DEVICE_VP8800rkis || type == IDT_DEVICE_Types.IDT_DEVICE_VP8800rkiew))
                {
                    // _ledStatus is set before the listener starts, and device_controlLED later
                    // masks it off.
                    IDT_Device._ledStatus = 1;
                    System.ComponentModel.BackgroundWorker listener = new System.ComponentModel.BackgroundWorker();
                    listener.DoWork += _listenForCardRemoval;
                    listener.RunWorkerAsync();
                }
            }
            else
            {
                IDT_Device.sendCallback(DeviceState.TransactionFailed, data, null, null, rc, ip);
            }
            // The link's EMV flags are cleared only after the callback has been sent, whether it
            // reported success or failure.
            if (comm != null)
            {
                comm.emvEvent = false;
                comm.processingEMV = false;
                comm.startResultAwaited = false;
            }
            // Authentication runs on a BackgroundWorker, so it starts after the link's flags above
            // have been cleared. A result without TLV never triggers it.
            if (authenticate && tlv != null)
            {
                System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
                worker.DoWork += _threadAuthenticate;
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// A swipe awaited by a fast EMV fallback is merged there; any other reaches the link's
        /// swipe callback (those of the current device when the link has none, as when a second
        /// reader reads for it), or the decode-error callback when no track could be read.
        /// </summary>
        void deliverSwipe(IDTTransactionData cData, IDTechComm comm)
        {
            // A swipe without a link is dropped.
            if (comm == null)
            {
                return;
            }
            // The armed flag is cleared first, so later IDG payloads on this link are read as EMV
            // data again.
            comm.cardSwiped = false;
            // When the link has neither callback, delivery moves to the current device's link,
            // whose armed flag is cleared too.
            if (comm.msrCallback == null && comm.msrDecodeErrorCallback == null && IDTechComm.currentComm("") != null)
            {
                comm = IDTechComm.currentComm("");
                comm.cardSwiped = false;
            }
            comm.c_cancelWaitForAdditionalData();
            // A fallback swipe does not reach the MSR callbacks. It goes to processFastEMV, and
            // because _swipeCaptured is set, that call merges it with the earlier tags.
            if (_captureSwipe)
            {
                _captureSwipe = false;
                _swipeCaptured = true;
                processFastEMV(ref cData, comm);
                return;
            }
            // All six track fields null means nothing was read. With no decode-error callback, the
            // swipe is dropped without notice.
            if (cData.msr_track1 == null && cData.msr_track2 == null && cData.msr_track3 == null &&
                cData.msr_encTrack1 == null && cData.msr_encTrack2 == null && cData.msr_encTrack3 == null)
            {
                if (comm.msrDecodeErrorCallback != null)
                {
                    comm.msrDecodeErrorCallback(RETURN_CODE.PARSE_ERROR, cData);
                }
                return;
            }
            // Without an MSR callback the swipe is sent to the application as successful
            // TransactionData.
            if (comm.msrCallback != null)
            {
                comm.msrCallback(cData);
            }
            else
            {
                IDT_Device.sendCallback(DeviceState.TransactionData, null, cData, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS, comm.IP);
            }
        }

        #endregion

        #region process notification
        /// <summary>
        /// Common.checkNotification decides whether the buffer is a notification. Swipe, insert and
        /// card-removed notifications reset status for ip and are sent with an empty IP. Every
        /// other recognized kind returns true with no callback, so it is swallowed.
        /// </summary>
        bool processNotification(byte[] respI, string ip)
        {
            EVENT_NOTIFICATION_Types ev = EVENT_NOTIFICATION_Types.empty;
            bool found = Common.checkNotification(respI, ref ev);

            if (found)
            {
                IDTTransactionData data = new IDTTransactionData();
                data.Notification = ev;

                switch (ev)
                {
                    case EVENT_NOTIFICATION_Types.Event_Notification_Swipe_Card:
                    case EVENT_NOTIFICATION_Types.Event_Notification_Insert_Card:
                    case EVENT_NOTIFICATION_Types.Event_Notification_Card_Removed:
                        {
                            IDT_Device.resetSDKStatus(ip);
                            IDT_Device.sendCallback(DeviceState.CALLBACK_INFO_NOTIFICATION_120, null, data, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS, "");
                        }
                        break;
                    default:
                        break;
                }
            }

            return found;
        }
        #endregion

        #region authenticate + complete
        /// <summary>
        /// Runs on a worker thread: status is reset before authentication, so the controller does
        /// not see the finished start as still busy.
        /// </summary>
        void threadAuthenticate()
        {
            IDT_Device.resetSDKStatus("");
            IDT_Device.sharedController.emv_authenticateTransaction(null);
        }

        /// <summary>
        /// BackgroundWorker adapter that runs threadComplete.
        /// </summary>
        void _threadComplete(Object sender,
                                    System.ComponentModel.DoWorkEventArgs e)
        {
            threadComplete();
        }

        /// <summary>
        /// Resets status and completes the transaction, passing true with the other arguments null.
        /// </summary>
        void threadComplete()
        {
            IDT_Device.resetSDKStatus("");
            IDT_Device.sharedController.emv_completeTransaction(true, null, null, null, null);
        }

        /// <summary>
        /// BackgroundWorker adapter that runs threadAuthenticate.
        /// </summary>
        void _threadAuthenticate(Object sender,
                                        System.ComponentModel.DoWorkEventArgs e)
        {
            threadAuthenticate();
        }

        /// <summary>
        /// Runs on a worker so that waiting for card removal does not hold up processReceivedData.
        /// </summary>
        void _listenForCardRemoval(Object sender,
                                        System.ComponentModel.DoWorkEventArgs e)
        {
            IDT_Device.sharedController.device_listenForCardRemoval();
        }

        /// <summary>
        /// Waits 3 s, then tries to start a 60-second swipe up to 30 times, 500 ms apart, which is
        /// about 18 s of pauses at most. _captureSwipe is armed only if a try succeeds.
        /// </summary>
        void _swipe()
        {
            Common.pause(3000);
            int count = 0;
            RETURN_CODE rc = RETURN_CODE.SDK_BUSY_1005;
            for (; count < 30 && rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS; count++)
            {
                rc = IDT_Device.SharedController.msr_startMSRSwipe(60, "");
                if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    Common.pause(500);
                }
            }

            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                _captureSwipe = true;
            }
        }

        /// <summary>
        /// Returns true only after it has armed a fallback swipe following a manual-capture
        /// request. Otherwise it returns false, having perhaps set cData.fastEMV, or sent the
        /// merged result itself when a captured swipe is being finished. Without fast EMV on the
        /// link it returns false at once.
        /// </summary>
        bool processFastEMV(ref IDTTransactionData cData, IDTechComm comm)
        {
            RETURN_CODE ret;
            if (cData != null &&
                cData.emv_resultCode == EMV_RESULT_CODE.RequestForManualCapture)
            {
                // Starts a fresh tag set, to be filled by the retries below.
                _cardTLV = new IDTTransactionData();
                IDT_Device.resetSDKStatus(comm.IP);

                //inject processor action response
                if(comm.getDeviceProtocol() == DEVICE_PROTOCOL_Types.IDTECH_MASTERPROTOCOL_UNENCRYPTED)
                {
                    // A fixed frame goes through the link's own EMV parser. The unencrypted master
                    // protocol gets the same frame with a leading prefix.
                    comm.parserEMVCallback(Common.getByteArray("00000000000002150049720110000300000200454e030081131c02000000af1903"));
                }
                else
                {
                    comm.parserEMVCallback(Common.getByteArray("02150049720110000300000200454e030081131c02000000af1903"));
                }

                //check for offline tag values
                ret = RETURN_CODE.SDK_BUSY_1005;
                // Up to 30 reads, 1 s apart. A count of 30 means every read failed, and the
                // removal wait and swipe are skipped.
                int count = 0;
                for (; count < 30 && ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS; count++)
                {
                    ret = IDT_Device.SharedController.emv_retrieveTransactionResult(Common.getByteArray("4F50575A5F205F245F2A5F305F3482848A959A9B9C9F029F039F069F079F099F0D9F0E9F0F9F109F129F1A9F1E9F219F269F279F339F349F359F369F379F399F409F419F539F7CDFEE12DFEE25DFEE26DFEF57DFEF5BDFEF5D"), ref _cardTLV);
                    if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        Common.pause(1000);
                    }
                }

                // In the loops below, 1 means the card is still seen and 0 means it has been
                // removed.
                byte cardRemoved = 1;

                if (count < 30)
                {
                    //check if card is removed
                    cardRemoved = 1;
                    count = 0;
                    ret = RETURN_CODE.SDK_BUSY_1005;

                    //for kioski3 POLLING mode only
                    if (IDT_Device._deviceType == IDT_DEVICE_Types.IDT_DEVICE_KIOSK_IV_TEE)
                    {
                        //let it check card status via break info
                        IDT_Device._cardRemoved = false;
                        // For KIOSK_IV_TEE, removal comes from IDT_Device._cardRemoved, polled
                        // every 500 ms up to 30 times. Setting cardRemoved to 0 skips the status
                        // polling below. If the flag never becomes true, count reaches 30 and no
                        // swipe is armed.
                        cardRemoved = 0;
                        while (count < 30 && !IDT_Device._cardRemoved)
                        {
                            count++;
                            Common.pause(500);
                        }
                    }

                    // Polls the ICC reader status until a read succeeds and reports zero. A failed
                    // read retries after 500 ms. A successful read that still reports a card loops
                    // again at once, without a pause.
                    while (count < 30 &&
                            ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS &&
                            cardRemoved == 1)
                    {
                        ret = IDT_Device.SharedController.icc_getICCReaderStatus(ref cardRemoved);
                        if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                        {
                            cardRemoved = 1;
                            Common.pause(500);
                        }
                        else if (cardRemoved > 0)
                        {
                            ret = RETURN_CODE.SDK_BUSY_1005;
                            cardRemoved = 1;
                        }
                        count++;
                    }
                }
                

                // Only a removal seen within the attempt limit leads on: cancel, wait 2 s, then
                // start a 60-second swipe, trying a second time if the first fails.
                if (count < 30 && //no error happened
                    cardRemoved == 0) //card is removed
                {
                    Common.pause(200);
                    //cancel transaction
                    ret = IDT_Device.SharedController.device_cancelTransaction();
                    Common.pause(2000);
                    //capture swipe event
                    ret = IDT_Device.SharedController.msr_startMSRSwipe(60, "");
                    if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                    {
                        // isFastEMV on the link lets the later swipe's call get past the isEMV
                        // check below.
                        comm.isFastEMV = true;
                        _captureSwipe = true;
                        return true;
                    }
                    else
                    {
                        ret = IDT_Device.SharedController.msr_startMSRSwipe(60, "");
                        if (ret == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                        {
                            comm.isFastEMV = true;
                            _captureSwipe = true;
                            return true;
                        }
                    }
                }
            }

            // For a SecureKey Augusta using SecureMag, the profile link's fast EMV flag also
            // counts.
            IDTechComm profileComm = null;
            if (IDT_Device.getDeviceType() == IDT_DEVICE_Types.IDT_DEVICE_SECUREKEY_AUGUSTA &&
                comm.useSecureMag)
            {
                profileComm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType(), "");
            }

            bool isEMV = comm.isFastEMV;
            if (profileComm != null)
            {
                isEMV = isEMV || profileComm.isFastEMV;
            }
            
            // Ordinary results on links without fast EMV leave here unchanged.
            if (!isEMV) return false;

            // Fast EMV swipe data without an ICC present is returned as FinalFormat, with fastEMV
            // set from makeCommand of the raw bytes, and no tag merge takes place.
            if (cData != null &&
                cData.iccPresent != (int)ICC_Present_Types.ICC_Present &&
                cData.msr_rawData != null &&
                cData.msr_rawData.Length > 0)
            {
                cData.emv_resultCode = EMV_RESULT_CODE.FinalFormat;
                byte[] cmd = Common.makeCommand(cData.msr_rawData);
                cData.fastEMV = Common.getHexStringFromBytes(cmd);
                return false;
            }

            // Unless a captured swipe is being finished, tags are read again after 750 ms, with
            // one more try after another 750 ms. When cData has no raw MSR data, the request list
            // also includes DFEE23.
            ret = RETURN_CODE.INVALID_FORMAT_6;
            if (!_swipeCaptured)
            {
                _cardTLV = new IDTTransactionData();

                Common.pause(750);
                if (cData != null && 
                    cData.msr_rawData != null &&
                    cData.msr_rawData.Length > 0)
                {
                    ret = IDT_Device.SharedController.emv_retrieveTransactionResult(Common.getByteArray("4F50575A5F205F245F2A5F305F3482848A959A9B9C9F029F039F069F079F099F0D9F0E9F0F9F109F129F1A9F1E9F219F269F279F339F349F359F369F379F399F409F419F539F7CDFEE12DFEE25DFEE26DFEF57DFEF5BDFEF5D"), ref _cardTLV);
                }
                else
                {
                    ret = IDT_Device.SharedController.emv_retrieveTransactionResult(Common.getByteArray("4F50575A5F205F245F2A5F305F3482848A959A9B9C9F029F039F069F079F099F0D9F0E9F0F9F109F129F1A9F1E9F219F269F279F339F349F359F369F379F399F409F419F539F7CDFEE12DFEE25DFEE26DFEF57DFEF5BDFEF5DDFEE23"), ref _cardTLV);
                }

                if (ret != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    Common.pause(750);
                    if (cData != null &&
                        cData.msr_rawData != null &&
                        cData.msr_rawData.Length > 0)
                    {
                        ret = IDT_Device.SharedController.emv_retrieveTransactionResult(Common.getByteArray("4F50575A5F205F245F2A5F305F3482848A959A9B9C9F029F039F069F079F099F0D9F0E9F0F9F109F129F1A9F1E9F219F269F279F339F349F359F369F379F399F409F419F539F7CDFEE12DFEE25DFEE26DFEF57DFEF5BDFEF5D"), ref _cardTLV);
                    }
                    else
                    {
                        ret = IDT_Device.SharedController.emv_retrieveTransactionResult(Common.getByteArray("4F50575A5F205F245F2A5F305F3482848A959A9B9C9F029F039F069F079F099F0D9F0E9F0F9F109F129F1A9F1E9F219F269F279F339F349F359F369F379F399F409F419F539F7CDFEE12DFEE25DFEE26DFEF57DFEF5BDFEF5DDFEE23"), ref _cardTLV);
                    }
                }
            }

            // Hex tag strings map to hex value strings. Values from cData replace retrieved values
            // with the same key, and encrypted values replace unencrypted ones.
            Dictionary<string, string> unencryptTags = new Dictionary<string, string>();
            Dictionary<string, string> maskedTags = new Dictionary<string, string>();
            Dictionary<string, string> encryptedTags = new Dictionary<string, string>();
            
            Dictionary<string, string> managedUnencryptTags = new Dictionary<string, string>();

            if (_cardTLV != null)
            {
                // Old tag names are updated to new ones before parsing, so the same tag from both
                // sources ends up under one key.
                if (_cardTLV.emv_unencryptedTags != null && _cardTLV.emv_unencryptedTags.Length > 0)
                {
                    Common.updateTags_Old_To_New(ref _cardTLV.emv_unencryptedTags);
                    unencryptTags = Common.processTLVUnencrypted(_cardTLV.emv_unencryptedTags, false);
                }

                if (_cardTLV.emv_maskedTags != null && _cardTLV.emv_maskedTags.Length > 0)
                {
                    Common.updateTags_Old_To_New(ref _cardTLV.emv_maskedTags);
                    maskedTags = Common.processTLVUnencrypted(_cardTLV.emv_maskedTags, false);
                }

                if (_cardTLV.emv_encryptedTags != null && _cardTLV.emv_encryptedTags.Length > 0)
                {
                    Common.updateTags_Old_To_New(ref _cardTLV.emv_encryptedTags);
                    encryptedTags = Common.processTLVUnencrypted(_cardTLV.emv_encryptedTags, false);
                }

                // Remove then Add replaces the value, because Add would throw on a key that is
                // already present.
                if (cData.emv_unencryptedTags != null && cData.emv_unencryptedTags.Length > 0)
                {
                    Common.updateTags_Old_To_New(ref cData.emv_unencryptedTags);
                    foreach (var pair in Common.processTLVUnencrypted(cData.emv_unencryptedTags, false))
                    {
                        if (unencryptTags.ContainsKey(pair.Key))
                        {
                            unencryptTags.Remove(pair.Key);
                        }

                        unencryptTags.Add(pair.Key, pair.Value);
                    }
                }

                if (cData.emv_maskedTags != null && cData.emv_maskedTags.Length > 0)
                {
                    Common.updateTags_Old_To_New(ref cData.emv_maskedTags);
                    foreach (var pair in Common.processTLVUnencrypted(cData.emv_maskedTags, false))
                    {
                        if (maskedTags.ContainsKey(pair.Key))
                        {
                            maskedTags.Remove(pair.Key);
                        }

                        maskedTags.Add(pair.Key, pair.Value);
                    }
                }

                if (cData.emv_encryptedTags != null && cData.emv_encryptedTags.Length > 0)
                {
                    Common.updateTags_Old_To_New(ref cData.emv_encryptedTags);
                    foreach (var pair in Common.processTLVUnencrypted(cData.emv_encryptedTags, false))
                    {
                        if (encryptedTags.ContainsKey(pair.Key))
                        {
                            encryptedTags.Remove(pair.Key);
                        }

                        encryptedTags.Add(pair.Key, pair.Value);
                    }
                }

                // Encrypted values take the place of unencrypted ones, so each tag appears only
                // once in the output.
                foreach (var pair in encryptedTags)
                {
                    if (unencryptTags.ContainsKey(pair.Key))
                    {
                        unencryptTags.Remove(pair.Key);
                    }
                    unencryptTags.Add(pair.Key, pair.Value);
                }


                // Tags with empty values are left out. For example, "9F02" => "" is dropped.
                foreach (var pair in unencryptTags)
                {
                    if (pair.Value != null && pair.Value.Length > 0)
                    {
                        managedUnencryptTags.Add(pair.Key, pair.Value);
                    }
                }

                // The masked values of 57 and 5A are copied as DFEF5D and DFEF5B, but only when
                // those keys are missing.
                if (maskedTags.ContainsKey("57") &&
                    maskedTags["57"] != null &&
                    maskedTags["57"].Length > 0 &&
                    !managedUnencryptTags.ContainsKey("DFEF5D"))
                {
                    managedUnencryptTags.Add("DFEF5D", maskedTags["57"]);
                }

                if (maskedTags.ContainsKey("5A") &&
                    maskedTags["5A"] != null &&
                    maskedTags["5A"].Length > 0 &&
                    !managedUnencryptTags.ContainsKey("DFEF5B"))
                {
                    managedUnencryptTags.Add("DFEF5B", maskedTags["5A"]);
                }

                // Raw MSR data marks the result as a swipe capture. DFEE23 is added only if no
                // source supplied it already.
                if (cData.msr_rawData != null &&
                    cData.msr_rawData.Length > 0)
                {
                    if (!managedUnencryptTags.ContainsKey("DFEE23"))
                    {
                        //make TLV format
                        if ((cData.msr_rawData[0] & (byte)ATTRIBUTE_BYTE_Types._128_IPAD_MASK) ==
                                        (byte)ATTRIBUTE_BYTE_Types._128_IPAD_MASK ||
                            (cData.msr_rawData[0] & (byte)(ATTRIBUTE_BYTE_Types._128_IPAD_MASK | ATTRIBUTE_BYTE_Types._16_Session)) ==
                                        (byte)(ATTRIBUTE_BYTE_Types._128_IPAD_MASK | ATTRIBUTE_BYTE_Types._16_Session) ||
                            (cData.msr_rawData[0] & (byte)(ATTRIBUTE_BYTE_Types._128_IPAD_MASK | ATTRIBUTE_BYTE_Types._64_Key)) ==
                                        (byte)(ATTRIBUTE_BYTE_Types._128_IPAD_MASK | ATTRIBUTE_BYTE_Types._64_Key))
                        {
                            // Every clause of the test needs the _128_IPAD_MASK bit, so that bit
                            // alone decides between wrapping the raw data with makeCommand and
                            // writing it as hex.
                            managedUnencryptTags.Add("DFEE23", Common.getHexStringFromBytes(Common.makeCommand(cData.msr_rawData)));
                        }
                        else
                        {
                            managedUnencryptTags.Add("DFEE23", Common.getHexStringFromBytes(cData.msr_rawData));
                        }
                    }

                    cData.emv_resultCode = EMV_RESULT_CODE.SuccessfulWithSwipeCapture;
                }

                // sb builds the leading TLV hex: DFEE25, DFEE26 and DFEE12 first, then 9F39 for a
                // captured swipe, then every other tag encoded together.
                StringBuilder sb = new StringBuilder();
                if (managedUnencryptTags.ContainsKey("DFEE25") && !_swipeCaptured &&
                    cData != null &&
                    cData.emv_resultCode != EMV_RESULT_CODE.SuccessfulICC)
                {
                    // The length byte is the hex length divided by 2; for example "0102" gives
                    // "DFEE25020102". The byte cast keeps only the low byte, so a 300-byte value
                    // would be written with length 0x2C.
                    sb.Append("DFEE25");
                    sb.Append(Common.getHexStringFromBytes(new byte[] { (byte)(managedUnencryptTags["DFEE25"].Length / 2) }));
                    sb.Append(managedUnencryptTags["DFEE25"]);
                    managedUnencryptTags.Remove("DFEE25");
                }

                // DFEE25 is always removed here so that encodeTags cannot write it a second time.
                if (managedUnencryptTags.ContainsKey("DFEE25"))
                {
                    managedUnencryptTags.Remove("DFEE25");
                }

                // A fixed DFEE25 entry is written for a captured swipe, and a different one below
                // for SuccessfulICC.
                if (_swipeCaptured)
                {
                    sb.Append("DFEE25025005");
                }

                if (cData != null &&
                    cData.emv_resultCode == EMV_RESULT_CODE.SuccessfulICC)
                {
                    sb.Append("DFEE25020001");
                }

                if (managedUnencryptTags.ContainsKey("DFEE26"))
                {
                    sb.Append("DFEE26");
                    sb.Append(Common.getHexStringFromBytes(new byte[] { (byte)(managedUnencryptTags["DFEE26"].Length / 2) }));
                    sb.Append(managedUnencryptTags["DFEE26"]);
                    managedUnencryptTags.Remove("DFEE26");
                }

                if (managedUnencryptTags.ContainsKey("DFEE12"))
                {
                    sb.Append("DFEE12");
                    sb.Append(Common.getHexStringFromBytes(new byte[] { (byte)(managedUnencryptTags["DFEE12"].Length / 2) }));
                    sb.Append(managedUnencryptTags["DFEE12"]);
                    managedUnencryptTags.Remove("DFEE12");
                }

                // First GenAC values replace only keys already in the set. Other tags in it are
                // ignored.
                if (firstGenACTags != null && firstGenACTags.Length > 0)
                {
                    Common.updateTags_Old_To_New(ref firstGenACTags);
                    foreach (var pair in Common.processTLVUnencrypted(firstGenACTags, false))
                    {
                        if (managedUnencryptTags.ContainsKey(pair.Key))
                        {
                            managedUnencryptTags.Remove(pair.Key);
                            managedUnencryptTags.Add(pair.Key, pair.Value);
                        }
                    }
                }


                // Finishing a captured swipe: 9F39 is replaced by a fixed value, the flag is
                // cleared, and the result is sent as CALLBACK_STATUS_IPAD_003 before status is
                // reset.
                if (_swipeCaptured)
                {
                    if (managedUnencryptTags.ContainsKey("9F39"))
                    {
                        managedUnencryptTags.Remove("9F39");
                    }
                    sb.Append("9F390180");
                    _swipeCaptured = false;

                    sb.Append(Common.getHexStringFromBytes(Common.encodeTags(managedUnencryptTags)));

                    cData.Event = EVENT_TRANSACTION_DATA_Types.EVENT_TRANSACTION_DATA_EMV_DATA;
                    cData.fastEMV = sb.ToString().ToUpper();

                    IDT_Device.sendCallback(DeviceState.CALLBACK_STATUS_IPAD_003, null, cData, null, RETURN_CODE.RETURN_CODE_DO_SUCCESS, comm.IP);
                    IDT_Device.resetSDKStatus(comm.IP);
                    return false;
                }

                // On other paths only cData.fastEMV is set. processReceivedData then sends cData
                // as TransactionData, while deliverSwipe ignores the return value.
                sb.Append(Common.getHexStringFromBytes(Common.encodeTags(managedUnencryptTags)));
                cData.fastEMV = sb.ToString().ToUpper();
            }
            
            // False tells processReceivedData to go on and send its own callback.
            return false;
        }
        #endregion
    }
}
