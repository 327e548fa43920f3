/*
 * Keeps session records keyed by their "tag" value and lets callers look them up by tag or by
 * position. StoreSessionInfo must run first. It keeps the first object stored for a tag and
 * ignores later ones, so a tag's session value stays fixed until Remove or Clear. GetTagByIndex
 * walks the dictionary in enumeration order, and Count gives the upper bound for that index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Crestron.ZaltaLio
{
    public class Session
    {
        // Variables
        private Log log;

        // Methods
        public void EnableLogging()
        {
            log = new Log("Session");
        }
        /// <summary>
        /// Holds the whole input object for each tag, not just its session field.
        /// </summary>
        private readonly Dictionary<string, Newtonsoft.Json.Linq.JObject> sessionStore = new Dictionary<string, Newtonsoft.Json.Linq.JObject>();

        // Constructor
        public Session()
        {
        }

        //Public Methods
        public string StoreSessionInfo(Newtonsoft.Json.Linq.JObject input)
        {
            // Input without a tag is not stored and null is returned, so callers must check for
            // null before using the tag.
            if (input["tag"] == null) return null;
            var tag = input["tag"].ToString();
            // For a duplicate tag the earlier object is kept, yet the tag is still returned just
            // as for a new entry.
            if (!sessionStore.ContainsKey(tag))
                sessionStore.Add(tag, input);

            return tag;
        }

        public void Clear()
        {
            sessionStore.Clear();
        }

        public void Remove(string tag)
        {
            sessionStore.Remove(tag);
        }

        public bool ContainsTag(string tag)
        {
            return sessionStore.ContainsKey(tag);
        }

        public string GetId(string tag)
        {
            try
            {
                // Reads the top-level "session" field. An unknown tag or a missing field gives ""
                // after logging.
                return sessionStore[tag]["session"].ToString();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetId - ERROR: {0}", e));
                return "";
            }
        }

        public string GetTagByIndex(int index)
        {
            try
            {
                // ElementAt follows the dictionary's enumeration order, which is not guaranteed to
                // be insertion order. An index outside 0 to Count()-1 throws and returns "".
                var item = sessionStore.ElementAt(index);
                return item.Key;
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetTagByIndex - ERROR: {0}", e));
                return "";
            }
        }

        public int Count()
        {
            return sessionStore.Count();
        }

        private class SessionData
        {
            public string locale = "";
            public List<object> filter = new List<object>();
        }

        private class SessionInfo
        {
            public string requestPath = "";
            public string tag = "";
            public SessionData data = new SessionData();
            public string session = "";
        }
    }
}
