/*
 * Creates a new credential: the page binds a fresh favorite credential to its view model and marks
 * itself dirty once any property of that credential changes while shown. Pressing back on a dirty
 * page asks whether to save or close. Saving validates through the credential store and either
 * shows the returned error or sends the credential with the "AddItem" message and pops the page.
 */
using SMBLib.Client;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Qualenix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewCredentialPage : Qualenix.Controls.MyContentPage
    {
        NewCredentialViewModel viewModel;
        /// <summary>
        /// Set only by Credential_PropertyChanged and never cleared on this page; it decides
        /// whether a back press is intercepted.
        /// </summary>
        bool mIsDirty;

        public NewCredentialPage()
        {
            InitializeComponent();

            PageClosed += NewCredentialPage_PageClosed;

            viewModel = new NewCredentialViewModel();
            viewModel.Credential = new SMBCredential { IsFavorite = true };

            BindingContext = viewModel;
        }

        void NewCredentialPage_PageClosed(object sender, object e)
        {
            PageClosed -= NewCredentialPage_PageClosed;
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true cancels the default back navigation, so the prompt runs later on the
            // main thread and closes the page itself; false lets the system go back at once.
            bool back = mIsDirty;

            if (back)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (await DisplayAlert(
                        Strings.LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_TITLE"],
                        Strings.LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_DESCRIPTION"],
                        Strings.LocalizedStrings.Instance["SAVE"],
                        Strings.LocalizedStrings.Instance["CLOSE"]))
                    {
                        // When validation fails, Save only shows the error, and the page stays
                        // open.
                        await Save();
                    }
                    else
                        await Navigation.PopAsync();
                });
            }

            return back;
        }

        async void Save_Clicked(object sender, EventArgs e)
        {
            await Save();
        }

        async Task Save()
        {
            string error;

            // Save new device
            if (!CredentialDataStore.Current.Validate(viewModel.Credential, out error))
            {
                await DisplayAlert(
                    Strings.LocalizedStrings.Instance["ERROR"],
                    error,
                    Strings.LocalizedStrings.Instance["OK"]);
            }
            else
            {
                MessagingCenter.Send(this, "AddItem", viewModel.Credential);
                await Navigation.PopAsync();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Subscribed on appearing and removed on disappearing, so edits count toward the dirty
            // flag only while the page is visible.
            viewModel.Credential.PropertyChanged += Credential_PropertyChanged;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            viewModel.Credential.PropertyChanged -= Credential_PropertyChanged;
        }

        void Credential_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            mIsDirty = true;
        }
    }
}
