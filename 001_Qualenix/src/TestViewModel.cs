/*
 * Runs an SMB file server and its NetBIOS name server from a Xamarin.Forms view model on Android,
 * and drives the home screen commands. StartServer stops any previous instance, registers network
 * and screen receivers, builds authentication and shares, and starts the SMB listener. For an IPv4
 * address it also starts the name server, redirects privileged ports through root NAT rules, takes
 * CPU, Wi-Fi and multicast locks, and arms an auto-stop timer; StopServer undoes these steps. The
 * connectivity poll and broadcast receivers call UpdateNetworkUI, which stops the server when no
 * preferred IP is found and restarts it with the saved arguments when one returns. Session
 * callbacks pause or rearm the auto-stop timer, and MessagingCenter messages from other view
 * models push share, user and setting changes into the running server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Net;
using SMBLib;
using SMBLib.Client;
using Android.Content;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Qualenix.Services;
using Qualenix.Models;
using Qualenix.Strings;
using SMBLib.Server;
using System.Threading;
using LibUtils;
using Qualenix.Utils;
using LibUtils.Threading;
using System.Collections.Concurrent;
using SMBLib.Authentication.NTLM;
using SMBLib.Authentication.GSSAPI;

namespace Qualenix
{
    public class TestViewModel : BaseViewModel
	{
		public const string SettingsFileName = "Settings.xml";

		#region Start Server
		private SMBServer m_server;
		private NameServer m_nameServer;
		private LogWriter m_logWriter;
		private Page mPage;
		private IList<PortReRouting> mPrivilegedPortsRouting;
		private MyBroadcastReceiver mMyBroadcastReceiver;
		private MyScreenOnOffReceiver mMyScreenOnOffReceiver;
		/// <summary>
		/// Polls every 30 seconds alongside the connectivity broadcast; bIsWLANConnected holds the
		/// last seen state, so only a change triggers UpdateNetworkUI.
		/// </summary>
		private System.Threading.Timer _TimerCheckConnectivity = null;
		private bool bIsWLANConnected = false;
		/// <summary>
		/// Set when the network-loss path stops the server, and a returning IP restarts the server
		/// only while it is true, so a server stopped through StopServer while it is false is not
		/// restarted by a network change.
		/// </summary>
		private bool mIsServerStoppedBecauseWifiOff = false;
        /// <summary>
        /// Updated by the screen receiver; while the app runs as a service, the auto-stop timer
        /// skips its tick as long as the screen is on.
        /// </summary>
        private bool mbIsScreenOn = true;
		/// <summary>
		/// Start parameters; StartServer keeps the instance in mOldSMBServerArgs so a network
		/// restart can reuse it with only ServerAddress replaced.
		/// </summary>
		public class SMBServerArgs
		{
            public string ServerAddress { get; set; }
			public string NetBiosName { get; set; }
            public string WorkgroupName { get; set; }
            public SMBLib.SMBTransportType SMBTransportType { get; set; }
			public bool IsIntegratedWindowsAuthentication { get; set; }
            public bool IsSMB1Support { get; set; }
            public bool IsSMB2Support { get; set; }
		}
		/// <summary>
		/// Caller's session callback from the last StartServer; dlgOnSessionChanged forwards every
		/// session event to it after updating the auto-stop timer, and network restarts pass it
		/// again.
		/// </summary>
		private SMBServer.UserSessionDelegate mOnSessionChanged;
		private SMBServerArgs mOldSMBServerArgs;
		/// <summary>
		/// Created only on the IPv4 start path, paused while any session exists and disposed by
		/// StopServer.
		/// </summary>
		private System.Threading.Timer _TimerAutoDisconnect = null;
		/// <summary>
		/// Calls UnDetectNetworkChange first so repeated starts do not register the same receivers
		/// twice. Receivers go on the service when the app runs as a service, otherwise on the app
		/// context, and UnDetectNetworkChange picks the context by the same setting. Failures are
		/// logged, not thrown, so StartServer carries on without network detection.
		/// </summary>
		private void DetectNetworkChange()
        {
            MyDebug.WriteLine("<TestViewModel:DetectNetworkChange>");

			try
			{
				// On coupé et on rallume le wifi ou on est passé dans une autre zone;
				// alors il faut tout réinitialiser ...
				UnDetectNetworkChange();

                if (_TimerCheckConnectivity != null)
                    _TimerCheckConnectivity.Dispose();

				// A first due time of zero runs a check at once, then every 30 seconds. Example:
				// bIsWLANConnected is false and GetPreferredIP now returns an address, so the flag
				// becomes true and UpdateNetworkUI runs; a later tick with the same result does
				// nothing.
				_TimerCheckConnectivity = new System.Threading.Timer((object state) =>
				{
					MyDebug.WriteLine("<TestViewModel:CheckConnectivity>");

					IPAndMac vIP = NetworkInterfaceHelper.GetPreferredIP();

					if (bIsWLANConnected != (vIP != null))
					{
						MyDebug.WriteLine("<TestViewModel:CheckConnectivity>Conectivity changed");
						bIsWLANConnected = vIP != null;
						UpdateNetworkUI(null, null);
					}

					MyDebug.WriteLine("</TestViewModel:CheckConnectivity>");
				}, 0, TimeSpan.FromMilliseconds(0), TimeSpan.FromSeconds(30));

				mMyBroadcastReceiver = new MyBroadcastReceiver();
				mMyBroadcastReceiver.NetworkStatusChanged += UpdateNetworkUI;

				mMyScreenOnOffReceiver = new MyScreenOnOffReceiver();
				mMyScreenOnOffReceiver.ScreenStatusChanged += OnScreenStatusChanged;

				if (Settings.IsStartAsService)
				{
					SMBAppService.Current.RegisterReceiver(mMyBroadcastReceiver, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));
					
					// One receiver instance is registered for both screen actions; its OnReceive
					// tells them apart.
					SMBAppService.Current.RegisterReceiver(mMyScreenOnOffReceiver, new IntentFilter("android.intent.action.SCREEN_ON"));
					SMBAppService.Current.RegisterReceiver(mMyScreenOnOffReceiver, new IntentFilter("android.intent.action.SCREEN_OFF"));
				}
				else
				{
					App.AndroidContext.RegisterReceiver(mMyBroadcastReceiver, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));
					
					App.AndroidContext.RegisterReceiver(mMyScreenOnOffReceiver, new IntentFilter("android.intent.action.SCREEN_ON"));
					App.AndroidContext.RegisterReceiver(mMyScreenOnOffReceiver, new IntentFilter("android.intent.action.SCREEN_OFF"));
				}
			}
			catch (Exception ex)
			{
				MyDebug.WriteLine("ECf-vdf5dX:{0}", ex);
			}
			
			MyDebug.WriteLine("</TestViewModel:DetectNetworkChange>");
		}

		/// <summary>
		/// Disposes the poll timer and unregisters both receivers. Each unregister has its own try,
		/// so a failure there still lets the handlers be detached and the receivers disposed. With
		/// nothing registered it only logs.
		/// </summary>
		private void UnDetectNetworkChange()
		{
			MyDebug.WriteLine("<TestViewModel:UnDetectNetworkChange>");

			try
			{
				if (_TimerCheckConnectivity != null)
				{
					_TimerCheckConnectivity.Dispose();
					_TimerCheckConnectivity = null;
				}

				if (mMyBroadcastReceiver != null)
				{
					try
					{
						if (Settings.IsStartAsService)
							SMBAppService.Current.UnregisterReceiver(mMyBroadcastReceiver);
						else
							App.AndroidContext.UnregisterReceiver(mMyBroadcastReceiver);
					}
					catch (Exception ex)
					{
						MyDebug.WriteLine("EX-vdf4vdfv4df:{0}", ex);
					}

					mMyBroadcastReceiver.NetworkStatusChanged -= UpdateNetworkUI;
					mMyBroadcastReceiver.Dispose();
					mMyBroadcastReceiver = null;

				}

				if (mMyScreenOnOffReceiver != null)
				{
					try
					{
						if (Settings.IsStartAsService)
							SMBAppService.Current.UnregisterReceiver(mMyScreenOnOffReceiver);
						else
							App.AndroidContext.UnregisterReceiver(mMyScreenOnOffReceiver);
					}
					catch (Exception ex)
					{
						MyDebug.WriteLine("EX-vd74vdXv4df:{0}", ex);
					}

					mMyScreenOnOffReceiver.ScreenStatusChanged -= OnScreenStatusChanged;
					mMyScreenOnOffReceiver.Dispose();
					mMyScreenOnOffReceiver = null;
				}
			}
			catch (Exception ex)
			{
				MyDebug.WriteLine("ECf-vdf5d:{0}", ex);
			}

			MyDebug.WriteLine("</TestViewModel:UnDetectNetworkChange>");
		}

		public void OnScreenStatusChanged(object e, bool bIsScreenOn)
		{
			mbIsScreenOn = bIsScreenOn;
		}

		/// <summary>
		/// Acts only once m_nameServer exists, that is after a start reached the IPv4 path. Three
		/// facts decide: whether a preferred IP exists, whether the server is started, and whether
		/// it was stopped for network loss. Example: IP null, server started, flag false means
		/// stop; IP present, server stopped, flag true means restart; any other mix logs no change.
		/// </summary>
		public void UpdateNetworkUI(object sender, object param)
		{
            MyDebug.WriteLine("<MyBroadcastReceiver:UpdateNetworkUI>");

			if (m_nameServer != null)
			{
                IPAndMac vPreferredIP = NetworkInterfaceHelper.GetPreferredIP();
				bIsWLANConnected = vPreferredIP != null;

				if (m_server != null)
				{
					// le réseau est down
					if (vPreferredIP == null && m_server.IsStarted && !mIsServerStoppedBecauseWifiOff)
					{
						MyDebug.WriteLine("<MyBroadcastReceiver:UpdateNetworkUI>Stop server");

						// The flag is set before the background task, so a second event arriving
						// during the stop does not start another stop.
						mIsServerStoppedBecauseWifiOff = true;

						// Stopping through CurrentSMBPage first lets the page update its own
						// state; if no page is set or its call throws, the view model stops the
						// server directly.
						Task.Run(async () =>
						{
							bool bIsStoppedViaSMBPage = false;
							try
							{
								if (CurrentSMBPage != null)
								{
									await CurrentSMBPage.StopServer();
									bIsStoppedViaSMBPage = true;
								}
							}
							catch (Exception)
							{
							}

							if (!bIsStoppedViaSMBPage)
								await StopServer();

							MyDebug.WriteLine("<MyBroadcastReceiver:UpdateNetworkUI>Server is stopped");
						});
					}
					// on repasse dans un réseau supporté
					else if (vPreferredIP != null && !m_server.IsStarted && mIsServerStoppedBecauseWifiOff)
					{
						MyDebug.WriteLine("<MyBroadcastReceiver:UpdateNetworkUI>Start server");

						mIsServerStoppedBecauseWifiOff = false;

						Task.Run(async () =>
						{
							bool bIsStartedViaSMBPage = false;
							try
							{
								if (CurrentSMBPage != null)
								{
									await CurrentSMBPage.StartServer();
									bIsStartedViaSMBPage = true;
								}
							}
							catch (Exception)
							{
							}

							if (!bIsStartedViaSMBPage)
							{
								if (mOldSMBServerArgs != null)
								{
									// The saved arguments are reused with the new address, since
									// the IP may differ after reconnecting. Without saved
									// arguments, a set is built from Settings with direct TCP
									// transport and no integrated Windows authentication.
									mOldSMBServerArgs.ServerAddress = vPreferredIP.IPAddressV4.ToString();
									await StartServer(mOldSMBServerArgs, mOnSessionChanged);
								}
								else
								{
									var vArgs = new SMBServerArgs
									{
                                        ServerAddress = vPreferredIP.IPAddressV4.ToString(),
										NetBiosName = Settings.DeviceName,
										WorkgroupName = Settings.WorkgroupName,
										SMBTransportType = SMBTransportType.DirectTCPTransport,
										IsIntegratedWindowsAuthentication = false,
										IsSMB1Support = Settings.IsSMB1Allowed,
										IsSMB2Support = Settings.IsSMB2Allowed
									};

									await StartServer(vArgs, mOnSessionChanged);
								}
							}

							MyDebug.WriteLine("<MyBroadcastReceiver:UpdateNetworkUI>Server is started");
						});
					}
					else
					{
						MyDebug.WriteLine("<MyBroadcastReceiver:UpdateNetworkUI>No change");
					}
				}
			}

			MyDebug.WriteLine("</MyBroadcastReceiver:UpdateNetworkUI>");
		}

		/// <summary>
		/// Static so the network and timer callbacks can route start and stop through whichever SMB
		/// page is current; null makes them fall back to this view model.
		/// </summary>
		public static SMBPage CurrentSMBPage { get; set; }
		/// <summary>
		/// Order matters: the previous server is stopped first, as a programmatic stop so no
		/// 'Server Stopped' event is sent, receivers are re-registered, and then the new server is
		/// built. Errors from share loading, socket binding or port routing are logged and rethrown
		/// to the caller.
		/// </summary>
		public async Task StartServer(SMBServerArgs e, SMBServer.UserSessionDelegate OnSessionChanged)
		{
            MyDebug.WriteLine("<TestViewModel:StartServer>");

			try
			{
				await StopServer(true);
			}
			catch (Exception)
			{
				// on s'en moque que le stop échoue ou pas ....
			}

			DetectNetworkChange();

			// permet d'accéder aux fichiers Android/Data/... on s'assure que c'est positionné
			await App.AllowPermissionsForInternalStorage();
			
			// Saved before any step that can throw, so a network restart can reuse these arguments
			// even if this start fails.
			mOldSMBServerArgs = e;
			mIsServerStoppedBecauseWifiOff = false;
			
			string sMachineName = e.NetBiosName;

			NTLMAuthenticationProviderBase authenticationMechanism = new IndependentNTLMAuthenticationProvider(sMachineName, Models.UserCollection.GetUserPassword, Models.UserCollection.AllowGuestUser);
			
			SMBShareCollection shares;
			try
			{
				shares = await GetShareSettings();
			}
			catch (Exception)
			{
				throw;
			}

			GSSProvider authenticationProvider = new GSSProvider(authenticationMechanism);

            // old connections
            mListAcceptDropConnections.Clear();
            // The accept/drop cache and the per-connection session maps are emptied before the new
            // server exists, so answers and session counts from an earlier run do not carry over.
            mListConnectionUserSessionSMB1.Clear();
            mListConnectionUserSessionSMB2.Clear();

            // Create the server instance
            SMBServer localServer = m_server = new SMBServer(this.GetType().GetTypeInfo().Assembly, sMachineName, shares, authenticationProvider, OnConnectionReceived);
            localServer.IsLairt = Settings.IsLairt;

			mOnSessionChanged = OnSessionChanged;
			// The server reports sessions to dlgOnSessionChanged, which updates the auto-stop
			// timer before calling the caller's delegate.
			localServer.OnSessionChanged = dlgOnSessionChanged;
			
			m_logWriter = new LogWriter();
			localServer.LogEntryAdded += m_logWriter.OnLogEntryAdded;

			try
			{
				IPAddress serverIpAddress = IPAddress.Parse(e.ServerAddress);

				// Example: with no redirect setting the port is 445; since
				// IsCantUsePrivilegedPorts returns true and 445 < 1024, it becomes 0, and Start
				// returns the port actually bound, say 40123. A setting of 8445 stays as given and
				// needs no routing.
				int nTcpPort = Settings.PortRedirectTCP445 ?? 445;
				if (IsCantUsePrivilegedPorts && nTcpPort < 1024)
					nTcpPort = 0;

				// The server listens on all interfaces; ServerAddress is used only for the address
				// family check, the subnet mask and the name server.
				int nTcpRandomPort = localServer.Start(IPAddress.Any, e.SMBTransportType, e.IsSMB1Support, e.IsSMB2Support, nTcpPort);
				
				// For an IPv6 address only the SMB listener runs: no name server, port routing,
				// locks, announcement, screen keep-on or auto-stop timer is set up.
				if (serverIpAddress.AddressFamily == AddressFamily.InterNetwork)
				{
					IPAddress subnetMask = NetworkInterfaceHelper.GetSubnetMask(serverIpAddress);

					m_nameServer = new NameServer(this.GetType().GetTypeInfo().Assembly, serverIpAddress, subnetMask);

					Guid localGuid = Guid.NewGuid();

					int udpNBNSPort = Settings.PortRedirectUDP137 ?? 137;
					if (IsCantUsePrivilegedPorts && udpNBNSPort < 1024)
						udpNBNSPort = 0;

					int udpWBPPort = Settings.PortRedirectUDP138 ?? 138;
					if (IsCantUsePrivilegedPorts && udpWBPPort < 1024)
						udpWBPPort = 0;

					// The previous run's guid is passed to the name server along with a fresh one,
					// and the fresh one is then saved as the previous guid for the next start.
					NameServer.NetBiosPorts netBiosPorts = m_nameServer.Start(sMachineName, e.WorkgroupName, localGuid, Settings.PreviousDeviceGuid, udpNBNSPort, udpWBPPort);
					
					// save a new guid for the next usage
					Settings.PreviousDeviceGuid = localGuid;

					// specific for 5.1+ usage .....
					if (IsCantUsePrivilegedPorts)
					{
						// Each default port that was replaced by 0 gets a NAT rule from the
						// privileged port to the port actually bound, for example 137 to the name
						// service port the name server reports. If routing fails, the server is
						// stopped and the root helper's error text is thrown.
						mPrivilegedPortsRouting = new List<PortReRouting>();

						if (nTcpPort == 0)
						{
							mPrivilegedPortsRouting.Add(new PortReRouting
							{ 
								PrivilegedPort = (ushort)(Settings.PortRedirectTCP445 ?? 445),
								DstPort = (ushort)nTcpRandomPort,
								IsTcp = true
							});
						}

						if (udpNBNSPort == 0)
						{
							mPrivilegedPortsRouting.Add(new PortReRouting
							{
								PrivilegedPort = (ushort)(Settings.PortRedirectUDP137 ?? 137),
								DstPort = (ushort)netBiosPorts.NetBiosNameServicePort,
								IsTcp = false
							});
						}

						if (udpWBPPort == 0)
						{
							mPrivilegedPortsRouting.Add(new PortReRouting
							{
								PrivilegedPort = (ushort)(Settings.PortRedirectUDP138 ?? 138),
								DstPort = (ushort)netBiosPorts.NetBiosWindowsBrowserProtocolPort,
								IsTcp = false
							});
						}

						if (mPrivilegedPortsRouting.Count > 0)
						{
							string sError = null;
							if (!AndroidRootAccess.Current.RouteNATPorts(mPrivilegedPortsRouting, out sError))
							{
								await StopServer();
								throw new Exception(sError);
							}
						}
					}

					// lock les connections wifi cpu etc...
					StartLockCPUAndWifi();

					await m_nameServer.AnnounceHost(true);
					
					// Screen keep-on is set only in foreground mode and must run on the UI thread;
					// StopServer clears it the same way.
					if (!Settings.IsStartAsService)
					{
						// Bloque le screen durant exécution
						Device.BeginInvokeOnMainThread(() => { KeepScreenOn.SetKeepScreenOn(true); });
					}

					// Fires first after AutoStopServerTimeout ms, then repeatedly at that
					// interval; dlgOnSessionChanged pauses it while any session is open and rearms
					// the full interval when the last one closes. A tick stops the server through
					// the current page if possible, otherwise directly, then sends 'UpdateUI'.
					_TimerAutoDisconnect = new System.Threading.Timer(async (object objState) =>
					{
						MyDebug.WriteLine("<_TimerAutoDisconnect:Tick>");

						if (Settings.IsStartAsService && mbIsScreenOn)
							return; // on tue pas le server si l'appli foreground est affichée

						// volontaire pour les bugs en cas de clic hasardeux sur l'IHM
						bool bIsCallOk = false;
						try
						{
							if (CurrentSMBPage != null)
							{
								await CurrentSMBPage.StopServer();
								bIsCallOk = true;
							}
						}
						catch (Exception)
						{
						}

						if (!bIsCallOk)
						{
							await StopServer();
						}
						
						MessagingCenter.Send(this, "UpdateUI");
						
						MyDebug.WriteLine("</_TimerAutoDisconnect:Tick>");
					}, null, TimeSpan.FromMilliseconds(Settings.AutoStopServerTimeout), TimeSpan.FromMilliseconds(Settings.AutoStopServerTimeout));

					Analytics.SendEvent("SMB", "Server Started");
				}
			}
			catch (Exception ex)
			{
				MyDebug.WriteLine("EX-vfdvgfd4:{0}", ex);

				// Socket errors, such as a port already in use, are rethrown without analytics;
				// other errors are reported before rethrowing.
				if (!(ex is SocketException))
				{
					Analytics.SendEvent("SMB", "Server Error", ex.Message);
					Analytics.SendException(ex, false);
				}

				throw;
			}
			
			MyDebug.WriteLine("</TestViewModel:StartServer>");
		}

		/// <summary>
		/// Each event replaces the session list stored for its connection identifier, then the
		/// total across both SMB versions drives the timer. Example: SMB1 connection A with 1
		/// session and SMB2 connection B with 0 give a total of 1, so the timer pauses; when A
		/// reports 0 the total is 0 and the timer restarts from a full timeout. While the timer is
		/// null nothing is tracked, but the caller's delegate is still called.
		/// </summary>
		private void dlgOnSessionChanged(SMBServer.UserSessionModifiedArgs e)
		{
			try
			{
				if (_TimerAutoDisconnect != null)
				{
					if (e != null)
					{
						if (e.ConnectionSMB1 != null)
							mListConnectionUserSessionSMB1[e.ConnectionSMB1.ConnectionIdentifier] = e.ConnectionSMB1.AllSessions;

						if (e.ConnectionSMB2 != null)
							mListConnectionUserSessionSMB2[e.ConnectionSMB2.ConnectionIdentifier] = e.ConnectionSMB2.AllSessions;
					}

					// recalcul le nb de session
					List<SMBServer.UserSession> vAllSessions = new List<SMBServer.UserSession>();
					foreach (var vKey in mListConnectionUserSessionSMB1)
					    vAllSessions.AddRange(vKey.Value);
					foreach (var vKey in mListConnectionUserSessionSMB2)
						vAllSessions.AddRange(vKey.Value);

					if (vAllSessions.Count() == 0)
						_TimerAutoDisconnect.Change(TimeSpan.FromMilliseconds(Settings.AutoStopServerTimeout), TimeSpan.FromMilliseconds(Settings.AutoStopServerTimeout));
					else
						_TimerAutoDisconnect.Change(-1, -1);
				}
			}
			catch (Exception ex)
			{
				MyDebug.WriteLine("EX-vdf4vdf5:{0}", ex);
			}

			if (mOnSessionChanged != null)
			{
				mOnSessionChanged(e);
			}
		}

		private String GetPackageName()
		{
			return null;
		}
        #endregion

        #region Stop Server
        // doit on séparer SMB1 et SMB2 car n'ont pas la même utilisation des licences !? je laisse la question ouverte ... on compte tout comme un client
        private Dictionary<string, IList<SMBServer.UserSession>> mListConnectionUserSessionSMB1 = new Dictionary<string, IList<SMBServer.UserSession>>();
		/// <summary>
		/// Keyed by connection identifier; an entry is overwritten by each event and removed only
		/// by the clear in StartServer, so a closed connection keeps whatever list it last
		/// reported.
		/// </summary>
		private Dictionary<string, IList<SMBServer.UserSession>> mListConnectionUserSessionSMB2 = new Dictionary<string, IList<SMBServer.UserSession>>();

		/// <summary>
		/// Cached accept/drop answers per client address; a bag allows concurrent adds but no
		/// removal, so answers last until StartServer or DropAllConnections clears it.
		/// </summary>
		private ConcurrentBag<KeyValuePair<String, bool>> mListAcceptDropConnections = new ConcurrentBag<KeyValuePair<String, bool>>(); // ip=>boolAccept

		/// <summary>
		/// Serialises the prompt section, so each waiting connection rechecks the cache after the
		/// previous one finishes.
		/// </summary>
		private AsyncLock mConnectionsLock = new AsyncLock();
		/// <summary>
		/// Returns a task the server awaits: true accepts the connection, false refuses it. Outside
		/// StrictGuest every connection is accepted. In StrictGuest a cached answer for the address
		/// is reused; otherwise the user is asked on the UI thread, by a dialog or, in service
		/// mode, through SMBAppService.BuildAcceptDropConnectionAction, which is handed the
		/// completion source.
		/// </summary>
		private Task<bool> OnConnectionReceived(IPEndPoint pEndPoint)
		{
			var tcs = new TaskCompletionSource<Boolean>();

			if (Settings.AuthenticationType == AuthenticationType.StrictGuest)
			{
				string vIPString = Extends.ToStringIP(pEndPoint.Address);
				if (vIPString == "127.0.0.1")
						vIPString = vIPString + ":" + pEndPoint.Port;

				var vResult = mListAcceptDropConnections.FirstOrDefault(a => a.Key == vIPString);
				// A missing match yields the default pair, with a null key and a false value, and
				// equality with it is taken as no cached answer.
				if (vResult.Equals(default(KeyValuePair<string, bool>)))
				{
					Device.BeginInvokeOnMainThread(async () =>
					{
						using (var releaser = await mConnectionsLock.LockAsync())
						{
							// Rechecked under the lock because another connection may have stored
							// an answer while this one waited.
							vResult = mListAcceptDropConnections.FirstOrDefault(a => a.Key == vIPString);
							if (vResult.Equals(default(KeyValuePair<string, bool>)))
							{
								if (Settings.IsStartAsService)
								{
									if (SMBAppService.IsStarted)
									{
										// on envoi la notif à qui de droit
										SMBAppService.Current.BuildAcceptDropConnectionAction(vIPString, tcs);

										// The service answer is cached only when the task
										// completes normally; a faulted or cancelled task stores
										// nothing.
										tcs.Task.ContinueWith((a) =>
										{
											if (a.IsCompleted && !a.IsCanceled && !a.IsFaulted)
											{
												bool bResult = a.Result;
												// on stocke le résultat
												mListAcceptDropConnections.Add(new KeyValuePair<string, bool>(vIPString, bResult));
											}
										});
									}
									else
									{
										// Service mode without a running service refuses the
										// connection and caches nothing, so the next attempt asks
										// again.
										tcs.TrySetResult(false);
									}
								}
								else
								{
									// on a activité et l'appli est lancée.....
									bool bResult = await mPage.DisplayAlert(LocalizedStrings.Instance["INCOMING_CONNECTION"], string.Format(LocalizedStrings.Instance["DO_YOU_ACCEPT_CONNECTION"], vIPString), LocalizedStrings.Instance["ACCEPT"], LocalizedStrings.Instance["FORBID"]);
									// on stocke le résultat
									mListAcceptDropConnections.Add(new KeyValuePair<string, bool>(vIPString, bResult));

									// The answer is cached inside the lock before the task
									// completes, so a connection waiting on the lock finds it on
									// its recheck.
									tcs.TrySetResult(bResult);

								}
							}
							else
							{
								tcs.TrySetResult(vResult.Value);
							}
						}
					});
				}
				else
				{
					tcs.TrySetResult(vResult.Value);
				}
			}
			else
			{
				// end by default
				tcs.TrySetResult(true);
			}
			
			return tcs.Task;
		}

		/// <summary>
		/// The public overload counts as a user stop and sends the 'Server Stopped' event;
		/// StartServer uses the programmatic overload to skip it.
		/// </summary>
		public Task StopServer()
		{
			return StopServer(false);
		}
        
		/// <summary>
		/// Teardown runs in this order: screen keep-on cleared on the UI thread, the timer disposed
		/// so no tick fires during the stop, the SMB server stopped and its log closed, the name
		/// server stopped and the stored previous guid cleared, NAT rules removed, then locks
		/// released. m_server and m_nameServer keep their references, so the old server's IsStarted
		/// still guides UpdateNetworkUI.
		/// </summary>
		private async Task StopServer(bool bIsProgrammatically)
		{
			if (!bIsProgrammatically)
				Analytics.SendEvent("SMB", "Server Stopped");
			
			Device.BeginInvokeOnMainThread(() =>
			{
				// Debloque le screen durant exécution
				KeepScreenOn.SetKeepScreenOn(false);
			});

			if (_TimerAutoDisconnect != null)
			{
				_TimerAutoDisconnect.Dispose();
				_TimerAutoDisconnect = null;
			}

			if (m_server != null)
			{
				await m_server.Stop();
			}

			if (m_logWriter != null)
				m_logWriter.CloseLogFile();

			if (m_nameServer != null)
			{
				await m_nameServer.Stop();

				// on annule le guid ...
				Settings.PreviousDeviceGuid = Guid.Empty;
			}

            // la partie reroutage Android des ports
            if (IsCantUsePrivilegedPorts && mPrivilegedPortsRouting != null && mPrivilegedPortsRouting.Count > 0)
            {
                // NAT rules are removed only if the last IPv4 start recorded at least one routed
                // port.
                AndroidRootAccess.Current.UnRouteNATPorts();
            }

            StopLockCPUAndWifi();
		}

		/// <summary>
		/// Does nothing before any server has been created; otherwise the server drops the given
		/// session.
		/// </summary>
		public async Task DisconnectSession(SMBServer.UserSession pSession)
		{
			if (m_server != null)
			{
				await m_server.DropSession(pSession);
			}
		}
        

        #endregion

        #region Data
        /// <summary>
        /// Builds a fresh collection from the sharing store on each call; used at start and on
        /// 'UpdateSharings' to replace the running server's shares.
        /// </summary>
        private async Task<SMBShareCollection> GetShareSettings()
        {
            SMBShareCollection shares = new SMBShareCollection();
            shares.AddRange(await Qualenix.SharingDataStore.GetShares(false));

            return shares;
        }

        /// <summary>
        /// In UsersWithRights mode reads are granted and writes refused, and a combined read-write
        /// request is refused because both rights are required; in any other mode every access is
        /// allowed.
        /// </summary>
        public void OnAccessRequestedReadOnly(object sender, AccessRequestArgs args)
        {
            if (Settings.AuthenticationType == AuthenticationType.UsersWithRights)
            {
                bool canRead = true;
                bool canWrite = false;                

                if (args.RequestedAccess == System.IO.FileAccess.Read)
                {
                    args.Allow = canRead;
                }
                else if (args.RequestedAccess == System.IO.FileAccess.Write)
                {
                    args.Allow = canWrite;
                }
                else
                {
                    args.Allow = canRead && canWrite;
                }
            }
            else
            {
                args.Allow = true;
            }
        }

        /// <summary>
        /// Same decision table as the read-only handler but with write allowed, so Read, Write and
        /// ReadWrite requests are all granted.
        /// </summary>
        public void OnAccessRequestedReadWrite(object sender, AccessRequestArgs args)
        {
            if (Settings.AuthenticationType == AuthenticationType.UsersWithRights)
            {
                bool canRead = true;
                bool canWrite = true;

                if (args.RequestedAccess == System.IO.FileAccess.Read)
                {
                    args.Allow = canRead;
                }
                else if (args.RequestedAccess == System.IO.FileAccess.Write)
                {
                    args.Allow = canWrite;
                }
                else
                {
                    args.Allow = canRead && canWrite;
                }
            }
            else
            {
                args.Allow = true;
            }
        }
        #endregion

        #region Lock CPU & Wifi
        /// <summary>
        /// Each lock object is created once and reused across starts.
        /// </summary>
        private Android.OS.PowerManager.WakeLock m_wakeLock;
		private WifiManager.WifiLock mWifiLock;
        private WifiManager.MulticastLock mMulticastLock;
        /// <summary>
        /// A partial wake lock keeps the CPU running with the screen off, the high-performance
        /// Wi-Fi lock keeps the radio active, and the multicast lock lets broadcast and multicast
        /// packets reach the app. Each lock is acquired only when not already held, so repeated
        /// starts leave a single acquisition that one Release undoes.
        /// </summary>
        private void StartLockCPUAndWifi()
		{
			var vContext = App.AndroidContext; // bienm dommage que le getcontext de l'objet ne soit pas statique ... c'est le même partout ...

			// bloque le suspend
			if (m_wakeLock == null)
			{
				PowerManager pm = (PowerManager)vContext.GetSystemService(Context.PowerService);
				m_wakeLock = pm.NewWakeLock(WakeLockFlags.Partial, "MyWakeLock");
			}
			if (!m_wakeLock.IsHeld)
				m_wakeLock.Acquire();

			// bloque le Wifi
			if (mWifiLock == null)
			{
				WifiManager wifiManager = (WifiManager)vContext.GetSystemService(Context.WifiService);
				mWifiLock = wifiManager.CreateWifiLock(Android.Net.WifiMode.FullHighPerf, "MyWifiLock");
			}
			if (!mWifiLock.IsHeld)
				mWifiLock.Acquire();


			// The WifiManager.MulticastLock class provides the ability to lock (or unlock) the delivery of Wifi Multicast packets. 
			// Normally, the device will filter out packets that are not directly addressed to it, 
			// and will not wake the CPU for all broadcast and multicast packets, as this can consume a lot of power. 
			// If you need to receive Multicast packets, you can use this to disable Multicast filtering, and hold a Multicast lock. 
			// The Wifi system supports a total of 4 simultaneous, outstanding locks of any type. Only hold a lock as long as you need to.
			if (mMulticastLock == null)
			{
				WifiManager wifiManager = (WifiManager)vContext.GetSystemService(Context.WifiService);
				mMulticastLock = wifiManager.CreateMulticastLock("MyMulticastLock");
			}
			if (!mMulticastLock.IsHeld)
				mMulticastLock.Acquire();
		}

		/// <summary>
		/// Releases in reverse order of acquisition, each lock only if it was created and is held,
		/// so it does nothing when StartLockCPUAndWifi never ran.
		/// </summary>
		private void StopLockCPUAndWifi()
		{
			// il faut libérer les verouillages ....
			if (mMulticastLock != null && mMulticastLock.IsHeld)
				mMulticastLock.Release();
			if (mWifiLock != null && mWifiLock.IsHeld)
				mWifiLock.Release();
			if (m_wakeLock != null && m_wakeLock.IsHeld)
				m_wakeLock.Release();
		}
        #endregion

        /// <summary>
        /// Always true here, so every default port below 1024 is replaced by an OS-assigned port
        /// that is reached through NAT routing.
        /// </summary>
        public bool IsCantUsePrivilegedPorts
        {
			get
			{
				return true;
			}
        }

        public ObservableCollection<HomeItem> Items { get; set; }
        public Command LoadItemsCommand { get; set; }
        public Command DisplayConnectionTutorialCommand { get; set; }
        public Command DisplayUsersCommand { get; set; }
        public Command DisplaySharingCommand { get; set; }
        public Command DisplaySettingsCommand { get; set; }
		public Command RatingCommand { get; set; }
		public Command NewVersionCommand { get; set; }
				
		public TestViewModel() : this(null)
		{
			
		}
		
		/// <summary>
		/// The page hosts every dialog and navigation push made by the commands and by the
		/// StrictGuest prompt.
		/// </summary>
		public TestViewModel(Page pPage)
		{
			mPage = pPage;
			Items = new ObservableCollection<HomeItem>();
			
			// Handle when your app exits
			HandleExitApp();

			LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

			// The dialog runs on the UI thread; accepting marks the app as rated, calls
			// App.RateApp and logs analytics, while cancelling only logs.
			RatingCommand = new Command(async () => {
				await Task.Run(() =>
				{
					Device.BeginInvokeOnMainThread(async () =>
					{
						if (await mPage.DisplayAlert(LocalizedStrings.Instance["RATE_APP"], LocalizedStrings.Instance["RATE_APP_DESCRIPTION"], LocalizedStrings.Instance["OK"], LocalizedStrings.Instance["CANCEL"]))
						{
							Settings.IsAlreadyRatedApp = true;
							App.RateApp();

							Analytics.SendScreenView("Rating Ok");
							Analytics.SendEvent("RATINGS", "Rate Popup Ok", "Application");
						}
						else
						{
							Analytics.SendScreenView("Rating Cancelled");
							Analytics.SendEvent("RATINGS", "Rate Popup Cancelled", "Application");
						}
					});
				});
			});
			
			// Shows the new-version dialog once per version. The stored version is updated before
			// the dialog appears, so the dialog is not shown again even if it is dismissed.
			// Example: a stored value that differs from App.VersionName() is overwritten and the
			// dialog shows; the next call finds the two equal and shows nothing.
			NewVersionCommand = new Command(async () => {
				await Task.Run(() =>
				{
					var vCurrentVersion = App.VersionName();
					if (vCurrentVersion != Settings.LastVersionInstalled)
					{
						Settings.LastVersionInstalled = vCurrentVersion;
						
						Device.BeginInvokeOnMainThread(async () =>
						{
							if (await mPage.DisplayAlert(LocalizedStrings.Instance["NEW_VERSION"], String.Format(LocalizedStrings.Instance["NEW_VERSION_DESCRIPTION"], vCurrentVersion), LocalizedStrings.Instance["OK"], LocalizedStrings.Instance["CANCEL"]))
							{
								await mPage.Navigation.PushAsync(new WebviewPage("CHANGELOG", "https://changelog.example/qualenix/changelog.html"));
							}
						});
					}
				});
			});
			
			DisplayUsersCommand = new Command(async () => await mPage.Navigation.PushAsync(new UsersPage()));
            DisplaySharingCommand = new Command(async () => await mPage.Navigation.PushAsync(new SharingPage()));
            DisplayConnectionTutorialCommand = new Command(async () => await mPage.Navigation.PushAsync(new PreparePage()));

            DisplaySettingsCommand = new Command(async () => {
                SettingsPage oPage = new SettingsPage();
                // The title comes from a binding to the localized SETTINGS entry rather than from
                // fixed text.
                oPage.SetBinding(Page.TitleProperty, new Binding("STRINGS[SETTINGS].Value", source: LocalizedStrings.Instance));
                
                await mPage.Navigation.PushAsync(oPage);
            });
			
			// The same 'UpdateLAIRT' handling is registered for two sender types: it sets IsLairt
			// on the server if one exists and on SMBClient, then republishes the value as
			// 'UpdateLAIRTGrid'.
			MessagingCenter.Subscribe<PurchaseAdsViewModel, bool>(this, "UpdateLAIRT", (obj, bIsLairt) =>
			{
				if (m_server != null)
					m_server.IsLairt = bIsLairt;

                SMBClient.IsLairt = bIsLairt;

                MessagingCenter.Send(this, "UpdateLAIRTGrid", bIsLairt);
			});

			MessagingCenter.Subscribe<SettingsViewModel, bool>(this, "UpdateLAIRT", (obj, bIsLairt) =>
			{
				if (m_server != null)
					m_server.IsLairt = bIsLairt;

                SMBClient.IsLairt = bIsLairt;

                MessagingCenter.Send(this, "UpdateLAIRTGrid", bIsLairt);
			});
			
			// Reloads shares and applies them only to a started server; a stopped server gets them
			// from GetShareSettings on its next start.
			MessagingCenter.Subscribe<SharingViewModel, Object>(this, "UpdateSharings", async (obj, item) =>
			{
				
				SMBShareCollection vShares = await GetShareSettings();
				
				if (m_server != null && m_server.IsStarted)
					m_server.SetShares(vShares);

			});

			// After a user change, each session whose user name matches no activated account,
			// compared case-insensitively, is dropped. Example: account user1 active and user2
			// deactivated means sessions for 'USER1' stay, while sessions for user2 or for unknown
			// names are dropped.
			MessagingCenter.Subscribe<UsersViewModel, Object>(this, "UpdateUsers", async (obj, item) =>
			{

				if (m_server != null && m_server.IsStarted)
				{
					// on déconnecte ceux qui n'ont pas le bon password
					IEnumerable<User> vAllUsers = await this.UserDataStore.GetItemsAsync(true);

					List<SessionInformation> vSessionsInfo = m_server.GetSessionsInformation();
					if (vSessionsInfo != null)
					{
						foreach (SessionInformation vSession in vSessionsInfo)
						{
							if (vAllUsers.FirstOrDefault(a => a.IsActivated && string.Equals(a.AccountName, vSession.UserName, StringComparison.OrdinalIgnoreCase)) == null)
							{
								await m_server.DropSession(vSession);
							}
						}
					}
				} // fin de le cas started

			});

			MessagingCenter.Subscribe<SettingsViewModel, Object>(this, "DropAllConnections", async (obj, item) =>
			{
				DropAllConnections();
			});
			
			MessagingCenter.Subscribe<UsersViewModel, Object>(this, "DropAllConnections", async (obj, item) =>
			{
				DropAllConnections();
			});

		}
		
		/// <summary>
		/// Clearing the accept/drop cache makes StrictGuest ask again for every address; then, if
		/// the server is started, each current session is dropped.
		/// </summary>
		private async Task DropAllConnections()
		{
			mListAcceptDropConnections.Clear();
			if (m_server != null && m_server.IsStarted)
			{
				List<SessionInformation> vSessionsInfo = m_server.GetSessionsInformation();
				if (vSessionsInfo != null)
				{
					foreach (SessionInformation vSession in vSessionsInfo)
					{
						await m_server.DropSession(vSession);
					}
				}
			}
		}

		/// <summary>
		/// Blocks the process-exit handler until StopServer has finished its teardown.
		/// </summary>
		void HandleExitApp()
        {
			AppDomain.CurrentDomain.ProcessExit += ((a, b) =>
			{
				LibUtils.TaskEx.RunSync(StopServer);
			});
		}

		~TestViewModel()
		{
		}

		/// <summary>
		/// Rebuilds the home list from scratch, so repeated loads do not duplicate entries; each
		/// glyph is an icon-font character written as an HTML entity and decoded.
		/// </summary>
		async Task ExecuteLoadItemsCommand()
		{
			Items.Clear();
			Items.Add(new HomeItem { Id = "START_STOP", Name = "Start Server", Glyph = System.Net.WebUtility.HtmlDecode("&#xE039;"), GlyphColor = (Color)Application.Current.Resources["MyGreen"], Extra = "10.123.1.54" });
			Items.Add(new HomeItem { Id = "CREATE_USERS", Name = LocalizedStrings.Instance["CREATE_USERS"], Glyph = System.Net.WebUtility.HtmlDecode("&#xE039;"), GlyphColor = (Color)Application.Current.Resources["MyGreen"] });
			Items.Add(new HomeItem { Id = "CREATE_SHARINGS", Name = LocalizedStrings.Instance["CREATE_SHARINGS"], Glyph = System.Net.WebUtility.HtmlDecode("&#xE2C9;"), GlyphColor = (Color)Application.Current.Resources["MyOrange"] });
			Items.Add(new HomeItem { Id = "SETTINGS", Name = LocalizedStrings.Instance["SETTINGS"], Glyph = System.Net.WebUtility.HtmlDecode("&#xE2CA;"), GlyphColor = (Color)Application.Current.Resources["MyBlack"] });
        }

		/// <summary>
		/// Unregisters the receivers and all six MessagingCenter subscriptions made by the
		/// constructor, each with the same sender type and message name used when subscribing.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();

			UnDetectNetworkChange();
			
			MessagingCenter.Unsubscribe<PurchaseAdsViewModel, bool>(this, "UpdateLAIRT");

			MessagingCenter.Unsubscribe<SettingsViewModel, bool>(this, "UpdateLAIRT");

			MessagingCenter.Unsubscribe<SharingViewModel, Object>(this, "UpdateSharings");

			MessagingCenter.Unsubscribe<UsersViewModel, Object>(this, "UpdateUsers");
			
			MessagingCenter.Unsubscribe<SettingsViewModel, Object>(this, "DropAllConnections");

			MessagingCenter.Unsubscribe<UsersViewModel, Object>(this, "DropAllConnections");
		}

		/// <summary>
		/// Forwards only the connectivity-change action to NetworkStatusChanged, with a null
		/// argument; TestViewModel wires it to UpdateNetworkUI.
		/// </summary>
		private class MyBroadcastReceiver : BroadcastReceiver
		{
			public EventHandler<object> NetworkStatusChanged;

			public override void OnReceive(Context context, Intent intent)
			{
				if (intent.Action == "android.net.conn.CONNECTIVITY_CHANGE")
				{
					MyDebug.WriteLine("<MyBroadcastReceiver:OnReceive>");

					if (NetworkStatusChanged != null)
						NetworkStatusChanged(this, null);

					MyDebug.WriteLine("</MyBroadcastReceiver:OnReceive>");
				}
			}
		}

		/// <summary>
		/// Turns SCREEN_OFF into false and SCREEN_ON into true for ScreenStatusChanged; other
		/// actions are ignored.
		/// </summary>
		private class MyScreenOnOffReceiver : BroadcastReceiver
		{
			public EventHandler<bool> ScreenStatusChanged;

			public override void OnReceive(Context context, Intent intent)
			{
				if (intent.Action == "android.intent.action.SCREEN_OFF")
				{
					MyDebug.WriteLine("<MyScreenOnOffReceiver:OnReceive>");

					if (ScreenStatusChanged != null)
						ScreenStatusChanged(this, false);

					MyDebug.WriteLine("</MyScreenOnOffReceiver:OnReceive>");
				}
				else if (intent.Action == "android.intent.action.SCREEN_ON")
				{
					MyDebug.WriteLine("<MyScreenOnOffReceiver:OnReceive>");

					if (ScreenStatusChanged != null)
						ScreenStatusChanged(this, true);

					MyDebug.WriteLine("</MyScreenOnOffReceiver:OnReceive>");
				}
			}
		}
    }

}
