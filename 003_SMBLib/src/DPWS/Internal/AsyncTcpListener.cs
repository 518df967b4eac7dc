/*
 * Wraps a TcpListener so that accepted connections arrive through the ClientAccepted event.
 * StartListening opens the socket and runs an accept loop on the thread pool. The loop passes each
 * client to the subscribers in turn. StopListening clears the shared _running flag and stops the
 * socket, which ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
namespace SMBLib.DPWS.Internal
{
    class AsyncTcpListener : TcpListener
    {
        public AsyncTcpListener(IPEndPoint endPoint) : base(endPoint) { }
        public AsyncTcpListener(IPAddress address, Int32 port) : base(address, port) { }
        public event ClientHandler<TcpListener, TcpClient> ClientAccepted;
        bool _running;
        public delegate void ClientHandler<TListener, TClient>(TListener listener, TClient client);
        public void StartListening()
        {
            base.Start();
            // Set before the loop starts, because the loop exits at once if the flag is false.
            _running = true;
            System.Threading.Tasks.Task.Run(new Func<Task>(AcceptLoopAsync));
        }
        public void StopListening()
        {
            _running = false;
            base.Stop();
        }
        async Task AcceptLoopAsync()
        {
            Console.WriteLine("Webserver running...");
            try
            {
                while (_running)
                {
                    try
                    {
                        TcpClient client;
                        client = await AcceptTcpClientAsync();
                        // The local copy stays non-null even if the last subscriber detaches
                        // between the check and the call.
                        var handler = ClientAccepted;
                        // Subscribers run inline, so the next accept waits until they return.
                        if (handler != null) handler(this, client);
                    }
                    catch (System.ObjectDisposedException)
                    {
                        // Stop disposes the socket and the pending accept throws here; clearing
                        // the flag ends the loop.
                        _running = false;
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }
            catch { }
        }
    }
}
