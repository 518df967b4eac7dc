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
        /// <summary>The one listening in this process: an app started again in the same process takes its port over.</summary>
        private static DebugServer sCurrent;

        public DebugServer(IPAddress pAddress, int pPort)
        {
            mListener = new TcpListener(pAddress, pPort);
        }

        public void Start()
        {
            sCurrent?.Stop();
            sCurrent = this;
            mListener.Start();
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
