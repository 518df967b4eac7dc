/*
 * Lets the user create a new sharing entry. The page builds a view model around a fresh Sharing
 * object and binds to it. The folder path can change through "OnChooseFolder" messages or through
 * the Android storage access framework picker. Save validates the entry through SharingDataStore,
 * sends it as "AddItem" and pops the page. A dirty flag, raised by the switch or by Sharing
 * property changes, makes the back button ask whether to save first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Qualenix
{
	public partial class NewSharingPage : Qualenix.Controls.MyContentPage
	{
		/// <summary>
		/// Created in the constructor; its Sharing is the object edited here and sent on save.
		/// </summary>
		NewSharingViewModel viewModel;

        public NewSharingPage()
		{
			InitializeComponent ();

            // The PageClosed handler removes the MessagingCenter subscriptions, so a closed page
            // stops reacting to folder messages.
            this.PageClosed += NewSharingPage_PageClosed;

            viewModel = new NewSharingViewModel(this);
            viewModel.Sharing = new Models.Sharing(null, null, true, true, null);

            BindingContext = viewModel;

            // The same message name comes from two sender types, and either one updates the path.
            MessagingCenter.Subscribe<NewSharingViewModel, string>(this, "OnChooseFolder", (obj, pPath) =>
            {
                UpdatePath(pPath);
            });
            MessagingCenter.Subscribe<UCDirectoryChooserViewModel, string>(this, "OnChooseFolder", (obj, pPath) =>
            {
                UpdatePath(pPath);
            });
        }

        private void NewSharingPage_PageClosed(object sender, Object e)
        {
            // Detaches itself so the cleanup runs once.
            this.PageClosed -= NewSharingPage_PageClosed;
            MessagingCenter.Unsubscribe<NewSharingViewModel, string>(this, "OnChooseFolder");
            MessagingCenter.Unsubscribe<UCDirectoryChooserViewModel, string>(this, "OnChooseFolder");
        }

        /// <summary>
        /// Set by the switch or by any Sharing property change, and read only by
        /// OnBackButtonPressed.
        /// </summary>
        bool mIsDirty;

        /// <summary>
        /// Returning true tells Xamarin.Forms that the press is handled, so a dirty page stays open
        /// until the dialog is answered. A clean page returns false and closes normally.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            bool result = mIsDirty;
            if (result)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if(await DisplayAlert(Strings.LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_TITLE"]
                                        ,Strings.LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_DESCRIPTION"]
                                        , Strings.LocalizedStrings.Instance["SAVE"]
                                        , Strings.LocalizedStrings.Instance["CLOSE"]))
                    {
                        await Save();
                    }
                    else
                    {
                        await Navigation.PopAsync();
                    }
                });
            }
            return result;
        }

        private void UpdatePath(string pPath)
        {
            // The label update is posted to the main thread, while Path is assigned at once, so
            // Path can change before the label does. A null path shows the placeholder text.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (pPath != null)
                {
                    ctlBrowse.Text = pPath;
                }
                else
                {
                    ctlBrowse.Text = Strings.LocalizedStrings.Instance["FOLDER_PICKER"];
                }
            });

            this.viewModel.Sharing.Path = pPath;
        }

        async void Save_Clicked(object sender, EventArgs e)
        {
            await Save();
        }

        async Task Save()
        {
            string errMessage = null;

            // The order matters: IsSandbox is read first, then Path is cleared when sandboxed,
            // then DisplayPath copies the result. For example, with the switch on and Path
            // "/sdcard/x", both end up null.
            viewModel.Sharing.IsSandbox = ctlSwitchInternal.On;
            viewModel.Sharing.Path = viewModel.Sharing.IsSandbox ? null : viewModel.Sharing.Path;
            viewModel.Sharing.DisplayPath = viewModel.Sharing.Path;

            if (!SharingDataStore.Current.Validate(this.viewModel.Sharing, out errMessage))
            {
                await DisplayAlert(Strings.LocalizedStrings.Instance["ERROR"],errMessage, Strings.LocalizedStrings.Instance["OK"]);
            }
            else
            {
                // The page pops only after validation passes; otherwise the error is shown and the
                // page stays open.
                MessagingCenter.Send<NewSharingPage, Models.Sharing>(this, "AddItem", this.viewModel.Sharing);
                await Navigation.PopAsync();
            }
        }

        private void ctlSwitchInternal_OnChanged(object sender, ToggledEventArgs e)
        {
            mIsDirty = true;
            // Switch on removes the browse control from tsEmplacement; switch off adds it back.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (ctlSwitchInternal.On)
                    this.tsEmplacement.Remove(ctlBrowse);
                else
                    this.tsEmplacement.Add(ctlBrowse);
            });
        }

        async void ctlBrowse_Tapped(object sender, EventArgs e)
        {
            try
            {
                String sPath = this.viewModel.Sharing.Path;

                bool bAtLeastLollipop = Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop;

                String sChoice = null;
                String sChoiceStorageAccessFramework = Strings.LocalizedStrings.Instance["FOLDER_PICKER_ANDROID"];
                String sChoiceCustomPicker = Strings.LocalizedStrings.Instance["FOLDER_PICKER_CUSTOM"];

                // Without root, the storage access framework is chosen directly. With root on
                // Lollipop or later, an action sheet decides. On older versions the custom picker
                // always runs, because of the !bAtLeastLollipop test below.
                if (!Utils.AndroidRootAccess.IsRootAvailable) sChoice = sChoiceStorageAccessFramework;
                else if (bAtLeastLollipop)
                {
                    sChoice = await DisplayActionSheet(Strings.LocalizedStrings.Instance["FOLDER_PICKER"], Strings.LocalizedStrings.Instance["CANCEL"], null
                        , sChoiceStorageAccessFramework, sChoiceCustomPicker);
                }

                if (sChoice == sChoiceCustomPicker || !bAtLeastLollipop)
                {
                    // With no path yet, a refused root request starts the picker at the external
                    // storage root; if access is granted, sPath stays null.
                    if (sPath == null)
                    {
                        String Msg;
                        if (Utils.AndroidRootAccess.Current.RequestAccess(out Msg) == false)
                        {
                            sPath = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
                        }
                    }
                    this.viewModel.ChooseDirectoryCommand.Execute(sPath);
                }
                else if (sChoice == sChoiceStorageAccessFramework)
                {
                    String sUri = await Droid.MainActivity.GetStorageAccessFrameworkFolder(sPath);
                    // A null result leaves the current path unchanged.
                    if (sUri != null) UpdatePath(sUri);
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged, reported to analytics and shown with HResult in hex.
                // For example, HResult -2147024809 prints as 0x80070057, followed by the message
                // and any inner message.
                LibUtils.MyDebug.WriteLine("EX-vfdvVgfd4:{0}", ex);

                Utils.Analytics.SendEvent("SMB", "NewSharingPage Error", ex.Message);
                Utils.Analytics.SendException(ex, false);

                await DisplayAlert(Strings.LocalizedStrings.Instance["ERROR"], string.Format("0x{0:X} : {1} {2}", ex.HResult, ex.Message
                    , ex.InnerException != null ? ex.InnerException.Message : ""), Strings.LocalizedStrings.Instance["OK"]);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            // Subscribed here and removed in OnDisappearing, so repeated appearances don't stack
            // handlers.
            this.viewModel.Sharing.PropertyChanged += Sharing_PropertyChanged;
            
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            
            this.viewModel.Sharing.PropertyChanged -= Sharing_PropertyChanged;
        }

        private void Sharing_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            mIsDirty = true;
        }
    }
}
