/*
 * Keeps the latest JSON state for each room in a dictionary the caller owns, keyed by the text of
 * the input's room field.
 */
using System.Collections.Generic;

using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;

namespace Crestron.ZaltaLio
{
    public static class Tools
    {
        public static string StoreState(IDictionary<string, JObject> states, JObject input, Log log)
        {
            // Input without a room field is logged and yields null, and the dictionary is left
            // unchanged.
            if (input["room"] == null)
            {
                log?.Print($"Attempted to store state but room not found: { input.ToString(Newtonsoft.Json.Formatting.None) }");
                return null;
            }

            var key = input["room"].ToString();

            // A later input for the same room replaces the earlier one.
            if (states.ContainsKey(key))
            {
                states[key] = input;
            }
            else
            {
                states.Add(key, input);
            }

            return key;
        }
    }
}
