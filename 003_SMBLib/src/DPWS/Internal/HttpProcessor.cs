using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SMBLib.DPWS.Internal
{
    /// <summary>
    /// One accepted connection of MyHttpServer: reads its request and hands it to the server.
    /// </summary>
    class HttpProcessor : IDisposable
    {
        internal readonly MyHttpClient Client;

        public HttpProcessor(TcpClient pClient, MyHttpServer pServer)
        {
            Client = new MyHttpClient(pClient, pServer);
        }

        public Task ProcessAsync()
        {
            return Client.Process();
        }

        public void Dispose()
        {
            Client.Dispose();
        }
    }
}
