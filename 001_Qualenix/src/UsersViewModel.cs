/*
 * View model for a user list page that loads users from UserDataStore and picks the authentication
 * type. It listens for add, update and delete messages, writes each change to the store, then
 * broadcasts "UpdateUsers". The authentication command saves the choice to Settings and broadcasts
 * it. Dispose must run to remove the three subscriptions.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using Android;

using Xamarin.Forms;

using Qualenix.Models;
using Qualenix.Strings;

using LibUtils;

namespace Qualenix
{
	public class UsersViewModel : BaseViewModel
	{
		public ObservableCollection<Models.User> Items { get; set; }

		public Command LoadItemsCommand { get; set; }

		public Command DisplayAuthenticationCommand { get; set; }

		UsersPage mPage;

		/// <summary>
		/// The page is kept so the command can show its action sheet.
		/// </summary>
		public UsersViewModel(UsersPage pPage)
		{
			mPage = pPage;

			Items = new ObservableCollection<User>();

			LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

            DisplayAuthenticationCommand = new Command(async () => {
				
				var vOptions = new string[] { 
					LocalizedStrings.Instance["AUTHENTICATION_ANONYMOUS_WITH_CONFIRM"],
					LocalizedStrings.Instance["AUTHENTICATION_ANONYMOUS"],
					LocalizedStrings.Instance["AUTHENTICATION_USERS_WITH_RIGHTS"]
				};

				var vSdk = Android.OS.Build.VERSION.SdkInt;

				// Below Android LollipopMr1 the first option is dropped, so three choices become
				// two.
				if (vSdk < Android.OS.BuildVersionCodes.LollipopMr1) {
					vOptions = vOptions.Skip(1).ToArray();
				}
                
				string vRes = await mPage.DisplayActionSheet (LocalizedStrings.Instance["AUTHENTICATION_TYPE"], 
					LocalizedStrings.Instance["CANCEL"], null, vOptions);

				// A null result or the Cancel text leaves the setting unchanged.
				if (vRes != null && vRes != LocalizedStrings.Instance["CANCEL"])
				{
					// Maps the shown localized text back to its string key, because the helper
					// parses keys, not display text; with no match nothing changes.
					var vResString = LocalizedStrings.Instance.STRINGS.FirstOrDefault( (a) => a.Value == vRes);

					if (vResString != null) {

						var vNAuth = AuthenticationTypeHelper.GetAuthenticationFromKeyString (vResString.Key);
						// The setting is stored before the messages, so subscribers can read the
						// new value.
						Services.Settings.AuthenticationType = vNAuth;

						MessagingCenter.Send (this, "UpdateAuthentication", vNAuth);
						MessagingCenter.Send (this, "DropAllConnections", new object ());
					}
				}
			});

			// Added to the visible list at once, then persisted; "UpdateUsers" goes out only after
			// the store call finishes.
			MessagingCenter.Subscribe<NewUserPage, User> (this, "AddItem", async (obj, item) => {
				Items.Add(item);
				await UserDataStore.AddItemAsync(item);

				MessagingCenter.Send (this, "UpdateUsers", new object ());
			});

			MessagingCenter.Subscribe<UserDetailPage, User>(this, "UpdateItem", async (obj, item) => {
				await UserDataStore.UpdateItemAsync(item);

				MessagingCenter.Send (this, "UpdateUsers", new object ());
			});

			MessagingCenter.Subscribe<UsersPage, User> (this, "DeleteItem", async (obj, item) => {

				// Deletion is by ID only.
				await UserDataStore.DeleteItemAsync(item.ID);

				MessagingCenter.Send (this, "UpdateUsers", new object ());
			});
		}

		/// <summary>
		/// Unsubscribes the same three message keys and sender types as the constructor.
		/// </summary>
		public override void Dispose ()
		{
			MessagingCenter.Unsubscribe<NewUserPage, User> (this, "AddItem");
			MessagingCenter.Unsubscribe<UserDetailPage, User> (this, "UpdateItem");
			MessagingCenter.Unsubscribe<UsersPage, User> (this, "DeleteItem");
		}

		async Task ExecuteLoadItemsCommand()
		{
			// Prevents overlapping reloads.
			if (IsBusy)
				return;

			MyDebug.WriteLine("<ExecuteLoadItemsCommand>");

			IsBusy = true;

			try
			{
				// The list is emptied before fetching; if the fetch throws, it stays empty and the
				// exception is only logged.
				Items.Clear();
				var items = await UserDataStore.GetItemsAsync(true);
				foreach (var item in items)
				{
					MyDebug.WriteLine("<ExecuteLoadItemsCommand:ItemsAdd>");
					Items.Add(item);
					MyDebug.WriteLine("</ExecuteLoadItemsCommand:ItemsAdd>");
				}
			}
			catch (Exception ex)
			{
				MyDebug.WriteLine(ex);
			}
			finally
			{
				IsBusy = false;
			}

			MyDebug.WriteLine("</ExecuteLoadItemsCommand>");
		}
	}
}
