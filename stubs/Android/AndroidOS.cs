// Stand-in for Android.OS, Android.Runtime, Android.Util, Android.Manifest and Android.Resource of
// Mono.Android: the main looper (the UI thread, with its SynchronizationContext), handlers, bundles, the
// build (a phone with Android 9, API level 28), storage folders of the device folder, wake locks as flags,
// Log to the printed lines, and stream invokers over Java streams.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using AndroidStub;

namespace Android.OS
{
    public interface IParcelable
    {
    }

    public interface IBinder
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }

    public class ParcelFileDescriptor : Java.Lang.Object
    {
    }

    /// <summary>The UI thread: runs what is posted to it, one at a time, in order.</summary>
    public sealed class Looper : Java.Lang.Object
    {
        readonly BlockingCollection<Action> mQueue = new BlockingCollection<Action>();
        readonly Thread mThread;

        internal Looper()
        {
            mThread = new Thread(Loop) { Name = "main", IsBackground = true };
            mThread.Start();
        }

        public static Looper MainLooper { get; internal set; }

        internal bool IsCurrentThread => Thread.CurrentThread == mThread;

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(this));
            foreach (Action vAction in mQueue.GetConsumingEnumerable())
            {
                try
                {
                    vAction();
                }
                catch (Exception ex)
                {
                    // After this the loop goes on with the next posted action, whereas on Android
                    // an uncaught exception on the main thread ends the process.
                    Host.Print($"E/AndroidRuntime: FATAL EXCEPTION: main {ex}");
                }
            }
        }

        internal void Post(Action pAction)
        {
            try
            {
                mQueue.Add(pAction);
            }
            catch (InvalidOperationException)
            {
                // The looper has quit: like a dead process, it runs nothing more.
            }
        }

        internal void Quit()
        {
            mQueue.CompleteAdding();
            if (!IsCurrentThread)
            {
                mThread.Join(TimeSpan.FromSeconds(10));
            }
        }

        sealed class LooperSynchronizationContext : SynchronizationContext
        {
            readonly Looper mLooper;

            public LooperSynchronizationContext(Looper pLooper)
            {
                mLooper = pLooper;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                mLooper.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (mLooper.IsCurrentThread)
                {
                    d(state);
                    return;
                }
                using (var vDone = new ManualResetEventSlim())
                {
                    mLooper.Post(() =>
                    {
                        try
                        {
                            d(state);
                        }
                        finally
                        {
                            vDone.Set();
                        }
                    });
                    vDone.Wait();
                }
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper mLooper;

        public Handler(Looper looper)
        {
            mLooper = looper;
        }

        public bool Post(Action action)
        {
            mLooper.Post(action);
            // Always true, even after Quit has made the looper drop the action. Android's
            // Handler.Post returns false when its looper is quitting.
            return true;
        }
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        LollipopMr1 = 22,
        M = 23,
        O = 26,
        OMr1 = 27,
        P = 28,
    }

    /// <summary>The phone: the Android emulator's system image for Android 9.</summary>
    public static class Build
    {
        public static readonly string Manufacturer = "Google";
        public static readonly string Product = "sdk_gphone_x86";
        public static readonly string Model = "Android SDK built for x86";
        public static readonly string Id = "PSR1.180720.075";

        public static class VERSION
        {
            public static readonly BuildVersionCodes SdkInt = BuildVersionCodes.P;
            public static readonly string Release = "9";
        }
    }

    public class Bundle : Java.Lang.Object, IParcelable
    {
        internal readonly Dictionary<string, object> mValues;

        public Bundle()
        {
            mValues = new Dictionary<string, object>();
        }

        internal Bundle(Bundle pOther)
        {
            mValues = new Dictionary<string, object>(pOther.mValues);
        }

        public bool ContainsKey(string key)
        {
            return mValues.ContainsKey(key);
        }

        public ICollection<string> KeySet()
        {
            return new List<string>(mValues.Keys);
        }

        internal object Get(string key)
        {
            return mValues.TryGetValue(key, out object vValue) ? vValue : null;
        }

        public string GetString(string key)
        {
            return Get(key) as string;
        }

        public Java.Lang.Object GetParcelable(string key)
        {
            return Get(key) as Java.Lang.Object;
        }

        public void PutBoolean(string key, bool value)
        {
            mValues[key] = value;
        }

        public void PutInt(string key, int value)
        {
            mValues[key] = value;
        }

        public void PutString(string key, string value)
        {
            mValues[key] = value;
        }

        public void PutParcelable(string key, IParcelable value)
        {
            mValues[key] = value;
        }

        public override string ToString()
        {
            var vItems = new List<string>();
            foreach (var vPair in mValues)
            {
                vItems.Add($"{vPair.Key}={vPair.Value}");
            }
            return "Bundle[{" + string.Join(", ", vItems) + "}]";
        }
    }

    /// <summary>External storage is the folder sdcard of the device folder, always mounted.</summary>
    public static class Environment
    {
        public static readonly string DirectoryDcim = "DCIM";
        public static readonly string MediaMounted = "mounted";
        public static readonly string MediaMountedReadOnly = "mounted_ro";

        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Phone.ExternalDir);

        public static string ExternalStorageState => System.IO.Directory.Exists(Phone.ExternalDir) ? MediaMounted : "removed";

        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            return new Java.IO.File(System.IO.Path.Combine(Phone.ExternalDir, type));
        }
    }

    [Flags]
    public enum WakeLockFlags
    {
        Partial = 1,
    }

    public class PowerManager : Java.Lang.Object
    {
        /// <summary>
        /// levelAndFlags and tag are ignored, and the lock keeps nothing awake.
        /// </summary>
        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag)
        {
            return new WakeLock();
        }

        /// <summary>A flag: nothing sleeps here.</summary>
        public class WakeLock : Java.Lang.Object
        {
            public bool IsHeld { get; private set; }

            /// <summary>
            /// Acquire and Release only set the flag, so calls don't nest: one Release clears any
            /// number of Acquires. Android's WakeLock is reference-counted by default, needs one
            /// Release per Acquire, and throws on a Release of a lock not held.
            /// </summary>
            public void Acquire()
            {
                IsHeld = true;
            }

            public void Release()
            {
                IsHeld = false;
            }
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }

    public class InputStreamInvoker : System.IO.Stream
    {
        public InputStreamInvoker(Java.IO.InputStream stream)
        {
            BaseInputStream = stream;
        }

        public Java.IO.InputStream BaseInputStream { get; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = BaseInputStream.Read(buffer, offset, count);
            return n < 0 ? 0 : n;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                BaseInputStream.Close();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    public class OutputStreamInvoker : System.IO.Stream
    {
        public OutputStreamInvoker(Java.IO.OutputStream stream)
        {
            BaseOutputStream = stream;
        }

        public Java.IO.OutputStream BaseOutputStream { get; }

        public override void Write(byte[] buffer, int offset, int count)
        {
            BaseOutputStream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            BaseOutputStream.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                BaseOutputStream.Close();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

namespace Android.Util
{
    /// <summary>Logcat: one printed line a call, "D/TAG: message".</summary>
    public static class Log
    {
        public static int Debug(string tag, string msg)
        {
            return Write("D", tag, msg);
        }

        public static int Debug(string tag, string format, params object[] args)
        {
            return Write("D", tag, string.Format(format, args));
        }

        public static int Info(string tag, string msg)
        {
            return Write("I", tag, msg);
        }

        public static int Info(string tag, string format, params object[] args)
        {
            return Write("I", tag, string.Format(format, args));
        }

        public static int Warn(string tag, string msg)
        {
            return Write("W", tag, msg);
        }

        public static int Error(string tag, Java.Lang.Throwable tr, string msg)
        {
            return Write("E", tag, $"{msg} {tr}");
        }

        static int Write(string pLevel, string pTag, string pMessage)
        {
            Host.Print($"{pLevel}/{pTag}: {pMessage}");
            // Returns the message length, whereas Android's Log returns the number of bytes
            // written to the log, which also counts the level and tag.
            return pMessage.Length;
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessWifiState = "android.permission.ACCESS_WIFI_STATE";
            public const string ChangeWifiState = "android.permission.CHANGE_WIFI_STATE";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }

    /// <summary>Ids of the framework's own resources (android.R).</summary>
    public static class Resource
    {
        public static class Id
        {
            public const int List = 16908298;
        }

        public static class Layout
        {
            public const int SimpleListItem1 = 17367043;
        }
    }
}
