/*
 * Declares the cross-platform media player element: three bindable sources (a string, a Uri and a
 * Stream) plus a plain FileSystemEntry property. The Android renderer in this document plays
 * Source and UriSource when they change, while this class only stores StreamSource and
 * FileSystemEntry.
 */
using System;
using System.IO;
using System.Net.Http;
using Xamarin.Forms;
using LibUtils;
using LibUtils.Media;

namespace Qualenix.Controls
{
    public class MediaPlayerView : ContentView
    {
        public MediaPlayerView() : base()
        {
        }

        /// <summary>
        /// A plain property, not bindable, so setting it raises no property change.
        /// </summary>
        public FileSystemEntry FileSystemEntry { get; set; }

        public static readonly BindableProperty StreamSourceProperty = BindableProperty.Create(propertyName: "StreamSource", returnType: typeof(Stream), declaringType: typeof(MediaPlayerView), defaultValue: default(Stream));
        public Stream StreamSource
        {
            get { return (Stream)GetValue(StreamSourceProperty); }
            set { SetValue(StreamSourceProperty, value); }
        }

        public static readonly BindableProperty UriSourceProperty = BindableProperty.Create(propertyName: "UriSource", returnType: typeof(Uri), declaringType: typeof(MediaPlayerView), defaultValue: default(Uri));
        public Uri UriSource
        {
            get { return (Uri)GetValue(UriSourceProperty); }
            set { SetValue(UriSourceProperty, value); }
        }

        public static readonly BindableProperty SourceProperty = BindableProperty.Create(propertyName: "Source", returnType: typeof(string), declaringType: typeof(MediaPlayerView), defaultValue: default(string));
        public string Source
        {
            get { return (string)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }
    }
}
