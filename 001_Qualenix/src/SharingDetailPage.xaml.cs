/*
 * Edits one sharing entry: its name, description, enabled switch, internal switch and folder path.
 * Unsaved changes are tracked in mIsDirty, but only while mbIsAppeared is true, so values set
 * during construction and binding do not count. Saving first validates a copy built from the
 * controls, then copies it onto the view model's Sharing, broadcasts "UpdateItem" and pops the
 * page. A folder arrives either straight from the storage access framework or later through
 * "OnChooseFolder" messages, which are unsubscribed when PageClosed fires.
 */
using LibUtils;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Qualenix.Controls;
using Qualenix.Models;
using Qualenix.Utils;
using Qualenix.Strings;
using Qualenix.Droid;

namespace Qualenix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SharingDetailPage : MyContentPage
    {
        /// <summary>
        /// The page writes the chosen path and the saved values straight into this view model's
        /// Sharing instance, so whoever holds that instance sees the edits.
        /// </summary>
        SharingDetailViewModel viewModel;

        // Members
        private bool mIsDirty;

        // Look for changes
        private bool mbIsAppeared;

        
		/// <summary>
		/// Builds a Sharing with no name, description or path and wraps it in a new view model.
		/// Unlike the other constructor, it subscribes to no folder messages and does not pre-fill
		/// the browse text.
		/// </summary>
		public SharingDetailPage()
        {
			InitializeComponent();
            this.PageClosed += SharingDetailPage_PageClosed;
            
            Sharing item = new Sharing(null, null, true, true, null);

            this.viewModel = new SharingDetailViewModel(this, item);
            BindingContext = this.viewModel;
        }

        public SharingDetailPage(SharingDetailViewModel viewModel)
        {
            this.PageClosed += SharingDetailPage_PageClosed;

            InitializeComponent();

            BindingContext = this.viewModel = viewModel;
            
            // For entries flagged IsCantDelete, the whole tsEmplacement section, which holds the
            // browse cell, is removed from the table.
            if(this.viewModel.Sharing.IsCantDelete == true)
            {
                this.tblRoot.Remove(tsEmplacement);
            }

            // Path
            if (this.viewModel.Sharing.IsSandbox == false)
            {
                this.ctlBrowse.Text = this.viewModel.Sharing.DisplayPath;
            }

            // MessagingCenter keys subscriptions by sender type, so the same message name needs
            // one subscription per sender. Null or empty paths are ignored, leaving the current
            // path in place.
            MessagingCenter.Subscribe<SharingDetailViewModel, string>(this, "OnChooseFolder", (obj, pPath) =>
            {
                if (!String.IsNullOrEmpty(pPath))
                {
                    UpdatePath(pPath);
                }
            }
            );

            MessagingCenter.Subscribe<UCDirectoryChooserViewModel, string>(this, "OnChooseFolder", (obj, pPath) =>
            {
                if (!String.IsNullOrEmpty(pPath))
                {
                    UpdatePath(pPath);
                }
            }
            );
        }

        /// <summary>
        /// Detaches itself so it runs only once, and drops both subscriptions so a closed page
        /// stops reacting to folder choices.
        /// </summary>
        private void SharingDetailPage_PageClosed(object sender, object e)
        {
            this.PageClosed -= SharingDetailPage_PageClosed;
            MessagingCenter.Unsubscribe<SharingDetailViewModel, string>(this, "OnChooseFolder");
            MessagingCenter.Unsubscribe<UCDirectoryChooserViewModel, string>(this, "OnChooseFolder");
        }

        /// <summary>
        /// Returning true marks the back press as handled, so the page stays while the queued alert
        /// asks the user. Save runs Save, which pops only if validation passes; Close pops without
        /// saving. When nothing changed, false lets normal back navigation proceed.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            bool bIsDirty = this.mIsDirty;

            if (bIsDirty == true)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (await DisplayAlert(LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_TITLE"], LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_DESCRIPTION"], LocalizedStrings.Instance["SAVE"], LocalizedStrings.Instance["CLOSE"]))
                    {
                        await Save();
                    }
                    else
                    {
                        // Back
                        await Navigation.PopAsync();
                    }
                });
            }

            return bIsDirty;
        }

        /// <summary>
        /// The label update is queued on the main thread, but Path is assigned right away on the
        /// calling thread. A null path shows the FOLDER_PICKER text instead.
        /// </summary>
        private void UpdatePath(String pPath)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (pPath != null)
                {
                    this.ctlBrowse.Text = pPath;
                }
                else
                {
                    this.ctlBrowse.Text = LocalizedStrings.Instance["FOLDER_PICKER"];
                }
            });

            this.viewModel.Sharing.Path = pPath;
        }

        async void Update_Clicked(object sender, EventArgs e)
        {
            await this.Save();
        }

        private async System.Threading.Tasks.Task Save()
        {
            try
            {
                // Builds a separate candidate so a failed validation leaves the bound Sharing
                // untouched.
                var sharing = new Sharing(txtName.Text, txtDescription.Text, true, this.switchEnabled.On, null);
                sharing.IsSandbox = this.ctlSwitchInternal.On;
                // An internal (sandbox) sharing keeps no Path, while DisplayPath still keeps the
                // last chosen one. For example, internal on and path "/sdcard/x" give Path null
                // and DisplayPath "/sdcard/x".
                sharing.Path = sharing.IsSandbox ? null : this.viewModel.Sharing.Path;
                sharing.DisplayPath = this.viewModel.Sharing.Path;
                // Copying the ID makes the candidate refer to the same entry as the one being
                // edited.
                sharing.ID = this.viewModel.Sharing.ID;

                string sMessage;
                // Validate
                if (!SharingDataStore.Current.Validate(sharing, out sMessage))
                {
                    await DisplayAlert(LocalizedStrings.Instance["ERROR"], sMessage, LocalizedStrings.Instance["OK"]);
                    return;
                }

                // Update item
                this.viewModel.Sharing.Name = sharing.Name;
                this.viewModel.Sharing.Description = sharing.Description;
                this.viewModel.Sharing.IsActivated = sharing.IsActivated;
                this.viewModel.Sharing.IsSandbox = sharing.IsSandbox;
                this.viewModel.Sharing.Path = sharing.Path;
                // These assignments change the same instance that is then sent with "UpdateItem",
                // so receivers get the edited object itself rather than the candidate copy.
                this.viewModel.Sharing.DisplayPath = sharing.DisplayPath;
                
                // Update
                MessagingCenter.Send(this, "UpdateItem", this.viewModel.Sharing);

                // Back
                await Navigation.PopAsync();
            }
            catch (Exception ex)
            {
                // Any exception is logged and shown, and the page stays open with the user's input
                // intact.
                MyDebug.WriteLine(String.Format("EX-{0}",ex));
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], ex.Message, LocalizedStrings.Instance["OK"]);
            }
        }

        /// <summary>
        /// Hides the browse cell while internal storage is on and adds it back when it is turned
        /// off. The change is queued on the main thread.
        /// </summary>
        private void ctlSwitchInternal_OnChanged(object sender, ToggledEventArgs e)
        {
            if (this.mbIsAppeared == true)
            {
                this.mIsDirty = true;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                if (this.ctlSwitchInternal.On == true)
                {
                    this.tsEmplacement.Remove(this.ctlBrowse);
                }
                else
                {
                    this.tsEmplacement.Add(this.ctlBrowse);
                }
            });
        }
        

        /// <summary>
        /// Picks a folder chooser. Below Lollipop, the custom chooser is always used. On Lollipop
        /// or later without root, the storage access framework is used directly. On Lollipop or
        /// later with root, an action sheet lets the user choose. Cancel returns the CANCEL text,
        /// which matches neither branch, so nothing happens.
        /// </summary>
        private async void ctlBrowse_Tapped(object sender, EventArgs e)
        {
            try
            {
                string sPath = this.viewModel.Sharing.Path;

                // Android version
                int nVersion = (int)Android.OS.Build.VERSION.SdkInt;
                bool bAtLeastLollipop = false;
                if (nVersion >= (int)Android.OS.BuildVersionCodes.Lollipop)
                {
                    bAtLeastLollipop = true;
                }

                String sChoice = null;

                var sChoiceStorageAccessFramework = LocalizedStrings.Instance["FOLDER_PICKER_ANDROID"];
                var sChoiceCustomPicker = LocalizedStrings.Instance["FOLDER_PICKER_CUSTOM"];

                if (AndroidRootAccess.IsRootAvailable == false)
                {
                    sChoice = sChoiceStorageAccessFramework;
                }
                else
                {
                    // Propose the user to choice
                    if (bAtLeastLollipop == true)
                    {
                        sChoice = await DisplayActionSheet(
                            LocalizedStrings.Instance["FOLDER_PICKER"],
                            LocalizedStrings.Instance["CANCEL"],
                            null,
                            new string[]
                            {
                                sChoiceStorageAccessFramework,
                                sChoiceCustomPicker
                            });
                    }
                }
                

                // Choice was Custom (for <5.0)
                if (sChoice == sChoiceCustomPicker || bAtLeastLollipop == false)
                {
                    #region UCDirectoryChooser

                    // With no current path, root access is requested. If that fails, browsing
                    // starts at the external storage root; if it succeeds, sPath stays null.
                    if (sPath == null)
                    {
                        String sError;
                        if (!AndroidRootAccess.Current.RequestAccess(out sError))
                        {
                            // Set initial folder
                            sPath = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
                        }
                    }

                    // The custom chooser's result comes back later as an "OnChooseFolder" message,
                    // handled by the constructor's subscriptions.
                    this.viewModel.ChooseDirectoryCommand.Execute(sPath);

                    #endregion
                }
                else if(sChoice == sChoiceStorageAccessFramework) // Choice was Framework
                {
                    #region Storage Access Framework

                    // Here the result is awaited directly. A null result leaves the path
                    // unchanged.
                    var sFolder = await MainActivity.GetStorageAccessFrameworkFolder(sPath);

                    if (sFolder != null)
                    {
                        UpdatePath(sFolder);
                    }

                    #endregion
                }

            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("EX-vfdvCgfd4:{0}", ex);
                Analytics.SendEvent("SMB", "SharingDetailPage Error", ex.Message);
                Analytics.SendException(ex, false);
                // Shows HResult in hex with the message and, when present, the inner exception's
                // message, after reporting the error to analytics.
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], String.Format("0x{0:X} : {1} {2}", ex.HResult, ex.Message, ex.InnerException != null ? ex.InnerException.Message : ""), LocalizedStrings.Instance["OK"]);
            }
        }

        /// <summary>
        /// The flag is set before base runs, and Sharing changes are watched only while the page is
        /// visible. OnDisappearing undoes both, keeping the handler from being added twice when
        /// another page is pushed on top and this one reappears.
        /// </summary>
        protected override void OnAppearing()
        {
            this.mbIsAppeared = true;

            base.OnAppearing();

            // My sharing modifications
            this.viewModel.Sharing.PropertyChanged += Sharing_PropertyChanged;
        }

        protected override void OnDisappearing()
        {
            this.mbIsAppeared = false;

            base.OnDisappearing();

            // Unregister
            this.viewModel.Sharing.PropertyChanged -= Sharing_PropertyChanged;
        }

        private void Sharing_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.mbIsAppeared == true)
            {
                this.mIsDirty = true;
            }
        }

        /// <summary>
        /// PropertyChanged fires for many control properties, such as focus or layout, so only Text
        /// changes count as edits.
        /// </summary>
        void txtName_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.mbIsAppeared == true && e.PropertyName == "Text")
            {
                this.mIsDirty = true;
            }
        }

        void txtDescription_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.mbIsAppeared == true && e.PropertyName == "Text")
            {
                this.mIsDirty = true;
            }
        }

        /// <summary>
        /// Only changes to the switch's On state count as edits, and only after the page has
        /// appeared.
        /// </summary>
        void switchEnabled_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.mbIsAppeared == true && e.PropertyName == "On")
            {
                this.mIsDirty = true;
            }
        }
    }
}
