/*
 * Plays a MediaPlayerView's Source or UriSource on Android through a VideoView with a media
 * controller, wrapped in a black full-size FrameLayout. OnElementChanged builds this tree once,
 * applies the current sources and subscribes to the OnSleep and OnResume messages from
 * MainActivity. Property changes replay the matching source. On sleep the playback position and
 * playing state are saved in fields, and on resume they are restored. Dispose removes the
 * subscriptions.
 */
using System;
using System.ComponentModel;
using Android.Content;
using Android.Graphics;
using Android.Widget;
using Android.Views;
using Android.Gms.Ads;
using Android.Net;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using SMBLib.DPWS;
using Android.App;
using Qualenix.Media;
using LibUtils;
using Qualenix.Droid;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Qualenix.Controls.MediaPlayerView), typeof(Qualenix.Controls.MediaPlayerViewRenderer))]

namespace Qualenix.Controls
{
    public class MediaPlayerViewRenderer : ViewRenderer<MediaPlayerView, ViewGroup>
    {
        private HttpStreamServer mHttpStreamServer;
        private VideoView mVideoView;
        private MyMediaController mMediaController;
        /// <summary>
        /// Position in milliseconds, saved by OnSleep and restored by OnResume.
        /// </summary>
        private int mLastPosition;
        private bool mLastIsPlaying;

        public MediaPlayerViewRenderer(Context p) : base(p)
        {
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Only Source and UriSource are watched; a change to StreamSource does nothing here.
            if (e.PropertyName == MediaPlayerView.SourceProperty.PropertyName)
            {
                UpdateSource();
            }
            else if (e.PropertyName == MediaPlayerView.UriSourceProperty.PropertyName)
            {
                UpdateUriSource();
            }
        }

        private void UpdateSource()
        {
            // Does nothing until the video view exists; OnElementChanged calls this again once it
            // is built.
            if (mVideoView != null && Element != null && Element.Source != null)
            {
                mVideoView.SetVideoPath(Element.Source);
                mVideoView.Start();
            }
        }

        private void UpdateUriSource()
        {
            if (mVideoView != null && Element != null)
            {
                // A null Uri is passed on as null, and playback is not started.
                if (Element.UriSource == null)
                {
                    mVideoView.SetVideoURI(null);
                }
                else
                {
                    // Converted through its string form, because VideoView takes Android.Net.Uri,
                    // not System.Uri.
                    Android.Net.Uri uri = Android.Net.Uri.Parse(Element.UriSource.ToString());

                    mVideoView.SetVideoURI(uri);
                    mVideoView.Start();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribing stops later OnSleep or OnResume messages from reaching this renderer
            // once it is disposed.
            base.Dispose(disposing);

            UnregisterAppEvents();
        }

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<MediaPlayerView> e)
        {
            if (e.NewElement != null)
            {
                if (Control == null)
                {
                    mVideoView = new VideoView(Context);

                    // Keeps the screen awake while the video view is shown.
                    mVideoView.KeepScreenOn = true;
                    
                    FrameLayout.LayoutParams layoutParams = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
                    layoutParams.Gravity = GravityFlags.Center;
                    mVideoView.LayoutParameters = layoutParams;

                    mMediaController = new MyMediaController(Context);
                    // Anchoring to the video view places the controller's overlay over it.
                    mMediaController.SetAnchorView(mVideoView);
                    mVideoView.SetMediaController(mMediaController);
                    
                    // Runs before SetNativeControl; UpdateUriSource runs second, so its call
                    // reaches the video view last.
                    UpdateSource();
                    UpdateUriSource();

                    FrameLayout fl = new FrameLayout(Context);
                    fl.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
                    fl.SetBackgroundColor(global::Android.Graphics.Color.Black);
                    fl.AddView(mVideoView);

                    SetNativeControl(fl);
                    // Subscribed once for each created control, matching the single unsubscribe in
                    // Dispose.
                    RegisterAppEvents();
                }
            }

            base.OnElementChanged(e);
        }

        private void RegisterAppEvents()
        {
            MessagingCenter.Subscribe<MainActivity>(this, "OnSleep", (app) =>
            {
                OnSleep();
            });

            MessagingCenter.Subscribe<MainActivity>(this, "OnResume", (app) =>
            {
                OnResume();
            });
        }

        private void UnregisterAppEvents()
        {
            MessagingCenter.Unsubscribe<MainActivity>(this, "OnSleep");
            MessagingCenter.Unsubscribe<MainActivity>(this, "OnResume");
        }

        private void OnSleep()
        {
            if (mVideoView==null)
            {
                return;
            }

            // Example: sleeping at 42000 ms while playing stores 42000 and true, and OnResume then
            // seeks to 42000 and calls Start.
            mLastPosition = mVideoView.CurrentPosition;
            mLastIsPlaying = mVideoView.IsPlaying;
        }

        private void OnResume()
        {
            if (mVideoView == null)
            {
                return;
            }

            // If OnSleep never ran, the fields are still 0 and false, so resume seeks to the start
            // and pauses.
            mVideoView.SeekTo(mLastPosition);
            if (mLastIsPlaying)
            {
                mVideoView.Start();
            }
            else
            {
                mVideoView.Pause();
            }
        }
    }
}
