/*
 * Loads the program's settings and keeps an SSH tunnel that the default addresses point through.
 * SystemConfig.GetConfig reads a plain JSON file if present, else decrypts an encrypted one, else,
 * on desktop builds, writes encrypted defaults built from DefaultSystemConfig. SSHTunnel uses
 * those settings to connect and forward two local ports. It restarts itself from the client's
 * error event through reconnect, which retries doReconnect until open succeeds. TransactionStatus
 * carries one payment's terminal result and converts it into arguments for an API update job.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SolneNix;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace SolneNix
{
	public class SSHTunnel
	{
		Renci.SshNet.ForwardedPortLocal logPort;
		Renci.SshNet.ForwardedPortLocal apiPort;
		Renci.SshNet.SshClient sshClient;

		SystemConfig config;
		UserAuth userAuth;

		/// <summary>
		/// Set while a reconnect cycle is pending, so further error events do not start parallel
		/// cycles; the continuation in reconnect clears it.
		/// </summary>
		bool isReconnecting = false;

		public SSHTunnel (SystemConfig cfg, UserAuth auth)
		{
			this.config = cfg;
			this.userAuth = auth;
		}

		/// <summary>
		/// Builds the client for the configured auth type, sets a 10-second connect timeout and a
		/// 30-second keep-alive, connects, and then starts both forwards. Any exception, including
		/// a failed connect, is logged at debug level and gives false.
		/// </summary>
		public Boolean open()
		{
			try {
				Logger.info ("Connecting to SSH tunnel");

				if (config.SSHAuthType == SystemConfig.SSHAuthTypes.Keyfile) {
					// The key text is turned into ASCII bytes for PrivateKeyFile, and the stream
					// is closed once the key has been parsed.
					MemoryStream ms = new MemoryStream(Encoding.ASCII.GetBytes(userAuth.Key));
					Renci.SshNet.PrivateKeyFile keyFile = new Renci.SshNet.PrivateKeyFile (ms, userAuth.Passphrase);
					ms.Close ();

					sshClient = new Renci.SshNet.SshClient (config.SSHHost, config.SSHPort, userAuth.Username, keyFile);
					Logger.debug ("Connecting to SSH tunnel " + userAuth.Username + "@" + config.SSHHost + ":" + config.SSHPort.ToString() +  " using keyfile authentication");
				} else if (config.SSHAuthType == SystemConfig.SSHAuthTypes.Password) {
					// The password is the first line of the file; an empty or missing file throws,
					// and the catch below turns that into false.
					string pass = System.IO.File.ReadLines(config.SSHPasswordFile, System.Text.Encoding.UTF8).First();
					sshClient = new Renci.SshNet.SshClient (config.SSHHost, config.SSHPort, config.SSHPasswordAuthUsername, pass);
					Logger.debug ("Connecting to SSH tunnel " + config.SSHPasswordAuthUsername + "@" + config.SSHHost + ":" + config.SSHPort.ToString() +  " using password authentication");
				}

				sshClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds (10);
				sshClient.KeepAliveInterval = new TimeSpan (0, 0, 30);
				// Any later client error starts a reconnect after 5000 ms.
				sshClient.ErrorOccurred += SshClientOnErrorOccurred;
				sshClient.Connect ();

				// The destination host names are resolved by the SSH server, so "localhost" here
				// means the server itself. Local port 9901 reaches its port 80, and 9902 reaches
				// the API host on 443.
				logPort = new Renci.SshNet.ForwardedPortLocal ("127.0.0.1", 9901, "localhost", 80);
				apiPort = new Renci.SshNet.ForwardedPortLocal ("127.0.0.1", 9902, "management-api.example", 443);
                
				sshClient.AddForwardedPort (logPort);
				sshClient.AddForwardedPort (apiPort);

				logPort.Start ();
				apiPort.Start ();

				Logger.info ("SSH tunnel open");
			} catch (Exception e) {
				Logger.debug ("Could not not open tunnel." + Environment.NewLine + e.Message + Environment.NewLine + e.InnerException);
				return false;
			}

			return true;
		}

		void SshClientOnErrorOccurred (object sender, Renci.SshNet.Common.ExceptionEventArgs e)
		{
			Logger.error ("Network tunnel error" + Environment.NewLine + e.Exception.Message + Environment.NewLine + e.Exception.InnerException);
			reconnect (5000);
		}

		/// <summary>
		/// Each step checks for null and running state, so it can be called before open or after a
		/// failed open without error.
		/// </summary>
		public void close()
		{
			Logger.info ("SSH tunnel closing");

			if (apiPort != null && apiPort.IsStarted)
			{
				apiPort.Stop ();
                Logger.info("API port closed");
            }

			if (logPort != null && logPort.IsStarted)
			{
				logPort.Stop ();
                Logger.info("Logger port closed");
            }

			if(sshClient != null && sshClient.IsConnected)
			{
				sshClient.Disconnect ();
                Logger.info("SSH tunnel disconnected");
            }
		}

		/// <summary>
		/// Waits for delay, then tears down the old ports and client, logging and ignoring errors.
		/// On success sshClient is null, so open runs. If teardown throws before sshClient is
		/// cleared and the old client still reports connected, true is returned without reopening.
		/// </summary>
		public async System.Threading.Tasks.Task<Boolean> doReconnect(int delay)
		{
			await System.Threading.Tasks.Task.Delay (TimeSpan.FromMilliseconds(delay));
			Logger.info ("SSH tunnel reconnecting.");
			Logger.info ("SSH tunnel closing the old connection");

			try {
				apiPort.Stop ();
				logPort.Stop ();

				sshClient.RemoveForwardedPort (apiPort);
				sshClient.RemoveForwardedPort (logPort);

				apiPort.Dispose ();
				logPort.Dispose ();

				sshClient.Dispose ();
				sshClient = null;
			} catch (Exception e) {
				Logger.debug ("Could not close the SSH tunnel." + Environment.NewLine + e.Message + Environment.NewLine + e.InnerException);
			}

			Logger.info ("SSH tunnel closed. Reconnecting...");

			try {
				if(sshClient != null && sshClient.IsConnected)
				{
					return true;
				}

				return open ();
			} catch (Exception e) {
				Logger.debug ("Could not open the SSH tunnel." + Environment.NewLine + e.Message + Environment.NewLine + e.InnerException);
				return false;
			}
		}

		/// <summary>
		/// The continuation clears the flag and calls reconnect again with the same delay when the
		/// attempt returned false. From the error handler, this retries every 5 seconds until open
		/// succeeds; with the default delay of 0, retries follow one another at once.
		/// </summary>
		public void reconnect (int delay = 0)
		{
			try {
				if(isReconnecting == true)
				{
					return;
				}
				else
				{
					isReconnecting = true;
				}
			} catch (Exception e) {
				Logger.error (e.Message + Environment.NewLine + e.InnerException);
			}

			this.doReconnect (delay).ContinueWith(antecedent =>
			{
				try {
					isReconnecting = false;
				} catch (Exception e) {
					Logger.error (e.Message + Environment.NewLine + e.InnerException);
				}
				if(!antecedent.Result)
				{
					this.reconnect (delay);
				}
			});
		}
	}

	/// <summary>
	/// Deserialized from JSON by Newtonsoft. Members absent from the file keep the initializer
	/// values shown here.
	/// </summary>
	public class SystemConfig
	{
		public int APIDebug = 0;
		public string APIAddress { get; set; }
		public string LogAddress { get; set; }
		public string Kuittihallinta { get; set; }
		public int ConfigVersion = 2;
		public int NewTransactionFetchInterval = 3000;

		public int NoQueue = 1;

		/// <summary>
		/// StringEnumConverter makes these enums appear in the JSON as their names, such as "User",
		/// rather than as numbers.
		/// </summary>
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public enum BaxiLogFileLocationTypes
		{
			User,
			Absolute
		}

		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public BaxiLogFileLocationTypes BaxiLogFileLocationType = BaxiLogFileLocationTypes.User;
		public string BaxiLocalLog = "solnenix_baxi_log";
		public string BaxiLocalLogPrefix = "solnenix_baxi";

		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public enum SSHAuthTypes
		{
			Password,
			Keyfile
		}


		public int UseSSHTunnel = 1;
		public string SSHHost = "";
		public int SSHPort = 22;
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public SSHAuthTypes SSHAuthType;
		public string SSHPasswordAuthUsername = "";
		public string SSHPasswordFile = "";

		public string IPQueryURL = "http://terminal-host.example/ip_query.php";
		public string UpdateCheckURL = "http://terminal-host.example/check_update.php";

		public SystemConfig()
		{
		}

		// Gets the default path for configuration file
		public static string GetConfigPath()
		{
			return Globals.GetBinaryBaseDir () + Path.DirectorySeparatorChar + "system_config.txt";
		}

		// Gets the default path for encrypted config file.
		public static string GetConfigPathEncrypted()
		{
			return Globals.GetBinaryBaseDir () + Path.DirectorySeparatorChar + "system_config.v2ec";
		}

		/// <summary>
		/// Checks in a fixed order: the plain text file wins even when an encrypted file also
		/// exists. Any decryption or parse failure is replaced by a generic exception, so the
		/// original error is not passed on.
		/// </summary>
		public static SystemConfig GetConfig()
		{
			string configPath = GetConfigPath();
			string encConfigPath = GetConfigPathEncrypted ();

			if (System.IO.File.Exists (configPath)) {
				// Older unencrypted configuration used - continue for now
				Logger.debug ("System Config path: " + configPath);
				return SystemConfig.FromFile (configPath);
			} else if (System.IO.File.Exists (encConfigPath)) {
				Logger.debug ("System Config path: " + encConfigPath);

				// Encrypted configuration file users
				try
				{
					string decconf = Crypto.DecryptStringFromBytes_Aes(System.IO.File.ReadAllBytes(encConfigPath), Crypto.SysKey, Crypto.SysIV);
					return SystemConfig.FromJsonString(decconf);
				}
				catch (Exception)
				{
					// File could not be decrypted. Not possible to continue.
					throw new Exception ("System Config could not be decrypted. Unable to continue.");
				}
			} else if (Globals.IS_DESKTOP) {
				// Try to create the file on desktop
				try
				{
					// The defaults are serialized, encrypted with the same key and IV used for
					// reading and written out, so the next start takes the encrypted branch.
					var cfgobj = new DefaultSystemConfig().GetSystemConfig();
					byte[] encConf = Crypto.EncryptStringToBytes_Aes(JsonConvert.SerializeObject(cfgobj), Crypto.SysKey, Crypto.SysIV);
					File.WriteAllBytes(encConfigPath, encConf);
					return cfgobj;
				}
				catch (Exception e)
				{
					// Could not save the default config file. Use default in memory, though
					Logger.error("Could not create default system config. The application should come bundled with this file. Using defaults." + Environment.NewLine + e.Message + Environment.NewLine + e.InnerException);
					// If writing fails, a fresh in-memory default is returned and nothing is
					// saved.
					return new DefaultSystemConfig().GetSystemConfig();
				}
			} else {
				throw new Exception ("System Config file was not be found. Unable to continue.");
			}
		}

		public static SystemConfig FromFile(string filePath)
		{
			string json = File.ReadAllText (filePath, Encoding.UTF8);
			return SystemConfig.FromJsonString (json);
		}

		public static SystemConfig FromJsonString (string configJsonString)
		{
			return JsonConvert.DeserializeObject<SystemConfig> (configJsonString);
		}
	}

	/// <summary>
	/// Default values that GetSystemConfig copies into a new SystemConfig. Its SSHAuthType is
	/// Keyfile, unlike SystemConfig's implicit Password default.
	/// </summary>
	public class DefaultSystemConfig
	{
		public int APIDebug = 0;

		/*
		 * Default host settings
		 * Default host settings should use hardcoded values, DNS servers might not be available
		 */
		public int ConfigVersion = 2;
		/// <summary>
		/// The loopback ports 9902 and 9901 match the local forwards opened by SSHTunnel.open, so
		/// default traffic goes through the tunnel.
		/// </summary>
		public string APIAddress = "https://127.0.0.1:9902/api/";
		public string LogAddress = "http://127.0.0.1:9901/desktop_log/receiveLog.php";
		public string Kuittihallinta = "http://127.0.0.1:9901/kuittihallinta/receiptHandler.php";
		public int NewTranasctionFetchInterval = 3000;

		public int NoQueue = 1;

		public SystemConfig.SSHAuthTypes SSHAuthType = SystemConfig.SSHAuthTypes.Keyfile;
		public SystemConfig.BaxiLogFileLocationTypes BaxiLogFileLocationType = SystemConfig.BaxiLogFileLocationTypes.User;

		public int UseSSHTunnel = 1;
		public string SSHHost = "terminal-host.example";
		public int SSHPort = 22;
		public string SSHPasswordAuthUsername = "";
		public string SSHPasswordFile = "";
		public string BaxiLocalLog = "solnenix_baxi_log";
		public string BaxiLocalLogPrefix = "solnenix_baxi";
		public string IPQueryURL = "http://terminal-host.example/ip_query.php";
		public string UpdateCheckURL = "http://terminal-host.example/check_update.php";

		public DefaultSystemConfig()
		{
			
		}

		/// <summary>
		/// Returns a new instance on each call. BaxiLogFileLocationType is not copied, so the
		/// result keeps SystemConfig's own initializer value.
		/// </summary>
		public SystemConfig GetSystemConfig()
		{
			SystemConfig cfg = new SystemConfig();

			cfg.ConfigVersion = this.ConfigVersion;
			cfg.APIAddress = this.APIAddress;
			cfg.LogAddress = this.LogAddress;
			cfg.Kuittihallinta = this.Kuittihallinta;
			cfg.NewTransactionFetchInterval = this.NewTranasctionFetchInterval;
			cfg.NoQueue = this.NoQueue;
			cfg.APIDebug = this.APIDebug;
			cfg.BaxiLocalLog = this.BaxiLocalLog;
			cfg.BaxiLocalLogPrefix = this.BaxiLocalLogPrefix;
			cfg.SSHAuthType = this.SSHAuthType;
			cfg.UseSSHTunnel = this.UseSSHTunnel;
			cfg.SSHHost = this.SSHHost;
			cfg.SSHPort = this.SSHPort;
			cfg.SSHPasswordAuthUsername = this.SSHPasswordAuthUsername;
			cfg.SSHPasswordFile = this.SSHPasswordFile;
			cfg.IPQueryURL = this.IPQueryURL;
			cfg.UpdateCheckURL = this.UpdateCheckURL;

			return cfg;
		}

	}

	/// <summary>
	/// Event data for one card payment's outcome, turned into API job arguments by toApiUpdateArgs.
	/// </summary>
	public class TransactionStatus : EventArgs
	{
		public int CardPaymentId;
		public string Terminal;
		public Globals.Status Status;
		public Globals.TransactionBackendStatusCodes TerminalStatus;
		public string TerminalTransactionId;
		public string PayeeReceipt;
		public string PayerRecipt;
		public Globals.CardType CardType;
		private DateTime _terminalTimestamp = DateTime.Now;
		private Boolean _hasTerminalTimestamp = false;
		public string TerminalVersion;
        public string refund_terminal_transaction_id;
        public string refund_payee_receipt;
        public string refund_payer_receipt;

		/// <summary>
		/// The getter always returns a 14-digit yyyyMMddHHmmss string, using the construction time
		/// if no value was parsed. A null value is ignored and keeps the previous state. An
		/// unparsable value such as "abc" resets the time to now and clears the flag, so the API
		/// timestamp is sent as null.
		/// </summary>
		public string TerminalTimestamp
		{
			get
			{
				return _terminalTimestamp.ToString("yyyyMMddHHmmss");
			}
			set
			{
				if(value != null)
				{
					try
					{
						_terminalTimestamp = DateTime.ParseExact(value, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
						_hasTerminalTimestamp = true;
					}
					catch (Exception)
					{
						_terminalTimestamp = DateTime.Now;
						_hasTerminalTimestamp = false;
					}
				}
			}
		}

		/// <summary>
		/// Defaults to the moment this object was constructed.
		/// </summary>
		public DateTime PaymentCreationTime = DateTime.Now;

		/// <summary>
		/// Enum members are sent as their integer values, and card_type as that integer in text
		/// form; an enum value of 2 becomes "2". Times use the sortable "s" format,
		/// yyyy-MM-ddTHH:mm:ss.
		/// </summary>
		public ApiUpdatePaymentJobArgs toApiUpdateArgs()
		{
				return new ApiUpdatePaymentJobArgs(Terminal, CardPaymentId)
				{
					status = (int)Status,
					terminal_status = (int)TerminalStatus,
					terminal_transaction_id = TerminalTransactionId,
					payee_receipt = PayeeReceipt,
					payer_receipt = PayerRecipt,
					card_type = ((int)CardType).ToString(),
					timestamp = _hasTerminalTimestamp ? _terminalTimestamp.ToString("s") : null,
					payment_creation_time = PaymentCreationTime.ToString("s"),
					terminal_version = this.TerminalVersion,
                    refund_terminal_transaction_id = this.refund_terminal_transaction_id,
                    refund_payee_receipt = this.refund_payee_receipt,
                    refund_payer_receipt = this.refund_payer_receipt
        };
		}
	}
}
