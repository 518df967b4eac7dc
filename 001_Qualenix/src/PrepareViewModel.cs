/*
 * Builds the cards on the setup page that explain how other platforms reach this device's SMB
 * server. Each card gets a localized description built from the configured device name, the
 * preferred IPv4 address and, if set, the redirect port. Each card also gets AllTitles: every
 * card's title in order, with its own title highlighted.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Qualenix.Models;
using LibUtils;
using Qualenix.Utils;

namespace Qualenix
{
    public class PrepareViewModel : BaseViewModel
    {
        public ObservableCollection<ImageTitle> Items { get; set; }

        public PrepareViewModel()
        {
            Items = new ObservableCollection<ImageTitle>();
            IPAndMac vMyIP = NetworkInterfaceHelper.GetPreferredIP();

            // True only when a redirect port is set and is not 445: 4445 gives true, while 445 or
            // no value gives false.
            bool vbIsNotDefaultPort = Services.Settings.PortRedirectTCP445.HasValue ? Services.Settings.PortRedirectTCP445.Value != 445 : false;
            // Without a local IPv4 address, the literal text "ip" is shown in its place.
            string sIP = (vMyIP != null && vMyIP.IPAddressV4 != null) ? vMyIP.IPAddressV4.ToString(): "ip"; 
            string sSmbUrlText = string.Format(Qualenix.Strings.LocalizedStrings.Instance["PREPARE_SHARINGS_SCREEN"], string.Format("smb://{0}{1}", 
                Services.Settings.DeviceName, Services.Settings.PortRedirectTCP445.HasValue ? ":" + Services.Settings.PortRedirectTCP445.Value : ""), 
                
                string.Format("smb://{0}{1}", 
                sIP, Services.Settings.PortRedirectTCP445.HasValue ? ":" + Services.Settings.PortRedirectTCP445.Value : ""));
            // UNC paths reuse the same localized format but never carry a port.
            string sUncPathText = string.Format(Qualenix.Strings.LocalizedStrings.Instance["PREPARE_SHARINGS_SCREEN"], "\\\\" + Services.Settings.DeviceName, 
                "\\\\" + sIP);
            string sQualenixText = string.Format(Qualenix.Strings.LocalizedStrings.Instance["PREPARE_SHARINGS_SCREEN_QUALENIX"], "\\\\" + Services.Settings.DeviceName, 
                "\\\\" + sIP);
            // The format call has no arguments, so the localized text is used as it is.
            string sRedirectorText = string.Format(Qualenix.Strings.LocalizedStrings.Instance["PREPARE_SHARINGS_SCREEN_WINDOWS_REDIRECTORT"]);
            
            Items.Add(new ImageTitle() { Title = "iOS", Description = sQualenixText, Image = ImageSource.FromResource(ResourcesUtils.GetResourceName("Resources.prepare-ios-qualenix.png"), typeof(ResourcesUtils)) });
            Items.Add(new ImageTitle() { Title = "MAC OS X", Description = sSmbUrlText, Image = ImageSource.FromResource(ResourcesUtils.GetResourceName("Resources.prepare-osx.png"), typeof(ResourcesUtils)) });
            Items.Add(new ImageTitle() { Title = "Android", Description = sQualenixText, Image = ImageSource.FromResource(ResourcesUtils.GetResourceName("Resources.prepare-android-qualenix.png"), typeof(ResourcesUtils)) });
            Items.Add(new ImageTitle() { Title = "Windows 10", Description = sQualenixText, Image = ImageSource.FromResource(ResourcesUtils.GetResourceName("Resources.prepare-win-qualenix.png"), typeof(ResourcesUtils)) });            
            // The redirector hint is appended to the Windows text only when the port is not the
            // default.
            Items.Add(new ImageTitle() { Title = "Windows", Description = sUncPathText + (vbIsNotDefaultPort ? " " + sRedirectorText : string.Empty), Image = ImageSource.FromResource(ResourcesUtils.GetResourceName("Resources.prepare-win.png"), typeof(ResourcesUtils)) });
            Items.Add(new ImageTitle() { Title = "Linux", Description = sSmbUrlText, Image = ImageSource.FromResource(ResourcesUtils.GetResourceName("Resources.prepare-linux.png"), typeof(ResourcesUtils)) });

            // The KODI and VLC cards have an empty description.
            Items.Add(new ImageTitle() { Title = "KODI", Description = string.Empty, Image = ImageSource.FromResource(ResourcesUtils.GetResourceName("Resources.prepare-kodi.png"), typeof(ResourcesUtils)) });
            Items.Add(new ImageTitle() { Title = "VLC", Description = string.Empty, Image = ImageSource.FromResource(ResourcesUtils.GetResourceName("Resources.prepare-vlc.png"), typeof(ResourcesUtils)) });
            
            // Create formatted string with titles
            foreach(ImageTitle vOne in Items)
            {
                FormattedString vFS = new FormattedString();
                // The inner loop walks all cards for each card, so with eight cards each one gets
                // 8 title spans and 7 separators, 15 spans in all.
                foreach(ImageTitle vTitle in Items)
                {
                    // Titles are compared as strings, and because every title is distinct, exactly
                    // one span per card uses the SettingsTitle colour.
                    vFS.Spans.Add(new Span() { Text = vTitle.Title, ForegroundColor = (Color)Xamarin.Forms.Application.Current.Resources[ vOne.Title == vTitle.Title ? "SettingsTitle" : "MyLightGray"] });
                    // The " | " separator goes after every title except the last card's.
                    if(vTitle != Items.Last())
                    {
                        vFS.Spans.Add(new Span() { Text = " | ", ForegroundColor = (Color)Xamarin.Forms.Application.Current.Resources["MyLightGray"] });
                    }
                }
                vOne.AllTitles = vFS;
            }
        }
    }
}
