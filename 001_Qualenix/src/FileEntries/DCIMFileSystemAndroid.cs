/*
 * Exposes the device's public DCIM folder, by its absolute path, as a storage file system rooted
 * there.
 */
using System;
using Android.OS;
using Java.IO;
using LibUtils;

namespace Qualenix.FileEntries
{
    public class DCIMFileSystemAndroid : StorageFileSystem
    {
        public DCIMFileSystemAndroid() : base(global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryDcim).AbsolutePath)
        {
        }

    }
   }
