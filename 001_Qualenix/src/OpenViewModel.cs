/*
 * Backs the page that shows one opened file entry. The MIME type from MIMETypes decides which of
 * IsVideo, IsText, IsImage or IsUnknown is true, and VideoSource depends on it.
 * GetWebServerStreamUri serves the entry's native stream through a local HTTP server, and
 * LoadStream returns a readable stream from the native stream, from FileSystem or from a fresh SMB
 * connection, in that order of preference. ShareCommand writes the content to the app cache and
 * hands it to another Android app. Dispose stops the server before disposing the entry's native
 * object.
 */
using System;
using System.Linq;

using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using SMBLib;
using SMBLib.Client;
using LibUtils;
using LibUtils.Threading;
using System.Net.Sockets;

using System.IO;
using SMBLib.DPWS;
using LibUtils.Media;
using Android.Content;

namespace Qualenix
{
    public class OpenViewModel : BaseViewModel
    {
        HttpStreamServer mHttpStreamServer;
        public ICommand ShareCommand { get;  } 
        public FileSystemEntry FileSystemEntry { get; set; }
        public IFileSystem FileSystem { get; set; }
        public SMBCredential Credential { get; set; }

        /// <summary>
        /// Gives the full path only for entries classified as video or audio, and null otherwise.
        /// </summary>
        public string VideoSource
        {
            get
            {
                if (FileSystemEntry != null && IsVideo)
                {
                    return FileSystemEntry.FullName;
                }
                else
                {
                    return null;
                }
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            // The server reads the entry's native stream, so it is stopped before that stream is
            // disposed.
            this.CloseWebStreamServer();
            if (FileSystemEntry != null && FileSystemEntry.NativeObject is IDisposable)
            {
                ((IDisposable)FileSystemEntry.NativeObject).Dispose();
            }
        }

      


        /// <summary>
        /// Stop and Dispose errors are swallowed so that disposing the view model does not throw.
        /// </summary>
        void CloseWebStreamServer()
        {
            try
            {
                if (mHttpStreamServer != null)
                {
                    mHttpStreamServer.Stop();
                    mHttpStreamServer.Dispose();
                }
            }
            catch(Exception) { }
        }
        /// <summary>
        /// Audio types count as well, so an audio file is also treated as video.
        /// </summary>
        public bool IsVideo
        {
            get
            {
                string vContentType = MIMETypes.GetContentType(FileSystemEntry.FullName);
                return vContentType.Contains("video") || vContentType.Contains("audio");
            }
        }

        public bool IsText
        {
            get
            {
                string vContentType = MIMETypes.GetContentType(FileSystemEntry.FullName);
                return vContentType.Contains("text") || 
                vContentType.Contains("xml") ||
                vContentType.Contains("application/javascript") ||
                vContentType.Contains("application/json");
            }
        }

        public bool IsImage
        {
            get
            {
                return MIMETypes.GetContentType(FileSystemEntry.FullName).Contains("image");
            }
        }

        /// <summary>
        /// True only when none of the image, video/audio or text checks match.
        /// </summary>
        public bool IsUnknown
        {
            get
            {
                return !IsImage && !IsVideo && !IsText;
            }
        }

        /// <summary>
        /// Serializes ExecuteFileSystemEntry; the IsAvailable check there drops a second request
        /// while one is still running.
        /// </summary>
        AsyncLock mLock = new AsyncLock();


        public OpenViewModel()
        {
            ShareCommand = new Command(async () => await ExecuteFileSystemEntry(FileSystemEntry));
        }

        /// <summary>
        /// The server is created once and reused. If Start fails it is disposed and set back to
        /// null, so this call returns null and the next call tries again.
        /// </summary>
        public Uri GetWebServerStreamUri()
        {
            Uri vRetUri = null;
            // Here the content type comes from Name, while the Is* checks use FullName.
            string vContentType = MIMETypes.GetContentType(FileSystemEntry.Name);
            Stream vStream = FileSystemEntry.NativeObject as Stream;
            if(mHttpStreamServer == null)
            {
                mHttpStreamServer = new HttpStreamServer(vStream, vContentType);
                if (!mHttpStreamServer.Start())
                {
                    mHttpStreamServer.Dispose();
                    mHttpStreamServer = null;
                }
                // An SMBStream is given a reference to the server that reads it.
                if(vStream is SMBStream)
                {
                    ((SMBStream)vStream).HttpStreamServer = mHttpStreamServer;
                }
            }
            if (mHttpStreamServer != null)
            {
                vRetUri = new Uri(string.Format("http://127.0.0.1:{0}/{1}", mHttpStreamServer.Port, string.Format("{0}.{1}", new Random(Environment.TickCount).Next(), MIMETypes.GetExtension(vContentType))));
            }
            return vRetUri;
        }

        public async System.Threading.Tasks.Task<Stream> LoadStream(FileSystemEntry pFileSystemEntry)
        {
            Stream vRet = null;
            if (pFileSystemEntry.NativeObject is Stream)
            {
                // The page's one stream, which ExecuteFileSystemEntry reads again: the caller reads and closes a copy.
                vRet = new MemoryStream();
                await ((Stream)pFileSystemEntry.NativeObject).CopyToAsync(vRet);
                vRet.Position = 0;
            }
            else if (FileSystem != null)
            {
                // When there is no native stream, the file is opened read-only through the
                // assigned FileSystem with read sharing.
                vRet = await FileSystem.OpenFile(pFileSystemEntry.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None);
            }
            else if (Credential != null)
            {
                // Try open
                SMBLib.Client.SMBClient vClient = new SMBClient();
                Qualenix.Models.IPAndMac vMyIP = Qualenix.Models.NetworkInterfaceHelper.GetPreferredIP();
                IPAddress vBroadcast = Qualenix.Models.NetworkInterfaceHelper.GetBroadcastForCurrentNetwork();
                if (vMyIP != null && vMyIP.IPAddressV4 != null && vBroadcast != null)
                {
                    await vClient.Connect(vMyIP.IPAddressV4, vBroadcast, Qualenix.Services.Settings.DeviceName, this.Credential);
                    string vFileName = pFileSystemEntry.FullName;
                    // Example: "/Music/a/b.mp3" splits into ["Music","a","b.mp3"], giving share
                    // "Music" and sub-path "a\b.mp3"; a path with no segments returns null.
                    string[] vPaths = vFileName.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (vPaths.Length > 0)
                    {
                        string vShareName = vPaths[0];
                        ISMBFileStore vStore = await vClient.TreeConnectAsync(vShareName);
                        string vSubPath = string.Join("\\", vPaths.Skip(1));
                        vRet = await vClient.OpenFileStream(vClient, true, vStore, true, vSubPath);
                    }
                }
            }
            return vRet;
        }

        async System.Threading.Tasks.Task ExecuteFileSystemEntry(FileSystemEntry pFileSystemEntry)
        {
            // A second share request made while one is in progress returns at once instead of
            // waiting.
            if (!mLock.IsAvailable)
            {
                return;
            }
            using (await mLock.LockAsync())
            {
                // The temp cache is cleared before each share, so a file written by an earlier
                // share may be gone.
                await App.ClearTempCache();
                BusyText = Qualenix.Strings.LocalizedStrings.Instance["LOADING"];
                try
                {
                    Java.IO.File vFile = null;
                    Android.Net.Uri vAndroidUri = null;
                    if (pFileSystemEntry.NativeObject is Stream)
                    {
                        Stream vStream = pFileSystemEntry.NativeObject as Stream;
                        // Stream entries are written to a "QualeNix" folder under the Android
                        // cache directory, named after the entry, and overwritten if the file
                        // exists.
                        string sTempDirectory = LibUtils.Strings.Path.PathCombine(App.AndroidContext.CacheDir.Path, "QualeNix");
                        if(!Directory.Exists(sTempDirectory))
                        {
                            Directory.CreateDirectory(sTempDirectory);
                        }
                        string sTempFile = string.Format("{0}/{1}", sTempDirectory, pFileSystemEntry.Name);
                        MyDebug.WriteLine(string.Format("CREATING : {0}", sTempFile));

                        using (FileStream vStreamOut = File.Open(sTempFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                        {
                            // The stream is rewound first, because LoadStream or an earlier share
                            // may have left it at the end.
                            vStream.Position = 0;
                            await vStream.CopyToAsync(vStreamOut);
                        }

                        vFile = new Java.IO.File(sTempFile);
                        // The cache file is exposed through a FileProvider with authority
                        // "qualenixprovider", and the intent below grants read permission on that
                        // URI.
                        vAndroidUri = Android.Support.V4.Content.FileProvider.GetUriForFile(App.AndroidContext, "qualenixprovider", vFile);
                    }
                    else
                    {
                        // Entries without a stream are treated as local paths and passed as a file
                        // URI.
                        vFile = new Java.IO.File(pFileSystemEntry.FullName);
                        vAndroidUri = Android.Net.Uri.FromFile(vFile);
                    }
                    if (vFile != null)
                    {
                        string ext = Android.Webkit.MimeTypeMap.GetFileExtensionFromUrl(vFile.Name);
                        string mimeType = Android.Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension(ext);
                        Intent intent = new Intent(Intent.ActionView);
                        // Without a MIME type known for the extension, only the data URI is set
                        // and Android picks handlers without a type.
                        if (!string.IsNullOrWhiteSpace(mimeType))
                        {
                            intent.SetDataAndType(vAndroidUri, mimeType);
                        }
                        else
                        {
                            intent.SetData(vAndroidUri);
                        }
                        intent.SetFlags(ActivityFlags.NoHistory);
                        intent.AddFlags(ActivityFlags.GrantReadUriPermission);

                        Intent vIntentChooser = Intent.CreateChooser(intent, "Open");

                        // The chooser is used when some activity can handle the intent; otherwise
                        // the plain intent is started, and any exception it raises is caught and
                        // logged below.
                        if (intent.ResolveActivity(App.AndroidActivity.PackageManager) != null)
                        {
                            App.AndroidActivity.StartActivity(vIntentChooser);

                        }
                        else
                        {
                            App.AndroidActivity.StartActivity(intent);
                        }
                    }
                }
                catch (System.Exception eException)
                {
                    MyDebug.WriteLine(string.Format("EX-{0}", eException));
                }
            }
                
           
            
        }


    }
}
