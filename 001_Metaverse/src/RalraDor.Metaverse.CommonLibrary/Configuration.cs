/*
 * Holds the client's connection settings with built-in defaults and lets a JSON file override some
 * of them. TryLoadCustomConfig copies the current values into a private serializable mirror, lets
 * Json.NET overwrite whatever the file contains, then copies the five mirrored fields back.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace RalraDor.Metaverse.CommonLibrary
{
    
    public class Configuration
    {
        /// <summary>
        /// Only the fields declared here can come from the file; IsLocalPlayerSimulator and
        /// JSEngineLibrariesBasePath keep their in-code values.
        /// </summary>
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
        /// <summary>
        /// Path of the custom configuration file (JSON), beside the executable by default.
        /// </summary>
        public static string CustomConfigFilePath = Path.Combine(AppContext.BaseDirectory, "custom_config.json");
        /// <summary>
        /// Does nothing when the file is absent. Read errors or malformed JSON propagate to the
        /// caller, and the fields stay unchanged because they are assigned only after parsing.
        /// </summary>
        public void TryLoadCustomConfig()
        {
            if (!File.Exists(CustomConfigFilePath))
                return;
            // the fields the file leaves out keep their values
            CustomConfigSerializable customConfig = new CustomConfigSerializable { AsyncNetworkServerIP = AsyncNetworkServerIP, AsyncNetworkServerTcpPort = AsyncNetworkServerTcpPort,
                AsyncNetworkServerUdpPort = AsyncNetworkServerUdpPort, NtpServerHostname = NtpServerHostname, PresenceUrl = PresenceUrl };
            // PopulateObject overwrites only members present in the JSON. For example, a file
            // holding just {"AsyncNetworkServerTcpPort": 12000} changes the TCP port and leaves
            // the other four values as they were.
            JsonConvert.PopulateObject(File.ReadAllText(CustomConfigFilePath), customConfig);
            AsyncNetworkServerIP = customConfig.AsyncNetworkServerIP;
            AsyncNetworkServerTcpPort = customConfig.AsyncNetworkServerTcpPort;
            AsyncNetworkServerUdpPort = customConfig.AsyncNetworkServerUdpPort;
            NtpServerHostname = customConfig.NtpServerHostname;
            PresenceUrl = customConfig.PresenceUrl;
        }
    }
}
