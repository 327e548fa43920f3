/*
 * Stores the latest JSON state for each room through Tools.StoreState and reads entries of its
 * data.children collection by index. Count gives the number of children, and the getters read one
 * child's class or id. Failures are logged once logging is enabled. They return 0 from Count and
 * an empty string from the getters, while a null child gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Crestron.ZaltaLio
{
    public class Services
    {
        // Variables
        private Log log;
        private readonly IDictionary<string, JObject> states = new Dictionary<string, JObject>();
        
        // Constructor
        public Services()
        {
        }

        //Methods
        public void EnableLogging()
        {
            log = new Log("Services");
         }

        public string StoreState(JObject input)
        {
            return Tools.StoreState(states, input, log);
        }

        //Public Methods
        public void Remove(string key)
        {
            states.Remove(key);
        }

        public void Clear()
        {
            states.Clear();
        }

        public int Count(string roomName)
        {
            try
            {
                // Count() is the LINQ extension over the children token's items. A missing
                // children token passes null to it, which throws, so the method returns 0 after
                // logging.
                return states[roomName]["data"]["children"].Count();
            }
            catch (Exception e)
            {
                log?.Print(string.Format("Count - ERROR: {0}", e));
                return 0;
            }
        }

        public string GetClass(string roomName, int serviceIndex)
        {
            try
            {
                // A null child returns null, whereas an unknown room or an index out of range
                // throws and returns "". Callers must handle both null and empty as "no entry".
                if (states[roomName]["data"]["children"][serviceIndex] == null) { return null; }
                else { return states[roomName]["data"]["children"][serviceIndex]["class"].ToString(); }
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetClass - ERROR: {0}", e));
                return "";
            }
        }

        public string GetId(string roomName, int serviceIndex)
        {
            try
            {
                // The same null-versus-empty split as GetClass applies here, reading the "id"
                // field instead of "class".
                if (states[roomName]["data"]["children"][serviceIndex] == null) { return null; }
                else { return states[roomName]["data"]["children"][serviceIndex]["id"].ToString(); }
            }
            catch (Exception e)
            {
                log?.Print(string.Format("GetId - ERROR: {0}", e));
                return "";
            }
        }
    }
}
