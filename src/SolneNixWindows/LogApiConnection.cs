/*
 * Posts log text to a configured HTTP endpoint strictly one request at a time. sendLogEntry queues
 * an entry and kicks executeNextApiRequest, which starts a send only when no request is in flight.
 * Each send's continuation clears the in-flight slot and kicks the queue again, draining it until
 * it is empty.
 */
using SolneNix.VerifoneOperationResponses;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace SolneNix
{
    public class LogApiConnection
    {
        SystemConfig config;
        private ConcurrentQueue<LogApiRequest > apiRequestQueue = new ConcurrentQueue<LogApiRequest > ();
        private LogApiRequest currentApiRequest = null;
        private readonly object apiRequestLock = new object();

        private HttpClient client;

        public LogApiConnection(SystemConfig config)
        {
            this.config = config;
            client = new HttpClient();
        }

        /// <summary>
        /// success is set to true only for a 200 OK answer. An exception is logged at debug level
        /// and marks the result as failed.
        /// </summary>
        private async Task<ApiRequestResponse> sendRequestAsync(string jsonContent)
        {
            ApiRequestResponse responseObj = new ApiRequestResponse();

            var message = new HttpRequestMessage();
            message.Method = HttpMethod.Post;
            message.RequestUri = new Uri(config.LogAddress);
            message.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
            try
            {
                var response = await client.SendAsync(message, HttpCompletionOption.ResponseContentRead);
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string stringResponseContent = await response.Content.ReadAsStringAsync();

                    responseObj.success = true;
                    responseObj.jsonContent = stringResponseContent;
                }
            }
            catch (Exception e)
            {
                Logger.debug("Could not send log entry." + Environment.NewLine + e.Message + Environment.NewLine + e.InnerException?.ToString());
                responseObj.success = false;
            }
            return responseObj;
        }



        public void sendLogEntry(string log)
        {
            LogApiRequest req = new LogApiRequest();
            req.loki = log;
            apiRequestQueue.Enqueue(req);
            executeNextApiRequest();
        }

        private void executeNextApiRequest()
        {
            lock (apiRequestLock)
            {
                // currentApiRequest doubles as the busy flag. Checking and setting it under
                // apiRequestLock keeps two threads from starting parallel sends.
                if(currentApiRequest == null && apiRequestQueue.Count > 0)
                {
                    apiRequestQueue.TryDequeue(out currentApiRequest);
                    // If dequeuing yields nothing, the slot stays null and the recursive call
                    // rechecks the queue. Monitor locks are reentrant, so recursing while holding
                    // the lock does not deadlock.
                    if (currentApiRequest == null) {
                        executeNextApiRequest();
                        return;
                    }
                    string jsonContent = currentApiRequest.toJSON();
                    // The continuation runs whether the send succeeded or failed and ignores the
                    // response, so a failed entry is dropped and the queue keeps draining.
                    sendRequestAsync(jsonContent).ContinueWith((arg) => {
                        lock (apiRequestLock)
                        {
                            currentApiRequest = null;
                        }
                        executeNextApiRequest();
                    });
                }
            }
        }


    }
}
