/*
 * Exposes the app icon and two commands for the about screen. Each command first sends a screen
 * view and an event to Analytics, then either opens the publisher's store page at
 * App.UrlPublisherAppStore or calls App.RateApp.
 */
using System;
using System.Windows.Input;
using Qualenix.Utils;
using LibUtils;
using Xamarin.Forms;
using Qualenix.Models;
using SMBLib.Client;
using System.Windows;

namespace Qualenix
{
    public class AboutViewModel : BaseViewModel
    {
        public ImageSource ImageAppIcon { get; set; }

        public AboutViewModel()
        {
            // The icon is an embedded resource whose name is resolved through ResourcesUtils
            // before lookup.
            ImageAppIcon = ImageSource.FromResource(ResourcesUtils.GetResourceName("Resources.appicon.png"), sourceAssembly: null);


            OtherAppsCommand = new Xamarin.Forms.Command(() =>
            {
                Analytics.SendScreenView("OTHER APPS Ok");
                Analytics.SendEvent("OTHERS", "Other Apps AboutPage Ok", "Application", null);

                Device.OpenUri(new Uri(App.UrlPublisherAppStore));
            });

            RateAppCommand = new Xamarin.Forms.Command(() =>
            {
                Analytics.SendScreenView("Rating AboutPage Ok");
                Analytics.SendEvent("RATINGS", "Rate AboutPage Ok", "Application", null);

                App.RateApp();
            });
        }

        public ICommand OtherAppsCommand { get; }
        public ICommand RateAppCommand { get; }
    }
}
