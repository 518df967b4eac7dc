/*
 * Builds the network browsing page's whole view in code: toolbar items, an item list, a floating
 * paste button, a copy/cut/delete bar and three hidden form overlays, with most text, visibility
 * and commands bound to the page's binding context. InitializeComponent creates each piece through
 * the static helpers below, which share theme colors looked up by resource key. The overlays start
 * hidden and cover the whole page when they are shown.
 */
using Qualenix.Controls;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.InAppBilling;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Qualenix
{
    public partial class BrowseNetworkPage : MyContentPage
    {
        /// <summary>
        /// Controls are kept as fields so the page's event handlers can reach them after
        /// InitializeComponent has built them.
        /// </summary>
        ToolbarItem tbiRefresh;
        ToolbarItem tbiAdd;
        ToolbarItem tbiSelectionMode;
        MyListView ItemsListView;
        Grid GridPaste;
        MyButton btnPaste;
        Button btnCopy;
        Button btnCut;
        Button btnDelete;
        Grid gridLoginOverlay;
        MyEntryCell txtLogin;
        PasswordCell txtPassword;
        MyEntryCell txtPortSMB445;
        Grid gridRenameOverlay;
        MyEntryCell txtFileName;
        Grid gridNewDirectory;
        MyEntryCell txtDirectoryName;

        /// <summary>
        /// Changes only the three buttons, not their row; that row's own visibility stays bound to
        /// IsMultiSelect, so both must be true for the buttons to show.
        /// </summary>
        public void SetBtnsIsVisible(bool visible)
        {
            btnCopy.IsVisible = visible;
            btnCut.IsVisible = visible;
            btnDelete.IsVisible = visible;
        }

        /// <summary>
        /// The last overlays in the content grid's child list are drawn above the list and bars, so
        /// a shown overlay blocks taps on them.
        /// </summary>
        private void InitializeComponent()
        {
            this.SetBinding(TitleProperty, "Title");
            ControlTemplate = FromResources<ControlTemplate>("DefaultTemplate");

            tbiRefresh = new ToolbarItem();
            tbiRefresh.SetBinding(MenuItem.TextProperty, "Strings[REFRESH].Value");
            tbiRefresh.SetBinding(MenuItem.CommandProperty, "LoadItemsCommand");
            tbiRefresh.Clicked += TbiRefresh_Clicked;
            tbiRefresh.Icon = PlatformIcon("Symbol:Refresh", "ic_refresh_white_24dp.png", "Symbol:Refresh");
            ToolbarItems.Add(tbiRefresh);

            tbiAdd = new ToolbarItem();
            tbiAdd.SetBinding(MenuItem.TextProperty, "Strings[ADD].Value");
            tbiAdd.Clicked += tbiAdd_Clicked;
            tbiAdd.Icon = PlatformIcon("Symbol:Add", "ic_add_circle_white_24dp.png", "Symbol:Add");
            ToolbarItems.Add(tbiAdd);

            tbiSelectionMode = new ToolbarItem();
            tbiSelectionMode.Clicked += TbiSelectionMode_Clicked;
            tbiSelectionMode.SetBinding(MenuItem.TextProperty, "Strings[LISTVIEW_SELECTION_MODE].Value");
            tbiSelectionMode.Icon = PlatformIcon("Symbol:Compose", "ic_check_white_24dp.png", "Symbol:Bullets");
            ToolbarItems.Add(tbiSelectionMode);

            ItemsListView = new MyListView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = true,
                IsPullToRefreshEnabled = true,
                SeparatorVisibility = SeparatorVisibility.None,
                HeaderTemplate = new DataTemplate(LoadErrorMessageTemplate),
                ItemTemplate = new DataTemplate(CreateItemCell)
            };
            ItemsListView.SetDynamicResource(VisualElement.BackgroundColorProperty, "PrimaryBkg");
            ItemsListView.SetBinding(ListView.ItemsSourceProperty, "Items");
            ItemsListView.SetBinding(ListView.RefreshCommandProperty, "LoadItemsCommand");
            ItemsListView.SetBinding(ListView.IsRefreshingProperty, "IsBusy", BindingMode.OneWay);
            ItemsListView.ItemSelected += ItemsListView_OnItemSelected;
            ItemsListView.SetDynamicResource(MyListView.SelectedColorProperty, "PrimaryBkg");
            ItemsListView.SetBinding(ListView.HeaderProperty, ".");

            btnPaste = new MyButton
            {
                Margin = new Thickness(10),
                BorderRadius = 40,
                WidthRequest = 80,
                HeightRequest = 80,
                Text = "",
                FontAttributes = FontAttributes.Bold,
                Opacity = 0.8
            };
            btnPaste.SetDynamicResource(VisualElement.BackgroundColorProperty, "MyOrange");
            btnPaste.SetDynamicResource(Button.TextColorProperty, "MyBlack");
            btnPaste.Clicked += BtnPaste_Clicked;

            var pasteIcon = new MyLabel
            {
                Text = "\uE14F",
                FontFamily = FromResources<string>("Material"),
                FontSize = 20,
                InputTransparent = true,
                HorizontalOptions = LayoutOptions.Center,
                IsEnabled = false
            };
            pasteIcon.SetDynamicResource(Label.TextColorProperty, "MyBlack");

            var pasteLabel = new MyLabel
            {
                FontSize = 13,
                InputTransparent = true,
                HorizontalOptions = LayoutOptions.Center,
                IsEnabled = false
            };
            pasteLabel.SetBinding(Label.TextProperty, "Strings[PASTE].Value");
            pasteLabel.SetDynamicResource(Label.TextColorProperty, "MyBlack");

            var pasteContent = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Spacing = 0,
                HorizontalOptions = LayoutOptions.Center,
                InputTransparent = true,
                Children = { pasteIcon, pasteLabel }
            };

            GridPaste = new Grid
            {
                ColumnSpacing = 0,
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.End,
                Children = { btnPaste, pasteContent }
            };
            Grid.SetRow(GridPaste, 0);
            GridPaste.SetBinding(VisualElement.IsVisibleProperty, "HasClipboardDataAvailable");

            btnCopy = CreateSelectionButton(0, "Strings[COPY].Value", new Thickness(10, 10, 0, 10), BtnCopy_Clicked);
            btnCut = CreateSelectionButton(1, "Strings[CUT].Value", new Thickness(10, 10, 0, 10), BtnCut_Clicked);
            btnDelete = CreateSelectionButton(2, "Strings[DELETE].Value", new Thickness(10, 10, 10, 10), BtnDelete_Clicked);

            var selectionButtons = new Grid
            {
                ColumnSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                Children = { btnCopy, btnCut, btnDelete }
            };
            Grid.SetRow(selectionButtons, 1);
            selectionButtons.SetBinding(VisualElement.IsVisibleProperty, "IsMultiSelect");

            txtLogin = new MyEntryCell
            {
                Keyboard = Keyboard.Chat,
                HorizontalTextAlignment = FromResources<TextAlignment>("FormAlignmentRight")
            };
            txtLogin.SetBinding(EntryCell.LabelProperty, "Strings[USER_NAME].Value");
            txtLogin.SetBinding(EntryCell.PlaceholderProperty, "Strings[HINT_LOGIN_SMB].Value");
            SetCellColors(txtLogin, MyEntryCell.TextColorProperty);

            txtPassword = new PasswordCell();
            txtPassword.SetBinding(EntryCell.LabelProperty, "Strings[PASSWORD].Value");
            txtPassword.SetBinding(EntryCell.PlaceholderProperty, "Strings[PASSWORD].Value");
            txtPassword.SetValue(EntryCell.HorizontalTextAlignmentProperty, TextAlignment.End);
            SetCellColors(txtPassword, PasswordCell.TextColorProperty);

            txtPortSMB445 = new MyEntryCell
            {
                Placeholder = "445",
                Keyboard = Keyboard.Numeric,
                HorizontalTextAlignment = FromResources<TextAlignment>("FormAlignmentRight")
            };
            txtPortSMB445.SetBinding(EntryCell.LabelProperty, "Strings[TCP_PORT].Value");
            SetCellColors(txtPortSMB445, MyEntryCell.TextColorProperty);

            var loginSection = new TableSection { txtLogin, txtPassword, txtPortSMB445 };
            loginSection.SetBinding(TableSectionBase.TitleProperty, "Strings[LOGIN].Value");
            gridLoginOverlay = CreateOverlay(loginSection, "Strings[CONNECT].Value", BtnCancelConnect_Clicked, BtnConnect_Clicked);

            txtFileName = new MyEntryCell
            {
                Keyboard = Keyboard.Chat,
                HorizontalTextAlignment = FromResources<TextAlignment>("FormAlignmentRight")
            };
            txtFileName.SetBinding(EntryCell.LabelProperty, "Strings[FILENAME].Value");
            txtFileName.SetBinding(EntryCell.PlaceholderProperty, "Strings[FILENAME].Value");
            SetCellColors(txtFileName, MyEntryCell.TextColorProperty);
            txtFileName.SetBinding(EntryCell.TextProperty, "Name");

            var renameSection = new TableSection { txtFileName };
            renameSection.SetBinding(TableSectionBase.TitleProperty, "Strings[RENAME].Value");
            gridRenameOverlay = CreateOverlay(renameSection, "Strings[RENAME].Value", BtnCancelRename_Clicked, BtnRename_Clicked);

            txtDirectoryName = new MyEntryCell
            {
                Keyboard = Keyboard.Chat,
                HorizontalTextAlignment = FromResources<TextAlignment>("FormAlignmentRight")
            };
            txtDirectoryName.SetBinding(EntryCell.LabelProperty, "Strings[FOLDERNAME].Value");
            txtDirectoryName.SetBinding(EntryCell.PlaceholderProperty, "Strings[FOLDERNAME].Value");
            SetCellColors(txtDirectoryName, MyEntryCell.TextColorProperty);
            txtDirectoryName.SetBinding(EntryCell.TextProperty, "Name");

            var newDirectorySection = new TableSection { txtDirectoryName };
            newDirectorySection.SetBinding(TableSectionBase.TitleProperty, "Strings[CREATE_FOLDER].Value");
            gridNewDirectory = CreateOverlay(newDirectorySection, "Strings[OK].Value", BtnCancelNewDirectory_Clicked, BtnNewDirectory_Clicked);

            Content = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children =
                {
                    ItemsListView,
                    GridPaste,
                    selectionButtons,
                    gridLoginOverlay,
                    gridRenameOverlay,
                    gridNewDirectory
                }
            };
        }

        private static T FromResources<T>(string key)
        {
            // An OnPlatform resource goes through its implicit conversion to T for the current
            // platform; any other value is cast directly, which throws if it is not a T.
            return Application.Current.Resources[key] is OnPlatform<T> vOnPlatform ? vOnPlatform : (T)Application.Current.Resources[key];
        }

        /// <summary>
        /// The iOS and Windows entries are symbol names and Android's is a drawable file name; only
        /// the running platform's entry is used.
        /// </summary>
        private static FileImageSource PlatformIcon(string iosIcon, string androidIcon, string winPhoneIcon)
        {
            return new OnPlatform<FileImageSource>
            {
                iOS = iosIcon,
                Android = androidIcon,
                WinPhone = winPhoneIcon
            };
        }

        /// <summary>
        /// Takes the text color property as a parameter because MyEntryCell and PasswordCell each
        /// declare their own.
        /// </summary>
        private static void SetCellColors(Cell cell, BindableProperty textColorProperty)
        {
            cell.SetDynamicResource(EntryCell.LabelColorProperty, "MediumGrayTextColor");
            cell.SetDynamicResource(textColorProperty, "MediumBlackTextColor");
        }

        /// <summary>
        /// The column is 0, 1 or 2 in the three-star grid, so each button gets a third of the
        /// width.
        /// </summary>
        private static Button CreateSelectionButton(int column, string textPath, Thickness margin, EventHandler clicked)
        {
            var button = new Button
            {
                Margin = margin,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(button, column);
            button.SetBinding(Button.TextProperty, textPath);
            button.Clicked += clicked;
            return button;
        }

        /// <summary>
        /// Lays out the table above a cancel/confirm row in equal halves; only the confirm caption
        /// varies per overlay, while cancel always reads the CANCEL string.
        /// </summary>
        private static Grid CreateOverlay(TableSection section, string confirmTextPath, EventHandler cancelClicked, EventHandler confirmClicked)
        {
            var table = new MyTableView
            {
                Intent = TableIntent.Settings,
                Root = new TableRoot { section }
            };
            Grid.SetRow(table, 0);
            table.SetDynamicResource(MyTableView.GroupHeaderColorProperty, "SettingsTitle");
            table.SetDynamicResource(MyTableView.GroupHeaderBackgroundProperty, "SettingsTitleBackground");
            table.SetDynamicResource(MyTableView.SeparatorColorProperty, "SettingsSeparator");
            table.SetDynamicResource(VisualElement.BackgroundColorProperty, "SettingsBackground");

            var cancelButton = new Button { TextColor = Color.White };
            Grid.SetColumn(cancelButton, 0);
            cancelButton.SetBinding(Button.TextProperty, "Strings[CANCEL].Value");
            cancelButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "MyLightGray_Dark");
            cancelButton.Clicked += cancelClicked;

            var confirmButton = new Button { TextColor = Color.White };
            Grid.SetColumn(confirmButton, 1);
            confirmButton.SetBinding(Button.TextProperty, confirmTextPath);
            confirmButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "MyBlue");
            confirmButton.Clicked += confirmClicked;

            var buttons = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                Children = { cancelButton, confirmButton }
            };
            Grid.SetRow(buttons, 1);

            var form = new Grid
            {
                Margin = new Thickness(5),
                VerticalOptions = LayoutOptions.Center,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children = { table, buttons }
            };

            var frame = new Grid
            {
                Margin = new Thickness(30),
                VerticalOptions = LayoutOptions.Center,
                Children = { form }
            };
            frame.SetDynamicResource(VisualElement.BackgroundColorProperty, "Primary");

            // Starts hidden; showing it is left to the page's handlers, and the transparent
            // background still catches taps around the form.
            var overlay = new Grid
            {
                BackgroundColor = Color.Transparent,
                IsVisible = false,
                Children = { frame }
            };
            // Spanning both rows of the page grid covers the list and the selection button bar.
            Grid.SetRowSpan(overlay, 2);
            return overlay;
        }
    }
}
