using System;


namespace SolneNix
{
    /// <summary>
    /// Class ApiRequestSuccess fires when httpRequest is returned with a 200-series response code.
    /// </summary>
    public class ApiRequestSuccess : EventArgs
    {
        /// <summary>
        /// The raw response body as given by the caller.
        /// </summary>
        public string response;
        public ApiRequestSuccess(string response)
        {
            this.response = response;
        }
    }

    /// <summary>
    /// Class ApiRequestError fires when httpRequest related to payment is returned with something else than a 200-series response code.
    /// </summary>
    public class ApiRequestError : EventArgs
    {
        /// <summary>
        /// Carries no data; handlers learn only that the request failed.
        /// </summary>
        public ApiRequestError()
        {
            
        }
    }
}
