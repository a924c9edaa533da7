/*
 * Sends the controller's JSON commands to the payment server by HTTP POST, and makes two plain GET
 * calls: one for the client's public IP and one for an update check. The public request methods
 * build a typed ApiRequest from the config key and can first wait a given number of milliseconds.
 * They then hand it to sendRequestAsync, which adds terminal info and headers, posts it and turns
 * the outcome into an ApiRequestResponse instead of throwing. All calls share one HttpClient and
 * the measureQueryTime flag, which requestNewPaymentJob clears so that its long-running call does
 * not log a duration.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolneNix
{
    public class ApiConnection
    {
        /// <summary>
        /// Sent unchanged as the X-API-Version header on every POST from sendRequestAsync; the GET
        /// calls do not carry it.
        /// </summary>
        private const string API_VERSION = "8400";
        private Config config;
        private SystemConfig sysConfig;
        /// <summary>
        /// One client with a 60-second timeout serves every POST and GET made by this instance.
        /// </summary>
        HttpClient client;
        /// <summary>
        /// When false, the next request to complete skips its duration log line.
        /// </summary>
        private bool measureQueryTime = true;

        public ApiConnection(Config config, SystemConfig sysConfig)
        {
            this.config = config;
            this.sysConfig = sysConfig;
            this.client = new HttpClient();
            this.client.Timeout = TimeSpan.FromSeconds(60);
        }

        public Task<ApiRequestResponse> sendRequest(ApiRequest request)
        {
            return sendRequestAsync(request, new CancellationTokenSource());
        }

        public Task<ApiRequestResponse> sendRequestDelayed(ApiRequest request, int delay)
        {
            return sendRequestAsyncDelayed(request, new CancellationTokenSource(), delay);
        }

        /// <summary>
        /// Blocks the calling thread until the POST finishes and keeps only the success flag,
        /// discarding the body and any special response.
        /// </summary>
        public bool sendSynchronousRequest(ApiRequest request)
        {
            var task = sendRequestAsync(request, new CancellationTokenSource());
            task.Wait();
            return task.Result.success;
        }

        private async Task<ApiRequestResponse> sendRequestAsync(ApiRequest requestArgs, CancellationTokenSource cancellation)
        {
            var ct = cancellation.Token;

            System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();

            // Starts with success false and specialResponse None, so any path that sets neither
            // reports a plain failure.
            var responseObj = new ApiRequestResponse();

            // attach terminal info for all requests
            requestArgs.args.terminal_info = new ApiRequestTerminalInfo(config);

            // Serialized after terminal_info is attached, so the info is part of the body.
            string jsonContent = requestArgs.toJSON();
            // Every occurrence of the token becomes *** in the text used for debug and error logs;
            // with no token the text is logged as is.
            string logContent = string.IsNullOrEmpty(requestArgs.token) ? jsonContent : jsonContent.Replace(requestArgs.token, "***");
            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Post;
            request.RequestUri = new Uri(sysConfig.APIAddress);
            request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            request.Headers.Add("X-API-Version", API_VERSION);
            request.Headers.Add("Accept", "application/json");
            if(Globals.CLIENT_PUBLIC_IP != null && Globals.CLIENT_PUBLIC_IP.Length > 0) {
                // this allows the local controller ip to be overridden by whatever our client program provides
                request.Headers.Add("Client-Public-IP", Globals.CLIENT_PUBLIC_IP);
            }
            
            // Only the value 1 adds the tunnel Host header; any other value keeps the host taken
            // from APIAddress.
            if (sysConfig.UseSSHTunnel == 1)
            {
                // the remote server config behind the ssh tunnel expects this host
                request.Headers.Add("Host", "admin.payments.example");
            }

            if (sysConfig.APIDebug == 1)
            {
                Logger.debug("Sending request: " + logContent);
            }

            try
            {
                // ResponseContentRead waits for the whole body; passing the 60-second timeout ends
                // in an exception caught by the general catch below, leaving specialResponse None.
                var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
                if (sysConfig.APIDebug == 1)
                {
                    Logger.debug("Response HTTP Status Code: " + response.StatusCode.ToString());
                }

                // Only status 200 counts as success: a 204, for example, goes to the else branch,
                // is logged as a warning and returns success false with no jsonContent.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var JSONResponse = await response.Content.ReadAsStringAsync();
                    responseObj.success = true;
                    responseObj.jsonContent = JSONResponse;
                    if (sysConfig.APIDebug == 1)
                    {
                        Logger.debug("API response " + JSONResponse);
                    }
                }
                else
                {
                    // The body is read synchronously so the server's error text appears in the
                    // warning.
                    Logger.warning(
                        "Request failed with status code " + ((int)response.StatusCode).ToString() + " " + response.StatusCode.ToString() + Environment.NewLine
                        + response.Content.ReadAsStringAsync().Result
                    );
                    // Status 426 still returns success false, but callers can tell it apart by
                    // specialResponse and read the server's body from jsonContent.
                    if (response.StatusCode == HttpStatusCode.UpgradeRequired)
                    {
                        // the server couldn't execute the command because client controller was outdated.
                        // we quit the application, server has handled the update notificaiton.
                        // user has to remove the controller from autorun etc and execute
                        // the update manually.
                        responseObj.specialResponse = ApiRequestResponse.SpecialResponses.ManualUpgradeRequired;
                        var JSONResponse = await response.Content.ReadAsStringAsync();
                        responseObj.jsonContent = JSONResponse;
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                // HttpRequestException covers failing to reach or talk to the server, so only this
                // branch sets ConnectionToServerFailed; the masked request text is logged.
                Logger.error("API connection failed."
                    + Environment.NewLine + logContent + Environment.NewLine
                    + ex.Message + Environment.NewLine + ex.InnerException);
                responseObj.success = false;
                responseObj.specialResponse = ApiRequestResponse.SpecialResponses.ConnectionToServerFailed;
            }
            catch (Exception ex)
            {
                // Any other exception, including the timeout, returns success false with
                // specialResponse left at None.
                Logger.error("API request failed."
                    + Environment.NewLine + logContent + Environment.NewLine
                    + ex.Message + Environment.NewLine + ex.InnerException);
                responseObj.success = false;
            }

            stopWatch.Stop();
            if(measureQueryTime)
            {
                TimeSpan ts = stopWatch.Elapsed;
                Logger.debug("API query finished in " + ts.TotalMilliseconds.ToString() + "ms");
            }
            // Reset on every path, because both catches end normally, so one cleared flag
            // suppresses a single timing line.
            measureQueryTime = true;

            return responseObj;
        }

        /// <summary>
        /// The wait happens before sendRequestAsync starts, so the timeout and the query timer
        /// count only from the actual send.
        /// </summary>
        private async Task<ApiRequestResponse> sendRequestAsyncDelayed(ApiRequest requestArgs, CancellationTokenSource cancellation, int delay)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(delay));
            return await sendRequestAsync(requestArgs, cancellation);
        }

        /// <summary>
        /// A delay of zero or less sends at once; a positive delay goes through
        /// sendRequestAsyncDelayed. The flag is cleared before any wait.
        /// </summary>
        public Task<ApiRequestResponse> requestNewPaymentJob(ICardTerminal cardTerminal, int delay = 0)
        {
            measureQueryTime = false; // don't measure this, since it may take a lot (complains to console that query time is too long)
            ApiRequestNewPaymentJob newReq = new ApiRequestNewPaymentJob(
                config.Key,
                new ApiRequestNewPaymentJobArgs { terminal = cardTerminal.getId() }
            );
            if(delay > 0)
            {
                return sendRequestAsyncDelayed(newReq, new CancellationTokenSource(), delay);
            }
            return sendRequestAsync(newReq, new CancellationTokenSource());
        }

        /// <summary>
        /// Asks for the current state of one payment by its database id, with the same delay rule
        /// as requestNewPaymentJob.
        /// </summary>
        public Task<ApiRequestResponse> requestPaymentJobUpdates(int paymentDatabaseId, int delay = 0)
        {
            ApiPaymentJobStatusUpdate updatePaymentReq = new ApiPaymentJobStatusUpdate(
                config.Key,
                new ApiPaymentJobStatusUpdateArgs { card_payment_id = paymentDatabaseId }
            );
            if (delay > 0)
            {
                return sendRequestAsyncDelayed(updatePaymentReq, new CancellationTokenSource(), delay);
            }
            return sendRequestAsync(updatePaymentReq, new CancellationTokenSource());
        }

        /// <summary>
        /// Reports whether the terminal and printer are connected, keyed by the terminal's id.
        /// </summary>
        public Task<ApiRequestResponse> updateControllerStatus(
            ICardTerminal cardTerminal,
            bool terminalOnline,
            bool printerOnline,
            int delay = 0
        )
        {
            ApiUpdateControllerStatus updateReq = new ApiUpdateControllerStatus(
                config.Key,
                new ApiUpdateControllerStatusArgs
                {
                    terminal = cardTerminal.getId(),
                    printer_connected = printerOnline,
                    terminal_connected = terminalOnline
                }
            );
            if (delay > 0)
            {
                return sendRequestAsyncDelayed(updateReq, new CancellationTokenSource(), delay);
            }
            return sendRequestAsync(updateReq, new CancellationTokenSource());
        }

        /// <summary>
        /// Returns the body of a 200 answer from IPQueryURL untouched, or null on any other status
        /// or on an exception.
        /// </summary>
        public async Task<string> getPublicIpAddressAsync()
        {
            string ipResponse = null;

            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Get;
            request.RequestUri = new Uri(sysConfig.IPQueryURL);

            try
            {
                var response = (await (this.client.SendAsync(request, HttpCompletionOption.ResponseContentRead, new CancellationTokenSource().Token)));
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    ipResponse = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.error("Could not get public IP address for client."
                    + Environment.NewLine + ex.Message + Environment.NewLine + ex.InnerException);
            }

            return ipResponse;
        }

        public async Task<string> checkUpdates()
        {
            var request = new HttpRequestMessage();
            request.Method = HttpMethod.Get;
            // The controller's version code goes in the query string so the server can judge
            // whether an upgrade is needed.
            request.RequestUri = new Uri(sysConfig.UpdateCheckURL + "?version=" + Globals.CONTROLLER_VERSION_CODE);

            try
            {
                var response = (await (this.client.SendAsync(request, HttpCompletionOption.ResponseContentRead, new CancellationTokenSource().Token)));
                // Only a 426 returns the body; a 200, any other status or an exception ends with
                // null.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // for now, we don't do anything
                }
                else if (response.StatusCode == HttpStatusCode.UpgradeRequired)
                {
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.error("Could not check for updates."
                    + Environment.NewLine + ex.Message + Environment.NewLine + ex.InnerException);
            }

            return null;
        }
    }

    /// <summary>
    /// Result of sendRequestAsync: jsonContent holds the body on 200 or 426 and is null otherwise.
    /// </summary>
    public class ApiRequestResponse
    {
        public string jsonContent;
        public bool success;
        public SpecialResponses specialResponse;

        public enum SpecialResponses
        {
            None,
            ManualUpgradeRequired,
            ConnectionToServerFailed
        }
    }
}
