/*
 * Runs a test screen that starts and stops an SMB server and lists the user sessions connected to
 * it. Tapping a menu item either toggles the server or runs a view-model command for users,
 * sharing or settings. Starting the server passes the preferred IPv4 address, the saved names and
 * the protocol switches, plus OnSessionChanged as the session callback. That callback merges each
 * reported connection's sessions into a dictionary keyed by connection and rebinds the sessions
 * list, and stopping the server clears both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Qualenix.Controls;
using Qualenix.Models;
using Qualenix.Services;
using Qualenix.Strings;
using SMBLib.Server;

namespace Qualenix 
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TestPage : MyContentPage
    {
        private TestViewModel viewModel;
        /// <summary>
        /// Flipped only after a start or stop call completes without throwing, so a failed call
        /// leaves it unchanged and the next tap retries the same action.
        /// </summary>
        bool bIsServerStarted = false;
        /// <summary>
        /// Keyed by connection identifier, so a new report for a connection replaces its old
        /// session list instead of adding to it.
        /// </summary>
        Dictionary<string, IList<SMBServer.UserSession>> mListConnectionUserSession = new Dictionary<string, IList<SMBServer.UserSession>>();

        public TestPage()
        {
            InitializeComponent();
            // The view model gets this page, and the page keeps it to call StartServer and
            // StopServer and run its commands.
            BindingContext = viewModel = new TestViewModel(this);
            ItemsListView.HeaderTemplate = CreateErrorTemplate();
            ItemsListView.ItemTemplate = CreateItemTemplate();
            ctlListSessions.ItemTemplate = CreateConnectionTemplate();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Items load only while the list is empty, so coming back to the page does not reload
            // them.
            if (viewModel.Items.Count == 0)
                viewModel.LoadItemsCommand.Execute(null);
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            HomeItem vItem = args.SelectedItem as HomeItem;
            if (vItem == null)
                return;
            // Clearing the selection lets the same item be tapped again; it raises this handler
            // once more with a null item, which the check above returns on.
            ItemsListView.SelectedItem = null;

            // An Id that matches no case is ignored.
            switch (vItem.Id)
            {
                case "START_STOP": await StartStopServer(); break;
                case "CREATE_USERS": viewModel.DisplayUsersCommand.Execute(null); break;
                case "CREATE_SHARINGS": viewModel.DisplaySharingCommand.Execute(null); break;
                case "SETTINGS": viewModel.DisplaySettingsCommand.Execute(null); break;
            }
        }

        async Task StartStopServer()
        {
            try
            {
                if (bIsServerStarted)
                {
                    await viewModel.StopServer();
                    // After a stop, old connections are dropped so a later start begins with an
                    // empty list.
                    mListConnectionUserSession.Clear();
                    ctlListSessions.ItemsSource = null;
                }
                else
                {
                    // If this returns null, the next line throws, and the catch below shows the
                    // message while leaving the flag as it was.
                    IPAndMac vIP = NetworkInterfaceHelper.GetPreferredIP();
                    await viewModel.StartServer(new TestViewModel.SMBServerArgs { ServerAddress = vIP.IPAddressV4.ToString(), NetBiosName = Settings.DeviceName, WorkgroupName = Settings.WorkgroupName,
                        SMBTransportType = SMBLib.SMBTransportType.DirectTCPTransport, IsSMB1Support = Settings.IsSMB1Allowed, IsSMB2Support = Settings.IsSMB2Allowed }, OnSessionChanged);
                }
                // This is reached only when the awaited call did not throw.
                bIsServerStarted = !bIsServerStarted;
            }
            catch (Exception ex)
            {
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], ex.Message, LocalizedStrings.Instance["OK"]);
            }
        }

        void OnSessionChanged(SMBServer.UserSessionModifiedArgs e)
        {
            // Each connection's sessions replace what it had; the list shows them all. The server reports from
            // its own thread: the dictionary is only touched on the main thread, where the list is rebuilt.
            Device.BeginInvokeOnMainThread(() =>
            {
                // A null argument or a null connection adds nothing, but the list below is still
                // rebuilt. For example, if connection A reports 2 sessions and later reports 1,
                // the entry for A then holds just that 1 session.
                foreach (SMBServer.UserSessionConnection vConnection in new[] { e?.ConnectionSMB1, e?.ConnectionSMB2 }.Where(a => a != null))
                    mListConnectionUserSession[vConnection.ConnectionIdentifier] = vConnection.AllSessions;
                // Each connection's sessions are flattened into one new list, so the control
                // receives a fresh source object on every report.
                ctlListSessions.ItemsSource = mListConnectionUserSession.Values.SelectMany(a => a).ToList();
            });
        }

        private object FindStaticResource(string key)
        {
            object value;
            // The page's own resources are checked first, then the application's; null means
            // neither has the key.
            if (Resources != null && Resources.TryGetValue(key, out value))
                return value;
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }

        private DataTemplate CreateConnectionTemplate()
        {
            return new DataTemplate(() =>
            {
                var cell = new ViewCell();

                var disconnectItem = new MenuItem();
                // The command parameter is the session shown in the row.
                disconnectItem.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
                // The row's binding context is the session, so the text binds through this page's
                // context to the view model's Strings indexer.
                disconnectItem.SetBinding(MenuItem.TextProperty, new Binding("BindingContext.Strings[DISCONNECT].Value", source: this));
                disconnectItem.IsDestructive = true;
                cell.ContextActions.Add(disconnectItem);

                var grid = new Grid { BackgroundColor = Color.Transparent };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The middle column takes the remaining width between the auto-sized icon and info
                // columns.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var iconLabel = new MyLabel { Text = "\uE853" };
                iconLabel.SetDynamicResource(Label.TextColorProperty, "MyBlue");
                // The font family comes from the "Material" resource, read as an
                // OnPlatform<string> and converted to the current platform's value.
                iconLabel.FontFamily = (string)(OnPlatform<string>)FindStaticResource("Material");
                iconLabel.FontSize = 40;
                iconLabel.Margin = new Thickness(5);
                iconLabel.VerticalOptions = LayoutOptions.Center;
                grid.Children.Add(iconLabel);

                var userLabel = new MyLabel();
                Grid.SetColumn(userLabel, 1);
                userLabel.SetBinding(Label.TextProperty, new Binding("UserName"));
                userLabel.SetDynamicResource(Label.TextColorProperty, "MediumBlackTextColor");
                userLabel.VerticalOptions = LayoutOptions.Center;
                grid.Children.Add(userLabel);

                var infoStack = new StackLayout();
                Grid.SetColumn(infoStack, 2);
                infoStack.VerticalOptions = LayoutOptions.Center;
                infoStack.Margin = new Thickness(10);

                var machineLabel = new MyLabel();
                machineLabel.SetBinding(Label.TextProperty, new Binding("MachineName"));
                machineLabel.SetDynamicResource(Label.TextColorProperty, "LightGrayTextColor");
                machineLabel.HorizontalOptions = LayoutOptions.End;
                machineLabel.FontSize = 12;
                infoStack.Children.Add(machineLabel);

                var smb1Label = new MyLabel { Text = "SMB1" };
                smb1Label.SetDynamicResource(Label.TextColorProperty, "LightGrayTextColor");
                smb1Label.Opacity = 0.5;
                smb1Label.FontSize = 10;
                smb1Label.HorizontalOptions = LayoutOptions.End;
                // Each protocol tag is shown only while its flag on the session is true.
                smb1Label.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSMB1"));
                infoStack.Children.Add(smb1Label);

                var smb2Label = new MyLabel { Text = "SMB2" };
                smb2Label.SetDynamicResource(Label.TextColorProperty, "LightGrayTextColor");
                smb2Label.Opacity = 0.5;
                smb2Label.FontSize = 10;
                smb2Label.HorizontalOptions = LayoutOptions.End;
                smb2Label.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSMB2"));
                infoStack.Children.Add(smb2Label);

                // The info stack sits in the third column, with its labels aligned right.
                grid.Children.Add(infoStack);

                cell.View = grid;
                return cell;
            });
        }
    }
}
