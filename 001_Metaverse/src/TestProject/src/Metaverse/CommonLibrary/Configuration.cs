using System;

namespace RalraDor.Metaverse.CommonLibrary
{
    
    public class Configuration
    {
        [Serializable]
        private class CustomConfigSerializable
        {
            public string AsyncNetworkServerIP;
            public int AsyncNetworkServerTcpPort;
            public int AsyncNetworkServerUdpPort;
            public string NtpServerHostname;
            public string PresenceUrl;

        }
        public string AsyncNetworkServerIP = "203.0.113.10"; 
        public int AsyncNetworkServerTcpPort = 10346;
        public int AsyncNetworkServerUdpPort = 9051;
        public string NtpServerHostname = "ntp.server.example";
        public bool IsLocalPlayerSimulator = false;
        
        public string JSEngineLibrariesBasePath = string.Empty;
        public string PresenceUrl = "https://presence.example/";
        public void TryLoadCustomConfig()
        {
        }
    }
}
