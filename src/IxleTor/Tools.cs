/*
 * Collects driver-wide helpers. These are the static session id and logger shared by all callers,
 * a polling wait on a bool, a numeric version comparison, a one-shot timeout that reports a driver
 * error code, a flag wrapper the timeout can clear, and a string-keyed store of mixed object
 * types.
 */
using Crestron.ZaltaLio;
using Crestron.SimplSharp;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace IxleTor
{
    public static class Tools
    {
        /// <summary>
        /// This tag is the key passed to Session.GetId for MainId.
        /// </summary>
        public const string MainTag = "crestron";
        /// <summary>
        /// The id is looked up from the session on every read rather than stored.
        /// </summary>
        public static string MainId
            => session.GetId(MainTag);

        public static Session session = new Session();

        /// <summary>
        /// A lock object shared across the driver.
        /// </summary>
        public static readonly object registerLock = new object();

        /// <summary>
        /// Stays null unless assigned. Every log call in the driver goes through ?. or a null
        /// check, so a null logger silences output.
        /// </summary>
        public static Log log;

        /// <summary>
        /// Waits while the flag stays true, checking every 10 ms through the ref. It returns true
        /// as soon as the flag is false and false on timeout. For example, with timeoutMs 1000 it
        /// gives up after the 101st sleep, about 1010 ms. Any timeoutMs below 10 fails after the
        /// first sleep.
        /// </summary>
        public static bool Await(ref bool flag, int timeoutMs)
        {
            int count = 0;
            while (flag)
            {
                CrestronEnvironment.Sleep(10);
                count++;
                if (count > timeoutMs / 10)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Compares the digit runs in order as integers and returns 1, -1 or 0. For example,
        /// "1.2.10" against "1.2.9" gives 1, because 10 &gt; 9. When all shared parts match, the
        /// longer version wins, so "1.2" against "1.2.0" gives -1.
        /// </summary>
        public static int CompareVersion(string Version1, string Version2)
        {
            // Letters and separators are ignored. Only runs of digits count as version parts.
            Regex regex = new Regex(@"([\d]+)");

            MatchCollection match1 = regex.Matches(Version1);

            MatchCollection match2 = regex.Matches(Version2);

            int maxCount = Math.Min(match1.Count, match2.Count);

            for (int i = 0; i < maxCount; i++)
            {
                if (Convert.ToInt32(match1[i].Value) > Convert.ToInt32(match2[i].Value))
                    return 1;
                else if (Convert.ToInt32(match1[i].Value) < Convert.ToInt32(match2[i].Value))
                    return -1;
            }
            // Two strings with no digits both have zero parts and compare as equal.
            return match1.Count.CompareTo(match2.Count);
        }
    }

    /// <summary>
    /// Reports an error code once a number of seconds have passed, unless Cancel is called first.
    /// </summary>
    public class Timeout
    {
        private readonly CancellationTokenSource timeoutTokenSource;

        // version when no fail flag should be updated
        public Timeout(int timeoutInSeconds, DRIVER_ERROR_CODES error, Action<DRIVER_ERROR_CODES> ErrorOccured)
        {
            // The delay itself is never cancelled. The continuation checks the token, so Cancel
            // only stops the report if it runs before the delay ends.
            timeoutTokenSource = new CancellationTokenSource();
            var timeoutToken = timeoutTokenSource.Token;
            _ = Task.Delay(TimeSpan.FromSeconds(timeoutInSeconds))
                .ContinueWith(_ =>
                {
                    if (!timeoutToken.IsCancellationRequested)
                        ErrorOccured(error);
                });
        }

        // version when fail flag should be updated
        public Timeout(int timeoutInSeconds, DRIVER_ERROR_CODES error, Action<DRIVER_ERROR_CODES> ErrorOccured, RequestFlag flag)
        {
            timeoutTokenSource = new CancellationTokenSource();
            var timeoutToken = timeoutTokenSource.Token;
            _ = Task.Delay(TimeSpan.FromSeconds(timeoutInSeconds))
                .ContinueWith(_ =>
                {
                    if (!timeoutToken.IsCancellationRequested)
                    {
                        // The shared flag is cleared before the error is reported, so the handler
                        // already sees the request as no longer pending.
                        flag.Value = false;
                        ErrorOccured(error);
                    }
                });
        }

        /// <summary>
        /// Calling this after the timeout has fired has no effect.
        /// </summary>
        public void Cancel()
          => timeoutTokenSource?.Cancel();
    }

    /// <summary>
    /// Wraps a bool in a reference type, so a Timeout continuation can change the value the caller
    /// is holding.
    /// </summary>
    public class RequestFlag
    {
        public bool Value { get; set; }
        public RequestFlag()
        {
            Value = false;
        }
    }

    /// <summary>
    /// Stores objects of any class under string keys and returns them cast to the requested type.
    /// </summary>
    public class ModuleDict
    {
        public void Add<T>(string key, T value) where T : class
        {
            // Dictionary.Add throws on a duplicate key.
            _dict.Add(key, value);
        }

        public T GetValue<T>(string key) where T : class
        {
            // A missing key throws. A value of a different type comes back as null because of the
            // as cast.
            return _dict[key] as T;
        }

        public bool ContainsKey(string key)
        {
            return _dict.ContainsKey(key);
        }

        public int Count()
        {
            return _dict.Count();
        }

        /// <summary>
        /// The index follows the dictionary's enumeration order. ElementAt walks the entries to
        /// reach it, and an index out of range throws.
        /// </summary>
        public T GetValueByIndex<T>(int index) where T : class
        {
            return _dict.ElementAt(index).Value as T;
        }

        private System.Collections.Generic.Dictionary<string, object> _dict = new System.Collections.Generic.Dictionary<string, object>();
    }

}
