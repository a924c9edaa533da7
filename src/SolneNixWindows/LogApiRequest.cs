/*
 * Wraps one log text as the indented JSON body that LogApiConnection posts.
 */
using Newtonsoft.Json;

namespace SolneNix
{
    public class LogApiRequest
    {
        public string loki;

        public string toJSON()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public string token = "1234567890";
    }
}
