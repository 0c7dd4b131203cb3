// Card and transaction data handed to the application: swiped tracks, EMV tags and the result of a transaction.
namespace IDTechSDK
{
    public class IDTTransactionData
    {
        public EVENT_TRANSACTION_DATA_Types Event;
        public EVENT_NOTIFICATION_Types Notification;
        public CAPTURE_CARD_TYPE captureCardType;
        public CAPTURE_ENCRYPT_TYPE captureEncryptType;
        public string device_RSN;
        public byte[] emv_unencryptedTags;
        public byte[] emv_maskedTags;
        public byte[] emv_encryptedTags;
        public EMV_RESULT_CODE emv_resultCode;
        public string fastEMV;
        public int iccPresent;
        public int isCTLS;
        public byte[] msr_KSN;
        public byte[] msr_sessionID;
        public byte[] msr_rawData;
        public byte[] msr_encTrack1;
        public byte[] msr_encTrack2;
        public byte[] msr_encTrack3;
        public byte[] msr_hashTrack1;
        public byte[] msr_hashTrack2;
        public byte[] msr_hashTrack3;
        public byte msr_captureEncodeStatus;
        public CAPTURE_ENCODE_TYPE msr_cardType;
        public string msr_track1;
        public string msr_track2;
        public string msr_track3;
        public int msr_track1Length;
        public int msr_track2Length;
        public int msr_track3Length;

        /// <summary>
        /// Reads the card encode type from the low bits of a swipe's attribute byte (0 ISO/ABA,
        /// 1 AAMVA, 3 other, 4 raw). The encrypt type is left as the caller set it.
        /// </summary>
        public static void setTransactionAttributes(byte attribute, ref IDTTransactionData data, byte mode)
        {
            if (data == null)
            {
                return;
            }

            switch (attribute & 0x07)
            {
                case 1:
                    data.msr_cardType = CAPTURE_ENCODE_TYPE.AAMVA;
                    break;
                case 3:
                    data.msr_cardType = CAPTURE_ENCODE_TYPE.Other;
                    break;
                case 4:
                    data.msr_cardType = CAPTURE_ENCODE_TYPE.Raw;
                    break;
                default:
                    data.msr_cardType = CAPTURE_ENCODE_TYPE.ISOABA;
                    break;
            }
        }
    }
}
