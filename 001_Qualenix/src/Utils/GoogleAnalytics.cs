/*
 * Sends app usage analytics to two backends: screen views, events and exceptions go to Google
 * Analytics through its HTTP collect endpoint, and screen views and events are also tracked
 * through App Center. The static Analytics class is the entry point. Each of its public methods
 * queues work on the thread pool, takes the shared AsyncLock so the backend calls of different
 * methods run one after another, and returns without waiting for that work. StartAnalytics creates
 * the GoogleAnalytics instance that later sends use; before it has run, the Google Analytics part
 * of a send finds no instance and is dropped by its catch block. GoogleAnalytics builds a
 * form-encoded list of shared fields plus hit-specific ones and posts it, and it opens a session
 * before screen views and events if none was started.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using LibUtils;
using LibUtils.Threading;

namespace Qualenix.Utils
{
    /// <summary>
    /// Every public member returns an already completed Task, not one that tracks the hit. Callers
    /// therefore cannot await delivery or observe errors, and failures inside are swallowed.
    /// </summary>
    public static class Analytics
    {
        private const string GOOGLE_ANALYTICS = "YOUR_GA_TRACKING_ID";

        private const string ANALYTICS_ANDROID = "YOUR_APPCENTER_ANDROID_SECRET";
        private const string ANALYTICS_IOS = "YOUR_APPCENTER_IOS_SECRET";
        private const string ANALYTICS_UWP = "YOUR_APPCENTER_UWP_SECRET";

        /// <summary>
        /// Set by StartGoogleAnalytics and replaced on each call; null until then. Every Google
        /// Analytics send reads it.
        /// </summary>
        private static GoogleAnalytics s_AnalyticsService;

        /// <summary>
        /// Held around the backend calls of each public method, so start-up and sends queued on
        /// different thread-pool tasks do not run their backend calls at the same time.
        /// </summary>
        private static AsyncLock Lock = new AsyncLock();

        public static async Task StartAnalytics()
        {
            // The task is neither awaited nor returned. Both start steps catch their own
            // exceptions, so nothing escapes the lambda.
            Task task = Task.Run(async () =>
            {
                using (await Lock.LockAsync())
                {
                    // Google Analytics starts first, so s_AnalyticsService exists before the App
                    // Center step and before any send that takes the lock after this block.
                    await StartGoogleAnalytics();
                    await StartAppCenter();
                }
            });
        }

        /// <summary>
        /// Builds the params from the tracking ID, the app version and a name made of the localized
        /// title plus the platform; for example, title "Notes" on Android gives "Notes Android".
        /// Init then loads or creates the client ID, and StartSession posts the session-start hit.
        /// Any failure is discarded and can leave the service partly initialised.
        /// </summary>
        private static async Task StartGoogleAnalytics()
        {
            try
            {
                s_AnalyticsService = new GoogleAnalytics();
                var vParams = new GoogleAnalyticsParams
                {
                    TrackingID = GOOGLE_ANALYTICS,
                    ApplicationVersion = App.VersionName(),
                    ApplicationName = string.Format("{0} {1}", Strings.LocalizedStrings.Instance["APP_TITLE"], Device.RuntimePlatform),
                };
                await s_AnalyticsService.Init(vParams);
                await s_AnalyticsService.StartSession();
            }
            catch (Exception ex)
            { }
        }

		private static async Task StartAppCenter()
		{
			try
			{
				// A non-empty OS advertising ID is written as App Center's install ID. An empty
				// Guid skips this step and leaves the stored preferences untouched.
				Guid advertisingID = await App.GetOSAdvertisingID();
                if (!advertisingID.Equals(Guid.Empty))
                {
                    try
                    {
                        // Targets the private "AppCenter" shared-preferences file. Clear removes
                        // every other key in it before installId is put, and Commit writes
                        // synchronously. A failure here is logged and does not stop App Center
                        // from starting.
                        Android.Content.ISharedPreferences prefs = App.AndroidContext.GetSharedPreferences("AppCenter", Android.Content.FileCreationMode.Private);
                        if (prefs != null)
                        {
                            Android.Content.ISharedPreferencesEditor edit = prefs.Edit();
                            edit.Clear();
                            edit.PutString("installId", advertisingID.ToString());
                            edit.Commit();
                        }
                    }
                    catch (Exception ex)
                    {
                        MyDebug.WriteLine(string.Format("EX-Appcenter:{0}", ex));
                    }
                }

                // Produces one string carrying all three platform keys, such as
                // "android=A;ios=I;uwp=U", from which App Center takes the current platform's
                // entry.
                string vAnalyticsKey = string.Format("android={0};ios={1};uwp={2}",
					ANALYTICS_ANDROID,
					ANALYTICS_IOS,
					ANALYTICS_UWP);
				// Enables both the Analytics and Crashes modules. Any exception is discarded, so
				// start-up never fails the caller.
				Microsoft.AppCenter.AppCenter.Start(vAnalyticsKey,
				typeof(Microsoft.AppCenter.Analytics.Analytics),
				typeof(Microsoft.AppCenter.Crashes.Crashes));
			}
			catch (Exception ex)
			{ }
		}

		/// <summary>
		/// Exceptions go only to Google Analytics, not to App Center. When bIsFatal is true, the
		/// hit is marked fatal.
		/// </summary>
		public static async Task SendException(Exception e, bool bIsFatal)
        {
            Task task = Task.Run(async () =>
            {
                using (await Lock.LockAsync())
                {
                    // A null exception is ignored, but the lock is still taken and released.
                    if (e != null)
                    {
                        await SendExceptionGA(e, bIsFatal);
                    }
                }
            });
        }

        private static async Task SendExceptionGA(Exception e, bool bIsFatal)
        {
            try
            {
                // Throws NullReferenceException when StartAnalytics has not yet created the
                // service; the catch then drops the report.
                await s_AnalyticsService.SendException(e, bIsFatal);
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// The screen name goes to both backends in turn during one hold of the lock. A Google
        /// Analytics failure does not prevent the App Center event, because SendScreenViewGA
        /// catches its own errors.
        /// </summary>
        public static async Task SendScreenView(string pName)
        {
            Task task = Task.Run(async () =>
            {
                using (await Lock.LockAsync())
                {
                    await SendScreenViewGA(pName);
                    SendScreenViewAppCenter(pName);
                }
            });
        }
        private static async Task SendScreenViewGA(string pName)
        {
            try
            {
                await s_AnalyticsService.SendScreenView(pName);
            }
            catch (Exception ex)
            { }
        }
		/// <summary>
		/// Reported as a custom App Center event named "Page" with one "Pagename" property.
		/// </summary>
		private static void SendScreenViewAppCenter(string pName)
		{
			try
			{
				string vEventName = "Page";
				var vProperties = new Dictionary<string, string>();
				// Add cannot meet a duplicate key in this fresh dictionary. A null pName is stored
				// as a null value.
				vProperties.Add("Pagename", pName);
				Microsoft.AppCenter.Analytics.Analytics.TrackEvent(vEventName, vProperties);
			}
			catch (Exception ex)
			{ }
		}

		/// <summary>
		/// All four event fields are optional. Each is forwarded unchanged to both backends, and
		/// both drop fields that are null or empty.
		/// </summary>
		public static async Task SendEvent(string pEventCategory = null, string pEventAction = null, string pEventLabel = null, string pEventValue = null)
        {
            Task task = Task.Run(async () =>
            {
                using (await Lock.LockAsync())
                {
                    await SendEventGA(pEventCategory, pEventAction, pEventLabel, pEventValue);
                    SendEventAppCenter(pEventCategory, pEventAction, pEventLabel, pEventValue);
				}
			});
        }
        private static async Task SendEventGA(string pEventCategory = null, string pEventAction = null, string pEventLabel = null, string pEventValue = null)
        {
            try
            {
                await s_AnalyticsService.SendEvent(pEventCategory, pEventAction, pEventLabel, pEventValue);
            }
            catch (Exception ex)
            { }
        }
		/// <summary>
		/// Uses the same keys as the Google Analytics event fields. For example, category "Menu"
		/// and action "Open" with no label or value yield an "Event" with only ec=Menu and ea=Open.
		/// </summary>
		private static void SendEventAppCenter(string pEventCategory = null, string pEventAction = null, string pEventLabel = null, string pEventValue = null)
		{
			try
			{
				string vEventName = "Event";
				var vProperties = new Dictionary<string, string>();
				if (!string.IsNullOrEmpty(pEventCategory))
					vProperties.Add("ec", pEventCategory);
				if (!string.IsNullOrEmpty(pEventAction))
					vProperties.Add("ea", pEventAction);
				if (!string.IsNullOrEmpty(pEventLabel))
					vProperties.Add("el", pEventLabel);
				if (!string.IsNullOrEmpty(pEventValue))
					vProperties.Add("ev", pEventValue);
				Microsoft.AppCenter.Analytics.Analytics.TrackEvent(vEventName, vProperties);
			}
			catch (Exception ex)
			{ }
		}
	}

    /// <summary>
    /// Holds the parameter keys and hit types of the Google Analytics Measurement Protocol, plus
    /// the per-app settings that GoogleAnalytics copies into every hit.
    /// </summary>
    internal class GoogleAnalyticsParams
    {
        public const string FIELD_VERSION = "v";
        public const string FIELD_TRACKINGID = "tid";
        public const string FIELD_CLIENTID = "cid";
        public const string FIELD_APPLICATION_NAME = "an";
        public const string FIELD_APPLICATION_VERSION = "av";

        public const string FIELD_USER_LANGUAGE = "ul";

        public const string FIELD_SESSION_CONTROL = "sc";

        public const string FIELD_TYPE = "t";

        public const string FIELD_SCREENNAME = "cd";

        public const string FIELD_DOCUMENT_LOCATION_URL = "dl";
        public const string FIELD_DOCUMENT_HOSTNAME = "dh";
        public const string FIELD_DOCUMENT_PATH = "dp";
        public const string FIELD_DOCUMENT_TITLE = "dt";

        public const string FIELD_USER_AGENT = "ua";

        public const string FIELD_EVENTCATEGORY = "ec";
        public const string FIELD_EVENTACTION = "ea";
        public const string FIELD_EVENTLABEL = "el";
        public const string FIELD_EVENTVALUE = "ev";

        public const string FIELD_EXCEPTIONDESCRIPTION = "exd";
        public const string FIELD_EXCEPTIONFATAL = "exf";

        public const string TYPE_PAGEVIEW = "pageview";
        public const string TYPE_SCREENVIEW = "screenview";
        public const string TYPE_EVENT = "event";
        public const string TYPE_TRANSACTION = "transaction";
        public const string TYPE_ITEM = "item";
        public const string TYPE_SOCIAL = "social";
        public const string TYPE_EXCEPTION = "exception";
        public const string TYPE_TIMING = "timing";

        public string TrackingID;

        public string ApplicationName;
        public string ApplicationVersion;

        public Size ScreenResolution;
        public Size ScreenViewPort;

        public string LanguageISO;

        /// <summary>
        /// Sent as v on every hit.
        /// </summary>
        public int Version = 1;
    }

    /// <summary>
    /// Holds the configured params and the persisted client ID, builds a key/value list for each
    /// hit type and posts it as form data. Init must run before any send, because
    /// BuildDefaultValues reads mParams and throws while it is null.
    /// </summary>
    class GoogleAnalytics
    {
        private const string URI_GA = "https://www.google-analytics.com/collect";

        private GoogleAnalyticsParams mParams;
        /// <summary>
        /// Per-install identifier sent as cid. It is loaded from, or saved to,
        /// Application.Current.Properties under GA_CLIENTID.
        /// </summary>
        private Guid mClientID;
        private const string GA_CLIENTID = "GoogleAnalyticsClientID";

        /// <summary>
        /// Becomes true after the first StartSession even if its post failed, because SendRequest
        /// swallows errors. While it is false, screen-view, page-view and event sends start a
        /// session first.
        /// </summary>
        public bool IsSessionStarted = false;

        public GoogleAnalytics()
        {
        }

        public async Task Init(GoogleAnalyticsParams pParams)
        {
            mParams = pParams;
            // Reuses a stored ID only if the value is a Guid. A missing key, or a value of another
            // type, falls to the else branch, which replaces it.
            if (Application.Current.Properties.ContainsKey(GA_CLIENTID)
                && (Application.Current.Properties[GA_CLIENTID] is Guid))
            {
                mClientID = (Guid)(Application.Current.Properties[GA_CLIENTID]);
            }
            else
            {
                // Prefers the OS advertising ID and falls back to a random Guid when it is empty,
                // so Guid.Empty is never used as cid.
                mClientID = await App.GetOSAdvertisingID();
                if (mClientID.Equals(Guid.Empty))
                    mClientID = Guid.NewGuid();
                // A stale non-Guid value is removed first, because Add throws on an existing key.
                if (Application.Current.Properties.ContainsKey(GA_CLIENTID))
                    Application.Current.Properties.Remove(GA_CLIENTID);
                Application.Current.Properties.Add(GA_CLIENTID, mClientID);
                // The save is started but not awaited, so Init returns before the ID is persisted.
                Application.Current.SavePropertiesAsync();
            }
        }

        /// <summary>
        /// Returns a fresh list on each call, so hit-specific fields never carry over between
        /// requests. A null tracking ID, name or version is omitted; v, cid and ul are always
        /// added. For example, cid is formatted "D" as hyphen-separated hex, and language "EN"
        /// becomes ul=en.
        /// </summary>
        private List<KeyValuePair<string, string>> BuildDefaultValues()
        {
            var vDat = new List<KeyValuePair<string, string>>();
            vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_VERSION, mParams.Version.ToString()));
            if (mParams.TrackingID != null)
                vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_TRACKINGID, mParams.TrackingID));
            vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_CLIENTID, mClientID.ToString("D")));
            if (mParams.ApplicationName != null)
                vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_APPLICATION_NAME, mParams.ApplicationName));
            if (mParams.ApplicationVersion != null)
                vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_APPLICATION_VERSION, mParams.ApplicationVersion));
            vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_USER_LANGUAGE, Services.Settings.LanguageCodeISO.ToLower()));

            return vDat;
        }

        /// <summary>
        /// Sends only the shared fields plus sc=start, without a t field.
        /// </summary>
        public async Task StartSession()
        {
            var vDat = BuildDefaultValues();
            vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_SESSION_CONTROL, "start"));
            await SendRequest(vDat);
            IsSessionStarted = true;
        }

        /// <summary>
        /// Sends the shared fields plus sc=end. It does not reset IsSessionStarted.
        /// </summary>
        public async Task StopSession()
        {
            var vDat = BuildDefaultValues();
            vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_SESSION_CONTROL, "end"));
            await SendRequest(vDat);
        }


        /// <summary>
        /// Sends t=screenview with the screen name in cd.
        /// </summary>
        public async Task SendScreenView(string pPageName)
        {
            if (!IsSessionStarted)
                await StartSession();
            var vDat = BuildDefaultValues();
            vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_TYPE, GoogleAnalyticsParams.TYPE_SCREENVIEW));
            vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_SCREENNAME, pPageName));

            await SendRequest(vDat);
        }

        /// <summary>
        /// Adds only the document fields that are non-empty. With all four null, the hit carries
        /// just t=pageview and the shared fields.
        /// </summary>
        public async Task SendPageView(string pUrl = null, string pHostName = null, string pPath = null, string pTitle = null)
        {
            if (!IsSessionStarted)
                await StartSession();
            var vDat = BuildDefaultValues();
            vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_TYPE, GoogleAnalyticsParams.TYPE_PAGEVIEW));
            if (!string.IsNullOrEmpty(pUrl))
                vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_DOCUMENT_LOCATION_URL, pUrl));
            if (!string.IsNullOrEmpty(pHostName))
                vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_DOCUMENT_HOSTNAME, pHostName));
            if (!string.IsNullOrEmpty(pPath))
                vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_DOCUMENT_PATH, pPath));
            if (!string.IsNullOrEmpty(pTitle))
                vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_DOCUMENT_TITLE, pTitle));

            await SendRequest(vDat);
        }

        public async Task SendEvent(string pEventCategory = null, string pEventAction = null, string pEventLabel = null, string pEventValue = null)
        {
            if (!IsSessionStarted)
                await StartSession();
            var vDat = BuildDefaultValues();
            vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_TYPE, GoogleAnalyticsParams.TYPE_EVENT));
            if (!string.IsNullOrEmpty(pEventCategory))
                vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_EVENTCATEGORY, pEventCategory));
            if (!string.IsNullOrEmpty(pEventAction))
                vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_EVENTACTION, pEventAction));
            if (!string.IsNullOrEmpty(pEventLabel))
                vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_EVENTLABEL, pEventLabel));
            if (!string.IsNullOrEmpty(pEventValue))
                vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_EVENTVALUE, pEventValue));
            await SendRequest(vDat);
        }

        /// <summary>
        /// Unlike the other senders, this one does not open a session first. The description joins
        /// the type name and message, for example "InvalidOperationException: Sequence contains no
        /// elements". exf=1 is added only when the exception is fatal; non-fatal hits omit exf.
        /// </summary>
        public async Task SendException(Exception ex, bool isFatal)
        {
            var vDat = BuildDefaultValues();
            string vDescription = string.Format("{0}: {1}",
                ex.GetType().Name,
                ex.Message
                );
            vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_TYPE, GoogleAnalyticsParams.TYPE_EXCEPTION));
            vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_EXCEPTIONDESCRIPTION, vDescription));
            if (isFatal)
                vDat.Add(new KeyValuePair<string, string>(GoogleAnalyticsParams.FIELD_EXCEPTIONFATAL, "1"));
            await SendRequest(vDat);
        }

        private string _UserAgentCache;
        /// <summary>
        /// Tries the http.agent system property, then WebSettings' default user agent, then a
        /// temporary WebView's settings. Despite the async signature, it completes synchronously.
        /// </summary>
        public async Task<string> GetUserAgent()
        {
            var vAgent = _UserAgentCache;
            if (vAgent == null)
            {
                // http://developer.android.com/reference/java/lang/System.html#getProperty%28java.lang.String%29
                vAgent = Java.Lang.JavaSystem.GetProperty("http.agent");
                if (String.IsNullOrWhiteSpace(vAgent))
                {
                    // http://developer.android.com/reference/android/webkit/WebSettings.html#getDefaultUserAgent%28android.content.Context%29
                    vAgent = Android.Webkit.WebSettings.GetDefaultUserAgent(App.AndroidContext);
                    if (String.IsNullOrWhiteSpace(vAgent))
                    {
                        // http://developer.android.com/reference/android/webkit/WebSettings.html#getUserAgentString%28%29
                        using (var webView = new Android.Webkit.WebView(App.AndroidContext))
                        {
                            vAgent = webView.Settings.UserAgentString;
                        }
                    }
                }

                // Caches whatever was found. A null result is not cached, so the lookup repeats on
                // the next request, while an empty string is cached and returned.
                _UserAgentCache = vAgent;
            }
            return vAgent;
        }

        /// <summary>
        /// Each request creates its own handler and client with gzip/deflate decoding, posts the
        /// pairs form-encoded to the collect endpoint and reads a successful response body to the
        /// end. Every exception, including network failures, is discarded, so a failed hit is lost
        /// without retry.
        /// </summary>
        private async Task SendRequest(List<KeyValuePair<string, string>> pValues)
        {
            try
            {
                var vHttpClientHandler = new HttpClientHandler();
                vHttpClientHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using (var vClient = new HttpClient(vHttpClientHandler))
                {
                    var vAgent = await GetUserAgent();
                    // Fallback when no agent was found; for example, platform "Android" with OS
                    // version "10" gives "Mozilla/5.0 (compatible; Android 10)".
                    if (String.IsNullOrWhiteSpace(vAgent))
                        vAgent = string.Format("Mozilla/5.0 (compatible; {0} {1})", Device.RuntimePlatform, App.OSVersion);
                    // TryParseAdd leaves the header unset, rather than throwing, when the string
                    // is not a valid user-agent value.
                    vClient.DefaultRequestHeaders.UserAgent.TryParseAdd(vAgent);

                    // The list may contain duplicate keys, and every pair is posted.
                    var vCnt = new FormUrlEncodedContent(pValues);
                    using (HttpResponseMessage vResp = await vClient.PostAsync(URI_GA, vCnt))
                    {
                        if (vResp.IsSuccessStatusCode)
                        {
                            await vResp.Content.ReadAsByteArrayAsync();
                        }
                    }
                }
            }
            catch (Exception ex)
            { }
        }

    }
}
