/*
 * Drives a card payment terminal from a backend. The constructor reads settings, may open an SSH
 * tunnel, builds the API connection and a terminal implementation chosen by config, and then
 * starts an hourly update check. Once the terminal reports ready, getPaymentJobs polls the backend
 * in a self-rescheduling loop, no more often than once every two seconds. Each job it receives is
 * acknowledged synchronously and then started on the terminal, while
 * getBackendUpdatesForCurrentOperation polls the backend for an abort. Terminal progress updates
 * and periodic status reports pass through a single-flight queue. currentTransactionDatabaseId
 * links these loops: it is positive while an operation runs and is reset to 0 when the operation
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using SolneNix.StatusMonitor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Threading;
using System.Timers;
using System.IO;
using System.Net;
using System.Diagnostics;

namespace SolneNix
{
    public class CardTerminalController
    {
        private Config config;
        private SystemConfig sysConfig;
        private UserAuth userAuth;
        private SSHTunnel tunnel;
        private ApiConnection api;
        /// <summary>
        /// Keeps a second polling loop from starting when the terminal reports ready again;
        /// closeController clears it so a later ready event can start a fresh loop.
        /// </summary>
        private bool paymentJobQueryActive;
        /// <summary>
        /// Kept in fields because the download completion handler needs the installer path and the
        /// install mode after checkForUpdates has returned; updateAutoInstall equal to 1 means
        /// install without asking the user.
        /// </summary>
        private string updateInstallerFile;
        private int updateAutoInstall;
        private bool exit;

        private ICardTerminal term;
        private System.Timers.Timer updateCheckTimer;
        private System.Timers.Timer ipRefreshTimer;

        /// <summary>
        /// Counts consecutive ConnectionToServerFailed poll responses; when it reaches 5 the tunnel
        /// is reconnected and the count restarts, and any successful poll also resets it.
        /// </summary>
        private int connectionFailCount;
        private const int CONNECTION_FAILS_UNTIL_TUNNEL_RESET = 5;

        /// <summary>
        /// Starts at -1, is set to the backend job id when an operation starts and to 0 when it
        /// finishes; only positive values forward terminal updates and keep the abort-polling loop
        /// alive.
        /// </summary>
        private int currentTransactionDatabaseId = -1;

        /// <summary>
        /// The one API request in flight, or null when idle; it and the queue are only changed
        /// under apiRequestLock, so a single request is sent at a time.
        /// </summary>
        private ApiRequest currentApiRequest;
        private ConcurrentQueue<ApiRequest> apiRequestQueue = new ConcurrentQueue<ApiRequest>();
        private readonly object apiRequestLock = new object();

        /// <summary>
        /// Used to space job requests at least 2000 ms apart; for example, if the last request was
        /// 500 ms ago, the next one is delayed by 1500 ms.
        /// </summary>
        private DateTime? lastGetJobsRequestTime = null;
        private int MIN_DELAY_BETWEEN_NEW_TRANSCTION_REQUESTS = 2000;

        /// <summary>
        /// Cycles from 0 to 9 on empty job lists; a status report is sent whenever it is 0, that is
        /// on the 1st, 11th, 21st empty response and so on.
        /// </summary>
        private int statusUpdateCounter = 0;

        public static Logger logger = new Logger();

        /// <summary>
        /// Order matters here: settings must be read before the tunnel, logger and API connection
        /// are built, because each of them takes the config. If no terminal can be created the
        /// constructor returns early, so the update timer is never set up.
        /// </summary>
        public CardTerminalController()
        {
            // The status monitor is handed only to the second terminal type.
            IStatusMonitor statusMonitor = new DummyStatusMonitor();
           
            Logger.info("Brivavik card terminal controller v" + Globals.CONTROLLER_VERSION);
            readSettings();

            if (Globals.IS_DESKTOP)
            {
                if (config.TerminalId == null || config.TerminalId.Length == 0 || config.Key == null || config.Key.Length == 0)
                {
                    MainClass.ShowConfigRequiredMessage();
                }
            }

            Logger.setTerminalId(config.TerminalId);

            // The tunnel exists only when UseSSHTunnel is 1, so later code reaches it through null
            // checks.
            if (sysConfig.UseSSHTunnel == 1)
            {
                tunnel = new SSHTunnel(sysConfig, userAuth);
                tunnel.open();
            }

            Logger.initialize(sysConfig, config);

            Logger.info("Starting up");

            api = new ApiConnection(config, sysConfig);

            Logger.info(Globals.GetPlatformString());
            Logger.info(Globals.GetTerminalString(config));

            // Only this terminal type gets handlers here: its ready event starts the job-polling
            // loop, and its update and finish events feed the backend queue and the
            // current-operation id. The flag turns repeated ready events into no-ops while a loop
            // is running.
            if (config.TerminalApi == Config.TerminalAPIType.Baxi)
            {
                    term = new BaxiTerminal(config, sysConfig);
                    term.onTerminalReady += (object sender, EventArgs args) =>
                    {
                        if (paymentJobQueryActive)
                        {
                            return;
                        }
                        paymentJobQueryActive = true;
                        getPaymentJobs(api, term);
                    };
                    term.onTransactionUpdate += TermOnTransactionUpdate;
                    term.onTransactionFinish += TermOnTransactionFinish;
            }
            else if(config.TerminalApi == Config.TerminalAPIType.Verifone)
            {
                term = new VerifoneTerminal(api, config, sysConfig, statusMonitor);
            }

            if (term == null)
            {
                Logger.error("Terminal could not be created. Unsupported API? Exiting....");
                return;
            }

            Logger.info("Initialised");

            paymentJobQueryActive = false;

            // The first check runs at once; after that the timer repeats it every hour.
            checkForUpdates();

            // Create a timer with a one hour interval.
            updateCheckTimer = new System.Timers.Timer();
            updateCheckTimer.Interval = 1 * 60 * 60 * 1000; //1 hour = every hour
            // The first tick comes an hour after Start, so subscribing on the next line still
            // catches it, and AutoReset keeps its default of true, so the timer repeats.
            updateCheckTimer.Start(); // Start updates

            // Hook up the Elapsed event for the timer. 
            updateCheckTimer.Elapsed += onUpdateCheck;

        }



        /// <summary>
        /// Runs on a thread-pool thread. The two try blocks are separate so that a failed update
        /// check does not skip the IP refresh. Exceptions thrown later inside the continuations are
        /// not caught by these blocks.
        /// </summary>
        private void onUpdateCheck(System.Object src, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                checkForUpdates();
            }
            catch (Exception t)
            {
                Logger.error("Could not check for updates." + Environment.NewLine + t.Message + Environment.NewLine + t.InnerException);
            }

            //Get the public IP address
            try
            {
                api.getPublicIpAddressAsync().ContinueWith(arg =>
                {
                    if (arg.Result != null)
                    {
                        if(Globals.CLIENT_PUBLIC_IP == arg.Result)
                        {
                            Logger.info("Got public IP address for the client. The IP has not changed.");
                        }
                        else
                        {
                            Logger.info("Got public IP address for the client. The IP has changed since the last update.");
                        }

                        // This is the same global that startController checks, so a refreshed
                        // address replaces the one fetched at startup.
                        Globals.CLIENT_PUBLIC_IP = arg.Result;
                    }
                });
            }
            catch (Exception t)
            {
                Logger.error("Could not get public IP address for client." + Environment.NewLine + t.Message + Environment.NewLine + t.InnerException);
            }
        }

        /// <summary>
        /// Closes the tunnel only when the controller is garbage-collected; this class has no other
        /// path that closes it.
        /// </summary>
        ~CardTerminalController()
        {
            if (tunnel != null)
            {
                tunnel.close();
            }
        }

        /// <summary>
        /// A non-null result is taken as an update description in JSON. Keys that are missing keep
        /// their defaults (a null url, and 0 for the flags). For example, auto_download 1 with
        /// auto_install 0 downloads the installer and then asks the user before running it.
        /// </summary>
        private void checkForUpdates()
        {
            api.checkUpdates().ContinueWith(arg =>
            {
                if (arg.Result != null)
                {
                    string url = null;
                    int required = 0;
                    int autoDownload = 0;
                    int autoInstall = 0;

                    try
                    {
                        JToken parsedJsonContent = JToken.Parse(arg.Result);

                        if (parsedJsonContent["url"] != null)
                        {
                            url = (string)parsedJsonContent["url"];
                        }
                        if (parsedJsonContent["required"] != null)
                        {
                            required = (int)parsedJsonContent["required"];
                        }
                        if (parsedJsonContent["auto_download"] != null)
                        {
                            autoDownload = (int)parsedJsonContent["auto_download"];
                        }
                        if (parsedJsonContent["auto_install"] != null)
                        {
                            autoInstall = (int)parsedJsonContent["auto_install"];
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.error("Could no parse upgrade message content " + Environment.NewLine + exc.Message + Environment.NewLine + exc.InnerException);
                    }


                    Logger.info("Manual controller upgrade required.");
                    // When the update is required, the terminal is stopped before any download is
                    // considered.
                    if (required == 1)
                    {
                        closeController();
                    }

                    // The download happens only when auto_download is 1 and the url's host matches
                    // the update-check host; a null or relative url fails TryCreate, so nothing is
                    // downloaded.
                    if (autoDownload != 1 || !isUpdateSource(url))
                    {
                        return;
                    }

                    // Removes the installer left by an earlier download; the path always ends in
                    // the same fixed file name. On the first run the field is null, and
                    // File.Exists(null) returns false.
                    if (File.Exists(updateInstallerFile))
                    {
                        File.Delete(updateInstallerFile);
                    }
                    updateInstallerFile = Globals.GetConfigBaseDir() + Path.DirectorySeparatorChar + "SolneNixUpd.exe";
                    updateAutoInstall = autoInstall;
                    // The client is disposed in the completion handler, once the async download
                    // has ended.
                    WebClient client = new WebClient();
                    client.DownloadFileCompleted += new AsyncCompletedEventHandler(ClientOnDownloadFileCompleted);
                    client.DownloadFileAsync(new Uri(url), updateInstallerFile);
                    return;
                }
                else
                {
                    Logger.info("No new updates found.");
                }
            });
        }

        /// <summary>
        /// Runs when the download ends. An error or a cancellation is logged and the installer is
        /// not run; otherwise the user is asked first unless auto_install was 1.
        /// </summary>
        private void ClientOnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            if (e.Error != null || e.Cancelled)
            {
                Logger.error("Could not download the update." + Environment.NewLine + e.Error?.Message);
                return;
            }
            installUpdate(updateInstallerFile, updateAutoInstall != 1);
        }

        // An installer is downloaded only from the host that answers the update check
        private bool isUpdateSource(string url)
        {
            Uri uri;
            // Only the host is compared, so a different scheme, port or path still passes; a
            // malformed UpdateCheckURL makes the Uri constructor throw.
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Host == new Uri(sysConfig.UpdateCheckURL).Host;
        }

        // Runs the downloaded installer and exits, asking the user first when askFirst is set
        public static void installUpdate(string updateInstallerFile, bool askFirst)
        {
            // Defaults to OK, so when no question is asked the installer runs straight away.
            System.Windows.Forms.DialogResult result = System.Windows.Forms.DialogResult.OK;
            if (askFirst)
            {
                result = System.Windows.Forms.MessageBox.Show("SolneNix päivitys on ladattu. Paina OK asentaaksesi pävitys.", "SolneNix päivitys odottaa asennusta",
                                                              System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            if(result == System.Windows.Forms.DialogResult.OK)
            {
                Process updateSetupProcess = new Process();
                updateSetupProcess.StartInfo.FileName = updateInstallerFile;
                updateSetupProcess.StartInfo.UseShellExecute = true;
                // The runas verb asks Windows to start the installer with elevated rights.
                updateSetupProcess.StartInfo.Verb = "runas";
                updateSetupProcess.Start();

                System.Windows.Forms.Application.Exit();
                // Ends the process even if other threads are still running, with exit code 1, so
                // the installer can replace the program's files.
                Environment.Exit(1);
            }
           
        }

        /// <summary>
        /// When the public IP is still unknown it is fetched first and the terminal starts in the
        /// continuation, whether or not the fetch succeeded; the early return keeps the terminal
        /// from being started twice.
        /// </summary>
        public void startController()
        {
            if (Globals.CLIENT_PUBLIC_IP == null)
            {
                api.getPublicIpAddressAsync().ContinueWith(arg =>
                {
                    if (arg.Result != null)
                    {
                        Logger.info("Got public IP address for the client");
                        Globals.CLIENT_PUBLIC_IP = arg.Result;
                    }
                    else
                    {
                        Logger.error("Could not get public IP address for the client.");
                    }

                    // Let us continue with the normal startup sequence 
                    term.startTerminal(api);
                });

                return;
            }

            term.startTerminal(api);

        }

        /// <summary>
        /// The running polling loop also stops, because getPaymentJobs checks isStarted both before
        /// and after each request.
        /// </summary>
        public void closeController()
        {
            term.stopTerminal();
            paymentJobQueryActive = false;
        }


        // Reads user and system configs from file.
        public void readSettings()
        {
            // The system config is read first; both configs are logged through the masking
            // serializer so that secrets do not appear in the log.
            sysConfig = SystemConfig.GetConfig();
            Logger.debug("Using system configuration: " + Environment.NewLine + serializeSettingsForLog(sysConfig));

            config = Config.GetConfig();
            Logger.debug("Using user configuration: " + Environment.NewLine + serializeSettingsForLog(config));

            // If the auth file cannot be loaded, a message is shown and userAuth stays null; the
            // tunnel is later built with that value.
            try
            {
                userAuth = UserAuth.GetConfig();
            }
            catch (Exception)
            {
                MainClass.ShowAuthRequiredMessage();
            }

            Logger.debug("User Authentication file was loaded");

            if (sysConfig.NoQueue == 1)
            {
                Logger.info("The terminal is set to only receive only a single transaction at a time. Transaction queue is not used. Set NoQueue to 0 to enable queuing.");
            }
        }

        // Serializes settings for logging with secret values masked.
        private static string serializeSettingsForLog(object settings)
        {
            if (settings == null)
            {
                return "null";
            }

            // Matching is a case-insensitive substring test on top-level property names only, so
            // values inside nested objects are not masked. For example, a property named ApiKey
            // becomes apikey, contains "key", and is written as ***.
            JObject json = JObject.FromObject(settings);
            foreach (JProperty property in json.Properties().ToList())
            {
                string name = property.Name.ToLowerInvariant();
                if (name.Contains("key") || name.Contains("password") || name.Contains("secret"))
                {
                    property.Value = "***";
                }
            }
            return json.ToString(Formatting.Indented);
        }


        public void clearTerminalReceiptBuffer()
        {
            term.runAdminCommand("clear_receipt_buffer");
        }

        /// <summary>
        /// Setting 0 stops update forwarding and ends the abort-polling loop, because both act only
        /// on positive ids.
        /// </summary>
        private void TermOnTransactionFinish(object sender, EventArgs e)
        {
            currentTransactionDatabaseId = 0;
        }
        private void TermOnTransactionUpdate(object sender, EventArgs e)
        {
            // The cast assumes the terminal raises this event with TransactionStatus arguments;
            // any other type throws InvalidCastException.
            TransactionStatus tse = (TransactionStatus)e;

            // Updates that arrive while no backend job is running are dropped.
            if (currentTransactionDatabaseId > 0)
            {

                tse.CardPaymentId = currentTransactionDatabaseId;

                ApiUpdatePaymentJobArgs apiParams = tse.toApiUpdateArgs();
                ApiUpdatePaymentJob req = new ApiUpdatePaymentJob(config.Key, apiParams);

                // Queued instead of sent directly, so updates reach the backend one at a time and
                // in the order they were raised.
                apiRequestQueue.Enqueue(req);
                executeNextApiRequest();
            }
        }

        /// <summary>
        /// Sends the next queued request only when none is in flight. The completion clears
        /// currentApiRequest and calls this method again, so the queue drains one request at a
        /// time. A failed critical request goes to the back of the queue, behind anything queued in
        /// the meantime, and the next send waits 3000 ms. Failed non-critical requests are dropped.
        /// </summary>
        private void executeNextApiRequest(int delay = 0)
        {
            lock (apiRequestLock)
            {
                if(currentApiRequest == null && apiRequestQueue.Count > 0)
                {
                    // Take the next request from the api queue
                    apiRequestQueue.TryDequeue(out currentApiRequest);
                    Logger.debug("Executing API request " + currentApiRequest.GetType().ToString(), currentApiRequest);

                    // Execute api request
                    api.sendRequestDelayed(currentApiRequest, delay).ContinueWith(arg =>
                    {
                        lock (apiRequestLock)
                        {
                            if (!arg.Result.success && currentApiRequest.isCritical)
                            {
                                // Re-queue request
                                apiRequestQueue.Enqueue(currentApiRequest);
                                currentApiRequest = null;

                                // Execute next task after 3 seconds (3000 ms)
                                executeNextApiRequest(3000);
                                return;
                            }

                            currentApiRequest = null;
                        }

                        // Execute next task immediately
                        executeNextApiRequest(0);
                    });
                }
            }
        }


        /// <summary>
        /// Polls for one job at a time and calls itself again when each request completes, which is
        /// why only one chain may run. The loop stops once the terminal is no longer started. An
        /// elapsed time that is negative (clock moved back) or at least 2000 ms gives no delay.
        /// </summary>
        private void getPaymentJobs(ApiConnection api, ICardTerminal terminal)
        {
            if (!terminal.isStarted())
            {
                return;
            }

            int delay = 0;

            if(lastGetJobsRequestTime != null)
            {
                double delayedMillisecondsSinceLastRequest = (DateTime.Now - (DateTime)lastGetJobsRequestTime).TotalMilliseconds;
                if (delayedMillisecondsSinceLastRequest >= 0 && delayedMillisecondsSinceLastRequest < MIN_DELAY_BETWEEN_NEW_TRANSCTION_REQUESTS)
                {
                    delay = MIN_DELAY_BETWEEN_NEW_TRANSCTION_REQUESTS - (int)delayedMillisecondsSinceLastRequest;
                }
            }

            // The timestamp is set before the busy check, so each retry while the terminal is busy
            // also waits about 2000 ms.
            lastGetJobsRequestTime = DateTime.Now;

            if (terminal.isBusy())
            {
                Utils.runDelayed(delay).ContinueWith((arg) =>
                {
                    getPaymentJobs(api, terminal);
                });
                return;
            }

            // The computed delay is passed to the API call, so the wait happens before the request
            // is sent.
            api.requestNewPaymentJob(terminal, delay).ContinueWith(arg =>
            {
                if(!terminal.isStarted())
                {
                    return;
                }
                // An upgrade response stops the terminal and returns without rescheduling, which
                // ends polling. Auto-download is offered to the desktop message only when the url
                // passes the host check.
                if (arg.Result.specialResponse == ApiRequestResponse.SpecialResponses.ManualUpgradeRequired)
                {
                    connectionFailCount = 0;
                    String url = null;
                    int required = 0;
                    int autoDownload = 0;
                    int autoInstall = 0;

                    try
                    {
                        JToken parsedJsonContent = JToken.Parse(arg.Result.jsonContent);

                        if (parsedJsonContent["url"] != null)
                        {
                            url = (String)parsedJsonContent["url"];
                        }
                        if (parsedJsonContent["required"] != null)
                        {
                            required = (int)parsedJsonContent["required"];
                        }
                        if (parsedJsonContent["auto_download"] != null)
                        {
                            autoDownload = (int)parsedJsonContent["auto_download"];
                        }
                        if (parsedJsonContent["auto_install"] != null)
                        {
                            autoInstall = (int)parsedJsonContent["auto_install"];
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.error("Could no parse upgrade message content " + Environment.NewLine + exc.Message + Environment.NewLine + exc.InnerException);
                    }


                    Logger.info("Manual controller upgrade required.");
                    closeController();
                    if (Globals.IS_DESKTOP)
                    {
                        MainClass.ShowUpgradeRequiredMessage(url, required, isUpdateSource(url) ? autoDownload : 0, autoInstall);
                    }
                    return;

                }
                else if (arg.Result.specialResponse == ApiRequestResponse.SpecialResponses.ConnectionToServerFailed)
                {
                    // For example, the fifth consecutive failure reconnects the tunnel, passing
                    // 5000, and resets the count; polling then continues.
                    connectionFailCount++;
                    if (connectionFailCount >= CONNECTION_FAILS_UNTIL_TUNNEL_RESET)
                    {
                        connectionFailCount = 0;
                        tunnel?.reconnect(5000);
                    }
                }

                if (arg.Result.success)
                {
                    connectionFailCount = 0;

                    JToken parsedJsonContent = JToken.Parse(arg.Result.jsonContent);

                    // An array means there is no job, so the response works as a heartbeat that
                    // drives the periodic status report.
                    if (parsedJsonContent is JArray)
                    {

                        if (statusUpdateCounter == 0)
                        {
                            sendTerminalStatusToBackend(terminal);
                        }

                        statusUpdateCounter++;
                        statusUpdateCounter = (statusUpdateCounter >= 10) ? 0 : statusUpdateCounter;
                    }
                    else if (parsedJsonContent is JObject)
                    {
                        // The backend amount is multiplied by 100 and rounded to a whole number;
                        // for example, 12.5 becomes 1250.
                        int jobId = (int)parsedJsonContent["card_payment_id"];
                        long amount = (long)Math.Round((double)parsedJsonContent["amount"] * 100);
                        string transactionType = (string)parsedJsonContent["operation"];

                        Logger.info("Received a new payment operation. Database ID: " + jobId + ", amount: " + amount);

                        ApiUpdatePaymentJobArgs updateArgs = new ApiUpdatePaymentJobArgs(terminal.getId(), jobId);

                        // A null operation is treated as a normal sale. An operation that matches
                        // neither branch still gets the acknowledgement request, but nothing is
                        // started on the terminal.
                        if (transactionType != null && transactionType == Globals.BackendOperationRefund)
                        {
                            updateArgs.terminal_status = (int)Globals.TransactionBackendStatusCodes.RefundRequestReceived;
                        }
                        else if (transactionType == null || transactionType == Globals.BackendOperationTransaction)
                        {
                            updateArgs.terminal_status = (int)Globals.TransactionBackendStatusCodes.RequestReceived;
                            updateArgs.payment_creation_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            updateArgs.terminal_version = Globals.CONTROLLER_VERSION;
                        }

                        ApiUpdatePaymentJob apiRequest = new ApiUpdatePaymentJob(config.Key, updateArgs);


                        // The backend must record the job as received before the terminal starts
                        // it; if that update fails, the job is logged and skipped, and polling
                        // continues.
                        if (api.sendSynchronousRequest(apiRequest))
                        {
                            Logger.info("Changed transaction " + jobId + " status to received. Starting transaction on the card payment terminal.");

                            try
                            {
                                if (transactionType != null && transactionType == Globals.BackendOperationRefund)
                                {
                                    updateArgs.terminal_status = (int)Globals.TransactionBackendStatusCodes.RefundRequestReceived;

                                    string transactionId = parsedJsonContent["transaction_id"].ToString();
                                    // The timestamp must match this exact format; otherwise the
                                    // exception is caught below and the refund is not started.
                                    DateTime paymentTimestamp = DateTime.ParseExact((string)parsedJsonContent["payment_timestamp"], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

                                    // The id is set before the refund starts, so updates raised
                                    // while it is starting are already forwarded.
                                    currentTransactionDatabaseId = jobId;
                                    bool performTipAdjustment = false;

                                    terminal.startRefund(amount, jobId, transactionId, paymentTimestamp, performTipAdjustment);

                                    // Starts the abort-polling loop, which runs until the finish
                                    // handler resets the id.
                                    getBackendUpdatesForCurrentOperation(terminal);
                                }
                                else if (transactionType == null || transactionType == Globals.BackendOperationTransaction)
                                {
                                    // Set before starting for the same reason as in the refund
                                    // branch.
                                    currentTransactionDatabaseId = jobId;
                                    terminal.startTransaction(amount, jobId);

                                    getBackendUpdatesForCurrentOperation(terminal);
                                }
                            }
                            catch (Exception exc)
                            {
                                // Errors while starting the operation are logged, and polling
                                // still continues below.
                                Logger.error("Failed to process received transaction." + Environment.NewLine + parsedJsonContent?.ToString() + Environment.NewLine + exc.ToString());
                            }

                        }
                        else
                        {
                            Logger.error("Could not update transaction " + jobId + " status.");
                        }
                    }
                }

                getPaymentJobs(api, terminal);
            });
        }

        /// <summary>
        /// Polls the backend about once a second while an operation is running, and calls itself
        /// after each response. The loop ends once the id is no longer positive.
        /// </summary>
        public void getBackendUpdatesForCurrentOperation(ICardTerminal terminal)
        {

            if (currentTransactionDatabaseId > 0)
            {

                api.requestPaymentJobUpdates(currentTransactionDatabaseId, 1000).ContinueWith(arg =>
                {
                    if (arg.Result.success)
                    {
                        JToken parsedJsonContent = JToken.Parse(arg.Result.jsonContent);

                        int jobState = (int)parsedJsonContent["card_payment_status"];
                        int jobTerminalState = (int)parsedJsonContent["terminal_status"];
                        int jobId = (int)parsedJsonContent["database_id"];

                        // Abort is requested only when the backend marked the job aborted, the
                        // terminal is still busy, and it is not already aborting; this keeps it
                        // from being requested again on every poll.
                        if (jobState == (int)Globals.Status.Aborted
                            && !terminal.isAbortingCurrentTransaction()
                            && terminal.isBusy())
                        {
                            terminal.abortCurrentTransaction();
                        }
                    }

                    getBackendUpdatesForCurrentOperation(terminal);
                });
            }
        }

        /// <summary>
        /// Reads the terminal's connection state and reports it through the same single-flight
        /// queue as transaction updates; on desktop it also sets the menu status to Running or
        /// Error.
        /// </summary>
        public void sendTerminalStatusToBackend(ICardTerminal terminal)
        {

            terminal.getTerminalConnectedStatus().ContinueWith(task =>
            {

                ApiUpdateControllerStatus apiUpdateControllerStatus = new ApiUpdateControllerStatus(config.Key,
                    new ApiUpdateControllerStatusArgs()
                    {
                        terminal = terminal.getId(),
                        printer_connected = false,
                        terminal_connected = task.Result
                    });

                // Marked dontLog because this request recurs on every tenth empty poll.
                apiUpdateControllerStatus.dontLog = true;

                if(Globals.IS_DESKTOP)
                {
                    MainClass.setMenuStatus(task.Result ? MainClass.MenuStatus.Running : MainClass.MenuStatus.Error);
                }

                apiRequestQueue.Enqueue(apiUpdateControllerStatus);
                executeNextApiRequest();


            });

        }

    }
}
