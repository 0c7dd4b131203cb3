// Kind of data an IDTTransactionData carries.
namespace IDTechSDK
{
    public enum EVENT_TRANSACTION_DATA_Types
    {
        EVENT_TRANSACTION_DATA_CARD_DATA = 0,
        EVENT_TRANSACTION_DATA_EMV_DATA,
    }
}
