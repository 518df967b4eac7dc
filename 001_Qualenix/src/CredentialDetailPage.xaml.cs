/*
 * Edits an SMB credential on a page whose fields are bound to a view model, and tracks whether
 * anything changed while the page is visible. Saving builds a new credential from the text fields,
 * validates it through the credential data store, copies the values onto the view model's
 * credential, broadcasts it and closes the page. The Update button and the back-button prompt both
 * go through the same save path.
 */
using SMBLib.Client;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Qualenix.Strings;
using System.ComponentModel;
using Qualenix.Controls;

namespace Qualenix
{
    public partial class CredentialDetailPage: MyContentPage
    {
        CredentialDetailViewModel viewModel;
        /// <summary>
        /// Set by credential or text-field changes while visible; the back button reads it to
        /// decide whether to prompt.
        /// </summary>
        bool mIsDirty;
        /// <summary>
        /// Gates dirty marking, so property changes raised before OnAppearing or after
        /// OnDisappearing (such as the initial binding of the fields) do not mark the page dirty.
        /// </summary>
        bool mbIsAppeared= false;

        ~CredentialDetailPage()
        {
            LibUtils.MyDebug.WriteLine("~FINALIZER {0}", "UserDetailPage");
        }

        /// <summary>
        /// Creates a blank favorite credential to fill in; this constructor alone hooks PageClosed,
        /// and the handler removes itself when the page closes.
        /// </summary>
        public CredentialDetailPage()
        {
            InitializeComponent();
            PageClosed += CredentialDetailPage_PageClosed;

            var item = new SMBCredential
            {
                IsFavorite = true
            };

            viewModel = new CredentialDetailViewModel(item);
            BindingContext = this.viewModel;
        }

        public CredentialDetailPage(CredentialDetailViewModel viewModel)
        {
            InitializeComponent();

            BindingContext = this.viewModel = viewModel;
        }

        private void CredentialDetailPage_PageClosed(object sender, object e)
        {
            PageClosed -= CredentialDetailPage_PageClosed;
        }

        /// <summary>
        /// Returning true marks the press as handled, so the page stays open while the prompt runs
        /// on the main thread; the override cannot await it. If Save fails validation, the page
        /// remains open. When nothing changed, it returns false and the default back navigation
        /// proceeds.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            bool bResult = mIsDirty;
            if (bResult)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if ( await DisplayAlert(LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_TITLE"], LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_DESCRIPTION"],LocalizedStrings.Instance["SAVE"], LocalizedStrings.Instance["CLOSE"]))
                    {
                        await Save();
                    }
                    else
                    {
                        await Navigation.PopAsync();
                    }
                }
                    );
            }
            return bResult;
        }

        protected override void OnAppearing()
        {
            mbIsAppeared = true;
            base.OnAppearing();

            // Paired with the removal in OnDisappearing, so the handler only reacts while the page
            // is shown.
            viewModel.Credential.PropertyChanged += ViewModel_PropertyChanged;
  
        }

        protected override void OnDisappearing()
        {
            mbIsAppeared = false;
            base.OnDisappearing();
            viewModel.Credential.PropertyChanged -= ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (mbIsAppeared)
            {
                mIsDirty = true;
            }
        }

        async void Update_Clicked(object sender, EventArgs e)
        {
            await Save();

        }

        async Task Save()
        {
            try
            {

                // Blank port text becomes 0; for example "445" gives 445 and " " gives 0, while
                // non-numeric text makes Convert.ToInt32 throw, which is caught below and shown as
                // an error.
                SMBCredential credential = new SMBCredential(
                txtDeviceName.Text,
                txtLogin.Text,
                txtPassword.Text,
                string.IsNullOrWhiteSpace(txtPortSMB445.Text) ? 0: Convert.ToInt32(txtPortSMB445.Text),
                string.IsNullOrWhiteSpace(txtPortNetbios137.Text) ? 0 : Convert.ToInt32(txtPortNetbios137.Text)
                );
                // Carries the existing ID so validation and UpdateItem receivers treat this as the
                // same record.
                credential.ID = viewModel.Credential.ID;

                string sError;
                // On failure the message is shown and the page stays open with its edits.
                if (!CredentialDataStore.Current.Validate(credential, out sError))
                {
                    await DisplayAlert(LocalizedStrings.Instance["ERROR"], sError, LocalizedStrings.Instance["OK"]);
                    return;
                }

                // Updates the existing instance in place rather than replacing it, so whoever
                // holds this credential sees the new values.
                viewModel.Credential.DeviceName = credential.DeviceName;
                viewModel.Credential.Login = credential.Login;
                viewModel.Credential.Password = credential.Password;
                viewModel.Credential.TCPPort = credential.TCPPort;
                viewModel.Credential.UDPPort = credential.UDPPort;

                // The updated credential is sent to UpdateItem subscribers before the page is
                // popped.
                MessagingCenter.Send(this, "UpdateItem", viewModel.Credential);
                await Navigation.PopAsync();
            }
            catch (Exception ex)
            {
                LibUtils.MyDebug.WriteLine($@"EX-{ex}");
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], ex.Message, LocalizedStrings.Instance["OK"]);
            }
        }


        /// <summary>
        /// The five field handlers are identical: only a Text change counts as an edit.
        /// </summary>
        private void txtDeviceName_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared)
            {
                if (e.PropertyName == "Text")
                {
                    mIsDirty = true;
                }
            }
        }

        private void txtLogin_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared)
            {
                if (e.PropertyName == "Text")
                {
                    mIsDirty = true;
                }
            }
        }

        private void txtPassword_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared)
            {
                if (e.PropertyName == "Text")
                {
                    mIsDirty = true;
                }
            }
        }

        private void txtPortSMB445_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared)
            {
                if (e.PropertyName == "Text")
                {
                    mIsDirty = true;
                }
            }
        }

        private void txtPortNetbios137_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (mbIsAppeared)
            {
                if (e.PropertyName == "Text")
                {
                    mIsDirty = true;
                }
            }
        }
    }
}
