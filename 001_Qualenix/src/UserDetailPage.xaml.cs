/*
 * Edits one user's login, password, enabled state, global read and write rights and per-share
 * rights, then publishes the result. The constructor that takes a view model loads the shares into
 * read and write switch cells held in mControlShares, and the global read and write switches
 * enable or disable those cells. Change handlers set a dirty flag only while the page is shown,
 * and the back button uses that flag to offer saving. Save builds a candidate User, validates it
 * through UserDataStore, copies its fields into the view model's user, sends "UpdateItem" through
 * MessagingCenter and pops the page.
 */
using System;
using System.Linq;
using Qualenix.Controls;
using Qualenix.Models;
using Qualenix.Strings;
using Xamarin.Forms;

namespace Qualenix
{
	public partial class UserDetailPage : MyContentPage
	{
		private UserDetailViewModel viewModel;
		/// <summary>
		/// Set by the change handlers; OnBackButtonPressed returns it to decide whether the default
		/// back navigation is blocked.
		/// </summary>
		private bool mIsDirty;
		/// <summary>
		/// True only between OnAppearing and OnDisappearing, so changes made while the page is
		/// being set up do not mark it dirty.
		/// </summary>
		private bool mbIsAppeared;
		~UserDetailPage()
		{
			LibUtils.MyDebug.WriteLine("~FINALIZER {0}", "UserDetailPage");
		}

		/// <summary>
		/// Maps each share to its (read, write) switch cells; BuildPermissions reads their On
		/// values and the global switches toggle their IsEnabled.
		/// </summary>
		private System.Collections.Generic.Dictionary<Sharing, Tuple<MySwitchCell, MySwitchCell>> mControlShares = new System.Collections.Generic.Dictionary<Sharing, Tuple<MySwitchCell, MySwitchCell>>();

		public UserDetailPage()
		{
			InitializeComponent();

			PageClosed += UserDetailPage_PageClosed;

			viewModel = new UserDetailViewModel(new User());
			BindingContext = viewModel;
		}

		/// <summary>
		/// Detaches itself first, then the per-share switch handlers added in BuildShares.
		/// </summary>
		private void UserDetailPage_PageClosed(object sender, object e)
		{
			PageClosed -= UserDetailPage_PageClosed;
			ClearCheckboxEvents();
		}

		protected override bool OnBackButtonPressed()
		{
			// Returning true consumes the back press; the prompt then either saves, which pops
			// only if validation passes, or pops without saving. When not dirty, false lets the
			// default navigation run.
			bool bReturn = mIsDirty;

			if (bReturn)
			{
				Device.BeginInvokeOnMainThread(
				async () =>
				{
					var bAction = await DisplayAlert(LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_TITLE"], LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_DESCRIPTION"], LocalizedStrings.Instance["SAVE"], LocalizedStrings.Instance["CLOSE"]);
					if (bAction)
					{
						await Save();
					}
					else
					{
						await Navigation.PopAsync();
					}
				});
			}

			return bReturn;
		}

		protected override void OnAppearing()
		{
			mbIsAppeared = true;
			base.OnAppearing();
			// Attached here and removed in OnDisappearing, so each appearance holds exactly one
			// subscription.
			switchEnabled.OnChanged += switchEnabled_OnChanged;
			viewModel.User.PropertyChanged += User_PropertyChanged;
		}

		protected override void OnDisappearing()
		{
			mbIsAppeared = false;
			base.OnDisappearing();
			switchEnabled.OnChanged -= switchEnabled_OnChanged;
			viewModel.User.PropertyChanged -= User_PropertyChanged;
		}

		private void User_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (mbIsAppeared)
			{
				mIsDirty = true;
			}
		}

		public UserDetailPage(UserDetailViewModel viewModel)
		{
			InitializeComponent();

			// The field and the binding context share the same view model, so Save's updates to
			// viewModel.User reach bound controls.
			BindingContext = this.viewModel = viewModel;

			BuildShares(viewModel.User);

			// A null user leaves both global switches off.
			switchRead.On = viewModel.User != null && viewModel.User.Rights.HasFlag(UserRight.Read);
			switchWrite.On = viewModel.User != null && viewModel.User.Rights.HasFlag(UserRight.Write);

			// Calling the handlers directly applies the global state to the share cells;
			// mbIsAppeared is still false, so this does not mark the page dirty.
			switchRead_OnChanged(switchRead, new ToggledEventArgs(switchRead.On));
			switchWrite_OnChanged(switchWrite, new ToggledEventArgs(switchWrite.On));

		}

		/// <summary>
		/// For each share, adds a header cell followed by a read switch and a write switch, in that
		/// order, to ctlShares.
		/// </summary>
		private async System.Threading.Tasks.Task BuildShares(User pUser)
		{
			var vShares = await SharingDataStore.Current.GetItemsAsync(true);

			foreach (var vOneShare in vShares)
			{
				var vCell = new TextCell() { Text = vOneShare.Name, Detail = vOneShare.Description };

				vCell.SetDynamicResource(TextCell.TextColorProperty, "MediumBlackTextColor");
				vCell.SetDynamicResource(TextCell.DetailColorProperty, "LightTextColor");
				ctlShares.Add(vCell);

				MySwitchCell vReadSwitch = null;
				MySwitchCell vWriteSwitch = null;

				// A permission matches by name or by ID. Example: a match whose Rights is Read
				// only gives read on and write off; no match, or null Permissions, gives both on.
				var bReadChecked = pUser.Permissions != null ? (pUser.Permissions.FirstOrDefault(a => a.Name == vOneShare.Name || a.ID.Equals(vOneShare.ID)))?.Rights.HasFlag(UserRight.Read) ?? true : true;
				vReadSwitch = new MySwitchCell() { Text = LocalizedStrings.Instance["READ"], On = bReadChecked };
				vReadSwitch.SetDynamicResource(MySwitchCell.LabelColorProperty, "MediumGrayTextColor");
				vReadSwitch.SetDynamicResource(MySwitchCell.SwitchColorProperty, "SettingsTitle");
				vReadSwitch.OnChanged += VReadSwitch_OnChanged;

				ctlShares.Add(vReadSwitch);

				var bWriteChecked = pUser.Permissions != null ? (pUser.Permissions.FirstOrDefault(a => a.Name == vOneShare.Name || a.ID.Equals(vOneShare.ID)))?.Rights.HasFlag(UserRight.Write) ?? true : true;
				vWriteSwitch = new MySwitchCell() { Text = LocalizedStrings.Instance["WRITE"], On = bWriteChecked };
				vWriteSwitch.SetDynamicResource(MySwitchCell.LabelColorProperty, "MediumGrayTextColor");
				vWriteSwitch.SetDynamicResource(MySwitchCell.SwitchColorProperty, "SettingsTitle");
				vWriteSwitch.OnChanged += VWriteSwitch_OnChanged;

				ctlShares.Add(vWriteSwitch);

				// Indexer assignment, so a share key that compares equal to an earlier one
				// replaces its entry instead of throwing.
				mControlShares[vOneShare] = Tuple.Create<MySwitchCell, MySwitchCell>(vReadSwitch, vWriteSwitch);
			}
		}

		private void VWriteSwitch_OnChanged(object sender, ToggledEventArgs e)
		{
			if (mbIsAppeared)
			{
				mIsDirty = true;
			}
		}

		private void VReadSwitch_OnChanged(object sender, ToggledEventArgs e)
		{
			if (mbIsAppeared)
			{
				mIsDirty = true;
			}
		}

		/// <summary>
		/// Produces one DirectoryRight per mapped share from its switches' On values, whether or
		/// not the cells are enabled. Example: read on and write off gives Rights = Read; both off
		/// gives None.
		/// </summary>
		private System.Collections.Generic.List<DirectoryRight> BuildPermissions()
		{
			var vRights = new System.Collections.Generic.List<DirectoryRight>();
			foreach (var vOneShareControls in mControlShares)
			{
				var bIsRead = vOneShareControls.Value.Item1 != null && vOneShareControls.Value.Item1.On;
				var bIsWrite = vOneShareControls.Value.Item2 != null && vOneShareControls.Value.Item2.On;

				UserRight vUserRight = UserRight.None;
				if (bIsWrite)
				{
					vUserRight |= UserRight.Write;
				}

				if (bIsRead)
				{
					vUserRight |= UserRight.Read;
				}

				vRights.Add(new DirectoryRight() { Name = vOneShareControls.Key.Name, ID = vOneShareControls.Key.ID, Rights = vUserRight });
			}

			return vRights;
		}

		private void ClearCheckboxEvents()
		{
			foreach (var vOneShareControls in mControlShares)
			{
				vOneShareControls.Value.Item1.OnChanged -= VReadSwitch_OnChanged;
				vOneShareControls.Value.Item2.OnChanged -= VWriteSwitch_OnChanged;
			}
		}

		/// <summary>
		/// Changes only IsEnabled on every share's read cell; their On values are left as they are.
		/// </summary>
		private void switchRead_OnChanged(object sender, ToggledEventArgs e)
		{
			if (mbIsAppeared)
			{
				mIsDirty = true;
			}

			bool bChecked = e.Value;

			foreach (var vOneShare in mControlShares)
			{
				var vCellReadSwitch = vOneShare.Value.Item1;

				if (vCellReadSwitch != null)
				{
					vCellReadSwitch.IsEnabled = bChecked;
				}
			}
		}

		/// <summary>
		/// Same as the read handler, applied to each share's write cell.
		/// </summary>
		private void switchWrite_OnChanged(object sender, ToggledEventArgs e)
		{
			if (mbIsAppeared)
			{
				mIsDirty = true;
			}

			bool bChecked = e.Value;
			foreach (var vOneShare in mControlShares)
			{
				var vCellWriteSwitch = vOneShare.Value.Item2;

				if (vCellWriteSwitch != null)
				{
					vCellWriteSwitch.IsEnabled = bChecked;
				}
			}
		}

		private async void Update_Clicked(object sender, System.EventArgs e)
		{
			await Save();
		}

		private async System.Threading.Tasks.Task Save()
		{
			try
			{
				// Example: read on and write off gives Read; both off gives 0, that is, no flags.
				UserRight lRights = (switchRead.On ? UserRight.Read : 0) | (switchWrite.On ? UserRight.Write : 0);
				var vNewUser = new User(txtLogin.Text, txtPassword.Text, lRights);
				vNewUser.IsActivated = switchEnabled.On;
				vNewUser.Permissions = BuildPermissions();
				// Carries the existing ID so the message receiver can match the edited user.
				vNewUser.ID = viewModel.User.ID;

				string sError = null;
				if (!UserDataStore.Current.Validate(vNewUser, out sError))
				{
					// The page stays open with its edits, so the user can correct them.
					await DisplayAlert(LocalizedStrings.Instance["ERROR"], sError, LocalizedStrings.Instance["OK"]);
					return;
				}

				// Fields are copied into the existing instance rather than replacing it, so
				// holders of that object see the new values.
				viewModel.User.AccountName = vNewUser.AccountName;
				viewModel.User.Password = vNewUser.Password;
				viewModel.User.IsActivated = vNewUser.IsActivated;
				viewModel.User.Permissions = vNewUser.Permissions;
				viewModel.User.Rights = vNewUser.Rights;

				MessagingCenter.Send<UserDetailPage, User>(this, "UpdateItem", viewModel.User);
				await Navigation.PopAsync();
			}
			catch (System.Exception e)
			{
				LibUtils.MyDebug.WriteLine(string.Format("EX-{0}", e));
			}
		}

		private void txtLogin_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (mbIsAppeared && e.PropertyName == "Text")
			{
				mIsDirty = true;
			}

			if (e.PropertyName == "Text")
			{
				// The guest login has no password
				string sGuestUserName = txtLogin.Text;
				// The login is trimmed and compared ignoring case, so " Guest " disables the
				// password box and clears its text.
				bool bUsingGuest = sGuestUserName != null && System.String.Compare("guest", sGuestUserName.Trim(), System.StringComparison.CurrentCultureIgnoreCase) == 0;
				txtPassword.IsEnabled = !bUsingGuest;
				txtPassword.Placeholder = bUsingGuest ? LocalizedStrings.Instance["NO_PASSWORD_FOR_GUEST"] : LocalizedStrings.Instance["PASSWORD"];

				if (bUsingGuest)
				{
					txtPassword.Text = string.Empty;
				}
			}
		}

		/// <summary>
		/// Besides marking the page dirty, asks for confirmation when a login of guest is switched
		/// on.
		/// </summary>
		private async void switchEnabled_OnChanged(object sender, ToggledEventArgs e)
		{
			if (mbIsAppeared)
			{
				mIsDirty = true;
			}
			// Enabling the guest login needs a confirmation
			if (string.Equals(txtLogin.Text?.Trim(), "guest", System.StringComparison.OrdinalIgnoreCase) && e.Value)
			{
				bool bAction = await DisplayAlert(LocalizedStrings.Instance["SECURITY_WARNING"], LocalizedStrings.Instance["SECURITY_WARNING_ALLOW_GUEST"], LocalizedStrings.Instance["CONFIRM"], LocalizedStrings.Instance["CANCEL"]);
				if (!bAction)
				{
					// Turning the switch off raises OnChanged again with Value false, so the
					// prompt is not repeated.
					switchEnabled.On = false;
				}
			}
		}

		private void txtPassword_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (mbIsAppeared && e.PropertyName == "Text")
			{
				mIsDirty = true;
			}
		}

		/// <summary>
		/// Marks the page dirty on any change of On while the page is shown, alongside
		/// switchEnabled_OnChanged.
		/// </summary>
		private void switchEnabled_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (mbIsAppeared && e.PropertyName == "On")
			{
				mIsDirty = true;
			}
		}
	}
}
