/*
 * Builds the address and title for the web view page. It offers a helper that wraps a URL in a
 * Google Translate link when the two languages differ.
 */
using LibUtils;
using System;
using System.Net;
using Xamarin.Forms;

namespace Qualenix
{
    public class WebviewViewModel : BaseViewModel
    {
        public static string TranslatePageFromGoogleTranslate(string pUrl, string pSourceLanguage, string pDestLanguage)
        {
            string vRetUrl = pUrl;
            // Equal language codes return the URL unchanged. Otherwise, for example "en" and "fr",
            // all three values are URL-encoded into the sl, tl and u parameters.
            if (pSourceLanguage != pDestLanguage)
            {
                vRetUrl = string.Format("https://translate.google.fr/translate?sl={0}&tl={1}&u={2}",
                System.Net.WebUtility.UrlEncode(pSourceLanguage), System.Net.WebUtility.UrlEncode(pDestLanguage), System.Net.WebUtility.UrlEncode(pUrl));
            }
            return vRetUrl;
        }

        public const string URL_CHANGELOG = "https://app.example/changelog.html";
        public const string URL_FAQ = "https://app.example/faq.html";
        public const string URL_PORT_MAPPING = "https://app.example/portmapping2.html";

        public WebviewViewModel(string pKeyTitle, string pUrl)
        {
            Title = Qualenix.Strings.LocalizedStrings.Instance[pKeyTitle];
            // Adds "_t=" plus the current ticks, using "?" if the URL has no query yet and "&" if
            // it does, so each view model gets a different URL.
            this.Url = pUrl + ((pUrl.IndexOf("?") == -1) ? "?" : "&") + "_t=" + DateTime.Now.Ticks;
        }
        public string Url { get; set; }
    }
}
