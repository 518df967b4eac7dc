/*
 * Hosts the Xamarin.Forms app on Android and bridges activity callbacks to shared code. OnCreate
 * publishes the activity through App, initialises Forms once and loads either a new or an existing
 * application object. Pause and resume are broadcast through MessagingCenter, and activity and
 * permission results are forwarded to subscribers of CustomOnActivityResult and
 * OnRequestPermissionsResultEvent. The three static Storage Access Framework helpers start a
 * system picker and attach a one-shot handler to CustomOnActivityResult, keyed by their own
 * request code. They complete a task when the matching result arrives.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using LibUtils;



namespace Qualenix.Droid
{
	/// <summary>
	/// ConfigurationChanges keeps the activity alive across rotation and screen-size changes
	/// instead of recreating it, so OnCreate does not run again for these changes.
	/// </summary>
	[Activity(
		Label = "LAN drive", 
		Icon = "@drawable/ic_launcher", 
		Theme = "@style/MyTheme", 
		MainLauncher = false, 
		ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize,
        DirectBootAware = true)]

	public class MainActivity : FormsAppCompatActivity
	{
		private const string TAG = "fr.lantadex.qualenix.MainActivity";

		public delegate void DlgOnActivityResult(int requestCode, Android.App.Result resultCode, Intent data); 
		/// <summary>
		/// Raised from OnActivityResult for every result, after the billing plugin has seen it;
		/// each subscriber must check the request code itself, as the picker helpers below do.
		/// </summary>
		public event DlgOnActivityResult CustomOnActivityResult;

		public delegate void DlgOnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults); 
		/// <summary>
		/// Raised with every permission result; the override does not call the base method, so
		/// subscribers are the only receivers.
		/// </summary>
		public event DlgOnRequestPermissionsResult OnRequestPermissionsResultEvent;

		public const int RequestLocationId = 24;

		public override void OnTrimMemory([Android.Runtime.GeneratedEnum] Android.Content.TrimMemory level)
		{
			Android.Util.Log.Warn (TAG, string.Format ("Trim memory asked : {0} {1}", level.ToString (), (Int32) level));
			base.OnTrimMemory (level);
			// Forces a blocking collection of all generations, then waits for finalizers, so
			// memory is reclaimed before the method returns, whatever the trim level.
			GC.Collect (GC.MaxGeneration, GCCollectionMode.Forced, true);
			GC.WaitForPendingFinalizers ();
		}

		public void LoadApp(Xamarin.Forms.Application app)
		{
			this.LoadApplication(app);
		}

		protected override void OnCreate (Bundle bundle)
		{
			try {
					
				// Set first, because the static picker helpers and other shared code reach the
				// activity through App.
				App._AndroidActivity = this;

				MyDebug.WriteLine ("OnCreate-X");

				// The tab bar and toolbar layouts must be assigned before base.OnCreate, which
				// reads them while setting up the Forms activity.
				TabLayoutResource = Resource.Layout.Tabbar;
				ToolbarResource = Resource.Layout.Toolbar;
				
				base.OnCreate (bundle);
				
				// Forms.Init runs only once per process; a recreated activity finds Forms already
				// initialised and skips it.
				if (!Xamarin.Forms.Forms.IsInitialized) {
					Forms.Init(this, bundle);
				}

				MyDebug.WriteLine ("OnCreate-A");

				Xamarin.Forms.Application vApp = Xamarin.Forms.Application.Current;

				
				MyDebug.WriteLine ("OnCreate-B");

				// No current application means a fresh process, so a new App is built; otherwise
				// the existing instance is reused, and CTOR is called on it before it is loaded
				// into this activity.
				if (vApp == null) {
					MyDebug.WriteLine ("OnCreate-C");
					vApp = new Qualenix.App ();
				} else {
					MyDebug.WriteLine ("OnCreate-D");
					((Qualenix.App)vApp).CTOR();
				}

				MyDebug.WriteLine ("OnCreate-E");
				this.LoadApplication(vApp);

				MyDebug.WriteLine ("OnCreate-F");
            } catch (Exception ex) {
				// Startup exceptions are only logged, so a failure leaves the activity without a
				// loaded app instead of crashing.
				MyDebug.WriteLine ("EX-cdsvdf:{0}", ex);
			}
		}



		public void ShowActionBar(bool IsShow) {
			// MainPage is cast to NavigationPage, so this works only when the root page is a
			// navigation page; it toggles the bar on the page now shown.
			NavigationPage.SetHasNavigationBar( ((Xamarin.Forms.Application.Current as Xamarin.Forms.Application).MainPage as NavigationPage).CurrentPage, IsShow);
		}

		public void ShowStatusBarAndNavigation(bool IsShow) {
			if (!IsShow) {
				// Hides both the status bar and the navigation bar in immersive mode while keeping
				// the layout stable; passing true resets the flags to Visible and shows the bars
				// again.
				var uiOptions = (int)(
                          SystemUiFlags.Fullscreen
                        | SystemUiFlags.LayoutFullscreen
                        | SystemUiFlags.LayoutHideNavigation
                        | SystemUiFlags.HideNavigation
                        | SystemUiFlags.Immersive
                        | SystemUiFlags.LayoutStable
                        | SystemUiFlags.LowProfile
					);
				Window.DecorView.SystemUiVisibility = (StatusBarVisibility)uiOptions;
			} else {
				Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.Visible;
			}
		}

		protected override void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent data)
		{

			base.OnActivityResult(requestCode, resultCode, data);

			// The billing plugin gets every result before the custom subscribers do.
			Plugin.InAppBilling.InAppBillingImplementation.HandleActivityResult (requestCode, resultCode, data);

			if (CustomOnActivityResult != null) {
				this.CustomOnActivityResult (requestCode, resultCode, data);
			}
		}



		protected override void OnPause() {
			// Messages are sent before the base calls, so shared-code listeners react before the
			// activity finishes pausing or resuming.
			Xamarin.Forms.MessagingCenter.Send<MainActivity>(this, "OnSleep");
			base.OnPause();
		}

		protected override void OnResume() {
			Xamarin.Forms.MessagingCenter.Send<MainActivity>(this, "OnResume");
			base.OnResume();
		}

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
		{
			if (this.OnRequestPermissionsResultEvent != null) {
				this.OnRequestPermissionsResultEvent(requestCode, permissions, grantResults);
			}
		}

		/// <summary>
		/// Opens the system folder picker and returns a task that yields the chosen tree URI as a
		/// string, or null on cancel or below Lollipop; an error while starting the picker faults
		/// the task.
		/// </summary>
		public static Task<string> GetStorageAccessFrameworkFolder(string pInitialPath) {
			TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
			try {
				if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop) {
					Intent intent = new Intent(Intent.ActionOpenDocumentTree);
					intent.AddFlags(ActivityFlags.GrantPersistableUriPermission | ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
					if (!string.IsNullOrEmpty(pInitialPath)) {
						Android.Net.Uri uri = null;
						// An initial path that cannot be parsed is ignored, and the picker opens
						// at its default location.
						try {
							uri = Android.Net.Uri.Parse(pInitialPath);
						}
						catch (Exception) {
						}

						if (uri != null) {
							intent.PutExtra(DocumentsContract.ExtraInitialUri, uri);
						}
					}

					MainActivity vMainActivity = App.AndroidActivity as MainActivity;
					if (vMainActivity != null) {
						// Declared as null first so the lambda can refer to itself and unsubscribe
						// after its one matching result.
						DlgOnActivityResult vOnActivityResult = null;
						vOnActivityResult = (requestCode, resultCode, data) => {
							if (requestCode == 7786) {
								string vResult = null;
								vMainActivity.CustomOnActivityResult -= vOnActivityResult;
								if (resultCode == Android.App.Result.Ok) {
									Android.Net.Uri treeUri = data.Data;

									// Keeps only the read and write grants that the result
									// actually carries; taking them as persistable keeps the
									// folder URI usable after the app restarts.
									ActivityFlags takeFlags = data.Flags & (ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
									App.AndroidActivity.GrantUriPermission(App.AndroidActivity.PackageName, treeUri, takeFlags);
									App.AndroidActivity.ContentResolver.TakePersistableUriPermission(treeUri, takeFlags);

									vResult = treeUri.ToString ();
								}
								// On cancel vResult is still null, so the caller gets null rather
								// than an exception.
								tcs.TrySetResult(vResult);
							}
						};
						vMainActivity.CustomOnActivityResult += vOnActivityResult;
						App.AndroidActivity.StartActivityForResult(intent, 7786);
					}
				}
				else {
					tcs.TrySetResult(null);
				}
			}
			catch (Exception ex) {
				tcs.TrySetException(ex);
			}
			return tcs.Task;
		}


		/// <summary>
		/// Opens the system document picker for any MIME type and yields the chosen URIs as
		/// strings; cancel gives an empty list, while devices below Lollipop give null.
		/// </summary>
		public static Task<List<string>> GetStorageAccessFrameworkFiles(string pInitialPath, bool pAllowMultiples) {
			TaskCompletionSource<List<string>> tcs = new TaskCompletionSource<List<string>>();
			try {
				if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop) {
					Intent intent = new Intent(Intent.ActionOpenDocument);

					intent.SetType ("*/*");

					intent.AddFlags (ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
					intent.PutExtra (Intent.ExtraAllowMultiple, pAllowMultiples);

					if (!string.IsNullOrEmpty (pInitialPath)) {
						Android.Net.Uri uri = null;
						try {
							uri = Android.Net.Uri.Parse (pInitialPath);
						} catch (Exception) {
						}

						if (uri != null) {
							intent.PutExtra (DocumentsContract.ExtraInitialUri, uri);
						}
					}

					MainActivity vMainActivity = App.AndroidActivity as MainActivity;
					if (vMainActivity != null) {
						DlgOnActivityResult vOnActivityResult = null;
						vOnActivityResult = (requestCode, resultCode, data) => {
							if (requestCode == 7787) {

								List<string> vResults = new List<string> ();
								vMainActivity.CustomOnActivityResult -= vOnActivityResult;
								if (resultCode == Android.App.Result.Ok) {
									// A multiple selection arrives in ClipData and a single pick
									// in Data; for example, three picked files give
									// ClipData.ItemCount 3 and a list of three URI strings.
									Android.Content.ClipData treeUris = data.ClipData;
									if (treeUris != null) {
										for (int i = 0; i < treeUris.ItemCount; i++) {
											vResults.Add (treeUris.GetItemAt (i).Uri.ToString ());
										}
									} else if (data.Data != null) {
										vResults.Add (data.Data.ToString ());
									}
								}
								tcs.TrySetResult (vResults);
							}
						};
						vMainActivity.CustomOnActivityResult += vOnActivityResult;
						App.AndroidActivity.StartActivityForResult (intent, 7787);
					}
				} else {
					tcs.TrySetResult (null);
				}
			} catch (Exception ex) {
				tcs.TrySetException (ex);
			}
			return tcs.Task;
		}

		/// <summary>
		/// Opens the system create-document screen with pFileNamePreFilled as the suggested name
		/// and yields the new file's URI string, or null on cancel, on missing data or below
		/// Lollipop.
		/// </summary>
		public static Task<string> GetStorageAccessFrameworkSaveFile(string pInitialPath, string pFileNamePreFilled) {
			TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
			try {
				if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop) {
					Intent intent = new Intent(Intent.ActionCreateDocument);
					intent.SetType("*/*");
					intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
					intent.PutExtra(Intent.ExtraTitle, pFileNamePreFilled);
					intent.PutExtra(Intent.ExtraAllowMultiple, false);

					if (!string.IsNullOrEmpty(pInitialPath)) {
						Android.Net.Uri uri = null;
						try {
							uri = Android.Net.Uri.Parse(pInitialPath);
						}
						catch (Exception) {
						}

						if (uri != null) {
							intent.PutExtra(DocumentsContract.ExtraInitialUri, uri);
						}
					}

					MainActivity vMainActivity = App.AndroidActivity as MainActivity;
					if (vMainActivity != null) {
						DlgOnActivityResult vOnActivityResult = null;
						vOnActivityResult = (requestCode, resultCode, data) => {
							if (requestCode == 7788) {

								vMainActivity.CustomOnActivityResult -= vOnActivityResult;
								if (resultCode == Android.App.Result.Ok) {
									if (data.Data != null) {
										tcs.TrySetResult(data.Data.ToString());
									}
								}
								// Has no effect once a URI has been set, because TrySetResult
								// completes a task only once.
								tcs.TrySetResult(null);
							}
						};
						vMainActivity.CustomOnActivityResult += vOnActivityResult;
						App.AndroidActivity.StartActivityForResult(intent, 7788);
					}
				}
				else {
					tcs.TrySetResult(null);
				}
			}
			catch (Exception ex) {
				tcs.TrySetException(ex);
			}
			return tcs.Task;
		}
	}
}
