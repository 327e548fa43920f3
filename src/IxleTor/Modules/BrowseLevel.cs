/*
 * Records one level of browsing: its header, the raw JSON response, its request type and any
 * search argument.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IxleTor.Modules
{
    public class BrowseLevel
    {
        public string Header { get; set; }
        public JObject BrowseJson { get; set; }
        public RequestType Type { get; set; }
        public string SearchArg { get; set; }
    }
}
