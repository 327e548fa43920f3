/*
 * Tracks the current and previous JSON state for each room, so callers can read the source list
 * and the active source and can detect changes in the visible sources. StoreState, under a lock,
 * keys the input by its room field. It moves any existing object into prevStates before replacing
 * it, and a first store pairs the new state with an empty prior object.
 * HaveAvailableSourcesChanged compares the two, and the getters read only the current state. Only
 * StoreState takes the lock; the readers, Remove and Clear touch the dictionaries without it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Crestron.ZaltaLio
{
    public class Sources
    {
        // Variables
        private Log log;
        private readonly IDictionary<string, JObject> states = new Dictionary<string, JObject>();
        /// <summary>
        /// Holds the object that the latest StoreState replaced for each room. Keys are added and
        /// removed together with states, so the two dictionaries hold the same rooms.
        /// </summary>
        private readonly IDictionary<string, JObject> prevStates = new Dictionary<string, JObject>();
        /// <summary>
        /// Serializes StoreState so the read-move-write across both dictionaries happens as one
        /// step.
        /// </summary>
        private readonly object sourceLock = new object();

        // Constructor
        public Sources()
        {
        }

        //Methods
        public void EnableLogging()
        {
            log = new Log("Sources");
        }

        public string StoreState(JObject input)
        {
            lock (sourceLock)
            {
                // Input without a room field is ignored and null is returned; neither dictionary
                // changes.
                if (input["room"] == null) return null;
                var room = input["room"].ToString();
                if (states.ContainsKey(room))
                {
                    // The old object is saved before the overwrite so the change check compares
                    // new against old. Example: storing A and then B leaves states[room] = B and
                    // prevStates[room] = A.
                    prevStates[room] = states[room];
                    states[room] = input;
                }
                else
                {
                    // The empty prior object has no data, so its visible_sources reads as null.
                    // The first store therefore counts as a change unless the new state also lacks
                    // visible_sources.
                    prevStates.Add(room, new JObject());
                    states.Add(room, input);
                }
                return room;
            }
        }

        public bool HaveAvailableSourcesChanged(string roomName)
        {
            // DeepEquals compares structure and values, so the same sources in a new order count
            // as a change. The ?. covers a missing data object, but an unknown room throws
            // KeyNotFoundException, so call this only after the room has been stored.
            return !JToken.DeepEquals(states[roomName]["data"]?["visible_sources"], prevStates[roomName]["data"]?["visible_sources"]);
        }

        //Public Methods
        public void Remove(string key)
        {
            // Removing from both dictionaries keeps their keys in step for the next change check.
            prevStates.Remove(key);
            states.Remove(key);
        }

        public void Clear()
        {
            prevStates.Clear();
            states.Clear();
        }


        public int Count(string roomName)
        {
            try
            {
                // Counts the items of the current visible_sources. A missing list or an unknown
                // room returns 0 after logging.
                return states[roomName]["data"]["visible_sources"].Count();
            }
            catch (Exception e)
            {
                if (log != null) log.Print("Count - ERROR: " + e);
                return 0;
            }
        }

        public string GetSystemName(string roomName, int sourceIndex)
        {
            try
            {
                // A null entry returns null, while an out-of-range index or an unknown room
                // returns "". Callers must treat both as "no source".
                if (states[roomName]["data"]["visible_sources"][sourceIndex] == null) { return null; }
                else { return states[roomName]["data"]["visible_sources"][sourceIndex]["system_name"].ToString(); }
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetSystemName - ERROR: {0}", e));
                return "";
            }
        }

        public string GetDisplayName(string roomName, int sourceIndex)
        {
            try
            {
                if (states[roomName]["data"]["visible_sources"][sourceIndex] == null) { return null; }
                else { return states[roomName]["data"]["visible_sources"][sourceIndex]["display_name"].ToString(); }
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetDisplayName - ERROR: {0}", e));
                return "";
            }
        }

        public string GetActiveSystemName(string roomName)
        {
            try
            {
                // current_source is read as a single object rather than by index. A missing object
                // or field gives "" after logging.
                return states[roomName]["data"]["current_source"]["system_name"].ToString();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetActiveSystemName - ERROR: {0}", e));
                return "";
            }
        }

        public string GetActiveDisplayName(string roomName)
        {
            try
            {
                return states[roomName]["data"]["current_source"]["display_name"].ToString();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetActiveDisplayName - ERROR: {0}", e));
                return "";
            }
        }

        public string GetActiveType(string roomName)
        {
            try
            {
                return states[roomName]["data"]["current_source"]["type"].ToString();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetActiveType - ERROR: {0}", e));
                return "";
            }
        }
    }
}
