/*
 * Lists nearby Wi‑Fi networks merged with the saved auto-start white list, and writes that list
 * back. ExecuteLoadItemsCommand scans and replaces each scanned network that matches a saved entry
 * with the saved object, carrying over the fresh strength and connection state. Saved networks not
 * found in the scan are kept as disconnected. The merged list is shown in a fixed order, and Save
 * stores the entries marked as white-listed.
 */
using Qualenix.Controls;
using Qualenix.Services;
using Qualenix.Strings;
using Qualenix.Utils;
using LibUtils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Qualenix
{
    public class ScanWifiViewModel : BaseViewModel
    {
        private MyContentPage mPage;

        public ObservableCollection<WifiBox> Items { get; set; }
        public Command LoadItemsCommand { get; set; }

        public ScanWifiViewModel(MyContentPage pPage)
        {
            mPage = pPage;
            Items = new ObservableCollection<WifiBox>();
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
        }

        public void Save()
        {
            // Replaces the stored white list with the currently displayed items marked
            // IsWhiteListed, so unchecking an item removes it.
            Settings.WifiWhiteListAutoStart = Items.Where(a => a.IsWhiteListed).ToList();
        }

        async Task ExecuteLoadItemsCommand()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                ErrorMessage = null;
                Items.Clear();

                List<WifiBox> vAlreadyWhiteListed = Settings.WifiWhiteListAutoStart;
                List<WifiBox> vResults = await WifiUtils.ScanAvailableSSID();

                if (vAlreadyWhiteListed != null && vAlreadyWhiteListed.Count > 0)
                {
                    foreach (WifiBox vOneWhiteList in vAlreadyWhiteListed)
                    {
                        // A saved network matches a scanned one only when both SSID and BSSID are
                        // equal.
                        WifiBox vSimilarOne = vResults.FirstOrDefault(a => a.SSID == vOneWhiteList.SSID && a.BSSID == vOneWhiteList.BSSID);
                        if (vSimilarOne != null)
                        {
                            vOneWhiteList.Strength = vSimilarOne.Strength;
                            vOneWhiteList.IsConnected = vSimilarOne.IsConnected;
                            // The scanned copy is dropped and the saved object is added instead,
                            // so each network appears once and keeps its saved white-list state.
                            vResults.Remove(vSimilarOne);
                        }
                        else
                        {
                            // A saved network out of range stays listed with its previous strength
                            // but marked not connected.
                            vOneWhiteList.IsConnected = false;
                        }
                        vResults.Add(vOneWhiteList);
                    }
                }

                if (vResults != null)
                {
                    // Order: white-listed first, then connected, then stronger signal, then SSID
                    // alphabetically; for example, a weak white-listed network is listed above a
                    // strong connected one that is not white-listed.
                    foreach (WifiBox vOneResult in vResults.OrderByDescending(a => a.IsWhiteListed).ThenByDescending(a => a.IsConnected).ThenByDescending(a => a.Strength).ThenBy(a => a.SSID))
                    {
                        Items.Add(vOneResult);
                    }
                }

                // Shows the empty message when the scan found nothing and no saved networks exist.
                if (vResults == null || vResults.Count == 0)
                {
                    ErrorMessage = LocalizedStrings.Instance["THIS_FOLDER_IS_EMPTY"];
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                MyDebug.WriteLine(ex);
            }
            finally
            {
                // Runs after both success and failure, so a later load is never blocked by a stale
                // IsBusy.
                IsBusy = false;
            }
        }
    }
}
