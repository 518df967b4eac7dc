using System;
using System.IO;
using System.Net;
using LibUtils;

namespace SMBLib.Server
{
    /// <summary>
    /// What a client asks of a share; the handlers of FileSystemShare.AccessRequested set Allow.
    /// </summary>
    public class AccessRequestArgs : EventArgs
    {
        public string UserName;
        public string Path;
        public FileAccess RequestedAccess;
        public string MachineName;
        public IPEndPoint ClientEndPoint;
        public bool Allow = true;

        public AccessRequestArgs(string userName, string path, FileAccess requestedAccess, string machineName, IPEndPoint clientEndPoint)
        {
            UserName = userName;
            Path = path;
            RequestedAccess = requestedAccess;
            MachineName = machineName;
            ClientEndPoint = clientEndPoint;
        }
    }

    /// <summary>
    /// A folder of the app shared over SMB: its file system is served through a FileSystemStore.
    /// Every access SMBLibrary checks goes through AccessRequested; a share made without Write
    /// access refuses writes whatever the handlers answer.
    /// </summary>
    public class FileSystemShare : SMBLibrary.Server.FileSystemShare
    {
        private readonly FileAccess m_access;
        private readonly FileSystemStore m_store;

        public FileSystemShare(string name, string description, FileAccess access, IFileSystem fileSystem)
            : this(name, description, access, new FileSystemStore(fileSystem))
        {
        }

        private FileSystemShare(string pName, string pDescription, FileAccess pAccess, FileSystemStore pStore) : base(pName, pStore)
        {
            Description = pDescription;
            m_access = pAccess;
            m_store = pStore;
            base.AccessRequested += OnAccessRequested;
        }

        public new event EventHandler<AccessRequestArgs> AccessRequested;

        public string Description { get; }

        /// <summary>
        /// The object that gives the share's file system to the app's own browser.
        /// </summary>
        public FileSystemStore Owner
        {
            get { return m_store; }
        }

        /// <summary>
        /// The name clients reach the share under.
        /// </summary>
        public string GetRemoteName()
        {
            return Name;
        }

        public FileSystemStore GetParentFileSystem()
        {
            return m_store;
        }

        internal bool IsLairt
        {
            get { return m_store.IsLairt; }
            set { m_store.IsLairt = value; }
        }

        private void OnAccessRequested(object sender, SMBLibrary.Server.AccessRequestArgs e)
        {
            bool vShareAllows = (m_access & e.RequestedAccess) == e.RequestedAccess;
            AccessRequestArgs vArgs = new AccessRequestArgs(e.UserName, e.Path, e.RequestedAccess, e.MachineName, e.ClientEndPoint);
            vArgs.Allow = vShareAllows;
            AccessRequested?.Invoke(this, vArgs);
            e.Allow = vShareAllows && vArgs.Allow;
        }
    }
}
