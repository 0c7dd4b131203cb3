// PIN entry modes of an EMV transaction (the value goes on the wire).
namespace IDTechSDK
{
    public enum EMV_PIN_MODE
    {
        NOT_NEEDED = 0,
        OFFLINE_PLAINTEXT = 3,
        OFFLINE_PIN = 4,
        CANCEL = 5,
    }
}
