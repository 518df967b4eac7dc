/*
 * Maps slash-separated paths onto one Android Storage Access Framework document tree, so the
 * generic FileSystem operations (create, list, move, delete, open, set dates) work inside a tree
 * URI the app holds. GetDocumentFile is the hub: the other operations that touch documents resolve
 * their path through it. It walks the tree one segment at a time with FindFile and stores every
 * resolved prefix in a case-insensitive dictionary, which Delete, Move and MoveFolderAsync prune
 * afterwards. Listing and single-entry metadata come from content resolver queries over the
 * document columns; single entries fall back to DocumentFile properties when the query gives
 * nothing. OpenFile wraps the resolver's input and output streams in a BothStream and registers it
 * in a list keyed by path and access, so a later opener that allows sharing gets the same instance
 * with a higher reference count; the stream unregisters itself when its last reference is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Database;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Support.V4.Provider;
using Android.Util;
using Java.IO;
using LibUtils;
using LibUtils.Media;
using LibUtils.Strings;
using File = Java.IO.File;
using IOException = Java.IO.IOException;
using Stream = System.IO.Stream;
using Document = Android.Provider.DocumentsContract.Document;

namespace Qualenix.FileEntries
{
    /// <summary>
    /// FileSystem over a single document tree: RootPath keeps the tree URI string from the
    /// constructor, and mDocumentFile is that tree's root document, from which every path lookup
    /// starts.
    /// </summary>
    class StorageAccessFrameworkSystem : FileSystem
    {
        /// <summary>
        /// Stays null when the constructor gets null; GetDocumentFile then checks the files
        /// registered through AddDocumentFileWithNoParent before anything else.
        /// </summary>
        public string RootPath { get; private set; }
        /// <summary>
        /// Root of the tree; it answers an empty or slash-only path and is the starting point of
        /// each segment walk in GetDocumentFile.
        /// </summary>
        DocumentFile mDocumentFile;
        /// <summary>
        /// GetDocumentFile strips either prefix (percent-encoded or plain colon form) from the
        /// front of a path, so "/document/primary%3AMusic%2Fa.mp3" becomes "Music%2Fa.mp3" and,
        /// after the separator replacement, "Music/a.mp3".
        /// </summary>
        const string CST_PATH_START_DOCPRIMARY = "/document/primary%3A";
        const string CST_PATH_START_DOCPRIMARY2 = "/document/primary:";
        /// <summary>
        /// Cache bound checked before inserting: once mCacheDico holds more than 5000 entries it is
        /// cleared completely rather than trimmed, so the next lookups all go back to the provider.
        /// </summary>
        const int MAX_CACHE_COUNT = 5000;

        /// <summary>
        /// Path seperator
        /// </summary>
        public override string PathSeparator
        {
            get
            {
                return "/";
            }
        }

        /// <summary>
        /// Path-to-document cache; keys are normalized tree-relative paths with no leading or
        /// trailing slash, such as "Music/Album", and the root is stored under the empty string.
        /// OrdinalIgnoreCase makes "music/album" hit the same entry. Values can go stale when
        /// documents change outside this class, which is why GetDocumentFile calls Exists on a
        /// whole-path hit.
        /// </summary>
        Dictionary<string, DocumentFile> mCacheDico = new Dictionary<string, DocumentFile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Files who doesn't have parent
        /// </summary>
        Dictionary<string, DocumentFile> mFilesWithNoParent = new Dictionary<string, DocumentFile>();

        /// <summary>
        /// With a null root nothing is resolved from a tree: RootPath and mDocumentFile stay null,
        /// and only paths registered through AddDocumentFileWithNoParent resolve to a document.
        /// </summary>
        public StorageAccessFrameworkSystem(string pUriRoot)
        {
            if(pUriRoot != null)
            {
                RootPath = pUriRoot;
                var vUriTree = Android.Net.Uri.Parse(pUriRoot);
                // Builds the DocumentFile for the tree's root document from the activity context;
                // if access to it is later lost, GetDocumentFile tries to take the persistable
                // permission again.
                mDocumentFile = Android.Support.V4.Provider.DocumentFile.FromTreeUri(App.AndroidActivity, vUriTree);
            }
        }

        public override Task<FileSystemName> Name()
        {
            return Task.FromResult(FileSystemName.StorageAccessFramework);
        }

        public override Task<long> Size()
        {
            // Returns the length the provider reports for the root document itself, not a sum over
            // the tree or the capacity of the volume.
            return Task.FromResult(mDocumentFile.Length());
        }

        public override Task<long> FreeSpace()
        {
            // No volume query is made; reporting the largest long means a comparison against a
            // needed byte count never finds too little space.
            return Task.FromResult(Int64.MaxValue);
        }

        /// <summary>
        /// A null on either side returns the other part unchanged. Otherwise backslashes in the
        /// second part become slashes and one leading slash is dropped before LibUtils joins them,
        /// so ("Music", "\\Album\\a.mp3") passes "Album/a.mp3" as the second part.
        /// </summary>
        string PathCombine(string path1, string path2)
        {
            if (path1 == null)
                return path2;
            if (path2 == null)
                return path1;

            path2 = path2.Replace("\\", "/");
            if (path2 != null)
            {
                if (path2.StartsWith("\\") || path2.StartsWith("/"))
                    path2 = path2.Substring(1);
            }
            return LibUtils.Strings.Path.PathCombine(path1, path2);
        }

        /// <summary>
        /// Remove last element in path even with slash
        /// </summary>
        /// <param name="pPath"></param>
        /// <returns></returns>
        string GetParent(string pPath)
        {
            // The result keeps the trailing separator, so callers take
            // path.Substring(parent.Length) as the leaf name: "Music/Album/" loses its final
            // slash, then the match yields "Music/". A path with no separator gives "", which
            // GetDocumentFile treats as the root; null returns null.
            string path = pPath;
            if (path != null)
            {
                if (path.EndsWith("/"))
                    path = path.Substring(0, path.Length - 1);
                else
                if (path.EndsWith("\\"))
                    path = path.Substring(0, path.Length - 1);
                else
                if (path.EndsWith("%2F"))
                    path = path.Substring(0, path.Length - 3);
                // The greedy .* makes the match end at the last separator of any of the three
                // kinds, so "a%2Fb%2Fc" yields "a%2Fb%2F"; when nothing matches, Value is the
                // empty string.
                path = Regex.Match(path, @"^.*(/|\\|%2F)").Value;
            }

            return path;
        }

        /// <summary>
        /// Returns the existing entry when the path already resolves, so calling it twice on one
        /// path is harmless. Otherwise it creates only the last segment inside an existing parent:
        /// "Music/New" has parent "Music/" and creates "New". If the parent doesn't resolve,
        /// nothing is created and the result is null; intermediate folders are never created.
        /// </summary>
        public async override Task<FileSystemEntry> CreateDirectory(string path)
        {
            MyDebug.WriteLine("<StorageAccessFrameworkSystem:CreateDirectory {0}>", path);
            FileSystemEntry folder = null;
            var documentFile = GetDocumentFile(path);
            if (documentFile != null)
            {
                folder = await GetEntry(path);
            }
            else
            {
                var vParent = GetParent(path);
                var vDocParent = GetDocumentFile(vParent);
                if(vDocParent != null)
                {
                    string name = path.Substring(vParent.Length);
                    // The returned DocumentFile is not used; GetEntry looks the new folder up
                    // again by path, which also walks to it and caches it.
                    vDocParent.CreateDirectory(name);
                    folder = await GetEntry(path);
                }
            }
            MyDebug.WriteLine("</StorageAccessFrameworkSystem:CreateDirectory {0}>", path);
            return folder;
        }

        /// <summary>
        /// Creates only when the parent resolves and the path does not. GetEntry is called in every
        /// case, so an existing file returns its entry and a missing parent returns null.
        /// </summary>
        public override Task<FileSystemEntry> CreateFile(string path)
        {
            MyDebug.WriteLine("<StorageAccessFrameworkSystem:CreateFile {0}>", path);
            var vDirectory = GetParent(path);
            var documentFile = GetDocumentFile(vDirectory);
            if (documentFile != null && GetDocumentFile(path) == null)
            {
                var name = path.Substring(vDirectory.Length);
                var type = MIMETypes.GetContentType(name); //Optimisation => Extension detect in C# array
                documentFile.CreateFile(type, name);
            }
            var vResult = GetEntry(path);
            MyDebug.WriteLine("</StorageAccessFrameworkSystem:CreateFile {0}>", path);
            return vResult;
        }

        public override Task Delete(string path)
        {
            MyDebug.WriteLine("<StorageAccessFrameworkSystem:Delete {0}>", path);
            // Named-stream paths have no document behind them, so deleting one is a no-op.
            if (!FileUtils.IsNamedStream(path))
            {
                var documentFile = GetDocumentFile(path);
                if (documentFile != null)
                    documentFile.Delete();
                // Pruning runs even when the document was not found, so no cached lookup for this
                // path or anything under it can return the removed document.
                RemoveFromCacheKeyAndDescendants(path);
            }
            MyDebug.WriteLine("</StorageAccessFrameworkSystem:Delete {0}>", path);
            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Remove from cache path and subfolders and files of this path
        /// </summary>
        /// <param name="pPath"></param>
        void RemoveFromCacheKeyAndDescendants(string pPath)
        {
            // Normalizes the key the way GetDocumentFile does for slashes (one leading and one
            // trailing slash dropped), then removes every key that starts with it,
            // case-insensitively. Matching is by plain prefix, so "Music/A" also drops
            // "Music/Album"; that only costs a fresh lookup later.
            if (pPath != null)
            {
                if (pPath.StartsWith("/"))
                    pPath = pPath.Substring(1);
                if (pPath.EndsWith("/"))
                    pPath = pPath.Substring(0, pPath.Length - 1);

                // ToList copies the matching keys first, because removing from a Dictionary while
                // enumerating its Keys would throw InvalidOperationException.
                foreach (var ItemKey in mCacheDico.Keys.Where(a => a.StartsWith(pPath, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    mCacheDico.Remove(ItemKey);
                }
            }
        }

        /// <summary>
        /// Named-stream paths get a placeholder without any provider call. Other paths resolve to a
        /// document, and its metadata comes from one query on its URI, or from the DocumentFile
        /// itself when that query returns nothing. The entry's key is the document URI string
        /// rather than the given path; GetDocumentFile turns such content: URIs back into tree
        /// paths. An unresolved path gives null.
        /// </summary>
        public FileSystemEntry GetEntrySync(string path)
        {
            MyDebug.WriteLine("<StorageAccessFrameworkSystem:GetEntrySync {0}>", path);
            FileSystemEntry entry = null;
            if (FileUtils.IsNamedStream(path))
            {
                string vPath = path;
                // Prefixes RootPath only when the caller's path lacks it, so the placeholder's
                // path is rooted in the tree like other entries.
                if (!path.StartsWith(RootPath))
                {
                    vPath = PathCombine(RootPath, path);
                }
                // The lazy pattern picks the first word-characters:word-characters run, so
                // "dir/file:Zone" gives the name "file:Zone"; a path without a match keeps the
                // whole path as its name.
                var vMatches = Regex.Match(path, @"\w*?:\w+");
                string vName = vMatches.Success ? vMatches.Value : path;
                // Placeholder: not a directory, size zero, all three dates at Extends.First1970,
                // hidden set, read-only and archive cleared, and no document attached.
                entry = new FileSystemEntry(vPath, vName, false, 0, Extends.First1970, Extends.First1970
                                            , Extends.First1970, true, false, false, null);
            }
            else
            {
                var vDocumentFile = GetDocumentFile(path);
                if (vDocumentFile != null)
                {
                    ExtraValues vValues = GetFileExtraValue(App.AndroidContext, vDocumentFile.Uri);
                    bool vIsDirectory = false, vIsArchive = false, vIsReadOnly = false, vIsHidden = false;
                    ulong vSize = 0;
                    string name = null;
                    DateTime vCreated = Extends.First1970, vUpdated = Extends.First1970, vDeleted = Extends.First1970;
                    string vKey = vDocumentFile.Uri.ToString();
                    if (vValues != null)
                    {
                        name = vValues.DisplayName;
                        vIsDirectory = vValues.IsDirectory;
                        vIsReadOnly = vValues.IsReadOnly;
                        // LastModified is milliseconds counted from Extends.First1970, so a column
                        // value of 60000 gives a date one minute after it. Created and deleted
                        // dates stay at Extends.First1970.
                        vUpdated = Extends.First1970.AddMilliseconds(vValues.LastModified);
                        vSize = vValues.Size;
                    }
                    else
                    {
                        name = vDocumentFile.Name;
                        vIsDirectory = vDocumentFile.IsDirectory;
                        // Fallback path when the query gave no row or failed: read-only means the
                        // DocumentFile reports it cannot write.
                        vIsReadOnly = !vDocumentFile.CanWrite();
                        vSize = Convert.ToUInt64(vDocumentFile.Length());
                        vUpdated = Extends.First1970.AddMilliseconds(vDocumentFile.LastModified());
                    }
                    entry = new FileSystemEntry(vKey, name, vIsDirectory, vSize, vCreated, vUpdated, vDeleted
                                                   , vIsHidden, vIsReadOnly, vIsArchive, vDocumentFile);
                }
            }
            MyDebug.WriteLine("</StorageAccessFrameworkSystem:GetEntrySync {0}> {1}", path, entry != null);
            return entry;
        }

        public override Task<FileSystemEntry> GetEntry(string path)
        {
            // All the work, content queries included, runs synchronously on the caller's thread;
            // the task is already completed when returned.
            return Task.FromResult(GetEntrySync(path));
        }

        /// <summary>
        /// Get document file from path
        /// </summary>
        /// <param name="pPath">Path server can be encoded</param>
        /// <returns></returns>
        private DocumentFile GetDocumentFile(string pPath)
        {
            // Resolution order: registered parentless files (only when RootPath is null), then
            // path normalization, then a checked whole-path cache hit, then skipped names, the
            // root, and finally the segment walk that caches every prefix it finds. Returns null
            // for anything missing and for any exception, except the lost-permission exception,
            // which propagates.
            MyDebug.WriteLine("<StorageAccessFrameworkSystem:GetDocumentFile {0}>", pPath);
            Stopwatch PERFS = Stopwatch.StartNew();
            DocumentFile result = null;
            bool bAccessDenied = false;
            try
            {
                // With no tree root, a path matches a registered file either by its key or by the
                // full URI string of the document.
                if (RootPath == null && !string.IsNullOrEmpty(pPath) && mFilesWithNoParent != null && mFilesWithNoParent.Count > 0)
                {
                    var vMimicGetEntryResult = mFilesWithNoParent.FirstOrDefault(a => a.Key == pPath || a.Value.Uri.ToString() == pPath);
                    if (vMimicGetEntryResult.Value != null)
                    {
                        return vMimicGetEntryResult.Value;
                    }
                }

                // Null is treated like an empty path and so resolves to the root.
                if (pPath == null)
                    pPath = string.Empty;

                // A content: URI becomes a tree-relative path by cutting the tree's document id
                // from the front of the document id: tree "primary:Music" and document
                // "primary:Music/Album/a.mp3" give "/Album/a.mp3", which the steps below normalize
                // to "Album/a.mp3". A document id shorter than the tree id makes Substring throw,
                // which ends in the catch and a null result.
                if (pPath.StartsWith("content:"))
                {
                    string docId = DocumentsContract.GetDocumentId(Android.Net.Uri.Parse(pPath));
                    pPath = docId.Substring(DocumentsContract.GetTreeDocumentId(Android.Net.Uri.Parse(RootPath)).Length);
                }

                if (pPath.StartsWith(CST_PATH_START_DOCPRIMARY))
                {
                    pPath = pPath.Substring(CST_PATH_START_DOCPRIMARY.Length);
                }
                if (pPath.StartsWith(CST_PATH_START_DOCPRIMARY2))
                {
                    pPath = pPath.Substring(CST_PATH_START_DOCPRIMARY2.Length);
                }

                // Puts every path into the single form used for cache keys: "\\Music\\Album\\"
                // becomes "/Music/Album/" and then "Music/Album". Only one leading and one
                // trailing slash are removed.
                pPath = pPath.Replace("%2F", "/").Replace("\\", "/");
                if (pPath.StartsWith("/"))
                    pPath = pPath.Substring(1);
                if (pPath.EndsWith("/"))
                    pPath = pPath.Substring(0, pPath.Length - 1);

                // A whole-path hit is verified with Exists because the document can be deleted or
                // renamed outside this class; a stale entry is dropped and the lookup continues
                // with a fresh walk below.
                if (mCacheDico.ContainsKey(pPath))
                {
                    result = mCacheDico[pPath];
                    if (!result.Exists())
                    {
                        // The root is cached under the empty key, so a root that no longer exists
                        // shows up here. That case is treated as lost access: the read and write
                        // permission is taken again, and if that throws, bAccessDenied makes the
                        // outer catch rethrow the localized exception instead of returning null.
                        if (result == mDocumentFile)
                        {
                            try
                            {
                                App.AndroidContext.ContentResolver.TakePersistableUriPermission(mDocumentFile.Uri, ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
                            }
                            catch (Exception)
                            {
                                bAccessDenied = true;
                                throw new Exception(Strings.LocalizedStrings.Instance["GRANT_PERMISSIONS_NEED"]);
                            }
                        }
                        mCacheDico.Remove(pPath);
                        result = null;
                    }
                }

                if (result == null)
                {
                    // Windows shell metadata files are reported missing without asking the
                    // provider.
                    if (pPath.EndsWith("desktop.ini") || pPath.EndsWith("Thumbs.db"))
                        return null;

                    if (string.IsNullOrEmpty(pPath) || pPath == "\\" || pPath == "/")
                    {
                        // Same lost-access handling as for a stale cached root, for the case where
                        // the root was not cached yet.
                        result = mDocumentFile;
                        if (!result.Exists())
                        {
                            try
                            {
                                App.AndroidContext.ContentResolver.TakePersistableUriPermission(mDocumentFile.Uri, ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
                            }
                            catch (Exception)
                            {
                                bAccessDenied = true;
                                throw new Exception(Strings.LocalizedStrings.Instance["GRANT_PERMISSIONS_NEED"]);
                            }
                        }
                    }
                    else
                    {
                        // RemoveEmptyEntries drops empty pieces, so "Music//a.mp3" walks just
                        // "Music" and "a.mp3".
                        String[] paths = pPath.Split(new string[] { "/", "\\", "%2F" }, StringSplitOptions.RemoveEmptyEntries);
                        string vInCachePath = null;
                        // Each step searches inside the previous step's result (the root for the
                        // first segment) and builds the cumulative key: "Music/Album/a.mp3" checks
                        // "Music", then "Music/Album", then the full path. Cached prefixes are
                        // used without an Exists check, unlike the whole-path hit above.
                        foreach (string subPath in paths)
                        {
                            var vDF = (result == null) ? mDocumentFile : result;
                            if (vInCachePath == null)
                                vInCachePath = subPath;
                            else
                                vInCachePath = vInCachePath + "/" + subPath;

                            if (mCacheDico.ContainsKey(vInCachePath))
                            {
                                result = mCacheDico[vInCachePath];
                                MyDebug.WriteLine("<StorageAccessFrameworkSystem:GetDocumentFile> FOUND-CACHE {0}", vInCachePath);
                            }
                            else
                            {
                                MyDebug.WriteLine("<StorageAccessFrameworkSystem:GetDocumentFile> CANT-FIND-CACHE {0}", vInCachePath);
                                var vPerf = Stopwatch.StartNew();
                                // FindFile searches the current folder's children for the segment
                                // name, so every cache miss costs a provider query; the elapsed
                                // time is logged for that reason.
                                result = vDF.FindFile(subPath);
                                vPerf.Stop();
                                MyDebug.WriteLine("<StorageAccessFrameworkSystem:GetDocumentFile> FIND-FILES {0} - {1}ms", subPath, vPerf.ElapsedMilliseconds);

                                // The first missing segment stops the walk with result null, and
                                // nothing more is cached.
                                if (result == null)
                                    break;
                                // Clears the whole cache when it is over the bound, then caches
                                // this prefix, so the current walk keeps filling it.
                                if (mCacheDico.Count > MAX_CACHE_COUNT)
                                    mCacheDico.Clear();
                                mCacheDico[vInCachePath] = result;
                            }
                        }
                    }

                    if (result != null)
                    {
                        if (mCacheDico.Count > MAX_CACHE_COUNT)
                            mCacheDico.Clear();
                        // Also stores the normalized full path, which for the root is the empty
                        // key that the stale-root check above depends on.
                        mCacheDico[pPath] = result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure (parsing, provider errors, a Substring out of range) becomes a null
                // result. The permission exception thrown inside the try is caught here too and
                // rethrown because bAccessDenied is set.
                MyDebug.WriteLine("EX-vdfvdf5cds:{0}", ex);
                result = null;
                if (bAccessDenied)
                    throw;
            }
            PERFS.Stop();
            MyDebug.WriteLine("</StorageAccessFrameworkSystem:GetDocumentFile> {0}ms", PERFS.ElapsedMilliseconds);
            return result;
        }

        /// <summary>
        /// Reads all children in one query on the directory's children URI instead of calling each
        /// child's DocumentFile. Entries are keyed by document URI, carry no DocumentFile, and have
        /// hidden and archive cleared. An unresolved directory gives an empty list. The final sort
        /// puts directories first (true sorts above false when descending) and then orders by name.
        /// </summary>
        public override async Task<List<FileSystemEntry>> ListEntriesInDirectory(string path)
        {
            MyDebug.WriteLine("<StorageAccessFrameworkSystem:ListEntriesInDirectory>");
            var PERFS = Stopwatch.StartNew();
            List<FileSystemEntry> files = new List<FileSystemEntry>();
            var documentFile = GetDocumentFile(path);
            if (documentFile != null)
            {
                if (mCacheDico.Count > MAX_CACHE_COUNT)
                    mCacheDico.Clear();

                // The directory's resolved URI is the base; GetFilesExtraValues builds each
                // child's document URI from it.
                var vExtraValues = GetFilesExtraValues(App.AndroidContext, documentFile.Uri);
                
                foreach (var vExtraValue in vExtraValues)
                {
                    var vPerf = Stopwatch.StartNew();
                    DateTime vCreated, vUpdated, vDeleted;
                    vCreated = vDeleted = Extends.First1970;
                    // Modification time is milliseconds added to Extends.First1970; created and
                    // deleted dates stay at that base.
                    vUpdated = Extends.First1970.AddMilliseconds(vExtraValue.LastModified);
                    files.Add(new FileSystemEntry(vExtraValue.DocumentUri, vExtraValue.DisplayName, vExtraValue.IsDirectory, vExtraValue.Size, vCreated, vUpdated, vDeleted, false, vExtraValue.IsReadOnly, false, null));
                }
            }
            files = files.OrderByDescending(a => a.IsDirectory).ThenBy(a => a.Name).ToList();
            MyDebug.WriteLine("</StorageAccessFrameworkSystem:ListEntriesInDirectory> {0}ms", PERFS.ElapsedMilliseconds);
            return files;
        }

        /// <summary>
        /// Class to cache query projection values
        /// </summary>
        class ExtraValues
        {
            /// <summary>
            /// Holds one row of the six queried document columns, converted to .NET types;
            /// IsDirectory and IsReadOnly are derived from it.
            /// </summary>
            public string DocumentId { get; set; }
            public string DocumentUri { get; set; }
            public string DisplayName { get; set; }
            public long LastModified { get; set; }
            public ulong Size { get; set; }
            /// <summary>
            /// Raw flags column cast to the enum; IsReadOnly reads the write-support bit from it.
            /// </summary>
            public DocumentContractFlags Flags { get; set; }
            public string MimeType { get; set; }

            public bool IsDirectory
            {
                get
                {
                    // A document counts as a directory only when its MIME type equals the
                    // provider's directory MIME type, ignoring case; a null MIME type gives false.
                    return string.Equals(MimeType, Document.MimeTypeDir, StringComparison.OrdinalIgnoreCase);
                }
            }

            public bool IsReadOnly
            {
                get
                {
                    // A row whose flags lack SupportsWrite is read-only, even if other bits such
                    // as delete support are set.
                    return (Flags.HasFlag(DocumentContractFlags.SupportsWrite) == false);
                }
            }
        }

        /// <summary>
        /// Get single file/folder extra values from path
        /// </summary>
        /// <param name="context"></param>
        /// <param name="self"></param>
        /// <returns></returns>
        private static ExtraValues GetFileExtraValue(Context context, Android.Net.Uri self)
        {
            // Queries the given document URI itself for the same six columns used in listing and
            // keeps only the first row. Returns null when there is no row or the query throws;
            // GetEntrySync then falls back to DocumentFile calls.
            ExtraValues result = null;
            try
            {
                ContentResolver vResolver = context.ContentResolver;
                ICursor vCursor = null;
                try
                {
                    // GetString, GetLong and GetInt below read by position, so their indexes 0 to
                    // 5 follow this projection's order; reordering the array means changing every
                    // index.
                    vCursor = vResolver.Query(self, new[] { Document.ColumnDocumentId, Document.ColumnDisplayName, Document.ColumnLastModified, Document.ColumnSize, Document.ColumnFlags, Document.ColumnMimeType }, null, null, null);
                    while (vCursor.MoveToNext())
                    {
                        string vDocumentId = vCursor.GetString(0);
                        // The document URI is rebuilt from the given URI and the row's document
                        // id.
                        var vFileUri = DocumentsContract.BuildDocumentUriUsingTree(self, vDocumentId);
                        result = new ExtraValues
                        {
                            DocumentId = vDocumentId,
                            DocumentUri = vFileUri.ToString(),
                            DisplayName = vCursor.GetString(1),
                            LastModified = vCursor.GetLong(2),
                            Size = Convert.ToUInt64(vCursor.GetLong(3)),
                            Flags = (DocumentContractFlags)vCursor.GetInt(4),
                            MimeType = vCursor.GetString(5)
                        };
                        // Only the first row is used; the loop never takes a second row.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    MyDebug.WriteLine("Failed query: " + ex);
                }
                finally
                {
                    // The cursor is closed on every exit. A Java RuntimeException from Close is
                    // rethrown and logged by the outer catch, other Java exceptions are ignored,
                    // and in both cases the result already read is returned.
                    if (vCursor != null)
                    {
                        try
                        {
                            vCursor.Close();
                        }
                        catch (Java.Lang.RuntimeException e)
                        {
                            throw e;
                        }
                        catch (Java.Lang.Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("EX-cvdfsvdfv:{0}", ex);
            }
            return result;
        }

        /// <summary>
        /// Get List of extra values of folder childrens
        /// </summary>
        /// <param name="context"></param>
        /// <param name="self"></param>
        /// <returns></returns>
        private static List<ExtraValues> GetFilesExtraValues(Context context, Android.Net.Uri self)
        {
            // Builds the children URI from the directory's own document id within the tree and
            // turns each row into ExtraValues. A failing query is logged and the rows read so far
            // are returned, possibly none; a null cursor throws on MoveToNext and ends up in that
            // same catch.
            List<ExtraValues> results = new List<ExtraValues>();
            ContentResolver vResolver = context.ContentResolver;
            var childrenUri = DocumentsContract.BuildChildDocumentsUriUsingTree(self, DocumentsContract.GetDocumentId(self));
            ICursor vCursor = null;
            try
            {
                vCursor = vResolver.Query(childrenUri, new[] { Document.ColumnDocumentId, Document.ColumnDisplayName, Document.ColumnLastModified, Document.ColumnSize, Document.ColumnFlags, Document.ColumnMimeType }, null, null, null);
                while (vCursor.MoveToNext())
                {
                    string vDocumentId = vCursor.GetString(0);
                    var vFileUri = DocumentsContract.BuildDocumentUriUsingTree(self, vDocumentId);
                    results.Add(new ExtraValues
                    {
                        DocumentId = vDocumentId,
                        DocumentUri = vFileUri.ToString(),
                        DisplayName = vCursor.GetString(1),
                        LastModified = vCursor.GetLong(2),
                        Size = Convert.ToUInt64(vCursor.GetLong(3)),
                        Flags = (DocumentContractFlags)vCursor.GetInt(4),
                        MimeType = vCursor.GetString(5)
                    });
                }
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("Failed query: " + ex);
            }
            finally
            {
                // Unlike GetFileExtraValue there is no outer catch here, so a Java
                // RuntimeException from Close reaches the caller.
                if (vCursor != null)
                {
                    try
                    {
                        vCursor.Close();
                    }
                    catch (Java.Lang.RuntimeException e)
                    {
                        throw e;
                    }
                    catch (Java.Lang.Exception)
                    {
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// When source and destination share a parent, the move is a rename: "Music/a.mp3" to
        /// "Music/b.mp3" renames to "b.mp3". Otherwise directories are recreated and moved
        /// recursively, and files are copied and then deleted. The parent comparison is
        /// case-sensitive, so "music/x" to "Music/y" takes the copy path. A source or destination
        /// parent that doesn't resolve makes the call do nothing.
        /// </summary>
        public async override Task Move(string source, string destination)
        {
            MyDebug.WriteLine("<StorageAccessFrameworkSystem:Move> {0} to {1}", source, destination);
            var vDocSrcParent = GetParent(source);
            var vDocDestParent = GetParent(destination);
            if (string.Compare(vDocSrcParent, vDocDestParent) == 0)
            {
                var vDF = GetDocumentFile(source);
                if (vDF != null)
                {
                    var vFileName = destination.Substring(vDocDestParent.Length);
                    vDF.RenameTo(vFileName);
                    // The rename changes what the source path points to, so its cached entry and
                    // everything under it are removed.
                    RemoveFromCacheKeyAndDescendants(source);
                }
            }
            else
            {
                var vSrcDoc = GetDocumentFile(source);
                var vDestDocParent = GetDocumentFile(vDocDestParent);
                if (vSrcDoc != null && vDestDocParent != null)
                {
                    if (vSrcDoc.IsDirectory)
                    {
                        // MoveFolderAsync creates the destination again, which is harmless because
                        // CreateDirectory returns an existing folder; it also deletes the source
                        // folder once its contents are moved.
                        if ((await CreateDirectory(destination)) != null)
                        {
                            await MoveFolderAsync(source, destination);
                        }
                    }
                    else if (await CopyFileToDest(source, destination))
                    {
                        await Delete(source);
                    }
                }
            }
            MyDebug.WriteLine("</StorageAccessFrameworkSystem:Move> {0} to {1}", source, destination);
        }

        /// <summary>
        /// Opens the source for reading and the destination with FileMode.Create, which truncates
        /// it, then copies the whole content. The result is true only once CopyToAsync completes;
        /// failures come out as exceptions, not as false. Both streams go through OpenFile's
        /// shared-stream registry and are disposed in reverse order of opening.
        /// </summary>
        private async Task<bool> CopyFileToDest(string source, string destination)
        {
            bool vSuccess = false;
            using (var vStreamSrc = await OpenFile(source, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None))
            {
                using (var vStreamDest = await OpenFile(destination, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.None))
                {
                    await vStreamSrc.CopyToAsync(vStreamDest);
                    vSuccess = true;
                }
            }
            return vSuccess;
        }

        /// <summary>
        /// Depth-first move: the destination folder is created, the children are split into folders
        /// and files, folders are moved recursively and deleted, files are copied and deleted, and
        /// finally the emptied source folder is deleted and pruned from the cache. An exception
        /// from any child stops the move, and the children not yet processed stay in the source.
        /// </summary>
        public async Task MoveFolderAsync(string src, string dst)
        {
            Stopwatch vPERFS = Stopwatch.StartNew();
            MyDebug.WriteLine("<StorageAccessFrameworkSystem:MoveFolderAsync>");
            await CreateDirectory(dst);
            var vDocSrcFolder = GetDocumentFile(src);
            if (vDocSrcFolder != null)
            {
                var vOriginalFiles = vDocSrcFolder.ListFiles();
                // One children query supplies names and directory flags for all children, which
                // are matched back to the DocumentFile list by document id.
                List<ExtraValues> vExtraValues = GetFilesExtraValues(App.AndroidContext, vDocSrcFolder.Uri);

                // A child missing from the query result is not counted as a folder, so it is
                // handled as a file.
                var vFolders = vOriginalFiles.Where(a =>
                {
                    var vDocID = DocumentsContract.GetDocumentId(a.Uri);
                    var vExtraValue = vExtraValues.FirstOrDefault(b => b.DocumentId == vDocID);
                    if (vExtraValue == null)
                        return false;
                    return vExtraValue.IsDirectory;
                }).ToList();
                // Except works here because vFolders holds the same DocumentFile instances as
                // vOriginalFiles.
                var vFiles = vOriginalFiles.Except(vFolders).ToList();
                foreach (var vSubFolder in vFolders)
                {
                    {
                        var vDocID = DocumentsContract.GetDocumentId(vSubFolder.Uri);
                        var vExtraValue = vExtraValues.FirstOrDefault(a => a.DocumentId == vDocID);
                        // The display name from the query is preferred and DocumentFile.Name is
                        // the fallback; that name builds both the source and destination child
                        // paths.
                        string vName = vExtraValue != null ? vExtraValue.DisplayName : vSubFolder.Name;
                        var vSubSrc = PathCombine(src, vName);

                        await MoveFolderAsync(vSubSrc, PathCombine(dst, vName));
                        vSubFolder.Delete();
                        RemoveFromCacheKeyAndDescendants(vSubSrc);
                    }
                }
                foreach (var vFile in vFiles)
                {
                    {
                        var vDocID = DocumentsContract.GetDocumentId(vFile.Uri);
                        var vExtraValue = vExtraValues.FirstOrDefault(a => string.Compare(a.DocumentId, vDocID, true) == 0);
                        var vName = vExtraValue != null ? vExtraValue.DisplayName : vFile.Name;
                        string vSubSrc = PathCombine(src, vName);

                        // Each file goes through OpenFile and a stream copy, so the destination is
                        // created under the new folder path before the original is deleted.
                        await CopyFileToDest(vSubSrc, PathCombine(dst, vName));
                        vFile.Delete();
                        RemoveFromCacheKeyAndDescendants(vSubSrc);
                    }
                }
                vDocSrcFolder.Delete();
                // Removing the source prefix also clears any cached children that the loops above
                // did not prune.
                RemoveFromCacheKeyAndDescendants(src);
            }
            MyDebug.WriteLine(string.Format("</StorageAccessFrameworkSystem:MoveFolderAsync> {0}ms", vPERFS.ElapsedMilliseconds));
        }

        /// <summary>
        /// Sends a move request straight to the provider through ContentProviderClient.Call,
        /// packing the source document, its parent and the target parent under the keys below. The
        /// reply bundle carries the moved document's new URI under the same key as the source; a
        /// null reply makes GetParcelable throw.
        /// </summary>
        public static Android.Net.Uri moveDocument(ContentProviderClient client, Android.Net.Uri sourceDocumentUri,
                  Android.Net.Uri sourceParentDocumentUri, Android.Net.Uri targetParentDocumentUri)
        {
            var vParameters = new Bundle();
            vParameters.PutParcelable(EXTRA_URI, sourceDocumentUri);
            vParameters.PutParcelable(EXTRA_PARENT_URI, sourceParentDocumentUri);
            vParameters.PutParcelable(EXTRA_TARGET_URI, targetParentDocumentUri);
            var vResult = client.Call(METHOD_MOVE_DOCUMENT, null, vParameters);

            return vResult.GetParcelable(EXTRA_URI) as Android.Net.Uri;
        }

        /// <summary>
        /// Bundle keys and method name that the provider's call handler reads; changing any of them
        /// makes the request unrecognizable to it.
        /// </summary>
        public const string EXTRA_URI = "uri";
        public const string EXTRA_PARENT_URI = "parentUri";
        public const string EXTRA_TARGET_URI = "android.content.extra.TARGET_URI";
        public const string METHOD_MOVE_DOCUMENT = "android:moveDocument";

        public void AddDocumentFileWithNoParent(DocumentFile pDocumentFile)
        {
            // The key is whatever LibUtils.Strings.Path.GetFileFromUrl derives from the URI
            // string. Dictionary.Add throws ArgumentException when a second document yields the
            // same key. These entries are consulted only while RootPath is null.
            mFilesWithNoParent.Add(LibUtils.Strings.Path.GetFileFromUrl(pDocumentFile.Uri.ToString()), pDocumentFile);
        }

        /// <summary>
        /// Dictionary to control both directional streams
        /// </summary>
        List<BothStreamCache> BothSharedStream = new List<BothStreamCache>();

        /// <summary>
        /// Named-stream paths get a fresh MemoryStream that is never written to any document. For
        /// other paths, create modes create a missing file first, CreateNew on an existing file
        /// returns null, and other modes on a missing file return null. A registered stream with
        /// the same path and access is reused when share is not None; otherwise a new BothStream is
        /// opened and registered.
        /// </summary>
        public override async Task<Stream> OpenFile(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options)
        {
            Stream vStreamResult = null;
            if (FileUtils.IsNamedStream(path))
            {
                vStreamResult = new MemoryStream();
            }
            else
            {
                var vDocumentFile = GetDocumentFile(path);
                if (vDocumentFile == null && (mode == FileMode.Create || mode == FileMode.OpenOrCreate || mode == FileMode.CreateNew))
                {
                    var entry = await CreateFile(path);
                    if (entry != null)
                    {
                        vDocumentFile = GetDocumentFile(path);
                    }
                }
                else if (vDocumentFile != null)
                {
                    if (vDocumentFile != null && mode == FileMode.CreateNew)
                    {
                        vDocumentFile = null;
                    }
                }
                if (vDocumentFile != null)
                {
                    string vKeyCache = string.Format("{0}-{1}-{2}", mode, access, path);
                    vStreamResult = GetStreamByKey(path, access);
                    // Reuse adds a reference and reopens both underlying streams at position zero,
                    // so the earlier holder's position is reset as well.
                    if (share != FileShare.None && vStreamResult != null)
                    {
                        ((BothStream)vStreamResult).AddRef();
                        ((BothStream)vStreamResult).ReopenInputStream();
                        ((BothStream)vStreamResult).ReopenOutputStream();
                    }
                    else
                    {
                        ContentResolver resolver = App.AndroidContext.ContentResolver;
                        // ReadWrite is Virtual, there is no direct mapping; it's a mix of the above flags.
                        // Seek requires full support; otherwise you'll get an ArgumentException "bad seek".
                        if (access == FileAccess.ReadWrite)
                        {
                            var vInputStream = resolver.OpenInputStream(vDocumentFile.Uri);
                            // Only FileMode.Create opens with "rwt", which truncates the document;
                            // every other mode uses "rw", so Truncate and Append keep the existing
                            // content and start at position zero.
                            var vOutputStream = resolver.OpenOutputStream(vDocumentFile.Uri, mode == FileMode.Create ? "rwt" : "rw");
                            vStreamResult = new BothStream(this, vInputStream, vOutputStream, vDocumentFile);
                        }
                        else if (access.HasFlag(FileAccess.Read))
                        {
                            var vInputStream = resolver.OpenInputStream(vDocumentFile.Uri);
                            vStreamResult = new BothStream(this, vInputStream, null, vDocumentFile);
                        }
                        else if (access.HasFlag(FileAccess.Write))
                        {
                            var vOutputStream = resolver.OpenOutputStream(vDocumentFile.Uri, mode == FileMode.Create ? "rwt" : "rw");
                            vStreamResult = new BothStream(this, null, vOutputStream, vDocumentFile);
                        }
                        if (vStreamResult != null)
                        {
                            // Registration makes the stream findable by later sharing opens; the
                            // stream removes itself through RemoveBothStream when its reference
                            // count reaches zero.
                            AddBothStream(path, access, (BothStream)vStreamResult);
                        }
                    }
                }
                vDocumentFile = null;
            }
            return vStreamResult;
        }

        internal BothStream GetStreamByKey(string pPath, FileAccess pAccess)
        {
            // Matches the caller's path string exactly and case-sensitively, together with the
            // identical access value, and returns the first match, so "Music/a" and "/Music/a"
            // never share a stream.
            return BothSharedStream.FirstOrDefault(a => a.Path == pPath && a.Access == pAccess)?.Stream;
        }

        internal void AddBothStream(string pPath, FileAccess pAccess, BothStream pBothStream)
        {
            // Entries are appended without a duplicate check; an unshared open of an
            // already-registered path adds a second entry, and GetStreamByKey keeps returning the
            // first.
            BothSharedStream.Add(new BothStreamCache()
            {
                Path = pPath,
                Access = pAccess,
                Stream = pBothStream
            });
        }

        internal void RemoveBothStream(BothStream pBothStream)
        {
            // Finds the entry by stream reference, so only this instance's registration is
            // removed.
            var vCache = BothSharedStream.FirstOrDefault(a => a.Stream == pBothStream);
            if (vCache != null)
            {
                BothSharedStream.Remove(vCache);
            }
        }

        internal void RemoveBothStreamByPath(string pPath)
        {
            // Removes only the first entry for the path, whatever its access value.
            var vCache = BothSharedStream.FirstOrDefault(a => a.Path == pPath);
            if (vCache != null)
            {
                BothSharedStream.Remove(vCache);
            }
        }

        private class BothStreamCache
        {
            /// <summary>
            /// One registry record: the path string and access used at open time, plus the stream
            /// they map to.
            /// </summary>
            public string Path { get; set; }
            public FileAccess Access { get; set; }
            public BothStream Stream { get; set; }
        }

        /// <summary>
        /// Stream over the resolver's Java streams for one document. Position, Seek and SetLength
        /// go through the FileChannel of the underlying FileInputStream or FileOutputStream; when
        /// the provider's stream is not file-backed, those fields stay null and Read returns 0. If
        /// the wrapper is not an Invoker type, the constructor throws NullReferenceException.
        /// </summary>
        internal class BothStream : Stream
        {
            StorageAccessFrameworkSystem mStorage;
            Stream inputStream;
            Stream outputStream;
            FileInputStream JavaInputStream;
            FileOutputStream JavaOutputStream;
            DocumentFile mFile;
            /// <summary>
            /// Number of OpenFile callers sharing this instance: the constructor sets it to 1,
            /// OpenFile adds one per reuse, and each Dispose(true) removes one.
            /// </summary>
            int cptRef = 0;

            public void AddRef()
            {
                cptRef++;
            }

            public BothStream(StorageAccessFrameworkSystem pStorage, Stream pInputStream, Stream pOutputStream, DocumentFile pFile)
            {
                AddRef();
                // The static counter is shared by all instances and incremented before use, so the
                // first stream gets 1.
                Id = ++IdGen;
                mStorage = pStorage;
                inputStream = pInputStream;
                if(inputStream != null)
                {
                    var vIStreamInvoker = inputStream as InputStreamInvoker;
                    JavaInputStream = vIStreamInvoker.BaseInputStream as FileInputStream;
                }
                outputStream = pOutputStream;
                if (outputStream != null)
                {
                    var vOStreamInvoker = outputStream as OutputStreamInvoker;
                    JavaOutputStream = vOStreamInvoker.BaseOutputStream as FileOutputStream;
                }
                mFile = pFile;
            }

            static int IdGen = 0;
            int Id;
            /// <summary>
            /// Each holder's Dispose removes one reference; only the last closes the Java streams
            /// and their wrappers and unregisters the stream. Exceptions from closing are
            /// swallowed, and because RemoveBothStream sits inside the same try, a close that
            /// throws leaves the instance registered.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);

                bIsDisposed = disposing;
                if (disposing)
                {
                    cptRef--;
                    if (cptRef <= 0)
                    {
                        try
                        {
                            if (JavaInputStream != null)
                            {
                                JavaInputStream.Close();
                                JavaInputStream.Dispose();
                                JavaInputStream = null;
                            }
                            if (inputStream != null)
                            {
                                inputStream.Close();
                                inputStream.Dispose();
                                inputStream = null;
                            }
                            if (JavaOutputStream != null)
                            {
                                JavaOutputStream.Close();
                                JavaOutputStream.Dispose();
                                JavaOutputStream = null;
                            }
                            if (outputStream != null)
                            {
                                outputStream.Close();
                                outputStream.Dispose();
                                outputStream = null;
                            }
                            mStorage.RemoveBothStream(this);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            bool bIsDisposed;

            public override bool CanRead
            {
                get
                {
                    if (inputStream == null)
                        return false;
                    return inputStream.CanRead;
                }
            }

            public override bool CanSeek
            {
                get
                {
                    // Seeking is reported available whenever either Java file stream exists, since
                    // both move through a FileChannel.
                    if (JavaInputStream == null)
                    {
                        if (JavaOutputStream == null)
                            return false;
                        return true;
                    }
                    return true;
                }
            }

            public override bool CanWrite
            {
                get
                {
                    if (outputStream == null)
                        return false;
                    return outputStream.CanWrite;
                }
            }
            public override long Length
            {
                get
                {
                    // Asks the document for its length on every call, so it shows what the
                    // provider reports, not bytes still buffered in the output stream.
                    return mFile.Length();
                }
            }

            /// <summary>
            /// Tracked position: Read and Write advance it, Seek and the setter set it, and
            /// reopening resets it to zero. The getter gives 0 when neither Java stream exists.
            /// </summary>
            long mPosition = 0;
            public override long Position
            {
                get
                {
                    long vResult = 0;
                    if (JavaInputStream != null)
                    {
                        vResult = mPosition;
                    }
                    else
                        if (JavaOutputStream != null)
                    {
                        vResult = mPosition;
                    }
                    return vResult;
                }
                set
                {
                    // In a read-write stream the setter moves only the input channel, whereas Seek
                    // moves both channels; a value equal to the tracked position skips the channel
                    // call.
                    if (JavaInputStream != null)
                    {
                        if (mPosition != value)
                        {
                            mPosition = value;
                            JavaInputStream.Channel.Position(value);
                        }
                    }
                    else
                        if (JavaOutputStream != null)
                    {
                        if (mPosition != value)
                        {
                            mPosition = value;
                            JavaOutputStream.Channel.Position(value);
                        }
                    }
                }
            }

            /// <summary>
            /// Closes and reopens the input from the document, starting at position zero; OpenFile
            /// calls it when a second opener shares the stream. Close errors are ignored, and a
            /// stream opened without input is left as it is.
            /// </summary>
            public void ReopenInputStream()
            {
                if (inputStream != null)
                {
                    try
                    {
                        JavaInputStream.Close();
                        JavaInputStream.Dispose();
                        inputStream.Close();
                        inputStream.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    ContentResolver resolver = App.AndroidContext.ContentResolver;
                    inputStream = resolver.OpenInputStream(mFile.Uri);
                    if (inputStream != null)
                    {
                        var vIStreamInvoker = inputStream as InputStreamInvoker;
                        JavaInputStream = vIStreamInvoker.BaseInputStream as FileInputStream;
                    }
                    mPosition = 0;
                }
            }

            public void ReopenOutputStream()
            {
                if (outputStream != null)
                {
                    try
                    {
                        JavaOutputStream.Close();
                        JavaOutputStream.Dispose();
                        outputStream.Close();
                        outputStream.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    ContentResolver resolver = App.AndroidContext.ContentResolver;
                    // Reopens with "rw", so sharing never truncates, even when the first open used
                    // "rwt".
                    outputStream = resolver.OpenOutputStream(mFile.Uri, "rw");
                    if (outputStream != null)
                    {
                        var vOStreamInvoker = outputStream as OutputStreamInvoker;
                        JavaOutputStream = vOStreamInvoker.BaseOutputStream as FileOutputStream;
                    }
                    mPosition = 0;
                }
            }

            public override void Flush()
            {
                if (JavaOutputStream != null)
                {
                    // Only the Java output stream is flushed; a read-only stream ignores Flush.
                    JavaOutputStream.Flush();
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int vCountRead = 0;
                if (JavaInputStream != null)
                {
                    vCountRead = JavaInputStream.Read(buffer, offset, count);
                }
                // Java signals end of stream with -1, which becomes 0 here as .NET callers expect,
                // so the position doesn't move at the end.
                if (vCountRead < 0)
                    vCountRead = 0;
                mPosition += vCountRead;
                return vCountRead;
            }

            /// <summary>
            /// Target position: Current is the channel's position plus offset, Begin is offset, End
            /// is the document length plus offset; for a 100-byte document Seek(-10, End) gives 90.
            /// Begin skips the channel move when the target already equals the tracked position.
            /// The result becomes the new tracked position.
            /// </summary>
            public override long Seek(long offset, SeekOrigin origin)
            {
                long vRetVal = 0;
                if (origin == SeekOrigin.Current)
                {
                    if (JavaInputStream != null)
                    {
                        vRetVal = JavaInputStream.Channel.Position();
                        vRetVal += offset;
                        JavaInputStream.Channel.Position(vRetVal);
                    }
                    else
                        if (JavaOutputStream != null)
                    {
                        vRetVal = JavaOutputStream.Channel.Position();
                        vRetVal += offset;
                        JavaOutputStream.Channel.Position(vRetVal);
                    }
                }
                else
                    if (origin == SeekOrigin.Begin)
                {
                    if (JavaInputStream != null)
                    {
                        vRetVal = offset;
                        if (vRetVal != mPosition)
                            JavaInputStream.Channel.Position(vRetVal);
                    }
                    else
                        if (JavaOutputStream != null)
                    {
                        vRetVal = offset;
                        if (vRetVal != mPosition)
                            JavaOutputStream.Channel.Position(vRetVal);
                    }
                }
                else
                    if (origin == SeekOrigin.End)
                {
                    vRetVal = (mFile.Length() + offset);
                    if (JavaInputStream != null)
                    {
                        JavaInputStream.Channel.Position(vRetVal);
                    }
                    else
                        if (JavaOutputStream != null)
                    {
                        JavaOutputStream.Channel.Position(vRetVal);
                    }
                }
                // Reading and writing each have their own channel: a stream doing both moves both
                if (JavaInputStream != null && JavaOutputStream != null)
                {
                    JavaInputStream.Channel.Position(vRetVal);
                    JavaOutputStream.Channel.Position(vRetVal);
                }
                mPosition = vRetVal;
                return vRetVal;
            }

            /// <summary>
            /// FileChannel.truncate only shrinks, so a length above the current size leaves the
            /// document unchanged; the channel position from before the call is put back. Without
            /// an output stream nothing happens.
            /// </summary>
            public override void SetLength(long value)
            {
                if (JavaOutputStream != null)
                {
                    long vPosition = JavaOutputStream.Channel.Position();
                    JavaOutputStream.Channel.Truncate(value);
                    JavaOutputStream.Channel.Position(vPosition);
                    mPosition = vPosition;
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                var lngr = mFile.Length();
                if (JavaOutputStream != null)
                {
                    // The tracked position advances by the full count, since the Java write either
                    // writes every byte or throws. A stream without output ignores the write.
                    JavaOutputStream.Write(buffer, offset, count);
                    mPosition += count;
                }
            }
        }

        public override Task SetAttributes(string path, bool? isHidden, bool? isReadonly, bool? isArchived)
        {
            if (FileUtils.IsNamedStream(path))
            {
            }
            else
            {
            }
            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Only the last write time is applied, and only when IsValidDate accepts it. It is stored
        /// in the last-modified column as milliseconds after Extends.First1970, so one minute after
        /// that base gives 60000. Creation, access and change times are ignored, and provider
        /// errors are logged and swallowed.
        /// </summary>
        public async override Task SetDates(string path, DateTime? creationDT, DateTime? lastWriteDT, DateTime? lastAccessDT, DateTime? changeTime)
        {
            if (!FileUtils.IsNamedStream(path))
            {
                try
                {
                    if (IsValidDate(lastWriteDT))
                    {
                        try
                        {
                            var vDF = GetDocumentFile(path);
                            if (vDF != null)
                            {
                                ContentValues vContentValues = new ContentValues();
                                double vDiff = (lastWriteDT.Value - Extends.First1970).TotalMilliseconds;
                                vContentValues.Put(Document.ColumnLastModified, vDiff);
                                App.AndroidActivity.ContentResolver.Update(vDF.Uri, vContentValues, null, null);
                            }
                        }
                        catch (Exception ex)
                        {
                            MyDebug.WriteLine("EX-acdssereV:{0},SetLastWriteTime:{1}", ex, lastWriteDT);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MyDebug.WriteLine(ex);
                }
            }
        }

        private bool IsValidDate(DateTime? pDate)
        {
            // Null and dates earlier than Extends.First1970 are rejected, so SetDates never writes
            // a negative millisecond value.
            return (pDate != null && pDate.Value >= Extends.First1970);
        }
    }
}
