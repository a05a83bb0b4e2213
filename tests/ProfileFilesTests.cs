/*
 * Checks two profile readers against the files shipped with the tests: Configuration, whose
 * TryLoadCustomConfig reads values from the file at the static CustomConfigFilePath, and UserInfo,
 * loaded from user data and user settings.
 */
using System.IO;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Network.CommonLibrary.Serializable;
using Xunit;

namespace RalraDor.Tests
{
    public class ProfileFilesTests
    {
        [Fact]
        public void ConfigurationReadsTheCustomFileOrKeepsItsDefaults()
        {
            var configuration = new Configuration();
            configuration.TryLoadCustomConfig();
            Assert.Equal("127.0.0.1", configuration.AsyncNetworkServerIP);
            Assert.Equal(10346, configuration.AsyncNetworkServerTcpPort);
            Assert.Equal(9051, configuration.AsyncNetworkServerUdpPort);

            // The path is static and shared by every Configuration, so it is restored in finally
            // even when an assertion fails.
            string shippedPath = Configuration.CustomConfigFilePath;
            Configuration.CustomConfigFilePath = Path.Combine(Path.GetTempPath(), "no_custom_config.json");
            try
            {
                // With no file at that path, loading leaves the values a fresh Configuration
                // starts with.
                var withoutFile = new Configuration();
                withoutFile.TryLoadCustomConfig();
                Assert.Equal(new Configuration().AsyncNetworkServerIP, withoutFile.AsyncNetworkServerIP);
            }
            finally
            {
                Configuration.CustomConfigFilePath = shippedPath;
            }
        }

        [Fact]
        public void UserInfoReadsTheProfile()
        {
            var userInfo = new UserInfo();
            userInfo.LoadUserData();
            userInfo.LoadUserSettings();
            Assert.Equal(1, userInfo.GetUserId());
            Assert.Equal("Player1", userInfo.GetNickName());
            Assert.Equal(1001UL, userInfo.GetOculusUserId());
        }
    }
}
