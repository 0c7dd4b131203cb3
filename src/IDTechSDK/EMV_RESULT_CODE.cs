// Outcome of an EMV transaction as the parser reads it.
namespace IDTechSDK
{
    public enum EMV_RESULT_CODE
    {
        Unknown = 0,
        SuccessfulICC,
        SuccessfulWithSwipeCapture,
        RequestForManualCapture,
        FinalFormat,
        Failed,
    }
}
