using Qualenix.Controls;
using Qualenix.Models;
using Qualenix.Strings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;


namespace Qualenix
{
  public partial class NewUserPage : MyContentPage
  {
    NewUserViewModel viewModel;

    bool mIsDirty = false;

    /// <summary>
    /// Controls about the switches for each shares.
    /// </summary>
    /// <remarks>
    /// Key   => One share
    /// Value => Cells for Read and Write permission.
    /// </remarks>
    Dictionary<Sharing, Tuple<MySwitchCell, MySwitchCell>> mControlShares =
      new Dictionary<Sharing, Tuple<MySwitchCell, MySwitchCell>>();

    public NewUserPage()
    {
      InitializeComponent();

      PageClosed += NewUserPage_PageClosed;

      viewModel = new NewUserViewModel();
      viewModel.User = new User(null, null, UserRight.ReadWrite);

      // Link the Binding and the ViewModel
      BindingContext = viewModel;

      // Add the sharing for this user.
      BuildShares(viewModel.User);
    }

    void NewUserPage_PageClosed(object sender, object e)
    {
      PageClosed -= NewUserPage_PageClosed;

      ClearCheckboxEvents();
    }

    /// <summary>
    /// Back button pressed. We control if the datas is modified.
    /// </summary>
    /// <returns><c>true</c>, if the datas were modified, <c>false</c> otherwise.</returns>
    protected override bool OnBackButtonPressed()
    {
      var vIsDirty = mIsDirty;
      
      if (vIsDirty)
      {
        // Run on the UI thread.
        Device.BeginInvokeOnMainThread(async () =>
        {
          // Confirm the operation
          var vResult = await DisplayAlert(LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_TITLE"],
                                 LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_DESCRIPTION"],
                                 LocalizedStrings.Instance["SAVE"],
                                 LocalizedStrings.Instance["CLOSE"]);
          if (vResult)
            await Save();
          else
            await Navigation.PopAsync();
        });
      }

      return vIsDirty;
    }

    /// <summary>
    /// Add the sharing for this user.
    /// </summary>
    /// <returns>The shares.</returns>
    /// <param name="pUser">P user.</param>
    async Task BuildShares(User pUser)
    {
      var vAllShares = await SharingDataStore.Current.GetItemsAsync(true);

      // Add the differents shares.
      foreach (Sharing vOneShare in vAllShares)
      {
        var vShareName = new TextCell() { Text = vOneShare.Name, Detail = vOneShare.Description };
        vShareName.SetDynamicResource(TextCell.TextColorProperty, "MediumBlackTextColor");
        vShareName.SetDynamicResource(TextCell.DetailColorProperty, "LightTextColor");

        ctlShares.Add(vShareName);

        MySwitchCell vReadCell = null;
        MySwitchCell vWriteCell = null;

        var vDirectoryPermission = pUser.Permissions?.FirstOrDefault((DirectoryRight a) =>
                                                                       (a.Name == vOneShare.Name) ||
                                                                       a.ID.Equals(vOneShare.ID));

        if (vDirectoryPermission == null || vDirectoryPermission.Rights.HasFlag(UserRight.Read))
        {
          vReadCell = new MySwitchCell() { Text = LocalizedStrings.Instance["READ"], On = true };
        }
        else
        {
          vReadCell = new MySwitchCell() { Text = LocalizedStrings.Instance["READ"], On = false };
        }

        vReadCell.SetDynamicResource(MySwitchCell.LabelColorProperty, "MediumGrayTextColor");
        vReadCell.SetDynamicResource(MySwitchCell.SwitchColorProperty, "SettingsTitle");
        vReadCell.OnChanged += VReadSwitch_OnChanged;
        ctlShares.Add(vReadCell);

        if (vDirectoryPermission == null || vDirectoryPermission.Rights.HasFlag(UserRight.Write))
        {
          vWriteCell = new MySwitchCell() { Text = LocalizedStrings.Instance["WRITE"], On = true };
        }
        else
        {
          vWriteCell = new MySwitchCell() { Text = LocalizedStrings.Instance["WRITE"], On = false };
        }

        vWriteCell.SetDynamicResource(MySwitchCell.LabelColorProperty, "MediumGrayTextColor");
        vWriteCell.SetDynamicResource(MySwitchCell.SwitchColorProperty, "SettingsTitle");
        vWriteCell.OnChanged += VWriteSwitch_OnChanged;
        ctlShares.Add(vWriteCell);

        mControlShares[vOneShare] = System.Tuple.Create<MySwitchCell, MySwitchCell>(vReadCell, vWriteCell);
      }
    }

    /// <summary>
    /// The Write State was modified.
    /// </summary>
    /// <param name="sender">Sender.</param>
    /// <param name="e">E.</param>
    void VWriteSwitch_OnChanged(object sender, ToggledEventArgs e)
    {
      if (!mIsDirty)
        mIsDirty = true;
    }

    /// <summary>
    /// The Read State was modified.
    /// </summary>
    /// <param name="sender">Sender.</param>
    /// <param name="e">E.</param>
    void VReadSwitch_OnChanged(object sender, ToggledEventArgs e)
    {
      if (!mIsDirty)
        mIsDirty = true;
    }

    /// <summary>
    /// Builds the permissions object
    /// <remarks>
    /// With the controls on the shares.
    /// </remarks>
    /// </summary>
    /// <returns>The permissions.</returns>
    private List<DirectoryRight> BuildPermissions()
    {
      List<DirectoryRight> vPermissions = new List<DirectoryRight>();

      foreach (KeyValuePair<Sharing, Tuple<MySwitchCell, MySwitchCell>> vInfo in mControlShares)
      {
        bool vAllowRead = vInfo.Value.Item1 != null ? vInfo.Value.Item1.On : false;
        bool vAllowWrite = vInfo.Value.Item2 != null ? vInfo.Value.Item2.On : false;

        var vUserRights = UserRight.None;
        if (vAllowWrite)
          vUserRights |= UserRight.Write;
        if (vAllowRead)
          vUserRights |= UserRight.Read;

        vPermissions.Add(new DirectoryRight()
        {
          Name = vInfo.Key.Name,
          ID = vInfo.Key.ID,
          Rights = vUserRights
        });
      }

      return vPermissions;
    }

    /// <summary>
    /// Clears the checkbox events.
    /// </summary>
    /// <remarks>
    /// Method to delete all checkbox events.
    /// </remarks>
    private void ClearCheckboxEvents()
    {
      foreach (KeyValuePair<Sharing, Tuple<MySwitchCell, MySwitchCell>> vInfo in mControlShares)
      {
        vInfo.Value.Item1.OnChanged -= VReadSwitch_OnChanged;
        vInfo.Value.Item2.OnChanged -= VWriteSwitch_OnChanged;
      }
    }

    /// <summary>
    /// Occurs when switch read on changed.
    /// </summary>
    /// Event for the switch Read changed => modify the state of all element.
    /// <param name="sender">Sender.</param>
    /// <param name="e">E.</param>
    void switchRead_OnChanged(object sender, Xamarin.Forms.ToggledEventArgs e)
    {
      if (!mIsDirty)
        mIsDirty = true;

      var vAllowRead = e.Value;

      foreach (KeyValuePair<Sharing, Tuple<MySwitchCell, MySwitchCell>> vInfo in mControlShares)
      {
        if (vInfo.Value.Item1 != null)
          vInfo.Value.Item1.IsEnabled = vAllowRead;
      }
    }

    /// <summary>
    /// Occurs when switch write on changed.
    /// </summary>
    /// Event for the switch Write changed => modify the state of all element.
    /// <param name="sender">Sender.</param>
    /// <param name="e">E.</param>
    void switchWrite_OnChanged(object sender, Xamarin.Forms.ToggledEventArgs e)
    {
      if (!mIsDirty)
        mIsDirty = true;

      var vAllowWrite = e.Value;

      foreach (KeyValuePair<Sharing, Tuple<MySwitchCell, MySwitchCell>> vInfo in mControlShares)
      {
        if (vInfo.Value.Item2 != null)
          vInfo.Value.Item2.IsEnabled = vAllowWrite;
      }

    }

    /// <summary>
    /// Save the user.
    /// </summary>
    /// <param name="sender">Sender.</param>
    /// <param name="e">E.</param>
    async void Save_Clicked(object sender, EventArgs e)
    {
      await Save();
    }

    /// <summary>
    /// Save the user.
    /// </summary>
    async Task Save()
    {
      viewModel.User.Rights = (switchRead.On ? UserRight.Read : UserRight.None) |
                              (switchWrite.On ? UserRight.Write : UserRight.None);

      viewModel.User.Permissions = BuildPermissions();

      string vMessage = null;
      if (!UserDataStore.Current.Validate(viewModel.User, out vMessage))
      {
        await DisplayAlert(LocalizedStrings.Instance["ERROR"],
               vMessage,
               LocalizedStrings.Instance["OK"]);
      }
      else
      {
        MessagingCenter.Send(this, "AddItem", viewModel.User);

        await Navigation.PopAsync();
      }
    }

    /// <summary>
    /// Opening the page.
    /// </summary>
    protected override void OnAppearing()
    {
      base.OnAppearing();

      viewModel.User.PropertyChanged += User_PropertyChanged;
    }

    /// <summary>
    /// Closing the page.
    /// </summary>
    protected override void OnDisappearing()
    {
      base.OnDisappearing();

      viewModel.User.PropertyChanged -= User_PropertyChanged;
    }

    /// <summary>
    /// Event for the PropertyChanged on the datas.
    /// </summary>
    /// <param name="sender">Sender.</param>
    /// <param name="e">E.</param>
    void User_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (!mIsDirty)
        mIsDirty = true;
    }

    async void switchEnabled_OnChanged(object sender, ToggledEventArgs e)
    {
    }
  }
}
