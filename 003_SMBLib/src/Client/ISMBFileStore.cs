using System;
using System.Threading.Tasks;
using SMBLibrary;

namespace SMBLib.Client
{
    /// <summary>
    /// A share connected by SMBClient.TreeConnectAsync; the SMBClient methods work on it.
    /// </summary>
    public interface ISMBFileStore
    {
        Task DisconnectAsync();
    }

    /// <summary>
    /// SMBLibrary's file store of a share, used only under its SMBClient's lock.
    /// </summary>
    class SMBFileStore : ISMBFileStore
    {
        readonly SMBClient mClient;
        internal readonly SMBLibrary.Client.ISMBFileStore mStore;

        public SMBFileStore(SMBClient pClient, SMBLibrary.Client.ISMBFileStore pStore)
        {
            mClient = pClient;
            mStore = pStore;
        }

        internal Task<T> RunLocked<T>(Func<INTFileStore, T> pAction)
        {
            return mClient.RunLocked(c => pAction(mStore));
        }

        public Task DisconnectAsync()
        {
            return RunLocked(s => mStore.Disconnect());
        }
    }
}
