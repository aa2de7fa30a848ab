using System.Collections.Generic;
using System.Collections.Specialized;

namespace DataAccessLibrary.Utility.Base.WebForms
{
    /// <summary>
    /// The library's web state: Session, Application, Cache and Request. Outside a web host they
    /// are kept in this process, one session for the whole process.
    /// </summary>
    public class HttpContext
    {
        internal HttpContext()
        {
        }

        public static HttpContext Instance { get; } = new HttpContext();

        public StateBag Session { get; } = new StateBag();

        public StateBag Application { get; } = new StateBag();

        public StateBag Cache { get; } = new StateBag();

        public HttpRequest Request { get; } = new HttpRequest();
    }

    /// <summary>
    /// Values by key; a missing key reads as null.
    /// </summary>
    public class StateBag
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string key]
        {
            get
            {
                lock (values)
                {
                    return values.TryGetValue(key, out object value) ? value : null;
                }
            }
            set
            {
                lock (values)
                {
                    values[key] = value;
                }
            }
        }

        public void Clear()
        {
            lock (values)
            {
                values.Clear();
            }
        }
    }

    public class HttpRequest
    {
        /// <summary>
        /// Outside a web host the request comes from this machine.
        /// </summary>
        public NameValueCollection ServerVariables { get; } = new NameValueCollection { { "REMOTE_ADDR", "127.0.0.1" } };
    }
}
