// Stand-in for Android's storage access framework and content providers (Android.Provider,
// Android.Database, ContentResolver of Mono.Android) and for the support library's FileProvider,
// LocalBroadcastManager and DocumentFile, over the folders of the device folder. Content URIs map to paths:
//   content://com.android.externalstorage.documents/tree/primary%3AREL[/document/primary%3AREL[/children]]
//   content://com.android.externalstorage.documents/document/primary%3AREL
// where REL is a path under sdcard/ ("raw:" and an absolute path for a file elsewhere), and
//   content://AUTHORITY/root/ABSOLUTE-PATH for FileProvider's URIs, file:///ABSOLUTE-PATH for files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Database;
using Android.OS;
using Android.Provider;
using AndroidStub;
using Uri = Android.Net.Uri;

namespace AndroidStub
{
    static class Documents
    {
        internal const string ExternalAuthority = "com.android.externalstorage.documents";

        static string Encode(string pText)
        {
            return System.Uri.EscapeDataString(pText);
        }

        internal static string DocumentId(string pPath)
        {
            string vRelative = Path.GetRelativePath(Phone.ExternalDir, Path.GetFullPath(pPath));
            return vRelative.StartsWith("..") ? "raw:" + Path.GetFullPath(pPath) : "primary:" + (vRelative == "." ? string.Empty : vRelative);
        }

        internal static string PathOf(string pDocumentId)
        {
            if (pDocumentId.StartsWith("raw:"))
            {
                return pDocumentId.Substring(4);
            }
            if (pDocumentId.StartsWith("primary:"))
            {
                return Path.Combine(Phone.ExternalDir, pDocumentId.Substring(8));
            }
            throw new Java.IO.FileNotFoundException($"No root for {pDocumentId}");
        }

        internal static Uri TreeUri(string pPath)
        {
            return Uri.Parse($"content://{ExternalAuthority}/tree/{Encode(DocumentId(pPath))}");
        }

        internal static Uri DocumentUri(string pPath)
        {
            return Uri.Parse($"content://{ExternalAuthority}/document/{Encode(DocumentId(pPath))}");
        }

        internal static Uri TreeDocumentUri(Uri pTree, string pDocumentId)
        {
            return Uri.Parse($"content://{pTree.Authority}/tree/{Encode(DocumentsContract.GetTreeDocumentId(pTree))}/document/{Encode(pDocumentId)}");
        }

        internal static string PathOf(Uri pUri)
        {
            if (pUri.Scheme == "file")
            {
                return System.Uri.UnescapeDataString(pUri.Path);
            }
            if (pUri.Authority == ExternalAuthority)
            {
                IList<string> vSegments = pUri.PathSegments;
                return PathOf(vSegments.Count == 2 && vSegments[0] == "tree" ? vSegments[1] : DocumentsContract.GetDocumentId(pUri));
            }
            IList<string> vParts = pUri.PathSegments;
            if (vParts.Count > 0 && vParts[0] == "root")
            {
                return "/" + string.Join("/", vParts.Skip(1));
            }
            throw new Java.IO.FileNotFoundException($"No content provider: {pUri}");
        }

        /// <summary>Android's way with a taken name: "name (1).ext", "name (2).ext", ...</summary>
        internal static string UniquePath(string pDirectory, string pName)
        {
            string vPath = Path.Combine(pDirectory, pName);
            for (int i = 1; File.Exists(vPath) || Directory.Exists(vPath); i++)
            {
                vPath = Path.Combine(pDirectory, $"{Path.GetFileNameWithoutExtension(pName)} ({i}){Path.GetExtension(pName)}");
            }
            return vPath;
        }

        /// <summary>The document the picker creates: a new file in the chosen folder, or the chosen file as it is.</summary>
        internal static string CreateFile(string pPath, string pTitle)
        {
            if (Directory.Exists(pPath))
            {
                pPath = UniquePath(pPath, pTitle ?? "untitled");
            }
            new FileStream(pPath, FileMode.OpenOrCreate).Dispose();
            return pPath;
        }

        internal static string MimeType(string pPath)
        {
            if (Directory.Exists(pPath))
            {
                return DocumentsContract.Document.MimeTypeDir;
            }
            string vExtension = Path.GetExtension(pPath).TrimStart('.');
            return Android.Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension(vExtension.ToLowerInvariant()) ?? "application/octet-stream";
        }

        internal static object[] Row(string pPath, string[] pProjection)
        {
            bool vIsDirectory = Directory.Exists(pPath);
            var vInfo = vIsDirectory ? (FileSystemInfo)new DirectoryInfo(pPath) : new FileInfo(pPath);
            var vFlags = DocumentContractFlags.SupportsWrite | DocumentContractFlags.SupportsDelete | DocumentContractFlags.SupportsRename
                | (vIsDirectory ? DocumentContractFlags.DirSupportsCreate : 0);
            return pProjection.Select<string, object>(c =>
            {
                switch (c)
                {
                    case DocumentsContract.Document.ColumnDocumentId:
                        return DocumentId(pPath);
                    case DocumentsContract.Document.ColumnDisplayName:
                        return vInfo.Name;
                    case DocumentsContract.Document.ColumnLastModified:
                        return new DateTimeOffset(vInfo.LastWriteTimeUtc).ToUnixTimeMilliseconds();
                    case DocumentsContract.Document.ColumnSize:
                        return vIsDirectory ? 0L : ((FileInfo)vInfo).Length;
                    case DocumentsContract.Document.ColumnFlags:
                        return (long)vFlags;
                    case DocumentsContract.Document.ColumnMimeType:
                        return MimeType(pPath);
                    default:
                        return null;
                }
            }).ToArray();
        }
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        void Close();

        int GetInt(int columnIndex);

        long GetLong(int columnIndex);

        string GetString(int columnIndex);

        bool MoveToNext();
    }

    sealed class RowsCursor : Java.Lang.Object, ICursor
    {
        readonly List<object[]> mRows;
        int mPosition = -1;

        public RowsCursor(List<object[]> pRows)
        {
            mRows = pRows;
        }

        /// <summary>
        /// Does nothing, so rows stay readable after Close, while an Android cursor can't be read
        /// once it is closed.
        /// </summary>
        public void Close()
        {
        }

        public bool MoveToNext()
        {
            return ++mPosition < mRows.Count;
        }

        public int GetInt(int columnIndex)
        {
            return Convert.ToInt32(mRows[mPosition][columnIndex]);
        }

        public long GetLong(int columnIndex)
        {
            return Convert.ToInt64(mRows[mPosition][columnIndex]);
        }

        public string GetString(int columnIndex)
        {
            return mRows[mPosition][columnIndex]?.ToString();
        }
    }
}

namespace Android.Provider
{
    [Flags]
    public enum DocumentContractFlags
    {
        SupportsThumbnail = 0x1,
        SupportsWrite = 0x2,
        SupportsDelete = 0x4,
        DirSupportsCreate = 0x8,
        SupportsRename = 0x40,
    }

    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }

    public static class DocumentsContract
    {
        public const string ExtraInitialUri = "android.provider.extra.INITIAL_URI";

        public static Uri BuildDocumentUriUsingTree(Uri treeUri, string documentId)
        {
            return Documents.TreeDocumentUri(treeUri, documentId);
        }

        public static Uri BuildChildDocumentsUriUsingTree(Uri treeUri, string parentDocumentId)
        {
            return Uri.Parse(Documents.TreeDocumentUri(treeUri, parentDocumentId) + "/children");
        }

        public static string GetDocumentId(Uri documentUri)
        {
            IList<string> vSegments = documentUri.PathSegments;
            if (vSegments.Count >= 2 && vSegments[0] == "document")
            {
                return vSegments[1];
            }
            if (vSegments.Count >= 4 && vSegments[0] == "tree" && vSegments[2] == "document")
            {
                return vSegments[3];
            }
            throw new Java.Lang.RuntimeException($"Invalid URI: {documentUri}");
        }

        public static string GetTreeDocumentId(Uri documentUri)
        {
            IList<string> vSegments = documentUri.PathSegments;
            if (vSegments.Count >= 2 && vSegments[0] == "tree")
            {
                return vSegments[1];
            }
            throw new Java.Lang.RuntimeException($"Invalid URI: {documentUri}");
        }

        public static class Document
        {
            public const string ColumnDisplayName = "_display_name";
            public const string ColumnDocumentId = "document_id";
            public const string ColumnFlags = "flags";
            public const string ColumnLastModified = "last_modified";
            public const string ColumnMimeType = "mime_type";
            public const string ColumnSize = "_size";
            public const string MimeTypeDir = "vnd.android.document/directory";
        }
    }
}

namespace Android.Content
{
    /// <summary>Streams open as Java streams over the file a URI maps to; "w" truncates, as Android's does.</summary>
    public class ContentResolver : Java.Lang.Object
    {
        public Stream OpenInputStream(Uri uri)
        {
            return new Android.Runtime.InputStreamInvoker(new Java.IO.FileInputStream(
                Java.IO.Files.Open(Documents.PathOf(uri), FileMode.Open, FileAccess.Read)));
        }

        public Stream OpenOutputStream(Uri uri)
        {
            return OpenOutputStream(uri, "w");
        }

        public Stream OpenOutputStream(Uri uri, string mode)
        {
            FileMode vMode = mode.Contains('t') || mode == "w" ? FileMode.Create : mode.Contains('a') ? FileMode.Append : FileMode.OpenOrCreate;
            return new Android.Runtime.OutputStreamInvoker(new Java.IO.FileOutputStream(
                Java.IO.Files.Open(Documents.PathOf(uri), vMode, FileAccess.Write)));
        }

        /// <summary>One row for a document, one a child for a ".../children" URI; selection and order are ignored, as the provider does.</summary>
        public ICursor Query(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            // A null projection is not handled here, while Android's providers take null to mean
            // every column; a column name that Row does not know gives null in that column.
            string vPath = Documents.PathOf(uri);
            var vRows = new List<object[]>();
            if (uri.LastPathSegment == "children" && uri.PathSegments.Count == 5)
            {
                vRows.AddRange(Directory.EnumerateFileSystemEntries(vPath).Select(p => Documents.Row(p, projection)));
            }
            else if (File.Exists(vPath) || Directory.Exists(vPath))
            {
                vRows.Add(Documents.Row(vPath, projection));
            }
            return new RowsCursor(vRows);
        }

        /// <summary>
        /// Empty, so no grant is recorded or checked. Android keeps the permission across restarts
        /// and throws SecurityException when the URI was not granted with a persistable flag.
        /// </summary>
        public void TakePersistableUriPermission(Uri uri, ActivityFlags modeFlags)
        {
        }

        /// <summary>The external storage provider does not update documents.</summary>
        public int Update(Uri uri, ContentValues values, string where, string[] selectionArgs)
        {
            throw new Java.Lang.UnsupportedOperationException("Update not supported");
        }
    }

    public class ContentProviderClient : Java.Lang.Object
    {
        internal ContentProviderClient()
        {
        }

        /// <summary>The external storage provider's "android:moveDocument": moves the document into the target.</summary>
        public Bundle Call(string method, string arg, Bundle extras)
        {
            if (method != "android:moveDocument")
            {
                throw new Java.Lang.UnsupportedOperationException($"Method not supported {method}");
            }
            var vSource = (Uri)extras.GetParcelable("uri");
            var vTarget = (Uri)extras.GetParcelable("android.content.extra.TARGET_URI");
            string vFrom = Documents.PathOf(vSource);
            string vTo = Path.Combine(Documents.PathOf(vTarget), Path.GetFileName(vFrom));
            if (Directory.Exists(vFrom))
            {
                Directory.Move(vFrom, vTo);
            }
            else
            {
                File.Move(vFrom, vTo);
            }
            var vResult = new Bundle();
            vResult.PutParcelable("uri", Documents.TreeDocumentUri(vTarget, Documents.DocumentId(vTo)));
            return vResult;
        }
    }
}

namespace Android.Support.V4.Content
{
    public static class FileProvider
    {
        public static Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            // context is ignored, and any file gets a URI under root, while Android's FileProvider
            // throws IllegalArgumentException for a file outside the paths configured for the
            // authority.
            return Uri.Parse($"content://{authority}/root" + string.Join("/", file.AbsolutePath.Split('/').Select(System.Uri.EscapeDataString)));
        }
    }

    /// <summary>Broadcasts within the app: delivered on the UI thread to its own registrations only.</summary>
    public class LocalBroadcastManager : Java.Lang.Object
    {
        static readonly LocalBroadcastManager sInstance = new LocalBroadcastManager();

        public static LocalBroadcastManager GetInstance(Context context)
        {
            return sInstance;
        }

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Phone.RegisterReceiver(receiver, filter, Phone.App, true);
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            Phone.UnregisterReceiver(receiver, true);
        }

        public bool SendBroadcast(Intent intent)
        {
            Phone.SendBroadcast(intent, true);
            // Always true, while Android's LocalBroadcastManager returns false when no registered
            // receiver matches the intent.
            return true;
        }
    }
}

namespace Android.Support.V4.Provider
{
    /// <summary>A document of a tree (children can be listed, found and made) or a single document.</summary>
    public class DocumentFile : Java.Lang.Object
    {
        readonly Uri mTree;

        DocumentFile(Uri pUri, Uri pTree)
        {
            Uri = pUri;
            mTree = pTree;
        }

        public Uri Uri { get; private set; }

        string FilePath => Documents.PathOf(Uri);

        public static DocumentFile FromTreeUri(Context context, Uri treeUri)
        {
            return new DocumentFile(DocumentsContract.BuildDocumentUriUsingTree(treeUri, DocumentsContract.GetTreeDocumentId(treeUri)), treeUri);
        }

        public static DocumentFile FromSingleUri(Context context, Uri singleUri)
        {
            return new DocumentFile(singleUri, null);
        }

        DocumentFile Child(string pPath)
        {
            return new DocumentFile(DocumentsContract.BuildDocumentUriUsingTree(mTree, Documents.DocumentId(pPath)), mTree);
        }

        void CheckTree()
        {
            if (mTree == null)
            {
                throw new Java.Lang.UnsupportedOperationException("Not a tree document");
            }
        }

        public string Name => Exists() ? Path.GetFileName(FilePath) : null;

        public bool IsDirectory => Directory.Exists(FilePath);

        public bool Exists()
        {
            return File.Exists(FilePath) || Directory.Exists(FilePath);
        }

        public bool CanWrite()
        {
            return Exists() && (IsDirectory || !new FileInfo(FilePath).IsReadOnly);
        }

        public long Length()
        {
            return File.Exists(FilePath) ? new FileInfo(FilePath).Length : 0;
        }

        public long LastModified()
        {
            return Exists() ? new DateTimeOffset(File.GetLastWriteTimeUtc(FilePath)).ToUnixTimeMilliseconds() : 0;
        }

        public bool Delete()
        {
            if (Directory.Exists(FilePath))
            {
                Directory.Delete(FilePath, true);
                return true;
            }
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
                return true;
            }
            return false;
        }

        public bool RenameTo(string displayName)
        {
            CheckTree();
            string vTarget = Path.Combine(Path.GetDirectoryName(FilePath), displayName);
            if (!Exists() || File.Exists(vTarget) || Directory.Exists(vTarget))
            {
                return false;
            }
            if (IsDirectory)
            {
                Directory.Move(FilePath, vTarget);
            }
            else
            {
                File.Move(FilePath, vTarget);
            }
            Uri = Child(vTarget).Uri;
            return true;
        }

        public DocumentFile CreateDirectory(string displayName)
        {
            CheckTree();
            string vPath = Documents.UniquePath(FilePath, displayName);
            Directory.CreateDirectory(vPath);
            return Child(vPath);
        }

        public DocumentFile CreateFile(string mimeType, string displayName)
        {
            CheckTree();
            // mimeType is ignored and the name is kept as given, whereas Android's external
            // storage provider may append an extension that fits the MIME type.
            string vPath = Documents.UniquePath(FilePath, displayName);
            File.Create(vPath).Dispose();
            return Child(vPath);
        }

        public DocumentFile FindFile(string displayName)
        {
            return ListFiles().FirstOrDefault(d => Path.GetFileName(d.FilePath) == displayName);
        }

        public DocumentFile[] ListFiles()
        {
            CheckTree();
            return Directory.Exists(FilePath) ? Directory.EnumerateFileSystemEntries(FilePath).Select(Child).ToArray() : new DocumentFile[0];
        }
    }
}
