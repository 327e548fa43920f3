/*
 * Pairs a match request id and its search argument with the JSON response received for it.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;

namespace IxleTor.Modules
{
    public class MatchRequest
    {
        public string Id { get; set; }
        public string SearchArg { get; set; }
        public JObject Response { get; set; }
    }
}
