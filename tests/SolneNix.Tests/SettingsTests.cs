using System;
using System.IO;
using System.Text;
using Xunit;

namespace SolneNix.Tests
{
    // Job 1: the settings a start reads
    [Collection("SolneNix")]
    public class SettingsTests
    {
        private readonly TestEnvironment env;

        public SettingsTests(TestEnvironment env)
        {
            this.env = env;
            // This class needs the desktop flag on, unlike the job tests that share the
            // collection.
            Globals.IS_DESKTOP = true;
        }

        [Fact]
        public void SystemConfigIsWrittenEncryptedOnFirstStartAndReadBackOrReadPlain()
        {
            // Both files are removed so that the first GetConfig finds neither and writes the
            // encrypted one.
            File.Delete(SystemConfig.GetConfigPath());
            File.Delete(SystemConfig.GetConfigPathEncrypted());

            SystemConfig first = SystemConfig.GetConfig();
            // The written file must not hold the setting names as plain text.
            Assert.DoesNotContain("APIAddress", Encoding.UTF8.GetString(File.ReadAllBytes(SystemConfig.GetConfigPathEncrypted())));
            SystemConfig second = SystemConfig.GetConfig();
            Assert.Equal(first.APIAddress, second.APIAddress);
            Assert.Equal(first.SSHHost, second.SSHHost);
            Assert.Equal(SystemConfig.SSHAuthTypes.Keyfile, second.SSHAuthType);

            // Plain JSON at the encrypted path must throw rather than be read as plain settings.
            File.WriteAllBytes(SystemConfig.GetConfigPathEncrypted(), Encoding.UTF8.GetBytes("{ \"APIAddress\": \"not encrypted\" }"));
            Assert.Throws<Exception>(() => SystemConfig.GetConfig());

            // A plain file is read even while the encrypted file still exists. The encrypted one
            // is deleted afterwards so later tests do not meet it.
            env.WriteSettings("PLAIN");
            Assert.Equal(env.Url("/api/"), SystemConfig.GetConfig().APIAddress);
            File.Delete(SystemConfig.GetConfigPathEncrypted());
        }

        [Fact]
        public void UserConfigIsWrittenWithDefaultsWhenMissingOrReadFromTheConfigPathFile()
        {
            // A missing user config is written out with defaults: empty TerminalId, Baxi and
            // iPP350.
            File.Delete(Config.GetConfigPath());
            Config config = Config.GetConfig();
            Assert.True(File.Exists(Config.GetConfigPath()));
            Assert.Equal("", config.TerminalId);
            Assert.Equal(Config.TerminalAPIType.Baxi, config.TerminalApi);
            Assert.Equal("iPP350", config.TerminalModel);

            string other = Path.Combine(env.ConfigHome, "other_config.txt");
            File.WriteAllText(other, "{ \"TerminalId\": \"OTHER\", \"TerminalApi\": \"Verifone\" }");
            // config_path.txt lives in the working directory and is written here with a trailing
            // newline that must be tolerated. It is deleted in finally so other tests read the
            // default path.
            File.WriteAllText("config_path.txt", other + Environment.NewLine);
            try
            {
                // GetConfig is called twice, and both calls must follow the redirect.
                Assert.Equal("OTHER", Config.GetConfig().TerminalId);
                Assert.Equal(Config.TerminalAPIType.Verifone, Config.GetConfig().TerminalApi);
            }
            finally
            {
                File.Delete("config_path.txt");
            }
        }

        [Fact]
        public void UserAuthIsReadPlainOrEncryptedAndMissingIsAnError()
        {
            File.WriteAllText(UserAuth.GetConfigPath(), "{ \"Username\": \"plain\" }");
            Assert.Equal("plain", UserAuth.GetConfig().Username);

            File.Delete(UserAuth.GetConfigPath());
            // The file is encrypted with the same AuthKey and AuthIV that UserAuth reads with.
            File.WriteAllBytes(UserAuth.GetConfigPathEncrypted(), Crypto.EncryptStringToBytes_Aes("{ \"Username\": \"encrypted\", \"Key\": \"KEY\" }", Crypto.AuthKey, Crypto.AuthIV));
            UserAuth auth = UserAuth.GetConfig();
            Assert.Equal("encrypted", auth.Username);
            Assert.Equal("KEY", auth.Key);

            File.Delete(UserAuth.GetConfigPathEncrypted());
            // With neither the plain nor the encrypted file present, reading must throw.
            Assert.Throws<Exception>(() => UserAuth.GetConfig());
        }
    }
}
