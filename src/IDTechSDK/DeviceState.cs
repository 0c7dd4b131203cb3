// States reported to the application callback.
namespace IDTechSDK
{
    public enum DeviceState
    {
        /// <summary>
        /// Members are numbered from 0 in declaration order, so inserting one shifts the number of
        /// every later member for anything that stores these states as integers.
        /// </summary>
        TransactionData = 0,
        DataSent,
        EMVCallback,
        TransactionFailed,
        SwipeTimeout,
        FileTransfer,
        RKILog,
        Signature,
        CALLBACK_INFO_NOTIFICATION_120,
        CALLBACK_STATUS_IPAD_003,
        CARD_TRANSACTION_COMPLETE,
        DETECTION_STATE,
        DEVICE_CANCEL_SWIPE,
        EMVEvent,
        ERROR_STATE_CODE,
        SWIPING_CARD,
        TransactionCancelled,
    }
}
