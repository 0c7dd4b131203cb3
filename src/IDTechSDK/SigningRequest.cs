// A request to sign a certificate signing request.
namespace IDTechSDK
{
    public class SigningRequest
    {
        public string errorMessage;
    }
}
