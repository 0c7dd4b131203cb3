// Settings of a remote key injection: the key-injection service's addresses, the kiosk and the token.
namespace IDTechSDK
{
    public class twsRecord
    {
        public string kioskLocation = "";
        public string kioskNumber = "";
        public string remoteKeyInjectionURL;
        public string remoteKeyInjectionDiscoveryURL;
        public string token;
        public string key;
        public string application;
        public string applicationProfile;
        public int connectionTimeout;
        public bool useToken;
        public bool useCSS;
    }
}
