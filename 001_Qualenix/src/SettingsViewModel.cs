/*
 * Backs the settings page. Its commands open sub-pages, pick a language, auto-stop delay or
 * authentication type, restore a purchase, reset settings, users or sharings, and load or save a
 * JSON backup. Picked values go into Settings and are broadcast through MessagingCenter for other
 * parts to react to. Backup commands go through ExecuteChooseFileCommand. It either pushes a
 * UCFileChooser, whose view model answers with the "OnChooseFileOpen"/"OnChooseFileSave" messages
 * subscribed in the constructor, or runs the Android pickers and calls those same handlers
 * directly. Dispose removes the subscriptions.
 */
using LibUtils.Strings;
using LibUtils.Threading;
using Qualenix.FileEntries;
using Qualenix.Models;
using Qualenix.Strings;
using LibUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using System.IO;
using Newtonsoft.Json;
using Qualenix.Utils;
using SMBLib;

using Plugin.InAppBilling;
using Android.OS;
using Qualenix.Services;
using Android.Support.V4.Provider;
using Android.Content;
using Qualenix.Droid;
using System.Globalization;

namespace Qualenix
{
    public class SettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Page used for every dialog and navigation push, and, after a reset, to reload its own
        /// fields and restart the server.
        /// </summary>
        readonly SettingsPage mPage;

        /// <summary>
        /// Serializes restore runs so repeated taps on restore do not query the store concurrently.
        /// </summary>
        readonly AsyncLock mLockPurchase = new AsyncLock();

        public Command DisplayUsersCommand { get; set; }

        public Command DisplayLanguageCommand { get; set; }

        public Command DisplayAutoStopOptionsCommand { get; set; }

        public Command DisplayAuthenticationCommand { get; set; }

        public Command DisplayWifiWhiteListAutoStartCommand { get; set; }

        public Command DisplaySharingCommand { get; set; }

        public Command ResetSettingsCommand { get; set; }

        public Command ResetUsersCommand { get; set; }

        public Command ResetSharingsCommand { get; set; }

        public Command AboutCommand { get; set; }

        public Command PrepareCommand { get; set; }

        public Command RestorePurchasesCommand { get; set; }

        public Command ChangeLogCommand { get; set; }

        public Command FAQCommand { get; set; }

        public Command HowToForwardCommand { get; set; }

        public Command LoadSettingsCommand { get; set; }

        public Command SaveSettingsCommand { get; set; }

        public SettingsViewModel(SettingsPage pPage) : base()
        {
            mPage = pPage;
            DisplayUsersCommand = new Command(async () => await pPage.Navigation.PushAsync(new UsersPage()));
            DisplaySharingCommand = new Command(async () => await pPage.Navigation.PushAsync(new SharingPage()));
            PrepareCommand = new Command(async () => await pPage.Navigation.PushAsync(new PreparePage()));
            AboutCommand = new Command(async () => await pPage.Navigation.PushAsync(new AboutPage()));
            // Help pages are English; the URL is wrapped for translation into the current
            // Settings.LanguageCodeISO when the command runs.
            ChangeLogCommand = new Command(async () => await pPage.Navigation.PushAsync(new WebviewPage("CHANGELOG", WebviewViewModel.TranslatePageFromGoogleTranslate("https://help.example/qualenix/changelog.html", "en", Settings.LanguageCodeISO))));
            FAQCommand = new Command(async () => await pPage.Navigation.PushAsync(new WebviewPage("FAQ", WebviewViewModel.TranslatePageFromGoogleTranslate("https://help.example/qualenix/faq.html", "en", Settings.LanguageCodeISO))));
            HowToForwardCommand = new Command(async () => await pPage.Navigation.PushAsync(new WebviewPage("HOW_TO_FORWARD", WebviewViewModel.TranslatePageFromGoogleTranslate("https://help.example/qualenix/portmapping2.html", "en", Settings.LanguageCodeISO))));
            DisplayLanguageCommand = new Command(async () =>
            {
                // The sheet shows display names, so the answer is mapped back to its key by value
                // at the lookup below; with duplicate names the first entry wins.
                string[] vAllOptions = LocalizedStrings.Instance.ALL_LANGS.Select(a => a.Value).ToArray();

                string vRes = await mPage.DisplayActionSheet(LocalizedStrings.Instance["LANGUAGE"], LocalizedStrings.Instance["CANCEL"], null, vAllOptions);
                // A Cancel answer matches no language name, so it falls through at the null check
                // and nothing changes.
                if (vRes != null)
                {
                    var vObj = LocalizedStrings.Instance.ALL_LANGS.FirstOrDefault(a => a.Value == vRes);
                    if (vObj != null)
                    {
                        // The code is stored before LoadResources so the reloaded strings use the
                        // new language, and listeners are told only once they are loaded.
                        Settings.LanguageCodeISO = vObj.Key;
                        LocalizedStrings.LoadResources();
                        MessagingCenter.Send(this, "UpdateLanguage", vObj);
                    }
                }
            });
            DisplayAutoStopOptionsCommand = new Command(async () =>
            {
                // Entries other than the first are parsed back into durations below, so they must
                // stay as a number followed by "min" or "h".
                string[] vAllOptions = new string[] { LocalizedStrings.Instance["DEACTIVATED"], "1min", "2min", "5min", "10min", "20min", "30min", "40min", "50min", "1h", "2h", "3h", "4h", "5h", "6h", "7h", "8h", "9h", "10h", "11h", "12h" };

                string vRes = await mPage.DisplayActionSheet(LocalizedStrings.Instance["DURATION"], LocalizedStrings.Instance["CANCEL"], null, vAllOptions);
                if (vRes != null)
                {
                    // Minus one millisecond equals Timeout.InfiniteTimeSpan; this value is sent
                    // when Deactivated is picked.
                    var vValue = TimeSpan.FromMilliseconds(-1);

                    // The Cancel text is not in the list, so cancelling gives null and no message
                    // is sent.
                    var foundOption = vAllOptions.FirstOrDefault(a => a == vRes);
                    if (foundOption != null)
                    {
                        if (foundOption != LocalizedStrings.Instance["DEACTIVATED"])
                        {
                            // Example: "20min" gives 20 and contains "min", so 20 minutes; "3h"
                            // gives 3 hours.
                            var vMatchNumber = Regex.Match(foundOption, @"\d+");
                            if (vMatchNumber.Success)
                            {
                                var iNb = Convert.ToInt32(vMatchNumber.Value);

                                if (foundOption.Contains("min"))
                                {
                                    vValue = TimeSpan.FromMinutes(iNb);
                                }
                                else if (foundOption.Contains("h"))
                                {
                                    vValue = TimeSpan.FromHours(iNb);
                                }
                            }
                        }
                        MessagingCenter.Send(this, "UpdateAutoStop", vValue);
                    }
                }
            });
            DisplayAuthenticationCommand = new Command(async () =>
            {
                string[] options = new string[] {
                    LocalizedStrings.Instance["AUTHENTICATION_ANONYMOUS_WITH_CONFIRM"],
                    LocalizedStrings.Instance["AUTHENTICATION_ANONYMOUS"],
                    LocalizedStrings.Instance["AUTHENTICATION_USERS_WITH_RIGHTS"] };
                // Below Android 5.1 the first option, anonymous with confirmation, is removed from
                // the sheet.
                if (Build.VERSION.SdkInt < BuildVersionCodes.LollipopMr1)
                    options = options.Skip(1).ToArray();

                string vRes = await mPage.DisplayActionSheet(LocalizedStrings.Instance["AUTHENTICATION_TYPE"], LocalizedStrings.Instance["CANCEL"], null, options);
                // Cancel must be excluded here because the lookup searches all localized strings,
                // where the Cancel text would match its own key.
                if (vRes != null && vRes != LocalizedStrings.Instance["CANCEL"])
                {
                    // Maps the chosen text back to its resource key, which
                    // AuthenticationTypeHelper turns into the enum value.
                    var vObj = LocalizedStrings.Instance.STRINGS.FirstOrDefault(a => a.Value == vRes);
                    if (vObj != null)
                    {
                        AuthenticationType vAuthenticationType = AuthenticationTypeHelper.GetAuthenticationFromKeyString(vObj.Key);
                        Settings.AuthenticationType = vAuthenticationType;
                        MessagingCenter.Send(this, "UpdateAuthentication", vAuthenticationType);
                        // Sent after the new type is stored and announced.
                        MessagingCenter.Send(this, "DropAllConnections", new object());
                    }
                }
            });

            RestorePurchasesCommand = new Command(async () =>
            {
                using (await mLockPurchase.LockAsync("RestorePurchasesCommand"))
                {
                    // A restore is attempted only while the flag is set; a successful Restore
                    // clears it and the change is broadcast.
                    bool vIsLAIRT = Settings.IsLairt;
                    if (vIsLAIRT)
                    {
                        vIsLAIRT = !await InAppPurchases.Restore(PurchaseAdsViewModel.INAPP_PRODUCTID);
                        Settings.IsLairt = vIsLAIRT;
                        MessagingCenter.Send(this, "UpdateLAIRT", vIsLAIRT);
                    }

                    // The count is 0 if the flag is still set, else 1. Example: a successful
                    // restore gives "Restore 1 products".
                    Analytics.SendScreenView($"Restore {(vIsLAIRT ? 0 : 1).ToString()} products");
                    Analytics.SendEvent("PURCHASES", "Restore", PurchaseAdsViewModel.INAPP_PRODUCTID, (vIsLAIRT ? 0 : 1).ToString());

                    // Reads Settings.IsLairt again, which now matches vIsLAIRT. While still set
                    // the alert shows "0. " plus the buy hint, otherwise "1".
                    Device.BeginInvokeOnMainThread(async () =>
                        await mPage.DisplayAlert(LocalizedStrings.Instance["RESTORE_PURCHASES"], string.Format(LocalizedStrings.Instance["RESTORES_PURCHASES"], (Settings.IsLairt ? "0. " + LocalizedStrings.Instance["RESTORES_PURCHASES_NOT_FOUND_CLICK_BUY"] : "1")), LocalizedStrings.Instance["OK"])
                    );
                }

            });
            // Runs on the main thread because it opens a confirmation dialog first.
            ResetSettingsCommand = new Command(() => Device.BeginInvokeOnMainThread(async () =>
            {
                if (await mPage.DisplayAlert(LocalizedStrings.Instance["CONFIRM_RESET_SETTINGS_TITLE"], LocalizedStrings.Instance["CONFIRM_RESET_SMB_SERVER_MESSAGE"], LocalizedStrings.Instance["YES"], LocalizedStrings.Instance["NO"]))
                {
                    // Order matters: clear the stored values, refresh the page from them, then
                    // restart the server with the reset settings.
                    await ResetSettings();
                    mPage.LoadSettings();
                    await mPage.RestartServer(true);
                }
            }));
            DisplayWifiWhiteListAutoStartCommand = new Command(async () => await pPage.Navigation.PushAsync(new ScanWifiPage()));
            ResetUsersCommand = new Command(() => Device.BeginInvokeOnMainThread(async () =>
            {
                if (await mPage.DisplayAlert(LocalizedStrings.Instance["CONFIRM_RESET_SETTINGS_TITLE"], LocalizedStrings.Instance["CONFIRM_RESET_USERS_MESSAGE"], LocalizedStrings.Instance["YES"], LocalizedStrings.Instance["NO"]))
                {
                    // Unlike the settings reset, the page is not reloaded here; only the server
                    // restarts.
                    await ResetUsers();
                    await mPage.RestartServer(true);
                }
            }));
            ResetSharingsCommand = new Command(() => Device.BeginInvokeOnMainThread(async () =>
            {
                if (await mPage.DisplayAlert(LocalizedStrings.Instance["CONFIRM_RESET_SETTINGS_TITLE"], LocalizedStrings.Instance["CONFIRM_RESET_SHARINGS_MESSAGE"], LocalizedStrings.Instance["YES"], LocalizedStrings.Instance["NO"]))
                {
                    await ResetSharings();
                    await mPage.RestartServer(true);
                }
            }));

            LoadSettingsCommand = new Command(async () =>
            {
                // Opening starts in the folder of the last saved backup; saving starts in
                // MyDocuments.
                var vSavePath = Qualenix.Services.Settings.LastBackupSettingsPath;
                await ExecuteChooseFileCommand(true, vSavePath);
            });

            SaveSettingsCommand = new Command(async () =>
            {
                var vSavePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                await ExecuteChooseFileCommand(false, vSavePath);
            });

            // Subscribed for the life of this view model; Dispose must run to unsubscribe.
            MessagingCenter.Subscribe<UCFileChooserViewModel, string>(this, "OnChooseFileOpen", OnChooseFileOpen);
            MessagingCenter.Subscribe<UCFileChooserViewModel, string>(this, "OnChooseFileSave", OnChooseFileSave);
        }

        /// <summary>
        /// async void because it serves both as a message handler and as a direct call with a null
        /// sender. Every failure is caught inside and shown, since none can reach the caller.
        /// </summary>
        async void OnChooseFileOpen(UCFileChooserViewModel pFilechooser, string pPath)
        {
            try
            {
                if (pPath != null && pPath.StartsWith("content://"))
                {
                    // Registers the single picked document and looks it up by the file name taken
                    // from its URI, then opens it by the full URI.
                    var vFileSystem = new StorageAccessFrameworkSystem(null);
                    var vDocFile = DocumentFile.FromSingleUri(App.AndroidContext, Android.Net.Uri.Parse(pPath));
                    vFileSystem.AddDocumentFileWithNoParent(vDocFile);
                    await vFileSystem.GetEntry(LibUtils.Strings.Path.GetFileFromUrl(vDocFile.Uri.ToString()));
                    using (var stream = await vFileSystem.OpenFile(pPath, FileMode.Open, FileAccess.Read, FileShare.None))
                    using (var reader = new StreamReader(stream))
                    {
                        // The whole file is read into memory. LoadBackupOk is sent only after
                        // LoadBackup has finished without throwing.
                        string json = reader.ReadToEnd();
                        await LoadBackup(json);
                        MessagingCenter.Send(this, "LoadBackupOk");
                    }
                }
                else
                {
                    var rootSystem = new RootFileSystem("/");
                    using (var stream = await rootSystem.OpenFile(pPath, FileMode.Open, FileAccess.Read, FileShare.None))
                    using (var reader = new StreamReader(stream))
                    {
                        string json = reader.ReadToEnd();
                        await LoadBackup(json);
                        MessagingCenter.Send(this, "LoadBackupOk");
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the exception and shows its message in an alert on the main thread.
                MyDebug.WriteLine("EX-vfd12vdf25:{0}", ex);
                Device.BeginInvokeOnMainThread(async () => await mPage.DisplayAlert(LocalizedStrings.Instance["ERROR"], ex.Message, LocalizedStrings.Instance["OK"]));
            }
        }

        async void OnChooseFileSave(UCFileChooserViewModel pFilechooser, string pPath)
        {
            try
            {
                if (pPath != null && pPath.StartsWith("content://"))
                {
                    var vFileSystem = new StorageAccessFrameworkSystem(null);
                    var vDocFile = DocumentFile.FromSingleUri(App.AndroidContext, Android.Net.Uri.Parse(pPath));
                    vFileSystem.AddDocumentFileWithNoParent(vDocFile);
                    await vFileSystem.GetEntry(LibUtils.Strings.Path.GetFileFromUrl(vDocFile.Uri.ToString()));
                    // FileMode.Create replaces any existing file at that location.
                    using (var stream = await vFileSystem.OpenFile(pPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    {
                        await SaveBackup(stream);
                        // Greedy match keeps everything up to the last slash. Example:
                        // "/sdcard/Backups/a.bkp" stores "/sdcard/Backups/"; a path without a
                        // slash stores an empty string.
                        Settings.LastBackupSettingsPath = Regex.Match(pPath, ".*/").Value;
                        MessagingCenter.Send(this, "SaveBackupOk");
                    }
                }
                else
                {
                    var rootSystem = new RootFileSystem("/");
                    using (var stream = await rootSystem.OpenFile(pPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    {
                        await SaveBackup(stream);
                        Settings.LastBackupSettingsPath = Regex.Match(pPath, ".*/").Value;
                        MessagingCenter.Send(this, "SaveBackupOk");
                    }
                }
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("EX-vfd82vdf25:{0}", ex);
                Device.BeginInvokeOnMainThread(async () => await mPage.DisplayAlert(LocalizedStrings.Instance["ERROR"], ex.Message, LocalizedStrings.Instance["OK"]));
            }

        }

        /// <summary>
        /// Removes both file-chooser subscriptions made in the constructor after the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            MessagingCenter.Unsubscribe<UCFileChooserViewModel, string>(this, "OnChooseFileOpen");
            MessagingCenter.Unsubscribe<UCFileChooserViewModel, string>(this, "OnChooseFileSave");
        }



        async Task ExecuteChooseFileCommand(bool bIsOpen, string pPath)
        {
            // Invariant culture keeps the timestamp digits and separators the same in every
            // locale.
            string sSuggestedFileName = "qualenix_backup_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
            bool bAtLeastLollipop = Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop;
            string vResFolderPicker = null;

            string sChoiceStorageAccessFramework = LocalizedStrings.Instance["FOLDER_PICKER_ANDROID"];
            string sChoiceCustomPicker = LocalizedStrings.Instance["FOLDER_PICKER_CUSTOM"];

            // Without root the Android picker is always used. With root on Lollipop or later the
            // user chooses. With root below Lollipop the value stays null, and the next condition
            // picks the custom chooser.
            if (!AndroidRootAccess.IsRootAvailable)
                vResFolderPicker = sChoiceStorageAccessFramework;
            else if (bAtLeastLollipop)
                vResFolderPicker = await mPage.DisplayActionSheet(LocalizedStrings.Instance["FOLDER_PICKER"], LocalizedStrings.Instance["CANCEL"], null, sChoiceStorageAccessFramework, sChoiceCustomPicker);

            // If the user cancels the sheet, neither branch matches and nothing happens.
            if (vResFolderPicker == sChoiceCustomPicker || !bAtLeastLollipop)
            {
                // Saving suggests the timestamp name with ".bkp"; opening passes no name.
                await mPage.Navigation.PushAsync(new UCFileChooser(bIsOpen, pPath, !bIsOpen ? sSuggestedFileName + ".bkp" : string.Empty));
            }
            else if (vResFolderPicker == sChoiceStorageAccessFramework)
            {
                if (bIsOpen)
                {
                    // Only the first returned file is loaded, and only if it is not empty.
                    var vFoundFiles = await MainActivity.GetStorageAccessFrameworkFiles(Qualenix.Services.Settings.LastBackupSettingsPath, false);
                    if (vFoundFiles != null && vFoundFiles.Count > 0 && !string.IsNullOrEmpty(vFoundFiles[0]))
                        OnChooseFileOpen(null, vFoundFiles[0]);
                }
                else
                {
                    // An empty or null result means the save picker was cancelled, so nothing is
                    // written.
                    var vFoundFiles = await MainActivity.GetStorageAccessFrameworkSaveFile(Qualenix.Services.Settings.LastBackupSettingsPath, sSuggestedFileName);
                    if (!string.IsNullOrEmpty(vFoundFiles) )
                        OnChooseFileSave(null, vFoundFiles);
                }
            }
        }

        public async Task LoadBackup(string pBackupJSON)
        {
            // A backup carries no purchase: the trial state stays the one of this phone.
            bool vIsLAIRT = Settings.IsLairt;
            // Each top-level JSON key overwrites the same key in Application.Current.Properties;
            // keys missing from the backup keep their current values. Values are stored as
            // Json.NET deserializes them into object, so whole numbers arrive as long.
            foreach (var vOne in JsonConvert.DeserializeObject<IDictionary<string, object>>(pBackupJSON))
            {
                Xamarin.Forms.Application.Current.Properties[vOne.Key] = vOne.Value;
            }
            // Must run after the copy loop, since the backup may hold its own value for this flag.
            Settings.IsLairt = vIsLAIRT;
            // The user and sharing stores are reloaded only after the properties are replaced.
            Qualenix.UserDataStore.Load();
            await Qualenix.SharingDataStore.Load();
        }

        public async Task SaveBackup(Stream pStream)
        {
            // Serializes every stored property, the purchase flag included, which LoadBackup then
            // puts back to the local value.
            var vJSON = JsonConvert.SerializeObject(Xamarin.Forms.Application.Current.Properties);
            var vBytes = Encoding.UTF8.GetBytes(vJSON);
            // Written as UTF-8 without a byte order mark; the stream is left open for the caller
            // to dispose.
            pStream.Write(vBytes, 0, vBytes.Length);
        }

        public async Task ResetSettings()
        {
            // Strings are reloaded after clearing so the interface follows whatever language
            // setting remains.
            await Settings.ClearProperties();
            LocalizedStrings.LoadResources();
        }

        public async Task ResetUsers()
        {
            Qualenix.UserDataStore.Reset();
        }

        public async Task ResetSharings()
        {
            // Only sharings marked IsCanDelete are deleted.
            var vCurrentSharings = (await Qualenix.SharingDataStore.Current.GetItemsAsync(true)).Where(a => a.IsCanDelete);
            foreach (var vOne in vCurrentSharings)
            {
                try
                {
                    // Each failure is swallowed so one broken sharing does not stop the others or
                    // the store reset below.
                    await vOne.Delete();
                }
                catch { }
            }
            Qualenix.SharingDataStore.Reset();
        }

    }
}
