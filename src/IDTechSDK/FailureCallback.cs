// Called when a swipe could not be decoded.
namespace IDTechSDK
{
    public delegate void FailureCallback(RETURN_CODE errorCode, IDTTransactionData cardData);
}
