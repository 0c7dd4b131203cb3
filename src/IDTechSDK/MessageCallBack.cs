// The one callback an application registers on IDT_Device for results that happen later.
namespace IDTechSDK
{
    public delegate void MessageCallBack(IDT_DEVICE_Types type, DeviceState state, byte[] data, IDTTransactionData cardData, EMV_Callback emvCallback, RETURN_CODE transactionResultCode, string ip);
}
