/*
 * Builds and runs the settings screen: it copies values from the shared Settings store into the
 * controls, tracks whether the user has edited anything, and writes the controls back when saving.
 * LoadSettings fills the form and SaveSettings writes it back, reporting whether any changed value
 * needs the SMB server restarted. Save chains them: write, reload, then offer a restart through
 * RestartServer, and finally leave the page. The per-control PropertyChanged handlers set the
 * shared dirty flag only while the page is visible, so the back button can offer to save.
 * MessagingCenter messages from the view model update labels or reload after a backup restore, and
 * are unsubscribed when the page closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LibUtils;
using Qualenix.Controls;
using Qualenix.Models;
using Qualenix.Services;
using Plugin.InAppBilling;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SMBLib.Client;
using Newtonsoft.Json;
using Qualenix.Strings;

namespace Qualenix
{
    public sealed partial class SettingsPage : MyContentPage
    {
        #region Fields

        /// <summary>
        /// View model created in the constructor and used as the binding context; it sends the
        /// "Update…" and backup messages this page subscribes to.
        /// </summary>
        SettingsViewModel viewModel = null;
        /// <summary>
        /// Set by the change handlers and by a backup restore; when true, the back button asks
        /// whether to save instead of leaving at once.
        /// </summary>
        bool mIsDirty = false;
        /// <summary>
        /// True only between OnAppearing and OnDisappearing, so control changes made by
        /// LoadSettings in the constructor do not count as user edits.
        /// </summary>
        bool mbIsAppeared = false;

        #endregion

        #region Constructors

        public SettingsPage()
        {
            // Subscribed before anything else so the MessagingCenter subscriptions made below are
            // always removed when the page closes.
            PageClosed += SettingsPage_PageClosed;

            InitializeComponent();

            // The view model gets this page and is also the binding context; both are set before
            // LoadSettings fills the controls.
            BindingContext = viewModel = new SettingsViewModel(this);

            // Load settings
            LoadSettings();

            // Platform-specific rows are taken out of the table: the DCIM section stays only on
            // iOS and UWP, and the backup section is removed on iOS.
            if (Device.RuntimePlatform != Device.iOS
                && Device.RuntimePlatform != Device.UWP)
                tbRoot.Remove(tsDCIM);

            if (Device.RuntimePlatform == Device.iOS)
                tbRoot.Remove(tsBackup);

            // The service switch stays on Android and UWP; the boot switches, the root-port entry
            // and the Wi-Fi whitelist entry stay only on Android.
            if (Device.RuntimePlatform != Device.Android && Device.RuntimePlatform != Device.UWP)
                tsAdvanced.Remove(chkServiceAndroid);

            if (Device.RuntimePlatform != Device.Android)
            {
                tsAdvanced.Remove(chkAutoStartAtBoot);
                tsAdvanced.Remove(chkAlwaysStartUIAtBoot);
            }

            if (Device.RuntimePlatform != Device.Android)
                tsPortForwarding.Remove(txtPreventRootPorts);
            

            if (Device.RuntimePlatform != Device.Android)
                tsAdvanced.Remove(txtWifiWhiteListAutoStart);

            // Selecting a language refreshes the language label and then rebuilds the
            // authentication and auto-stop labels, since their text comes from localized strings.
            MessagingCenter.Subscribe<SettingsViewModel, OneLocalizedStrings>(this, "UpdateLanguage", (obj, pOneLocalizedStrings) =>
            {
                txtLanguage.Text = pOneLocalizedStrings.Value;
                UpdateAuthenticationText(Services.Settings.AuthenticationType);
                UpdateAutoStopUI();
            });
            MessagingCenter.Subscribe<SettingsViewModel, TimeSpan>(this, "UpdateAutoStop", (obj, pDuration) =>
            {
                // The chosen duration is stored in milliseconds, for example 30 minutes becomes
                // 1800000, and the label is rebuilt on the main thread from that stored value.
                Qualenix.Services.Settings.AutoStopServerTimeout = Convert.ToInt32(pDuration.TotalMilliseconds);
                Device.BeginInvokeOnMainThread(() => UpdateAutoStopUI());
            });
            MessagingCenter.Subscribe<SettingsViewModel, AuthenticationType>(this, "UpdateAuthentication", (obj, pAuthentication) =>
            {
                UpdateAuthenticationText(pAuthentication);
            });
            // After a backup restore the settings are already replaced, so the page marks itself
            // dirty, reloads the controls, shows a confirmation and offers a server restart.
            MessagingCenter.Subscribe<SettingsViewModel>(this, "LoadBackupOk", async (viewModel) =>
            {
                mIsDirty = true;
                LoadSettings();
                Device.BeginInvokeOnMainThread(async () => await DisplayAlert(String.Empty, LocalizedStrings.Instance["LOADBACKUP_OK"], LocalizedStrings.Instance["OK"]));
                await RestartServer(true);
            });
            MessagingCenter.Subscribe<SettingsViewModel>(this, "SaveBackupOk", (viewModel) =>
            {
                Device.BeginInvokeOnMainThread(async () => await DisplayAlert(String.Empty, LocalizedStrings.Instance["SAVEBACKUP_OK"], LocalizedStrings.Instance["OK"]));
            });
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Runs once: it detaches itself and removes every subscription made in the constructor, so
        /// the page stops receiving view-model messages.
        /// </summary>
        void SettingsPage_PageClosed(object sender, object e)
        {
            PageClosed -= SettingsPage_PageClosed;

            MessagingCenter.Unsubscribe<SettingsViewModel, OneLocalizedStrings>(this, "UpdateLanguage");
            MessagingCenter.Unsubscribe<SettingsViewModel, TimeSpan>(this, "UpdateAutoStop");
            MessagingCenter.Unsubscribe<SettingsViewModel, AuthenticationType>(this, "UpdateAuthentication");
            MessagingCenter.Unsubscribe<SettingsViewModel>(this, "LoadBackupOk");
            MessagingCenter.Unsubscribe<SettingsViewModel>(this, "SaveBackupOk");
        }

        /// <summary>
        /// Returning true tells Xamarin.Forms the back press is handled, so a dirty page stays open
        /// while the dialog runs; a clean page returns false and navigates back normally.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (mIsDirty)
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Choosing Save goes through Save, which pops the page itself; choosing Close
                    // pops without writing anything.
                    if (await DisplayAlert(LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_TITLE"],
                        LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_DESCRIPTION"],
                        LocalizedStrings.Instance["SAVE"],
                        LocalizedStrings.Instance["CLOSE"]))
                    {
                        await Save();
                    }
                    else
                        await Navigation.PopAsync();
                });

            return mIsDirty;
        }

        /// <summary>
        /// Looks up the localized caption for the authentication type through the key returned by
        /// AuthenticationTypeHelper.
        /// </summary>
        void UpdateAuthenticationText(AuthenticationType pAuthentication)
        {
            txtAuthentication.Text = LocalizedStrings.Instance[AuthenticationTypeHelper.GetKeyString(pAuthentication)];
        }

        async void Save_Clicked(object sender, EventArgs e)
        {
            await Save();
        }

        /// <summary>
        /// Writes the settings, and only if a restart-relevant value changed reloads the form and
        /// asks about restarting. Errors are shown in a dialog, and the page is popped in every
        /// case.
        /// </summary>
        async Task Save()
        {
            try
            {
                if (await SaveSettings())
                {
                    // Reload to apply default values
                    LoadSettings();

                    await RestartServer(true);
                }
            }
            catch (Exception vException)
            {
                Device.BeginInvokeOnMainThread(() => DisplayAlert(LocalizedStrings.Instance["ERROR"], vException.Message, LocalizedStrings.Instance["OK"]));
            }

            await Navigation.PopAsync();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Copies each stored setting into its control. Called from the constructor, after saving
        /// and after a backup restore; it writes settings back to nothing.
        /// </summary>
        public void LoadSettings()
        {
            chkDarkTheme.On = Qualenix.Services.Settings.IsDarkMode;
            txtDeviceName.Text = Qualenix.Services.Settings.DeviceName;
            txtWorkgroupName.Text = Qualenix.Services.Settings.WorkgroupName;
            chkSMB1.On = Qualenix.Services.Settings.IsSMB1Allowed;
            chkAuthorizePublicIP.On = Qualenix.Services.Settings.IsAuthorizePublicIP;
            chkSMB2.On = Qualenix.Services.Settings.IsSMB2Allowed;

            chkServiceAndroid.IsEnabled = Device.RuntimePlatform == Device.Android || Device.RuntimePlatform == Device.UWP;
            chkServiceAndroid.On = Qualenix.Services.Settings.IsStartAsService;
            chkAutoStartAtBoot.IsEnabled = Device.RuntimePlatform == Device.Android;
            chkAutoStartAtBoot.On = Qualenix.Services.Settings.IsStartAfterBoot;
            // The "always start UI" switch is usable only on Android and only while start-at-boot
            // is on; chkAutoStartAtBoot_PropertyChanged keeps this in step later.
            chkAlwaysStartUIAtBoot.IsEnabled = Device.RuntimePlatform == Device.Android && chkAutoStartAtBoot.On;
            chkAlwaysStartUIAtBoot.On = Qualenix.Services.Settings.IsAlwaysLaunchUIAfterBoot;
            chkAutoStart.On = Qualenix.Services.Settings.IsStartServerAtLaunch;
            chkDebugEnabled.On = MyDebug.IsDebugEnabled;

            // A missing port redirect is shown as an empty field, which SaveSettings reads back as
            // "no redirect".
            txtPortSMB445.Text = Qualenix.Services.Settings.PortRedirectTCP445.HasValue ? Qualenix.Services.Settings.PortRedirectTCP445.Value.ToString() : "";
            txtPortNetBios137.Text = Qualenix.Services.Settings.PortRedirectUDP137.HasValue ? Qualenix.Services.Settings.PortRedirectUDP137.Value.ToString() : "";
            txtPortNetBios138.Text = Qualenix.Services.Settings.PortRedirectUDP138.HasValue ? Qualenix.Services.Settings.PortRedirectUDP138.Value.ToString() : "";

            // Extra scan ports are shown as a comma-separated list, for example 139,8445; a null
            // list becomes an empty field.
            txtPortSMB445Client.Text = Qualenix.Services.Settings.PortExtraScanningClientTCP445 != null ? String.Join(",", Qualenix.Services.Settings.PortExtraScanningClientTCP445) : "";
            txtPortNetBios137Client.Text = Qualenix.Services.Settings.PortExtraScanningClientUDP137 != null ? String.Join(",", Qualenix.Services.Settings.PortExtraScanningClientUDP137) : "";

            chkIsBatchWriting.On = Qualenix.Services.Settings.IsBatchWriting;

            txtFilesPerDirectory.Text = Qualenix.Services.Settings.FilesPerDirectory.ToString();


            // Shows the display name of the stored language code, falling back to the "en" entry
            // when the code is not in the list.
            var all = LocalizedStrings.Instance.ALL_LANGS.ToList();
            var vCode = Qualenix.Services.Settings.LanguageCodeISO;
            var vOneLang = all.FirstOrDefault(a => a.Key == vCode);
            if (vOneLang != null)
                txtLanguage.Text = vOneLang.Value;
            else
                txtLanguage.Text = all.FirstOrDefault(a => a.Key == "en").Value;

            UpdateAuthenticationText(Qualenix.Services.Settings.AuthenticationType);
            UpdateAutoStopUI();
        }

        /// <summary>
        /// Builds the auto-stop label from the stored milliseconds: 7200000 gives "2h", 1800000
        /// gives "30min", and 5400000 gives "1h" because whole hours are used from 3600000 upward
        /// with integer division.
        /// </summary>
        void UpdateAutoStopUI()
        {
            string vsValue = (Qualenix.Services.Settings.AutoStopServerTimeout >= 3600000) ? String.Format("{0}h", Qualenix.Services.Settings.AutoStopServerTimeout / 1000 / 60 / 60) : String.Format("{0}min", Qualenix.Services.Settings.AutoStopServerTimeout / 1000 / 60);
            // Zero or a negative timeout means auto-stop is off and replaces the duration with the
            // localized "deactivated" text.
            if (Qualenix.Services.Settings.AutoStopServerTimeout <= 0)
                vsValue = ":" + LocalizedStrings.Instance["DEACTIVATED"];
            txtAutoStopServer.Text = String.Format(LocalizedStrings.Instance["AUTO_STOP_SERVER"], vsValue);
        }

        /// <summary>
        /// Compares each control with the stored setting and writes only the changed ones. Returns
        /// true when a changed value needs a server restart: name, workgroup, files per directory,
        /// public IP, SMB1, SMB2, service mode or port redirects. The result is wrapped in a
        /// completed task; nothing here waits.
        /// </summary>
        Task<bool> SaveSettings()
        {
            bool vbIsRestartRequired = false;

            // Dark mode is already written by its change handler, so this normally finds no
            // difference, and it never requests a restart.
            if (Qualenix.Services.Settings.IsDarkMode != chkDarkTheme.On)
                Qualenix.Services.Settings.IsDarkMode = chkDarkTheme.On;

            // Is UI changed ?
            if (Qualenix.Services.Settings.DeviceName != txtDeviceName.Text)
            {
                Qualenix.Services.Settings.DeviceName = txtDeviceName.Text;
                vbIsRestartRequired = true;
            }
            string vsValue = "";

            {
                int vnNewNumber = 0;
                vsValue = txtFilesPerDirectory.Text?.Trim();
                // The stored number is compared as text with the trimmed field. Only leading
                // digits are kept: "250" gives 250, "12abc" gives 12, and text with no leading
                // digit gives 0. Because the comparison is textual, "12abc" counts as a change
                // even when 12 is already stored.
                if (Qualenix.Services.Settings.FilesPerDirectory.ToString() != vsValue)
                {
                    var vmatch = Regex.Match(vsValue, @"^\d+");
                    if (vmatch.Success)
                        Int32.TryParse(vmatch.Value, out vnNewNumber);
                    Qualenix.Services.Settings.FilesPerDirectory = vnNewNumber;
                    vbIsRestartRequired = true;
                }
            }

            if (Qualenix.Services.Settings.WorkgroupName != txtWorkgroupName.Text)
            {
                Qualenix.Services.Settings.WorkgroupName = txtWorkgroupName.Text;
                vbIsRestartRequired = true;
            }

            if (Qualenix.Services.Settings.IsAuthorizePublicIP != chkAuthorizePublicIP.On)
            {
                Qualenix.Services.Settings.IsAuthorizePublicIP = chkAuthorizePublicIP.On;
                vbIsRestartRequired = true;
            }

            if (Qualenix.Services.Settings.IsSMB1Allowed != chkSMB1.On)
            {
                Qualenix.Services.Settings.IsSMB1Allowed = chkSMB1.On;
                vbIsRestartRequired = true;
            }
            if (Qualenix.Services.Settings.IsSMB2Allowed != chkSMB2.On)
            {
                Qualenix.Services.Settings.IsSMB2Allowed = chkSMB2.On;
                vbIsRestartRequired = true;
            }

            if (Qualenix.Services.Settings.IsStartAsService != chkServiceAndroid.On)
            {
                Qualenix.Services.Settings.IsStartAsService = chkServiceAndroid.On;
                vbIsRestartRequired = true;
            }

            // The boot and launch options take effect without a restart, so they do not set the
            // restart flag.
            if (Qualenix.Services.Settings.IsStartAfterBoot != chkAutoStartAtBoot.On)
            {
                Qualenix.Services.Settings.IsStartAfterBoot = chkAutoStartAtBoot.On;
            }
            if (Qualenix.Services.Settings.IsAlwaysLaunchUIAfterBoot != chkAlwaysStartUIAtBoot.On)
            {
                Qualenix.Services.Settings.IsAlwaysLaunchUIAfterBoot = chkAlwaysStartUIAtBoot.On;
            }
            if (Qualenix.Services.Settings.IsStartServerAtLaunch != chkAutoStart.On)
            {
                Qualenix.Services.Settings.IsStartServerAtLaunch = chkAutoStart.On;
            }
            if (Qualenix.Services.Settings.IsBatchWriting != chkIsBatchWriting.On)
            {
                Qualenix.Services.Settings.IsBatchWriting = chkIsBatchWriting.On;
                // Batch writing is also pushed straight into the SMB client's static switch so it
                // applies without a restart.
                SMBLib.Client.SMBClient.IsBatchWriting = Qualenix.Services.Settings.IsBatchWriting;
            }

            {

                ushort wPort;

                int? vnNew;
                vnNew = null;
                wPort = 0;
                // Each redirect port must parse as a 16-bit unsigned number other than zero; empty
                // text, 0 or "70000" all store null, meaning no redirect.
                if (UInt16.TryParse(txtPortSMB445.Text, out wPort) && wPort != 0)
                    vnNew = wPort;
                // A nullable comparison, so switching between null and a port, or between two
                // ports, counts as a change and requests a restart.
                if (Qualenix.Services.Settings.PortRedirectTCP445 != vnNew)
                {
                    Qualenix.Services.Settings.PortRedirectTCP445 = vnNew;
                    vbIsRestartRequired = true;
                }

                vnNew = null;
                wPort = 0;
                if (UInt16.TryParse(txtPortNetBios137.Text, out wPort) && wPort != 0)
                    vnNew = wPort;
                if (Qualenix.Services.Settings.PortRedirectUDP137 != vnNew)
                {
                    Qualenix.Services.Settings.PortRedirectUDP137 = vnNew;
                    vbIsRestartRequired = true;
                }

                vnNew = null;
                wPort = 0;
                if (UInt16.TryParse(txtPortNetBios138.Text, out wPort) && wPort != 0)
                    vnNew = wPort;
                if (Qualenix.Services.Settings.PortRedirectUDP138 != vnNew)
                {
                    Qualenix.Services.Settings.PortRedirectUDP138 = vnNew;
                    vbIsRestartRequired = true;
                }

                // The extra scan list is rebuilt from the comma-separated field, keeping only
                // positive integers: " 139, abc,0, 8445" becomes 139 and 8445. Duplicates are kept
                // in their order.
                List<int> vListPorts = new List<int>();
                if (!String.IsNullOrWhiteSpace(txtPortSMB445Client.Text))
                {
                    foreach (var vsOnePort in txtPortSMB445Client.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int ivPort;
                        if (Int32.TryParse(vsOnePort.Trim(), out ivPort) && ivPort > 0)
                            vListPorts.Add(ivPort);
                    }
                }
                // The list is always stored, even if unchanged, and never requests a restart; the
                // field is then rewritten in the normalized form.
                Qualenix.Services.Settings.PortExtraScanningClientTCP445 = vListPorts;
                txtPortSMB445Client.Text = String.Join(",", Qualenix.Services.Settings.PortExtraScanningClientTCP445);

                List<int> vListNetBios137 = new List<int>();
                if (!String.IsNullOrWhiteSpace(txtPortNetBios137Client.Text))
                {
                    foreach (var vsOnePort in txtPortNetBios137Client.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int ivPort;
                        if (Int32.TryParse(vsOnePort.Trim(), out ivPort) && ivPort > 0)
                            vListNetBios137.Add(ivPort);
                    }
                }
                Qualenix.Services.Settings.PortExtraScanningClientUDP137 = vListNetBios137;
                txtPortNetBios137Client.Text = String.Join(",", Qualenix.Services.Settings.PortExtraScanningClientUDP137);
            }

            return Task.FromResult(vbIsRestartRequired);
        }

        /// <summary>
        /// Acts only when the main page exists and its SMB page reports a running server. With
        /// bIsMustConfirm false it restarts at once; with true it restarts only if the user picks
        /// Restart in the dialog.
        /// </summary>
        public async Task RestartServer(bool bIsMustConfirm)
        {
            var vMainPage = MainPage.Current;
            if (vMainPage != null)
            {
                var vSMBPage = vMainPage.GetPage<SMBPage>();
                if (vSMBPage != null && vSMBPage.IsServerStarted)
                {
                    var vbDoRestart = !bIsMustConfirm;
                    if (!vbDoRestart)
                    {
                        if (bIsMustConfirm)
                            vbDoRestart = await DisplayAlert(LocalizedStrings.Instance["RESTART_SERVER_TITLE"], LocalizedStrings.Instance["RESTART_SERVER_MESSAGE"], LocalizedStrings.Instance["RESTART"], LocalizedStrings.Instance["CANCEL"]);
                    }

                    if (vbDoRestart)
                        await vSMBPage.RestartServer();
                }
            }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// The appeared flag is set before the base call so later control changes count as user
        /// edits.
        /// </summary>
        protected override void OnAppearing()
        {
            mbIsAppeared = true;
            base.OnAppearing();
        }

        /// <summary>
        /// Cleared on disappearing so programmatic changes made while the page is hidden do not
        /// mark it dirty.
        /// </summary>
        protected override void OnDisappearing()
        {
            mbIsAppeared = false;
            base.OnDisappearing();
        }

        #endregion

        #region Events

        /// <summary>
        /// Each edit handler below follows the same rule: only a change to the bound property
        /// ("Text" for entries, "On" for switches) while the page is visible marks it dirty.
        /// </summary>
        void txtDeviceName_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "Text")
                mIsDirty = true;
        }

        void txtFilesPerDirectory_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "Text")
                mIsDirty = true;
        }

        void chkAuthorizePublicIP_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "On")
                mIsDirty = true;
        }

        void chkSMB1_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "On")
                mIsDirty = true;
        }

        /// <summary>
        /// The theme is applied and stored right away rather than on save, so it does not mark the
        /// page dirty and survives closing without saving.
        /// </summary>
        void chkDarkTheme_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "On")
            {
                ((App)Application.Current).LoadColorTheme(chkDarkTheme.On);
                Qualenix.Services.Settings.IsDarkMode = chkDarkTheme.On;
            }
        }
        void chkSMB2_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "On")
                mIsDirty = true;
        }

        void txtWorkgroupName_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "Text")
                mIsDirty = true;
        }

        void chkAutoStart_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "On")
                mIsDirty = true;
        }

        void chkServiceAndroid_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "On")
                mIsDirty = true;
        }

        void chkAlwaysStartUIAtBoot_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "On")
                mIsDirty = true;
        }

        /// <summary>
        /// The debug switch is applied straight to MyDebug without marking the page dirty.
        /// </summary>
        void chkDebugEnabled_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "On")
                MyDebug.IsDebugEnabled = chkDebugEnabled.On;
        }

        /// <summary>
        /// Keeps the "always start UI" switch usable only while start-at-boot is on, matching the
        /// rule used in LoadSettings.
        /// </summary>
        void chkAutoStartAtBoot_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "On")
            {
                chkAlwaysStartUIAtBoot.IsEnabled = chkAutoStartAtBoot.On;
                mIsDirty = true;
            }
        }

        void txtPortSMB445_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "Text")
                mIsDirty = true;
        }

        void txtPortNetBios137_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "Text")
                mIsDirty = true;
        }

        void txtPortNetBios138_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "Text")
                mIsDirty = true;
        }

        void txtPortSMB445Client_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "Text")
                mIsDirty = true;
        }

        void txtPortNetBios137Client_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared && e.PropertyName == "Text")
                mIsDirty = true;
        }

        #endregion
    }
}
