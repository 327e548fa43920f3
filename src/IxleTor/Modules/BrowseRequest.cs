/*
 * Pairs a request id with the JSON response received for it.
 */
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxleTor.Modules
{
    public class BrowseRequest
    { 
        public string Id { get; set; }
        public JObject Response { get; set; }
    }
}
