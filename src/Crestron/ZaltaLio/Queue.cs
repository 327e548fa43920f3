/*
 * Stores the latest JSON state for each room through Tools.StoreState and answers whether the
 * room's queue is empty, judged from data.queue_length.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Crestron.ZaltaLio
{
    public class Queue
    {
        // Variables
        private Log log;
        private readonly IDictionary<string, JObject> states = new Dictionary<string, JObject>();

        // Constructor
        public Queue()
        {
        }

        //Methods
        public void EnableLogging()
        {
            log = new Log("Queue");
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

        public bool IsEmpty(string roomName)
        {
            try
            {
                // The queue counts as empty only when queue_length is exactly 0. An unreadable
                // length returns false, so a room with no stored state is reported as not empty.
                return states[roomName]["data"]["queue_length"].Value<int>() == 0;
            }
            catch (Exception e)
            {
                if (log != null) log.Print("IsEmpty - ERROR: " + e);
                return false;
            }
        }
    }
}
