/*
 * Runs a small HTTP server over a TCP listener. Start drops any earlier listener and binds a new
 * one to the current address and port. Each accepted connection is wrapped in an HttpProcessor,
 * processed on the thread pool and disposed once processing ends. Requests arrive back through
 * ProcessRequestAsync, which hands them to HandleRequestAsync with or without a body.
 * ParseQueryString is a helper that turns a query string into a name/value map.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
namespace SMBLib.DPWS
{
    public partial class MyHttpServer : IDisposable
    {
        /// <summary>
        /// Read only by Start, so UpdateIPAddress changes nothing until the next Start.
        /// </summary>
        protected System.Net.IPAddress _address;
        protected int _port;
        private Internal.AsyncTcpListener _listener;
        public MyHttpServer(System.Net.IPAddress address, int port)
        {
            this._address = address;
            this._port = port;
        }
        public int Port
        {
            get
            {
                // Returns 0 when not listening or when the bound endpoint is not an IP endpoint.
                if (_listener == null || _listener.LocalEndpoint == null || (!(_listener.LocalEndpoint is System.Net.IPEndPoint)))
                    return (0);
                return (((System.Net.IPEndPoint)_listener.LocalEndpoint).Port);
            }
        }
        public void Dispose()
        {
            Stop();
        }
        /// <summary>
        /// Unsubscribes before stopping so no further accepted clients reach this server; errors
        /// are logged, not thrown, and a second call does nothing.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (_listener != null)
                {
                    _listener.ClientAccepted -= this.OnClientAccepted;
                    _listener.StopListening();
                    _listener = null;
                }
            }
            catch (System.Exception ex)
            {
                LibUtils.MyDebug.WriteLine("EX-vdf54vd:{0}", ex);
            }
        }
        public void UpdateIPAddress(System.Net.IPAddress pNewIPAddressServer)
        {
            _address = pNewIPAddressServer;
        }
        /// <summary>
        /// Returns false after logging when creating or starting the listener throws.
        /// </summary>
        public bool Start()
        {
            var result = false;
            Stop();
            try
            {
                _listener = new Internal.AsyncTcpListener(_address, _port);
                _listener.ClientAccepted += this.OnClientAccepted;
                _listener.StartListening();
                result = true;
            }
            catch (System.Exception ex)
            {
                LibUtils.MyDebug.WriteLine("EX-HTTPSERVR-LISTEN:{0}", ex);
            }
            return (result);
        }
        /// <summary>
        /// Nothing awaits this handler, so every error is caught and logged here; the processor is
        /// disposed once ProcessAsync completes or fails.
        /// </summary>
        async void OnClientAccepted(TcpListener listener, TcpClient client)
        {
            try
            {
                using (var processor = new Internal.HttpProcessor(client, this))
                {
                    await Task.Run(new Func<Task>(processor.ProcessAsync));
                }
            }
            catch (System.Exception ex)
            {
                LibUtils.MyDebug.WriteLine("EX-dfd446:{0}", ex);
            }
        }
        internal static IDictionary<string, string> ParseQueryString(string query)
        {
            // Names are matched ignoring case.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(query))
            {
                // For a full URL only the query part after the host and path is parsed.
                if (query.StartsWith("http:") || query.StartsWith("https:"))
                    query = (new Uri(query)).Query;
                if (query.Length > 0 && query[0] == '?')
                    query = query.Substring(1);
                int length = query.Length;
                int index = 0;
                // The inner loop stops on '&' and this loop's increment steps past it to the next
                // pair.
                for (; index < length; index++)
                {
                    int start = index;
                    int equalsIndex = -1;
                    for (; index < length; index++)
                    {
                        char current = query[index];
                        // Only the first '=' splits a pair, so "a=1=2&b" gives a = "1=2", and b,
                        // having no '=', is left out.
                        if (current == '=')
                        {
                            if (equalsIndex < 0)
                                equalsIndex = index;
                        }
                        else if (current == '&')
                            break;
                    }
                    string name;
                    string value;
                    if (equalsIndex >= 0)
                    {
                        name = Uri.UnescapeDataString(query.Substring(start, equalsIndex - start));
                        value = Uri.UnescapeDataString(query.Substring(equalsIndex + 1, index - equalsIndex - 1));
                    }
                    else
                    {
                        name = null;
                        value = Uri.UnescapeDataString(query.Substring(start, index - start));
                    }
                    if (name != null)
                    {
                        // A repeated name keeps its last value.
                        if (result.ContainsKey(name))
                            result[name] = value;
                        else
                            result.Add(name, value);
                    }
                }
            }
            return (result);
        }
        internal async Task ProcessRequestAsync(Internal.HttpProcessor processor)
        {
            await HandleRequestAsync(processor, null);
        }
        /// <summary>
        /// Carries the request body; the overload above passes null for requests without one.
        /// </summary>
        internal async Task ProcessRequestAsync(Internal.HttpProcessor processor, System.IO.MemoryStream stream)
        {
            await HandleRequestAsync(processor, stream);
        }
    }
}
