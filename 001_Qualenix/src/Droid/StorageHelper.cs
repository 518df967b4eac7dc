/*
 * Finds the internal storage path and the removable volumes. getSdCardPaths builds an ordered list
 * of internal-storage candidates, caching the shell's EXTERNAL_STORAGE value in a static field,
 * and GetInternalStorage takes the first of them that exists. GetAllStorageLocations puts that
 * path first. It then parses shell mount output, keeps read-write fuse or fat mounts outside the
 * candidate paths, and merges entries that share a last path segment, flagging them as SD card or
 * USB. isAvailable and isWritable only read the external storage state.
 */
using System.Linq;
using System.Collections.Generic;
using System.IO;

using Android.OS;
using Java.IO;

using Qualenix.Utils;
using LibUtils;

namespace Qualenix.Droid
{
	public class StorageHelper
	{
		public const string INTERNAL_STORAGE = "InternalStorage";
		public const string EXTERNAL_STORAGE = "ExternalStorage";

		public class MountPoint
		{
			public string Name { get; set; }
			public string Path { get; set; }
			public string MountPath { get; set; }
			public string Type { get; set; }

			public bool IsInternalStorage { get; set; }
			public bool IsSDCard { get; set; }
			public bool IsUSB { get; set; }
			/// <summary>
			/// True for a device path such as /dev/block/sda1, which starts with /dev and contains
			/// /sd; a null Path gives false.
			/// </summary>
			public bool IsHDD { get { return Path != null ? Path.StartsWith("/dev") && (Path.Contains("/sd") || Path.Contains("/hd")) : false; } }
		}

		/// <summary>
		/// Null until the first getSdCardPaths call, and empty afterwards when the shell gave no
		/// usable answer, so the query runs once per process.
		/// </summary>
		private static string EXTERNAL_STORAGE_PATH = null;

		public static bool isAvailable()
		{
			string state = Android.OS.Environment.ExternalStorageState;
			// Read-only media still counts as available; isWritable accepts only MediaMounted.
			if (Android.OS.Environment.MediaMounted.Equals(state) || Android.OS.Environment.MediaMountedReadOnly.Equals(state))
			{
				return true;
			}
			return false;
		}

		public static List<string> getSdCardPaths()
		{
            var vList = new List<string>();

            if (EXTERNAL_STORAGE_PATH == null)
            {
                // Set to empty before the query, so a query that throws or returns nothing is not
                // retried.
                EXTERNAL_STORAGE_PATH = string.Empty;

                try
                {

                    using (var vRootAccess = new AndroidRootAccess(false))
                    {
                        var vOut = vRootAccess.ExecuteCommandExt(@"echo $EXTERNAL_STORAGE");
                        // Only the first output line is used, and only when it holds non-blank
                        // text.
                        if ((vOut?.Count ?? 0) > 0 && !string.IsNullOrWhiteSpace(vOut[0]))
                            EXTERNAL_STORAGE_PATH = vOut[0];
                    }
                }
                catch (System.Exception ex) { MyDebug.WriteLine("EX-vfd4vd5f:{0}", ex); }

            }

            if (!string.IsNullOrEmpty(EXTERNAL_STORAGE_PATH))
                vList.Add(EXTERNAL_STORAGE_PATH);

            try
            {
                // Each candidate is added once, in priority order: the shell value, the platform
                // external directory, then two fixed emulated paths.
                if (!vList.Contains(Android.OS.Environment.ExternalStorageDirectory.Path))
                    vList.Add(Android.OS.Environment.ExternalStorageDirectory.Path);
            }
            catch (System.Exception) { }

            if (!vList.Contains("/mnt/shell/emulated/0")) vList.Add("/mnt/shell/emulated/0");
            if (!vList.Contains("/storage/emulated/legacy")) vList.Add("/storage/emulated/legacy");

            return vList;
		}

        public static string GetInternalStorage()
        {
            string vInternalStorage = null;

            // The first candidate that exists wins; the result is null when none does.
            foreach (var vDir in getSdCardPaths())
            {
                try
                {
                    if (Directory.Exists(vDir))
                    {
                        var vAttribute = new DirectoryInfo(vDir).Attributes;
                        vInternalStorage = vDir;

                        break;
                    }
                }
                catch (Java.IO.FileNotFoundException) { }
            }

            return vInternalStorage;
        }

		public static bool isWritable()
		{
			string state = Android.OS.Environment.ExternalStorageState;
			if (Android.OS.Environment.MediaMounted.Equals(state))
			{
				return true;
			}
			return false;
		}

		public static List<MountPoint> GetAllStorageLocations()
		{
            var listStorages = new List<MountPoint>(10);

            try
            {
                // The internal entry comes first with no Path or Type, so IsHDD is false for it
                // and its group below sets no SD card or USB flag.
                listStorages.Add(new MountPoint { Name = INTERNAL_STORAGE, MountPath = GetInternalStorage(), IsInternalStorage = true });
            }
            catch (System.Exception ex) { }

            try
            {
                var foundRW = false;

                using (var vRootAccess = new AndroidRootAccess(false))
                {
                    List<string> mounts;

                    mounts = vRootAccess.ExecuteCommandExt(@"mount");

                    if ((mounts?.Count ?? 0) > 0)
                    {
                        foreach (var line in mounts)
                        {
                            var mount = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                            if (mount.Length > 1)
                            {
                                var path = mount[0];
                                // Once any line reads "device on mountpoint type fstype", that
                                // line and every later one is parsed that way. For example,
                                // "/dev/fuse on /storage/ABCD type fuse" gives mount point
                                // /storage/ABCD and type fuse. Before that, lines are read as
                                // "device mountpoint fstype". A line too short for its layout
                                // throws, and the outer catch ends the scan with the entries found
                                // so far.
                                if ("on" == mount[1]) foundRW = true;

                                var state = default(string);
                                var vMount = default(string);
                                var type = default(string);

                                if (foundRW)
                                {
                                    state = mount[1];
                                    vMount = mount[2];
                                    type = mount[4];
                                }
                                else
                                {
                                    state = "on";
                                    vMount = mount[1];
                                    type = mount[2];
                                }

                                // Keeps read-write mounts that are not under an internal-storage
                                // candidate and are not runtime, emulated, asec, secure or legacy
                                // views.
                                if (state == "on" && getSdCardPaths().FirstOrDefault(a => vMount.StartsWith(a)) == null && line.Contains("rw") &&
                                     !vMount.StartsWith("/mnt/runtime/") && !vMount.EndsWith("/emulated") && !vMount.EndsWith("/asec") && !vMount.EndsWith("/.android_secure") && !vMount.EndsWith("/legacy"))
                                     if (type.Contains("fuse") || type.Contains("fat"))
                                     {
                                         // The last path segment becomes the name, so
                                         // /storage/ABCD and /mnt/media_rw/ABCD both get the name
                                         // ABCD and are merged below.
                                         var vName = vMount.Split('/').LastOrDefault();

                                         var vMountPoint = new MountPoint { Name = vName, MountPath = vMount, Path = path, Type = type };

                                         listStorages.Add(vMountPoint);
                                     }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex) { }

            // One entry survives per name. If any type in the group contains fuse, every non-HDD
            // member is flagged as an SD card; otherwise, if any type contains fat, as USB. The
            // fat-typed member is preferred: fuse and vfat entries named ABCD yield the vfat one,
            // flagged IsSDCard.
            listStorages = listStorages.GroupBy(a => a.Name, a => a, (key, g) =>
                g.OrderByDescending(a => {

                    var vTypeS = string.Join(" ", g.Select(x => x.Type));
                    var vIsSDCard = vTypeS?.Contains("fuse") ?? false;
                    var vIsUSB = !vIsSDCard && (vTypeS?.Contains("fat") ?? false);

                    foreach (var vMountPoint in g)
                    {
                        vMountPoint.IsSDCard = !vMountPoint.IsHDD && vIsSDCard;
                        vMountPoint.IsUSB = !vMountPoint.IsHDD && !vMountPoint.IsSDCard && vIsUSB;
                    }

                    return a.Type?.Contains("fat") ?? false;
                })
                .FirstOrDefault()
            ).ToList();

			return listStorages;
		}
	}
}
