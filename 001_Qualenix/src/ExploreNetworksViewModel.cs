/*
 * Discovers SMB devices on the local network and lists them together with stored credentials.
 * ExecuteLoadItemsCommand clears Items, picks the preferred IPv4 address and broadcast address,
 * then on a background task shows stored favorites and calls SMBClient.EnumNetworkDevices once per
 * UDP port with one shared callback. Each named device it reports is probed on a set of TCP ports,
 * and each port that accepts a connection yields a list entry. The constructor's MessagingCenter
 * subscriptions write added, updated and deleted credentials to CredentialDataStore, and Dispose
 * removes them. Items, ErrorMessage and IsBusy are bound to the page, so background code changes
 * them through Device.BeginInvokeOnMainThread.
 */
using LibUtils;
using SMBLib;
using SMBLib.Client;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Qualenix.Models;
using Qualenix.Strings;
using Qualenix.Services;
using Qualenix.Controls;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace Qualenix
{
    public class ExploreNetworksViewModel : BaseViewModel
    {
        private MyContentPage mPage;

        public ObservableCollection<SMBCredential> Items { get; set; }
        public Command LoadItemsCommand { get; set; }
        public Command DisplaySettingsCommand { get; set; }

        public ExploreNetworksViewModel(MyContentPage pPage)
        {
            Items = new ObservableCollection<SMBCredential>();
            mPage = pPage;
            // These are static SMBClient properties, so copying the settings here changes them for
            // every SMBClient use, not only this view model.
            SMBClient.IsLairt = Settings.IsLairt;
            SMBClient.IsBatchWriting = Settings.IsBatchWriting;

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

            DisplaySettingsCommand = new Command(async () =>
            {
                SettingsPage vPage = new SettingsPage();
                // The title is bound to the localized entry rather than copied once as a string.
                vPage.SetBinding(Page.TitleProperty, new Binding("STRINGS[SETTINGS].Value", source: LocalizedStrings.Instance));
                await mPage.Navigation.PushAsync(vPage);
            });

            // A new credential is shown in Items first and then persisted.
            MessagingCenter.Subscribe<NewCredentialPage, SMBCredential>(this, "AddItem", async (obj, item) =>
            {
                Items.Add(item);
                await CredentialDataStore.AddItemAsync(item);
            });

            // Update and delete messages only touch the data store; Items is not changed by these
            // handlers.
            MessagingCenter.Subscribe<CredentialDetailPage, SMBCredential>(this, "UpdateItem", async (obj, item) =>
            {
                await CredentialDataStore.UpdateItemAsync(item);
            });

            MessagingCenter.Subscribe<BrowseNetworkPage, SMBCredential>(this, "UpdateItem", async (obj, item) =>
            {
                await CredentialDataStore.UpdateItemAsync(item);
            });

            MessagingCenter.Subscribe<ExploreNetworksPage, SMBCredential>(this, "DeleteItem", async (obj, item) =>
            {
                await CredentialDataStore.DeleteItemAsync(item.ID);
            });
        }

        /// <summary>
        /// Removes exactly the four subscriptions made in the constructor, so a disposed instance
        /// no longer reacts to these messages.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            MessagingCenter.Unsubscribe<NewCredentialPage, SMBCredential>(this, "AddItem");
            MessagingCenter.Unsubscribe<CredentialDetailPage, SMBCredential>(this, "UpdateItem");
            MessagingCenter.Unsubscribe<BrowseNetworkPage, SMBCredential>(this, "UpdateItem");
            MessagingCenter.Unsubscribe<ExploreNetworksPage, SMBCredential>(this, "DeleteItem");
        }

        public async Task ExecuteLoadItemsCommand(Action pOnActionFinished = null)
        {
            // A call made while a load is still running is ignored; IsBusy stays true until a scan
            // callback or an error clears it.
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                ErrorMessage = null;
                Items.Clear();

                // We need a source IP address and its corresponding broadcast to trigger a 'SMBClient.EnumNetworkDevices'.
                IPAndMac vPreferredIP = NetworkInterfaceHelper.GetPreferredIP();
                if (vPreferredIP != null && vPreferredIP.IPAddressV4 != null)
                {
                    IPAddress vAddressBroadcast = NetworkInterfaceHelper.GetBroadcastForCurrentNetwork();
                    // The task is not awaited: the method returns at the return below while
                    // discovery continues, so the outer catch only sees failures raised before
                    // this point, and task failures go to the OnlyOnFaulted continuation.
                    Task.Run(async () =>
                    {
                        List<SMBCredential> vAllStoredCredentials = (await CredentialDataStore.GetItemsAsync(true)).ToList();
                        // Favorites are shown only when the store returns at least one credential;
                        // the full list is also kept for matching discovered devices below.
                        if (vAllStoredCredentials != null && vAllStoredCredentials.Count > 0)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // Any exception while filling Items is logged and swallowed so the
                                // main-thread dispatch does not fail.
                                try
                                {
                                    // Populate the ObservableCollection with the Favorites (so they are immediately displayed)
                                    foreach (SMBCredential vOneCredential in vAllStoredCredentials.Where(a => a.IsFavorite).OrderBy(a => a.DeviceName).ThenBy(a => a.Login))
                                    {
                                        Items.Add(vOneCredential);
                                    }
                                }
                                catch (Exception vEx)
                                {
                                    MyDebug.WriteLine("EX-vfv4gf:{0}", vEx);
                                }
                            });
                        }

                        // SMBClient calls this for each enumeration event, on its own thread, so
                        // UI state is changed only inside BeginInvokeOnMainThread.
                        Action<EnumNetworkMessage> vOnEnumMessage = async (EnumNetworkMessage args) =>
                        {
                            switch (args.Action)
                            {
                                case EnumAction.Start:
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        ErrorMessage = string.Empty;
                                        IsBusy = true;
                                    });
                                    break;
                                case EnumAction.Update:
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        // ErrorMessage becomes null when the update carries no
                                        // error.
                                        ErrorMessage = args.Error?.Message;
                                        IsBusy = false;
                                    });
                                    // pOnActionFinished is called directly on the caller's thread,
                                    // not inside the main-thread dispatch, and may run before the
                                    // UI changes above are applied.
                                    if (pOnActionFinished != null)
                                    {
                                        pOnActionFinished();
                                    }
                                    break;
                                case EnumAction.Add:
                                    // Devices reported without a name are skipped and never
                                    // probed.
                                    if (args.DeviceName != null)
                                    {
                                        GetAvailableTCPPort(args.IP, pPortFound =>
                                        {
                                            // A stored non-favorite credential is reused when its
                                            // name matches ignoring case and its port equals the
                                            // one that answered; for example, stored "NAS" on 445
                                            // matches a reported "nas" whose port 445 accepts, so
                                            // its saved login is kept. Favorites are excluded
                                            // because they were already listed.
                                            SMBCredential vEventualCredential = vAllStoredCredentials.FirstOrDefault(a => !a.IsFavorite && string.Equals(a.DeviceName, args.DeviceName, StringComparison.OrdinalIgnoreCase) && a.TCPPort == pPortFound);
                                            if (vEventualCredential == null)
                                            {
                                                // With no stored match, a new credential is built
                                                // with "guest" and the UDP port the device answered
                                                // on, and the discovered IP is kept in
                                                // IPAddressTemp.
                                                vEventualCredential = new SMBCredential(args.DeviceName, "guest", null, 0, args.UDPPort);
                                                vEventualCredential.IPAddressTemp = args.IP.ToString();
                                            }
                                            // Overwrites the port with the one that actually
                                            // accepted the connection.
                                            vEventualCredential.TCPPort = pPortFound;

                                            Device.BeginInvokeOnMainThread(() =>
                                            {
                                                ErrorMessage = string.Empty;
                                                // A discovered entry is skipped only if a
                                                // non-favorite entry with the exact same name and
                                                // port is already listed; a favorite with the same
                                                // name does not block it, and one device open on two
                                                // ports appears twice.
                                                if (Items.FirstOrDefault(a => a.DeviceName == vEventualCredential.DeviceName && a.TCPPort == vEventualCredential.TCPPort && !a.IsFavorite) == null)
                                                {
                                                    Items.Add(vEventualCredential);
                                                }
                                            });
                                        });
                                    }
                                    break;
                                case EnumAction.End:
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        // An empty-folder message is shown only if neither
                                        // favorites nor discovered devices were added by the time
                                        // the end event arrives.
                                        if (Items.Count == 0)
                                        {
                                            ErrorMessage = LocalizedStrings.Instance["THIS_FOLDER_IS_EMPTY"];
                                        }
                                        IsBusy = false;
                                    });
                                    if (pOnActionFinished != null)
                                    {
                                        pOnActionFinished();
                                    }
                                    break;
                                default:
                                    break;
                            };
                        };

                        // UDP 137 is always scanned first, followed by any extra ports from
                        // settings; each port starts its own enumeration with a 4000 ms timeout,
                        // and all of them report to the same callback.
                        List<int> vPortList = new List<int>() { 137 };
                        if (Settings.PortExtraScanningClientUDP137 != null)
                        {
                            vPortList.AddRange(Settings.PortExtraScanningClientUDP137);
                        }
                        foreach (int iPort in vPortList)
                        {
                            SMBClient.EnumNetworkDevices(vPreferredIP.IPAddressV4, vAddressBroadcast, iPort, TimeSpan.FromMilliseconds(4000), vOnEnumMessage);
                        }
                    }).ContinueWith(pTask => Device.BeginInvokeOnMainThread(() =>
                    {
                        MyDebug.WriteLine(pTask.Exception);
                        ErrorMessage = pTask.Exception.InnerException.Message;
                        IsBusy = false;
                        if (pOnActionFinished != null)
                        {
                            pOnActionFinished();
                        }
                    }), TaskContinuationOptions.OnlyOnFaulted);
                    // Returning here skips clearing IsBusy below, leaving it to the scan callbacks
                    // or the fault handler.
                    return;
                }
                // Reached when no preferred IPv4 address exists: the load ends with an empty list
                // and no error message.
                IsBusy = false;
            }
            catch (Exception ex)
            {
                // Synchronous failures, such as looking up the addresses, end the load here and
                // still call pOnActionFinished.
                MyDebug.WriteLine(ex);
                ErrorMessage = ex.Message;
                IsBusy = false;
                if (pOnActionFinished != null)
                {
                    pOnActionFinished();
                }
            }
        }

        /// <summary>
        /// Starts one unawaited connection attempt per port (445 plus extras from settings) and
        /// returns before any attempt finishes; pFoundPort is called once for each port that
        /// accepts, possibly concurrently and in any order, and never if none do.
        /// </summary>
        private void GetAvailableTCPPort(IPAddress pIP, Action<int> pFoundPort)
        {
            List<int> vPortList = new List<int>() { 445 };
            if (Settings.PortExtraScanningClientTCP445 != null)
            {
                vPortList.AddRange(Settings.PortExtraScanningClientTCP445);
            }
            foreach (int iPort in vPortList)
            {
                Task.Run(async () =>
               {
                   try
                   {
                       using (TcpClient vTcpClient = new TcpClient())
                       {
                            // No Timeout here. So may take a few seconds ?
                            await vTcpClient.ConnectAsync(pIP, iPort);
                           // Only a connected socket reports its port; refusals and other errors
                           // fall into the empty catch and are ignored.
                           if (vTcpClient.Connected && pFoundPort != null)
                           {
                               pFoundPort(iPort);
                           }
                       }
                   }
                   catch (Exception)
                   {
                   }
               });
            }
        }
    }
}
