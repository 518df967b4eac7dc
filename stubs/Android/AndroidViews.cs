// Stand-in for Android.Views, Android.Widget, Android.Graphics and Android.Webkit of Mono.Android. Views
// keep what is set on them and draw nothing; a toast is a printed line; a list view passes a click on a row
// to its activity; a video view, once started, reads what its path or URI serves (an HTTP GET with a Range
// from where it stands, or the file), as a player would, and prints a line when it has read it all.
// MIME types come from the machine's /etc/mime.types (Debian's media-types).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using AndroidStub;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int mArgb;

        public Color(int argb)
        {
            mArgb = argb;
        }

        public static Color Black => new Color(unchecked((int)0xFF000000));

        public byte A => (byte)(mArgb >> 24);
        public byte R => (byte)(mArgb >> 16);
        public byte G => (byte)(mArgb >> 8);
        public byte B => (byte)mArgb;

        public int ToArgb()
        {
            return mArgb;
        }
    }

    public class PorterDuff : Java.Lang.Object
    {
        public enum Mode
        {
            SrcAtop = 9,
            Multiply = 13,
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        /// <summary>
        /// The body is empty, so the drawable's look never changes, unlike Android, where the
        /// filter tints it.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
        }
    }
}

namespace Android.Views
{
    public enum GravityFlags
    {
        CenterVertical = 16,
        Center = 17,
    }

    [Flags]
    public enum StatusBarVisibility
    {
        Visible = 0,
    }

    [Flags]
    public enum SystemUiFlags
    {
        Visible = 0,
        LowProfile = 1,
        HideNavigation = 2,
        Fullscreen = 4,
        LayoutStable = 256,
        LayoutHideNavigation = 512,
        LayoutFullscreen = 1024,
        Immersive = 2048,
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 128,
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        public Drawable Background { get; set; } = new Drawable();
        public bool KeepScreenOn { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public int PaddingLeft { get; private set; }
        public int PaddingRight { get; private set; }
        public StatusBarVisibility SystemUiVisibility { get; set; }

        /// <summary>
        /// The body is empty, so Background stays the drawable it was, whereas Android replaces it
        /// with a drawable of that color.
        /// </summary>
        public void SetBackgroundColor(Color color)
        {
        }

        public void SetBackgroundResource(int resid)
        {
        }

        public void SetMinimumHeight(int minHeight)
        {
        }

        public void SetMinimumWidth(int minWidth)
        {
        }

        /// <summary>
        /// Only left and right are kept, and top and bottom are dropped, while Android stores all
        /// four paddings and lays the view out again.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingRight = right;
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> mChildren = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => mChildren.Count;

        public void AddView(View child)
        {
            mChildren.Add(child);
        }

        public View GetChildAt(int index)
        {
            // A negative index throws ArgumentOutOfRangeException from the list here, while
            // Android's getChildAt gives null for any index out of range.
            return index < mChildren.Count ? mChildren[index] : null;
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }
            public int Height { get; set; }
        }
    }

    public class Window : Java.Lang.Object
    {
        internal Window(Context pContext)
        {
            DecorView = new View(pContext);
        }

        public View DecorView { get; }
        internal WindowManagerFlags Flags { get; private set; }

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask)
        {
            Flags = (Flags & ~mask) | (flags & mask);
        }

        public void ClearFlags(WindowManagerFlags flags)
        {
            Flags &= ~flags;
        }

        public void SetStatusBarColor(Color color)
        {
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    public class Toast : Java.Lang.Object
    {
        readonly string mText;

        Toast(string pText)
        {
            mText = pText;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast(text);
        }

        public void Show()
        {
            Host.Print($"Toast: {mText}");
        }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public int CurrentTextColor { get; private set; } = Color.Black.ToArgb();

        public void SetTextColor(Color color)
        {
            CurrentTextColor = color.ToArgb();
        }

        public void SetHintTextColor(Color color)
        {
        }

        public void SetMinHeight(int minHeight)
        {
        }

        public void SetMinWidth(int minWidth)
        {
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class CompoundButton : Button
    {
        public CompoundButton(Context context) : base(context)
        {
        }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
        }

        public Drawable ThumbDrawable { get; } = new Drawable();
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }

        public void SetGravity(GravityFlags gravity)
        {
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public GravityFlags Gravity { get; set; }
        }
    }

    public interface IListAdapter
    {
        int Count { get; }
    }

    public class ArrayAdapter<T> : Java.Lang.Object, IListAdapter
    {
        readonly T[] mObjects;

        public ArrayAdapter(Context context, int textViewResourceId, T[] objects)
        {
            mObjects = objects;
        }

        public int Count => mObjects.Length;

        public T GetItem(int position)
        {
            return mObjects[position];
        }

        public override string ToString()
        {
            return string.Join(" | ", mObjects.Select((o, i) => $"{i}) {o}"));
        }
    }

    public class ListView : ViewGroup
    {
        internal Action<View, int, long> ItemClick;

        public ListView(Context context) : base(context)
        {
        }

        IListAdapter mAdapter;

        /// <summary>Setting it shows the rows: printed as one line, each with its position.</summary>
        public IListAdapter Adapter
        {
            get => mAdapter;
            set
            {
                mAdapter = value;
                Host.Print($"List: {value}");
            }
        }

        /// <summary>A click on the row at position, as a user's tap would make it.</summary>
        public bool PerformItemClick(View view, int position, long id)
        {
            ItemClick?.Invoke(view, position, id);
            return ItemClick != null;
        }
    }

    public class MediaController : FrameLayout
    {
        public MediaController(Context context) : base(context)
        {
        }

        public virtual void SetAnchorView(View view)
        {
        }
    }

    public class VideoView : View
    {
        readonly Stopwatch mClock = new Stopwatch();
        string mSource;
        long mBytesRead;
        int mBasePosition;
        CancellationTokenSource mPlaying;

        public VideoView(Context context) : base(context)
        {
        }

        public bool IsPlaying => mPlaying != null;

        /// <summary>Milliseconds played.</summary>
        public int CurrentPosition => mBasePosition + (int)mClock.ElapsedMilliseconds;

        public void SetMediaController(MediaController controller)
        {
        }

        public void SetVideoPath(string path)
        {
            SetSource(path);
        }

        public void SetVideoURI(Android.Net.Uri uri)
        {
            SetSource(uri?.ToString());
        }

        void SetSource(string pSource)
        {
            Pause();
            mSource = pSource;
            mBytesRead = 0;
            mBasePosition = 0;
        }

        public void SeekTo(int msec)
        {
            // Only the clock moves, while the next read still goes on from mBytesRead and not from
            // the byte at msec, unlike a player, which seeks in the media.
            mBasePosition = msec;
            mClock.Reset();
            if (IsPlaying)
            {
                mClock.Start();
            }
        }

        public void Pause()
        {
            mPlaying?.Cancel();
            mPlaying = null;
            mClock.Stop();
        }

        public void Start()
        {
            if (mSource == null || IsPlaying)
            {
                return;
            }
            var vPlaying = mPlaying = new CancellationTokenSource();
            mClock.Start();
            string vSource = mSource;
            Task.Run(async () =>
            {
                string vServed = null;
                try
                {
                    Stream vStream;
                    if (vSource.StartsWith("http://") || vSource.StartsWith("https://"))
                    {
                        var vClient = new HttpClient();
                        var vRequest = new HttpRequestMessage(HttpMethod.Get, vSource);
                        vRequest.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(mBytesRead, null);
                        HttpResponseMessage vResponse = await vClient.SendAsync(vRequest, HttpCompletionOption.ResponseHeadersRead, vPlaying.Token);
                        vServed = $"{(int)vResponse.StatusCode} {vResponse.Content.Headers.ContentType}";
                        vStream = await vResponse.Content.ReadAsStreamAsync();
                    }
                    else
                    {
                        string vPath = vSource.Contains("://") ? Documents.PathOf(Android.Net.Uri.Parse(vSource)) : vSource;
                        vStream = File.OpenRead(vPath);
                        vStream.Position = mBytesRead;
                        vServed = "file";
                    }
                    using (vStream)
                    {
                        byte[] vBuffer = new byte[65536];
                        int n;
                        while ((n = await vStream.ReadAsync(vBuffer, 0, vBuffer.Length, vPlaying.Token)) > 0)
                        {
                            mBytesRead += n;
                        }
                    }
                    Host.Print($"VideoView: {vSource} -> {vServed}, {mBytesRead} bytes read");
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Host.Print($"VideoView: {vSource} -> {vServed ?? "error"}: {ex.Message}");
                }
                if (mPlaying == vPlaying)
                {
                    mPlaying = null;
                    mClock.Stop();
                }
            });
        }
    }
}

namespace Android.Webkit
{
    public class MimeTypeMap : Java.Lang.Object
    {
        /// <summary>
        /// Where /etc/mime.types is absent, the map is empty and every lookup gives null, unlike
        /// Android, which keeps its own table.
        /// </summary>
        static readonly Lazy<Dictionary<string, string>> sTypes = new Lazy<Dictionary<string, string>>(() =>
        {
            var vTypes = new Dictionary<string, string>();
            if (File.Exists("/etc/mime.types"))
            {
                foreach (string vLine in File.ReadAllLines("/etc/mime.types").Where(l => !l.StartsWith("#")))
                {
                    string[] vParts = vLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string vExtension in vParts.Skip(1))
                    {
                        vTypes.TryAdd(vExtension, vParts[0]);
                    }
                }
            }
            return vTypes;
        });

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        /// <summary>The extension of the URL's last segment, as Android takes it (empty when there is none).</summary>
        public static string GetFileExtensionFromUrl(string url)
        {
            // A null url throws here, while Android gives an empty string; Android also gives
            // empty for a name with characters outside letters, digits and a few marks, which this
            // method never checks.
            string vName = url.Split('#', '?')[0];
            vName = vName.Substring(vName.LastIndexOf('/') + 1);
            int vDot = vName.LastIndexOf('.');
            return vDot >= 0 ? vName.Substring(vDot + 1) : string.Empty;
        }

        public string GetMimeTypeFromExtension(string extension)
        {
            return extension != null && sTypes.Value.TryGetValue(extension, out string vType) ? vType : null;
        }
    }

    public abstract class WebSettings : Java.Lang.Object
    {
        public static string GetDefaultUserAgent(Context context)
        {
            // The Chrome part is fixed, while Android reports the installed WebView's version.
            return $"Mozilla/5.0 (Linux; Android {Android.OS.Build.VERSION.Release}; {Android.OS.Build.Model} Build/{Android.OS.Build.Id}; wv) "
                + "AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/69.0.3497.100 Mobile Safari/537.36";
        }

        public abstract string UserAgentString { get; }
    }

    public class WebView : Android.Views.View
    {
        public WebView(Context context) : base(context)
        {
        }

        public WebSettings Settings { get; } = new DefaultSettings();

        sealed class DefaultSettings : WebSettings
        {
            public override string UserAgentString => GetDefaultUserAgent(null);
        }
    }
}
