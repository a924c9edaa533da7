using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace SolneNix
{
    public class UserAuth
    {
        public string Username = null;
        public string Passphrase = null;
        public string Key = null;

        public static string GetConfigPath()
        {
            return Globals.GetConfigBaseDir() + Path.DirectorySeparatorChar + "user.auth";
        }

        public static string GetConfigPathEncrypted()
        {
            return Globals.GetConfigBaseDir() + Path.DirectorySeparatorChar + "user.ecauth";
        }

        // find auth file
        public static UserAuth GetConfig()
        {
            string configPath = UserAuth.GetConfigPath();
            string configPathEnc = UserAuth.GetConfigPathEncrypted();

            UserAuth userAuth = null;
            // The plain file is checked first, so when both files exist the encrypted one is never
            // read.
            if (File.Exists(configPath))
            {
                Logger.debug("User Auth path: " + configPath);
                userAuth = FromFile(configPath);

            }
            else if (File.Exists(configPathEnc))
            {
                Logger.debug("User Auth path: " + configPathEnc);
                try
                {
                    string jsonString = Crypto.DecryptStringFromBytes_Aes(
                        File.ReadAllBytes(configPathEnc),
                        Crypto.AuthKey,
                        Crypto.AuthIV);
                    userAuth = UserAuth.FromJsonString(jsonString);
                }
                catch (Exception)
                {
                    // Any failure in reading, decrypting or parsing ends up here as the same
                    // message, and the original exception is not kept.
                    throw new Exception("User Authenticationcould not be decrypted. Unable to continue.");
                }
            }
            else
            {
                throw new Exception("User Authentication file was not be found. Unable to continue.");
            }

            return userAuth;
        }

        public static UserAuth FromFile(string filePath)
        {
            string jsonString = File.ReadAllText(filePath, Encoding.UTF8);

            return UserAuth.FromJsonString(jsonString);
        }

        public static UserAuth FromJsonString(string configJsonString)
        {
            // Public fields are filled by matching JSON property names. Properties missing from
            // the JSON stay null, and the JSON literal null gives a null result.
            return JsonConvert.DeserializeObject<UserAuth>(configJsonString);
        }
    }
}
