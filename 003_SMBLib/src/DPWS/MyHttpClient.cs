/*
 * Serves one HTTP exchange over an accepted TCP connection. Process reads the request line and
 * headers byte by byte from the client stream. GET and HEAD requests go to the server with a null
 * body; any other method has its body buffered into memory by Content-Length first. The server
 * answers through the Write* methods, which write to the same network stream. Any failure while
 * reading or handling the request is answered with a 404, and Dispose releases both stream
 * references and the client.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Text.RegularExpressions;
using LibUtils;

namespace SMBLib.DPWS
{
    sealed internal class MyHttpClient : IDisposable
    {
        public Stream OutputStream { get { return outputStream; } set { outputStream = value; } }
        public string HttpMethod { get { return httpMethod; } set { httpMethod = value; } }
        public string HttpUrl { get { return httpUrl; } set { httpUrl = value; } }
        public string HttpProtocolVersion { get { return httpProtocolVersion; } set { httpProtocolVersion = value; } }
        /// <summary>
        /// Filled by ParseHeader; handlers read request headers here with case-insensitive names.
        /// </summary>
        public IDictionary<object, object> HttpHeaders { get { return httpHeaders; } }
        private TcpClient client;
        private MyHttpServer server;
        private Stream inputStream; // request stream
        private Stream outputStream; // response stream
        private string httpMethod;
        private string httpUrl;
        private string httpProtocolVersion;
        const int BufSize = 4096;
        /// <summary>
        /// The comparer wraps ordinal case-insensitive string comparison, so a lookup for
        /// "Content-Length" also finds a header sent as "content-length".
        /// </summary>
        private IDictionary<object, object> httpHeaders = new Dictionary<object, object>(EqualityComparer<object>.Create(StringComparer.OrdinalIgnoreCase.Equals, StringComparer.OrdinalIgnoreCase.GetHashCode));
        private object syncRoot = new object();
        /// <summary>
        /// 31457280 is 30 × 1024 × 1024. It limits both a single request or header line and a POST
        /// body.
        /// </summary>
        private static int MaxPostSize = 31457280; // 30 MB

        // Constructs a new responder object capable of responding to HTTP requests
        public MyHttpClient(TcpClient client, MyHttpServer server)
        {
            // This sets a static, process-wide property each time an instance is built, not a
            // per-client setting.
            Regex.CacheSize = 100;
            this.client = client;
            this.server = server;
        }

        public void Dispose()
        {
            // Each resource is released in its own try block, so an exception from one Dispose
            // does not stop the others from being released.
            try
            {
                // inputStream and OutputStream are set from the same client.GetStream() in
                // Process, so the same stream object is disposed twice here.
                inputStream?.Dispose();
                inputStream = null;
            }
            catch (Exception)
            {
            }
            try
            {
                OutputStream?.Dispose();
                OutputStream = null;
            }
            catch (Exception)
            {
            }
            try
            {
                client?.Dispose();
                client = null;
            }
            catch (Exception)
            {
            }
        }

        // Reads one line; carriage returns are skipped and the method fails when the connection ends or the line exceeds the request size limit
        async private Task<string> ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            while (true)
            {
                int ch = stream.ReadByte();
                // A '\r' is dropped wherever it appears, not only just before '\n', so both "\r\n"
                // and a bare "\n" end a line.
                if (ch == '\r')
                {
                    continue;
                }
                if (ch == '\n')
                {
                    return line.ToString();
                }
                if (ch == -1)
                {
                    throw new IOException("Client disconnected during request");
                }
                // The check runs before Append, so a line may reach MaxPostSize chars; the next
                // byte that is not a line ending then throws.
                if (line.Length >= MaxPostSize)
                {
                    throw new Exception("http request line too long for this simple server");
                }
                line.Append(Convert.ToChar(ch));
            }
        }

        // Reads and Processes an HTTP request
        public async Task Process()
        {
            try
            {
                // The inner catch sends a 404 for any parse or handler error. The outer catch
                // handles errors that escape it, such as a WriteFailure on a broken connection.
                if (client != null)
                {
                    inputStream = client.GetStream();
                    OutputStream = client.GetStream();

                    try
                    {
                        // If the very first line is empty, ReadHeaders returns without a request
                        // line. HttpMethod then stays null, the Equals call throws, and the client
                        // gets a 404.
                        await ReadHeaders(inputStream);

                        if (HttpMethod.Equals("GET") || HttpMethod.Equals("HEAD"))
                        {
                            await HandleGetRequest();
                        }
                        else
                        {
                            await HandlePostRequest();
                        }
                    }
                    catch (Exception x)
                    {
                        MyDebug.WriteLine("Exception: " + x);
                        await WriteFailure();
                    }
                }
            }
            catch (Exception x)
            {
                MyDebug.WriteLine("EX87654:{0}", x);
            }
        }

        // Reads the request line and the headers until an empty line is received
        async private Task ReadHeaders(Stream stream)
        {
            string readline = null;
            // Tracks whether the request line has been consumed, so the first non-empty line is
            // parsed as the request line and all later ones as headers.
            var first = false;

            while ((readline = await ReadLine(stream)) != "")
            {
                if (readline != null)
                {
                    if (!first)
                    {
                        ParseRequestLine(readline);
                        first = true;
                        continue;
                    }
                    ParseHeader(readline);
                }
            }
        }

        // Splits the request line into method, url and protocol version
        public void ParseRequestLine(string e)
        {
            // A request line needs exactly three single-space-separated parts. A doubled space
            // yields an empty token, which makes four and throws.
            string[] tokens = e.Split(' ');
            if (tokens.Length != 3)
            {
                throw new Exception("invalid http request line");
            }
            // The method is upper-cased so that Process's comparison with "GET" and "HEAD" also
            // matches lowercase methods.
            HttpMethod = tokens[0].ToUpper();
            HttpUrl = tokens[1];
            HttpProtocolVersion = tokens[2];
        }

        public void ParseHeader(string e) // read as header
        {
            if (!string.IsNullOrEmpty(e))
            {
                // The split is limited to two parts, so a value that holds colons, as in "Host:
                // a:8080", stays whole.
                var parts = e.Split(new[] { ':' }, 2);
                var name = parts[0].Trim();
                var value = parts[1].Trim();
                if (!string.IsNullOrEmpty(name))
                {
                    // A repeated header name overwrites the earlier value.
                    HttpHeaders[name] = value;
                }
            }
        }

        // Processes HTTP GET and HEAD requests
        async public Task HandleGetRequest()
        {
            await server.HandleRequestAsync(this, null);
        }

        // Processes all other requests, reading the posted body first
        async public Task HandlePostRequest()
        {
            // Without a Content-Length header, the handler still gets an empty, non-null stream,
            // which separates this path from GET and HEAD.
            using (var ms = new MemoryStream())
            {
                if (httpHeaders.ContainsKey("Content-Length"))
                {
                    // A non-numeric value throws here and ends in a 404. A negative value skips
                    // the read loop and leaves an empty body.
                    int contentLength = Convert.ToInt32(httpHeaders["Content-Length"]);
                    if (contentLength > MaxPostSize)
                    {
                        throw new Exception(string.Format("POST Content-Length({0}) too big for this simple server", contentLength));
                    }
                    byte[] buf = new byte[BufSize];
                    int toRead = contentLength;
                    // Reads at most BufSize bytes per call. For example, a Content-Length of 10000
                    // takes reads of 4096, 4096 and 1808 bytes, as long as the stream returns full
                    // chunks.
                    while (toRead > 0)
                    {
                        int numread = inputStream.Read(buf, 0, Math.Min(BufSize, toRead));
                        if (numread == 0)
                        {
                            if (toRead == 0)
                            {
                                break;
                            }
                            throw new Exception("Client disconnected during post");
                        }
                        toRead -= numread;
                        ms.Write(buf, 0, numread);
                    }
                    // Rewinds so the handler reads the body from its first byte.
                    ms.Seek(0, SeekOrigin.Begin);
                }
                // The memory stream is disposed when this method returns, so the handler must
                // finish with it before its task completes.
                await server.HandleRequestAsync(this, ms);
            }
        }

        // Print a HTTP message line
        async public Task WriteLine(string l)
        {
            // Appends CRLF and encodes as UTF-8. Nothing is flushed here.
            byte[] buffer = Encoding.UTF8.GetBytes(l + "\r\n");
            await WriteBytes(buffer, 0, buffer.Length);
        }

        async public Task WriteBytes(byte[] buf, int o, int length)
        {
            await OutputStream.WriteAsync(buf, o, length);
        }

        // Sends a 200 response header for html content
        async public Task WriteSuccess()
        {
            await WriteSuccess("text/html");
        }

        // Sends a 200 response header
        async public Task WriteSuccess(string contentType)
        {
            // The blank line written last ends the header block; the caller may then send body
            // bytes with WriteBytes.
            await WriteLine("HTTP/1.0 200 OK");
            await WriteLine("Content-Type: " + contentType);
            await WriteLine("Connection: close");
            await WriteLine(""); // blank line!!
        }

        // Sends 404-Not Found response
        async public Task WriteFailure()
        {
            await WriteLine("HTTP/1.0 404 File not found");
            await WriteLine("Connection: close");
            await WriteLine(""); // blank line!!
        }

        // Sends 500-Internal Error response
        async public Task WriteServerError()
        {
            await WriteLine("HTTP/1.0 500 Internal Error");
            await WriteLine("Connection: close");
            await WriteLine(""); // blank line!!
        }

        private static string FormatHeaders(Dictionary<string, string> headers)
        {
            // Renders each entry as "Key: Value\r\n". A null dictionary yields an empty string, so
            // no extra headers are added.
            string result = "";
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    result += string.Format("{0}: {1}\r\n", header.Key, header.Value);
                }
            }
            return result;
        }

        // Prints the headers of a full response
        async public Task WriteResponseHeader(string contentType, long contentLength = -1, Dictionary<string, string> headers = null)
        {
            // The default of -1 leaves out Content-Length. A null argument in string.Format
            // renders as an empty string.
            string lengthHeader = contentLength >= 0 ? string.Format("Content-Length: {0}\r\n", contentLength) : null;
            string extraHeaders = FormatHeaders(headers);

            string response = string.Format(
                "HTTP/1.0 200 OK\r\nConnection: close\r\nServer: Qualenix Server/1.0\r\nDate: {0}\r\nContent-Type: {1}\r\n{2}Accept-Ranges: bytes\r\n{3}\r\n",
                DateTime.Now.ToString("r"), contentType, lengthHeader, extraHeaders);
            var bytes = Encoding.UTF8.GetBytes(response);

            await OutputStream.WriteAsync(bytes, 0, bytes.Length);
            // Only headers are sent and flushed here; the caller writes the body afterwards on
            // OutputStream.
            await OutputStream.FlushAsync();
        }

        // Prints a full response with a text body
        async public Task WriteResponse(string contentType, Dictionary<string, string> headers = null, string content = null)
        {
            byte[] body = Encoding.UTF8.GetBytes(content ?? "");
            // The length counts UTF-8 bytes, not chars; for example, "é" counts as 2. It is never
            // negative, so Content-Length is always sent.
            int contentLength = body.Length;
            string lengthHeader = contentLength >= 0 ? string.Format("Content-Length: {0}\r\n", contentLength) : null;
            string extraHeaders = FormatHeaders(headers);

            string response = string.Format(
                "HTTP/1.0 200 OK\r\nConnection: close\r\nServer: Qualenix Server/1.0\r\nDate: {0}\r\nContent-Type: {1}\r\n{2}Accept-Ranges: bytes\r\n{3}\r\n",
                DateTime.Now.ToString("r"), contentType, lengthHeader, extraHeaders);
            var bytes = Encoding.UTF8.GetBytes(response);

            await OutputStream.WriteAsync(bytes, 0, bytes.Length);
            // The body follows the header block directly. Unlike WriteResponseHeader, this method
            // does not flush.
            await OutputStream.WriteAsync(body, 0, body.Length);
        }

        // Prints the headers of a partial (range) response; rangeEnd is the last byte sent
        async public Task WritePartialResponseHeader(string contentType, long totalLength, Dictionary<string, string> headers, long rangeStart, long rangeEnd)
        {
            // The range is inclusive. For rangeStart 100, rangeEnd 199 and totalLength 1000, it
            // sends Content-Length 100 and "Content-Range: bytes 100-199/1000". A negative
            // totalLength leaves out both headers.
            string lengthHeader = totalLength >= 0
                ? string.Format("Content-Length: {0}\r\n", rangeEnd + 1 - rangeStart)
                : null;
            string rangeHeader = totalLength >= 0
                ? string.Format("Content-Range: bytes {0}-{1}/{2}\r\n", rangeStart, rangeEnd, totalLength)
                : null;
            string extraHeaders = FormatHeaders(headers);

            string response = string.Format(
                "HTTP/1.0 206 Partial Content\r\nConnection: close\r\nServer: Qualenix Server/1.0\r\nDate: {0}\r\nContent-Type: {1}\r\nAccept-Ranges: bytes\r\n{2}{3}{4}\r\n",
                DateTime.Now.ToString("r"), contentType, lengthHeader, extraHeaders, rangeHeader);
            var bytes = Encoding.UTF8.GetBytes(response);

            await OutputStream.WriteAsync(bytes, 0, bytes.Length);
            await OutputStream.FlushAsync();
        }
    }
}
