// A certificate signing request read from the reader.
namespace IDTechSDK
{
    public class RequestCSR
    {
        public byte[] csr;
    }
}
