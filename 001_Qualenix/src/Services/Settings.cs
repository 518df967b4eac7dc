/*
 * Keeps the app's persistent configuration as typed static properties over one key-value
 * dictionary. DicoSettings resolves to Xamarin.Forms Application.Current.Properties when an
 * application object exists, and to a static fallback dictionary otherwise. Getters return a
 * built-in default, sometimes null, when their key is absent, and the setters of the named
 * settings update the dictionary and then call SaveProperties. Device and workgroup names are
 * normalized for NetBIOS use, enums are stored as ints, and lists as JSON strings. ClearProperties
 * resets nearly every setting back to its default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using Qualenix.Models;
using System.Globalization;
using System.Text.RegularExpressions;
using Android.OS;
using Environment = System.Environment;
using Context = Android.Content.Context;

namespace Qualenix.Services
{
    public static class Settings
    {
        private const string SETTINGS_IS_DARK_MODE = "IsDarkMode";
        private const string SETTINGS_DEVICE_NAME = "DeviceName";
        private const string SETTINGS_WORKGROUP_NAME = "WorkgroupName";
        private const string SETTINGS_IS_GUEST_ALLOWED = "IsGuestAllowed";
        private const string SETTINGS_IS_SMB1_ALLOWED = "IsSMB1Allowed";
        private const string SETTINGS_IS_AUTHORIZE_PUBLIC_IP = "IsAuthorizePublicIP";
        private const string SETTINGS_IS_SMB2_ALLOWED = "IsSMB2Allowed"; 
        private const string SETTINGS_IS_START_AS_SERVICE = "IsStartAsService";  
        private const string SETTINGS_IS_START_AFTER_BOOT = "IsStartAfterBoot"; 
        private const string SETTINGS_IS_ALWAYS_LAUNCH_UI_AFTER_BOOT = "IsAlwaysLaunchUIAfterBoot";
        private const string SETTINGS_IS_START_SERVER_AT_LAUNCH = "IsStartServerAtLaunch";
        private const string SETTINGS_AUTO_STOP_SERVICE_TIMEOUT = "AutoStopServerTimeout"; 
        private const string SETTINGS_PREVIOUS_DEVICE_GUID = "PreviousDeviceGuid"; 
        private const string SETTINGS_LANGUAGE_CODE_ISO = "LanguageCodeISO";
        private const string SETTINGS_FILES_PER_DIRECTORY = "FilesPerDirectory";
        /// <summary>
        /// Unlike the other keys, this one is computed at runtime from a reversed character
        /// sequence, so it is a static field rather than a const. ClearProperties keeps it.
        /// </summary>
        private static string SETTINGS_IS_LAIRT = "Is" + String.Join("", "lairT".Reverse());
        private const string SETTINGS_IS_ALREADY_RATED = "IsAlreadyRated";
        private const string SETTINGS_LAUNCH_COUNT = "LaunchCount"; 
        private const string SETTINGS_AUTHENTICATION_TYPE = "AuthenticationType";
        private const string SETTINGS_LAST_VERSION_INSTALLED = "LastVersionInstalled";
        private const string SETTINGS_LAST_BACKUP_SETTINGS_PATH = "LastBackupSettingsPath";
        private const string SETTINGS_REDIRECT_TCP_445 = "RedirectTCP445";  
        private const string SETTINGS_REDIRECT_UDP_137 = "RedirectUDP137";
        private const string SETTINGS_REDIRECT_UDP_138 = "RedirectUDP138";
        private const string SETTINGS_SCANNING_EXTRA_TCP_445 = "ScanningExtraTCP445";
        private const string SETTINGS_SCANNING_EXTRA_UDP_137 = "ScanningExtraUDP137";
        private const string SETTINGS_WIFI_WHITELIST_AUTOSTART = "WifiWhiteListAutoStart";
        private const string SETTINGS_IS_SERVER_LAUNCHED_BY_WIFI_WHITELIST_AUTOSTART = "IsServerLaunchedByWifiWhiteListAutoStart";
        private const string SETTINGS_LAST_WIFI_STAT = "LastWifiStat";
        private const string SETTINGS_IS_BATCH_WRITING = "IsBatchWriting";
        
        /// <summary>
        /// Used both when no value is stored and when the stored value is zero or negative.
        /// </summary>
        private const int CST_DEFAULTFILESPERDIRECTORY = 100;

        /// <summary>
        /// Removes every stored key except USERS_SHARINGS, USERS_SETTINGS and the SETTINGS_IS_LAIRT
        /// key, then persists. The key list is copied with ToList first, because removing entries
        /// while enumerating the live Keys collection would throw. Afterwards each cleared property
        /// reads back its getter default. Any exception, including one from the save, is swallowed.
        /// </summary>
        public static async Task ClearProperties()
        {
            try
            {
                foreach (var item in DicoSettings.Keys.Where(a => (a != "USERS_SHARINGS") && (a != "USERS_SETTINGS") && (a != SETTINGS_IS_LAIRT)).ToList())
                {
                    if (DicoSettings.ContainsKey(item))
                    {
                        DicoSettings.Remove(item);
                    }
                }
                await SavePropertiesAsync();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Starts SavePropertiesAsync without awaiting it, so property setters return before
        /// persistence finishes.
        /// </summary>
        private static void SaveProperties()
        {
            try
            {
                SavePropertiesAsync();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Prefers Application.Current's own save when an application object exists. Otherwise it
        /// serializes DicoSettings, which in that case is the static fallback dictionary, through
        /// the IDeserializer registered with DependencyService.
        /// </summary>
        private static async Task SavePropertiesAsync()
        {
            if (Application.Current != null)
            {
                await Application.Current.SavePropertiesAsync();
            }
            else
            {
                await DependencyService.Get<Xamarin.Forms.Internals.IDeserializer>(DependencyFetchTarget.GlobalInstance).SerializePropertiesAsync(DicoSettings);
            }
        }

        /// <summary>
        /// Reads the stored name, or the manufacturer plus product name when it is missing or
        /// blank. On every path it then passes the name through GetValidNameForNetBios and
        /// RemoveDiacritics before trimming.
        /// </summary>
        public static string DeviceName 
        {
            get 
            {
                string result = null;
                if (DicoSettings.ContainsKey(SETTINGS_DEVICE_NAME))
                {
                    result = (string)DicoSettings[SETTINGS_DEVICE_NAME];
                }
                if (string.IsNullOrWhiteSpace(result))
                {
                    result = GenerateNetbiosName();
                }
                result = RemoveDiacritics(SMBLib.NetBios.NetBiosUtils.GetValidNameForNetBios(result));
                // The lazy middle group keeps the text between leading and trailing non-word
                // characters, so "-Pixel." becomes "Pixel". An empty string fails the match and is
                // returned unchanged.
                result = Regex.Replace(result, @"^([\W]*)(.+?)([\W]*)$", "$2"); //Right and left trim using Regex
                return result;
            }
            // Normalizes the value like the getter but does not trim it. It then throws a
            // localized exception if any character is not an ASCII letter, digit, dot or hyphen;
            // in that case nothing is stored and the previous setting stays in place.
            set 
            {
                string v = value;
                v = RemoveDiacritics(SMBLib.NetBios.NetBiosUtils.GetValidNameForNetBios(v));

                if (Regex.Match(v, @"[^A-Za-z0-9\.-]").Success)
                {
                    throw new Exception(Strings.LocalizedStrings.Instance[@"DEVICENAME_ALPHANUMERIC_ERROR"]);
                }
                DicoSettings[SETTINGS_DEVICE_NAME] = v;
                SaveProperties();
            }
        }
        
        /// <summary>
        /// FormD decomposition splits accented letters into a base letter plus combining marks;
        /// those marks are NonSpacingMark and get dropped, and FormC recomposes what is left.
        /// Example: "Café" becomes "Cafe". The text must not be null, since Normalize is called on
        /// it directly.
        /// </summary>
        private static string RemoveDiacritics(string text) 
        {
            var normalizedString = text.Normalize(NormalizationForm.FormD);
            var stringBuilder = new StringBuilder();

            foreach (var c in normalizedString)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(c);
                }
            }

            return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Falls back to WORKGROUP when the stored value is missing or blank, upper-cases it,
        /// normalizes it like DeviceName, then keeps at most the first 15 characters. That is the
        /// NetBIOS name length, since the 16th byte holds the name type; a 20-character result
        /// loses its last 5 characters.
        /// </summary>
        public static string WorkgroupName 
        {
            get 
            {
                string result = null;
                if (DicoSettings.ContainsKey(SETTINGS_WORKGROUP_NAME))
                {
                    result = (string)DicoSettings[SETTINGS_WORKGROUP_NAME];
                }
                if (string.IsNullOrWhiteSpace(result))
                {
                    result = "WORKGROUP";
                }
                result = result.ToUpper();
                result = RemoveDiacritics(SMBLib.NetBios.NetBiosUtils.GetValidNameForNetBios(result));
                if (result.Length > 15)
                {
                    result = result.Substring(0, 15);
                }
                return result;
            }
            // Stores the normalized value as given. Upper-casing and the 15-character cut happen
            // only on read, so the stored string can differ from what WorkgroupName returns.
            set 
            {
                string v = value;
                v = RemoveDiacritics(SMBLib.NetBios.NetBiosUtils.GetValidNameForNetBios(v));

                if (Regex.Match(v, @"[^A-Za-z0-9\.-]").Success)
                {
                    throw new Exception(Strings.LocalizedStrings.Instance["WORKGROUP_ALPHANUMERIC_ERROR"]);
                }
                DicoSettings[SETTINGS_WORKGROUP_NAME] = v;
                SaveProperties();
            }
        }

        /// <summary>
        /// Concatenates Build.Manufacturer and Build.Product with no separator. DeviceName uses
        /// this when no name is stored, and the result is normalized there, not here.
        /// </summary>
        public static string GenerateNetbiosName()
        {
            return $"{Build.Manufacturer}{Build.Product}";
        }

        public static bool IsAlreadyRatedApp
        {
            get
            {
                bool result = false;
                if (DicoSettings.ContainsKey(SETTINGS_IS_ALREADY_RATED))
                {
                    // A direct (bool) cast means the stored object must be a boxed bool; any other
                    // type throws InvalidCastException. The other flag properties read the same
                    // way.
                    result = (bool)DicoSettings[SETTINGS_IS_ALREADY_RATED];
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_IS_ALREADY_RATED] = value;
                SaveProperties();
            }
        }

        public static int LaunchCount
        {
            get
            {
                int result = 0;
                if (DicoSettings.ContainsKey(SETTINGS_LAUNCH_COUNT))
                {
                    // Convert.ToInt32 accepts any convertible stored value, such as a long or a
                    // numeric string, where a direct cast would need an exact boxed int.
                    result = Convert.ToInt32(DicoSettings[SETTINGS_LAUNCH_COUNT]);
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_LAUNCH_COUNT] = value;
                SaveProperties();
            }
        }

        //Application dark/light theme
        public static bool IsDarkMode
        {
            get
            {
                // Dark theme is used when nothing is stored.
                bool result = true;
                if (DicoSettings.ContainsKey(SETTINGS_IS_DARK_MODE))
                {
                    result = (bool)DicoSettings[SETTINGS_IS_DARK_MODE];
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_IS_DARK_MODE] = value;
                SaveProperties();
            }
        }

        public static bool IsAuthorizePublicIP
        {
            get
            {
                bool result = false;
                if (DicoSettings.ContainsKey(SETTINGS_IS_AUTHORIZE_PUBLIC_IP))
                {
                    result = (bool)DicoSettings[SETTINGS_IS_AUTHORIZE_PUBLIC_IP];
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_IS_AUTHORIZE_PUBLIC_IP] = value;
                SaveProperties();
            }
        }

        public static bool IsSMB1Allowed 
        {
            get 
            {
                // SMB1 is allowed unless a false value is stored, and IsSMB2Allowed uses the same
                // default.
                bool result = true;
                if (DicoSettings.ContainsKey(SETTINGS_IS_SMB1_ALLOWED))
                {
                    result = (bool)DicoSettings[SETTINGS_IS_SMB1_ALLOWED];
                }
                return result;
            }
            set 
            {
                DicoSettings[SETTINGS_IS_SMB1_ALLOWED] = value;
                SaveProperties();
            }
        }

        public static Guid PreviousDeviceGuid
        {
            get
            {
                // Guid.Empty when nothing is stored. The stored object must be a boxed Guid for
                // the cast to succeed.
                Guid result = new Guid();
                if (DicoSettings.ContainsKey(SETTINGS_PREVIOUS_DEVICE_GUID))
                {
                    result = (Guid)DicoSettings[SETTINGS_PREVIOUS_DEVICE_GUID];
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_PREVIOUS_DEVICE_GUID] = value;
                SaveProperties();
            }
        }

        /// <summary>
        /// Defaults to true, and its key survives ClearProperties.
        /// </summary>
        public static bool IsLairt
        {
            get
            {
                bool result = true; //Until a purchase is known
                if (DicoSettings.ContainsKey(SETTINGS_IS_LAIRT))
                {
                    result = (bool)DicoSettings[SETTINGS_IS_LAIRT];
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_IS_LAIRT] = value;
                SaveProperties();
            }
        }

        public static bool IsBatchWriting
        {
            get
            {
                bool result = true; //Active by default
                if (DicoSettings.ContainsKey(SETTINGS_IS_BATCH_WRITING))
                {
                    result = (bool)DicoSettings[SETTINGS_IS_BATCH_WRITING];
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_IS_BATCH_WRITING] = value;
                SaveProperties();
            }
        }

        public static bool IsSMB2Allowed
        {
            get
            {
                bool result = true;
                if (DicoSettings.ContainsKey(SETTINGS_IS_SMB2_ALLOWED))
                {
                    result = (bool)DicoSettings[SETTINGS_IS_SMB2_ALLOWED];
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_IS_SMB2_ALLOWED] = value;
                SaveProperties();
            }
        }

        public static bool IsStartAsService
        {
            get
            {
                // Starting as a service defaults to true, while starting after boot, always
                // launching the UI after boot, and starting the server at launch default to false.
                bool result = true;
                if (DicoSettings.ContainsKey(SETTINGS_IS_START_AS_SERVICE))
                {
                    result = (bool)DicoSettings[SETTINGS_IS_START_AS_SERVICE];
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_IS_START_AS_SERVICE] = value;
                SaveProperties();
            }
        }

        public static bool IsStartAfterBoot
        {
            get
            {
                bool result = false;
                if (DicoSettings.ContainsKey(SETTINGS_IS_START_AFTER_BOOT))
                {
                    result = (bool)DicoSettings[SETTINGS_IS_START_AFTER_BOOT];
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_IS_START_AFTER_BOOT] = value;
                SaveProperties();
            }
        }

        public static bool IsAlwaysLaunchUIAfterBoot
        {
            get
            {
                bool result = false;
                if (DicoSettings.ContainsKey(SETTINGS_IS_ALWAYS_LAUNCH_UI_AFTER_BOOT))
                {
                    result = (bool)DicoSettings[SETTINGS_IS_ALWAYS_LAUNCH_UI_AFTER_BOOT];
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_IS_ALWAYS_LAUNCH_UI_AFTER_BOOT] = value;
                SaveProperties();
            }
        }

        public static bool IsStartServerAtLaunch
        {
            get
            {
                bool result = false;
                if (DicoSettings.ContainsKey(SETTINGS_IS_START_SERVER_AT_LAUNCH))
                {
                    result = (bool)DicoSettings[SETTINGS_IS_START_SERVER_AT_LAUNCH];
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_IS_START_SERVER_AT_LAUNCH] = value;
                SaveProperties();
            }
        }

        public static bool IsServerLaunchedByWifiWhitelistAutoStart
        {
            get
            {
                bool result = false;
                if (DicoSettings.ContainsKey(SETTINGS_IS_SERVER_LAUNCHED_BY_WIFI_WHITELIST_AUTOSTART))
                {
                    result = (bool)DicoSettings[SETTINGS_IS_SERVER_LAUNCHED_BY_WIFI_WHITELIST_AUTOSTART];
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_IS_SERVER_LAUNCHED_BY_WIFI_WHITELIST_AUTOSTART] = value;
                SaveProperties();
            }
        }

        /// <summary>
        /// Returns the two-letter ISO 639 code of the current UI culture, such as "en" under an
        /// English culture. LanguageCodeISO uses it only when no code is stored.
        /// </summary>
        public static string GetDefaultLanguageCodeISO()
        {
            return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        }

        public static string LanguageCodeISO
        {
            get
            {
                string result = GetDefaultLanguageCodeISO();
                if (DicoSettings.ContainsKey(SETTINGS_LANGUAGE_CODE_ISO))
                {
                    // Once the key exists, its value wins, even when that value is null.
                    result = (string)DicoSettings[SETTINGS_LANGUAGE_CODE_ISO];
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_LANGUAGE_CODE_ISO] = value;
                SaveProperties();
            }
        }

        public static string LastVersionInstalled
        {
            get
            {
                // Stays null until a version string is stored.
                string result = null;
                if (DicoSettings.ContainsKey(SETTINGS_LAST_VERSION_INSTALLED))
                {
                    result = (string)DicoSettings[SETTINGS_LAST_VERSION_INSTALLED];
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_LAST_VERSION_INSTALLED] = value;
                SaveProperties();
            }
        }

        public static int FilesPerDirectory
        {
            get
            {
                // Zero or negative stored values fall back to 100, so assigning 0 stores 0 but
                // reads back as 100. The setter itself accepts any int.
                int result = CST_DEFAULTFILESPERDIRECTORY;
                if (DicoSettings.ContainsKey(SETTINGS_FILES_PER_DIRECTORY))
                {
                    result = Convert.ToInt32(DicoSettings[SETTINGS_FILES_PER_DIRECTORY]);
                }
                if (result <= 0)
                {
                    result = CST_DEFAULTFILESPERDIRECTORY;
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_FILES_PER_DIRECTORY] = value;
                SaveProperties();
            }
        }

        public static AuthenticationType AuthenticationType
        {
            get
            {
                AuthenticationType result = AuthenticationType.AnonymousWithConfirm;
                if (Build.VERSION.SdkInt < BuildVersionCodes.LollipopMr1)
                {
                    //Default for Android less than 5.1
                    result = AuthenticationType.Anonymous;
                }
                // Any stored value overrides the SDK-based default, whatever the Android version.
                if (DicoSettings.ContainsKey(SETTINGS_AUTHENTICATION_TYPE))
                {
                    result = (AuthenticationType)Convert.ToInt32(DicoSettings[SETTINGS_AUTHENTICATION_TYPE]);
                }
                return result;
            }
            set
            {
                // Stored as its int value and cast back on read. A stored number with no matching
                // enum member still casts without error.
                DicoSettings[SETTINGS_AUTHENTICATION_TYPE] = (int)value;
                SaveProperties();
            }
        }
        
        public static int AutoStopServerTimeout
        {
            get
            {
                // Returned when nothing is stored; a stored value passes through Convert.ToInt32
                // with no range check.
                int result = 1800000;
                if (DicoSettings.ContainsKey(SETTINGS_AUTO_STOP_SERVICE_TIMEOUT))
                {
                    result = Convert.ToInt32(DicoSettings[SETTINGS_AUTO_STOP_SERVICE_TIMEOUT]);
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_AUTO_STOP_SERVICE_TIMEOUT] = value;
                SaveProperties();
            }
        }

        public static string LastBackupSettingsPath
        {
            get
            {
                // The default is the platform's Personal special folder path, and it is not
                // written into the dictionary until the setter runs.
                string result = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (DicoSettings.ContainsKey(SETTINGS_LAST_BACKUP_SETTINGS_PATH))
                {
                    result = (string)DicoSettings[SETTINGS_LAST_BACKUP_SETTINGS_PATH];
                }
                return result;
            }
            set
            {
                DicoSettings[SETTINGS_LAST_BACKUP_SETTINGS_PATH] = value;
                SaveProperties();
            }
        }

        #region -PortRedirectTCP445-
        
        /// <summary>
        /// Null means no redirection. The getter returns null when the key is absent, and assigning
        /// null deletes the key rather than storing a null value. PortRedirectUDP137 and
        /// PortRedirectUDP138 follow the same pattern.
        /// </summary>
        public static int? PortRedirectTCP445
        {
            get
            {
                int? result = null;
                if (DicoSettings.ContainsKey(SETTINGS_REDIRECT_TCP_445))
                {
                    result = Convert.ToInt32(DicoSettings[SETTINGS_REDIRECT_TCP_445]);
                }
                return result;
            }
            set
            {
                if (value == null)
                {
                    DicoSettings.Remove(SETTINGS_REDIRECT_TCP_445);
                }
                else
                {
                    DicoSettings[SETTINGS_REDIRECT_TCP_445] = value;
                }
                SaveProperties();
            }
        }

        #endregion
        
        #region -PortRedirectUDP137-
        
        public static int? PortRedirectUDP137
        {
            get
            {
                int? result = null;
                if (DicoSettings.ContainsKey(SETTINGS_REDIRECT_UDP_137))
                {
                    result = Convert.ToInt32(DicoSettings[SETTINGS_REDIRECT_UDP_137]);
                }
                return result;
            }
            set
            {
                if (value == null)
                {
                    DicoSettings.Remove(SETTINGS_REDIRECT_UDP_137);
                }
                else
                {
                    DicoSettings[SETTINGS_REDIRECT_UDP_137] = value;
                }
                SaveProperties();
            }
        }

        #endregion
        
        #region -PortRedirectUDP138-

        public static int? PortRedirectUDP138
        {
            get
            {
                int? result = null;
                if (DicoSettings.ContainsKey(SETTINGS_REDIRECT_UDP_138))
                {
                    result = Convert.ToInt32(DicoSettings[SETTINGS_REDIRECT_UDP_138]);
                }
                return result;
            }
            set
            {
                if (value == null)
                {
                    DicoSettings.Remove(SETTINGS_REDIRECT_UDP_138);
                }
                else
                {
                    DicoSettings[SETTINGS_REDIRECT_UDP_138] = value;
                }
                SaveProperties();
            }
        }

        #endregion

        #region -PortExtraScanningClientTCP445-
        /// <summary>
        /// The list is kept as a JSON string, so each read deserializes a new List; changing the
        /// returned list changes nothing stored until it is assigned back. With no key the defaults
        /// 1445, 2445 and 3445 are returned, and assigning null or an empty list removes the key,
        /// so an emptied list reads back as those three defaults.
        /// </summary>
        public static List<int> PortExtraScanningClientTCP445
        {
            get
            {
                List<int> result = null;
                if (DicoSettings.ContainsKey(SETTINGS_SCANNING_EXTRA_TCP_445))
                {
                    result = JsonConvert.DeserializeObject<List<int>>(DicoSettings[SETTINGS_SCANNING_EXTRA_TCP_445] as string);
                }
                else
                {
                    result = new List<int>();
                    result.Add(1445);
                    result.Add(2445);
                    result.Add(3445);
                }
                return result;
            }
            set
            {
                if (value == null || value.Count == 0)
                {
                    DicoSettings.Remove(SETTINGS_SCANNING_EXTRA_TCP_445);
                }
                else
                {
                    DicoSettings[SETTINGS_SCANNING_EXTRA_TCP_445] = JsonConvert.SerializeObject(value);
                }
                SaveProperties();
            }
        }
        #endregion

        #region -PortExtraScanningClientUDP137-
        /// <summary>
        /// Follows the same storage rules as PortExtraScanningClientTCP445, with defaults 1137,
        /// 2137 and 3137.
        /// </summary>
        public static List<int> PortExtraScanningClientUDP137
        {
            get
            {
                List<int> result = null;
                if (DicoSettings.ContainsKey(SETTINGS_SCANNING_EXTRA_UDP_137))
                {
                    result = JsonConvert.DeserializeObject<List<int>>(DicoSettings[SETTINGS_SCANNING_EXTRA_UDP_137] as string);
                }
                else
                {
                    result = new List<int>();
                    result.Add(1137);
                    result.Add(2137);
                    result.Add(3137);
                }
                return result;
            }
            set
            {
                if (value == null || value.Count == 0)
                {
                    DicoSettings.Remove(SETTINGS_SCANNING_EXTRA_UDP_137);
                }
                else
                {
                    DicoSettings[SETTINGS_SCANNING_EXTRA_UDP_137] = JsonConvert.SerializeObject(value);
                }
                SaveProperties();
            }
        }
        #endregion

        /// <summary>
        /// This fallback store is used only while Application.Current or its Properties is null.
        /// </summary>
        private static IDictionary<string, object> _DicoSettings = new Dictionary<string, object>();
        /// <summary>
        /// Every property in this class reads and writes through this getter, so it resolves to
        /// Application.Current.Properties whenever that exists and to _DicoSettings otherwise. The
        /// setter replaces only the fallback, so it has no visible effect while
        /// Application.Current.Properties is available.
        /// </summary>
        public static IDictionary<string, object> DicoSettings
        {
            get
            {
                IDictionary<string, object> result = (Application.Current != null && Application.Current.Properties != null) ? Application.Current.Properties : _DicoSettings;
                if (result == null)
                {
                    result = new Dictionary<string, object>();
                }
                
                return result;
            }
            set
            {
                _DicoSettings = value;
            }
        }

        /// <summary>
        /// Stored as a JSON string of WifiBox items. It returns null, not an empty list, when the
        /// key is absent or holds null, and assigning null removes the key. Edits to the returned
        /// list are not saved until the list is assigned back.
        /// </summary>
        public static List<Utils.WifiBox> WifiWhiteListAutoStart
        {
            get
            {
                List<Utils.WifiBox> result = null;
                if (DicoSettings.ContainsKey(SETTINGS_WIFI_WHITELIST_AUTOSTART))
                {
                    string v = (string)DicoSettings[SETTINGS_WIFI_WHITELIST_AUTOSTART];
                    if (v != null)
                    {
                        result = JsonConvert.DeserializeObject<List<Utils.WifiBox>>(v);
                    }
                }
                return result;
            }
            set
            {
                if (value == null)
                {
                    DicoSettings.Remove(SETTINGS_WIFI_WHITELIST_AUTOSTART);
                }
                else
                {
                    string v = JsonConvert.SerializeObject(value);
                    DicoSettings[SETTINGS_WIFI_WHITELIST_AUTOSTART] = v;
                }
                SaveProperties();
            }
        }

        public static string LastWifiStat
        {
            get
            {
                // Null when nothing is stored; any string assigned is stored as given and saved.
                string result = null;
                if (DicoSettings.ContainsKey(SETTINGS_LAST_WIFI_STAT))
                {
                    result = (string)DicoSettings[SETTINGS_LAST_WIFI_STAT];
                }

                return result;
            }
            set
            {
                DicoSettings[SETTINGS_LAST_WIFI_STAT] = value;
                SaveProperties();
            }
        }
    }
}
