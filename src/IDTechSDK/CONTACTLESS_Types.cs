// Whether card data came from a contactless read.
namespace IDTechSDK
{
    public enum CONTACTLESS_Types
    {
        Contact_Only = 0,
        Contactless_Only = 1,
    }
}
