using System;
using Newtonsoft.Json;
using System.Linq;
using System.IO.Ports;
using SolneNix.VerifoneTerminalOperations;
using Baxi_Easy_Integration_Dotnet;

namespace SolneNix
{
    /// <summary>
    /// Loaded from a JSON file. Keys missing from the file keep the initial values below, so files
    /// written before a field existed still load.
    /// </summary>
    public class Config
    {
        public bool LocalLog;
        public string TerminalId { get; set; }
        public string Key { get; set; }
        public string Port0 { get; set; }
        public string Port1 { get; set; }
        public int ConfigVersion = 2;

        // in config version 1, all the ports were hardcoded to:
        // 19200;Parity.None;8;StopBits.One;...
        // in config version 2, these are editable.
        public int Port0BaudRate = 19200;
        public string Port0Parity = "None";
        public int Port0DataBits = 8;
        public string Port0StopBits = "One";
        public bool BaxiRetryConnectingIfFails = true;

        // Newtonsoft will not be able to convert enums without converting them explicitly
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public TerminalAPIType TerminalApi = TerminalAPIType.Baxi; // older config versions will have value Verifone and therefore use verifone terminal
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public BaxiConnectionTypes BaxiConnectionType = BaxiConnectionTypes.Socket;
        public int BaxiSocketPort = 6001;
        public int BaxiComPort = 1;
        public int BaxiComBaudRate = 9600;
        /// <summary>
        /// A file without this key leaves the model empty, while files created from DefaultConfig
        /// get "iPP350".
        /// </summary>
        public string TerminalModel = "";

        /// <summary>
        /// Enums are written by name, so a file produced from DefaultConfig's own enums ("Baxi",
        /// "Socket") parses into these. Keep member names identical in both classes.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum TerminalAPIType
        {
            Verifone,
            Baxi
        }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum BaxiConnectionTypes
        {
            Serial,
            Socket
        }

        // Controller uses config_path.txt to see where the config file can be found.
        // This shouldn't normally be used but is handy when testing and developing.
        //
        // USE THIS TO CHANGE TERMINAL CONFIG FILE:
        // > echo C:\path\to\config.txt > config_path.txt
        //
        // If the config_path.txt is not found, then config override has not been set
        // and we just return the default config path.
        public static bool UseConfigOverride()
        {
            // This relative path is resolved against the process's current working directory, not
            // the executable's folder.
            if (System.IO.File.Exists("config_path.txt"))
            {
                return true;
            }
            return false;
        }

        public static string GetConfigOverridePath()
        {
            return ConfigPathFromFile("config_path.txt");
        }

        public static string GetConfigPath()
        {
            if (UseConfigOverride())
            {
                return GetConfigOverridePath();
            }
            return Globals.GetConfigBaseDir() + System.IO.Path.DirectorySeparatorChar + "config.txt";
        }

        public static Config GetConfig()
        {
            return FromFile(GetConfigPath());
        }

        /// <summary>
        /// Returns the first line exactly as stored, or an empty string when the file is missing.
        /// An existing but empty file makes First() throw.
        /// </summary>
        public static string ConfigPathFromFile(string filePath)
        {
            string path = "";
            if (System.IO.File.Exists(filePath))
            {
                path = System.IO.File.ReadLines(filePath, System.Text.Encoding.UTF8).First();
            }
            return path;
        }

        public static Config FromFile(string filePath)
        {
            Logger.debug("Config path: " + filePath);
            if (!System.IO.File.Exists(filePath))
            {
                // Only the desktop build creates a missing file. DefaultConfig is written and then
                // read back below, so a first run starts from those defaults.
                if (SolneNix.Globals.IS_DESKTOP)
                {
                    System.IO.File.WriteAllText(filePath, JsonConvert.SerializeObject(new DefaultConfig()));
                }
                else
                {
                    /* we are unable to continue */
                    throw new Exception("Config file was not be found. Unable to continue.");
                }
            }

            string content = System.IO.File.ReadAllText(filePath, System.Text.Encoding.UTF8);
            Config config = JsonConvert.DeserializeObject<Config>(content);

            return config;
        }
    }

    /// <summary>
    /// Its JSON is read back as Config, so field names must match Config's. Fields left out here,
    /// such as BaxiRetryConnectingIfFails, take Config's initial values.
    /// </summary>
    public class DefaultConfig
    {
        // these are the default values written to a new config file
        public bool LocalLog = false;
        public int ConfigVersion = 2;
        public string TerminalId = "";
        public string Key = "";
        public string Port0 = "COM1";
        public string Port1 = "";
        public int Port0BaudRate = 19200;
        public string Port0Parity = "None";
        public int Port0DataBits = 8;
        public string Port0StopBits = "One";

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public TerminalAPIType TerminalApi = TerminalAPIType.Baxi; // new confs will use Baxi

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public BaxiConnectionTypes BaxiConnectionType = BaxiConnectionTypes.Socket;
        public int BaxiSocketPort = 6001;
        public int BaxiComPort = 1;
        public int BaxiComBaudRate = 9600;
        public string TerminalModel = "iPP350";

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum TerminalAPIType
        {
            Verifone,
            Baxi
        }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum BaxiConnectionTypes
        {
            Serial,
            Socket
        }
    }
}
