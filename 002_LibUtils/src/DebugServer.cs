using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace LibUtils
{
    /// <summary>
    /// Debug builds only: whoever connects to this TCP port receives MyDebug's lines from then on.
    /// </summary>
    public class DebugServer
    {
        private readonly TcpListener mListener;
        private readonly List<StreamWriter> mClients = new List<StreamWriter>();

        public DebugServer(IPAddress pAddress, int pPort)
        {
            mListener = new TcpListener(pAddress, pPort);
        }

        /// <summary>
        /// Where a DebugServer of this process already listens on the port (the app was started
        /// again in the same process), that one goes on serving MyDebug's lines and this one stays idle.
        /// </summary>
        public void Start()
        {
            try
            {
                mListener.Start();
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                MyDebug.WriteLine("DebugServer: {0}", ex.Message);
                return;
            }
            MyDebug.LineWritten += Send;
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient vClient;
                    try
                    {
                        vClient = await mListener.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    lock (mClients)
                    {
                        mClients.Add(new StreamWriter(vClient.GetStream(), new UTF8Encoding(false)) { AutoFlush = true });
                    }
                }
            });
        }

        public void Stop()
        {
            MyDebug.LineWritten -= Send;
            mListener.Stop();
        }

        private void Send(string pLine)
        {
            lock (mClients)
            {
                foreach (var vClient in mClients.ToArray())
                {
                    try
                    {
                        vClient.WriteLine(pLine);
                    }
                    catch (Exception)
                    {
                        mClients.Remove(vClient);
                    }
                }
            }
        }
    }
}
