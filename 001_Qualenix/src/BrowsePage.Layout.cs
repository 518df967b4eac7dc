/*
 * Builds the page in code: a pull-to-refresh item list, a paste button, a multi-select action bar,
 * and hidden rename and new-folder overlays.
 */
using System.Runtime.CompilerServices;
using Qualenix.Controls;

using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Microsoft.AppCenter.Analytics;

namespace Qualenix
{
    public partial class BrowsePage : MyContentPage
    {
        ToolbarItem tbiSelectionMode;
        MyListView ItemsListView;
        /// <summary>
        /// Both overlays span both main-grid rows and start hidden.
        /// </summary>
        Grid GridPaste, gridRenameOverlay, gridNewDirectory;
        MyButton btnPaste;
        Button btnCopy, btnCut, btnDelete;
        MyEntryCell txtFileName, txtDirectoryName;
        BrowsePage ctlPage;

        private void InitializeComponent()
        {
            var tbiRefresh = new ToolbarItem();
            var tbiAdd = new ToolbarItem();
            var mainGrid = new Grid();
            var pasteContent = new StackLayout();
            var pasteIcon = new MyLabel();
            var pasteLabel = new MyLabel();
            var gridActionBar = new Grid();
            var renameWindow = new Grid();
            var renameContent = new Grid();
            var renameTable = new MyTableView();
            var renameRoot = new TableRoot();
            var renameSection = new TableSection();
            var renameButtons = new Grid();
            var btnCancelRename = new Button();
            var btnRename = new Button();
            var newDirectoryWindow = new Grid();
            var newDirectoryContent = new Grid();
            var newDirectoryTable = new MyTableView();
            var newDirectoryRoot = new TableRoot();
            var newDirectorySection = new TableSection();
            var newDirectoryButtons = new Grid();
            var btnCancelNewDirectory = new Button();
            var btnNewDirectory = new Button();

            this.ctlPage = this;
            this.tbiSelectionMode = new ToolbarItem();
            this.ItemsListView = new MyListView();
            this.GridPaste = new Grid();
            this.btnPaste = new MyButton();
            this.btnCopy = new Button();
            this.btnCut = new Button();
            this.btnDelete = new Button();
            this.gridRenameOverlay = new Grid();
            this.txtFileName = new MyEntryCell();
            this.gridNewDirectory = new Grid();
            this.txtDirectoryName = new MyEntryCell();

            var nameScope = new NameScope();
            NameScope.SetNameScope(this, nameScope);
            INameScope scope = nameScope;
            scope.RegisterName("ctlPage", this);
            scope.RegisterName("tbiSelectionMode", this.tbiSelectionMode);
            scope.RegisterName("ItemsListView", this.ItemsListView);
            scope.RegisterName("GridPaste", this.GridPaste);
            scope.RegisterName("btnPaste", this.btnPaste);
            scope.RegisterName("btnCopy", this.btnCopy);
            scope.RegisterName("btnCut", this.btnCut);
            scope.RegisterName("btnDelete", this.btnDelete);
            scope.RegisterName("gridRenameOverlay", this.gridRenameOverlay);
            scope.RegisterName("txtFileName", this.txtFileName);
            scope.RegisterName("gridNewDirectory", this.gridNewDirectory);
            scope.RegisterName("txtDirectoryName", this.txtDirectoryName);

            this.SetBinding(Page.TitleProperty, "Title");
            this.ControlTemplate = (ControlTemplate)Application.Current.Resources["DefaultTemplate"];

            tbiRefresh.SetBinding(MenuItem.TextProperty, "Strings[REFRESH].Value");
            tbiRefresh.SetBinding(MenuItem.CommandProperty, "LoadItemsCommand");
            tbiRefresh.SetValue(MenuItem.IconProperty, (FileImageSource)new OnPlatform<FileImageSource>
            {
                iOS = "Symbol:Refresh",
                Android = "ic_refresh_white_24dp.png",
                WinPhone = "Symbol:Refresh"
            });
            this.ToolbarItems.Add(tbiRefresh);

            tbiAdd.SetBinding(MenuItem.TextProperty, "Strings[ADD].Value");
            tbiAdd.Clicked += this.tbiAdd_Clicked;
            tbiAdd.SetValue(MenuItem.IconProperty, (FileImageSource)new OnPlatform<FileImageSource>
            {
                iOS = "Symbol:Add",
                Android = "ic_add_circle_white_24dp.png",
                WinPhone = "Symbol:Add"
            });
            this.ToolbarItems.Add(tbiAdd);

            this.tbiSelectionMode.Clicked += this.TbiSelectionMode_Clicked;
            this.tbiSelectionMode.SetBinding(MenuItem.TextProperty, "Strings[LISTVIEW_SELECTION_MODE].Value");
            this.tbiSelectionMode.SetValue(MenuItem.IconProperty, (FileImageSource)new OnPlatform<FileImageSource>
            {
                iOS = "Symbol:Compose",
                Android = "ic_check_white_24dp.png",
                WinPhone = "Symbol:Bullets"
            });
            this.ToolbarItems.Add(this.tbiSelectionMode);

            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            this.ItemsListView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "Items");
            this.ItemsListView.SetValue(global::Xamarin.Forms.View.VerticalOptionsProperty, global::Xamarin.Forms.LayoutOptions.FillAndExpand);
            this.ItemsListView.SetValue(global::Xamarin.Forms.ListView.HasUnevenRowsProperty, true);
            this.ItemsListView.SetBinding(ListView.RefreshCommandProperty, "LoadItemsCommand");
            this.ItemsListView.SetValue(global::Xamarin.Forms.ListView.IsPullToRefreshEnabledProperty, true);
            this.ItemsListView.SetBinding(ListView.IsRefreshingProperty, "IsBusy", BindingMode.OneWay);
            this.ItemsListView.ItemSelected += this.ItemsListView_OnItemSelected;
            this.ItemsListView.SetValue(ListView.SeparatorVisibilityProperty, SeparatorVisibility.None);
            this.ItemsListView.SetDynamicResource(VisualElement.BackgroundColorProperty, "PrimaryBkg");
            this.ItemsListView.SetBinding(ListView.HeaderProperty, new Binding("."));
            this.ItemsListView.ItemTemplate = LoadDataTemplate();
            mainGrid.Children.Add(this.ItemsListView);

            this.GridPaste.SetValue(global::Xamarin.Forms.Grid.RowProperty, 0);
            this.GridPaste.SetValue(global::Xamarin.Forms.Grid.ColumnSpacingProperty, (double)0);
            this.GridPaste.SetValue(global::Xamarin.Forms.View.VerticalOptionsProperty, global::Xamarin.Forms.LayoutOptions.End);
            this.GridPaste.SetValue(global::Xamarin.Forms.View.HorizontalOptionsProperty, global::Xamarin.Forms.LayoutOptions.End);
            this.GridPaste.SetBinding(VisualElement.IsVisibleProperty, "HasClipboardDataAvailable");
            this.btnPaste.SetValue(global::Xamarin.Forms.View.MarginProperty, new global::Xamarin.Forms.Thickness(10));
            this.btnPaste.SetValue(global::Xamarin.Forms.Button.BorderRadiusProperty, 40);
            this.btnPaste.SetValue(global::Xamarin.Forms.VisualElement.WidthRequestProperty, 80d);
            this.btnPaste.SetValue(global::Xamarin.Forms.VisualElement.HeightRequestProperty, 80d);
            this.btnPaste.SetValue(global::Xamarin.Forms.Button.TextProperty, "󰆏");
            this.btnPaste.SetDynamicResource(VisualElement.BackgroundColorProperty, "MyOrange");
            this.btnPaste.SetDynamicResource(Button.TextColorProperty, "MyBlack");
            this.btnPaste.SetValue(global::Xamarin.Forms.Button.FontAttributesProperty, global::Xamarin.Forms.FontAttributes.Bold);
            this.btnPaste.Clicked += this.BtnPaste_Clicked;
            this.btnPaste.SetValue(global::Xamarin.Forms.VisualElement.OpacityProperty, 0.8d);
            this.GridPaste.Children.Add(this.btnPaste);

            pasteContent.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
            pasteContent.SetValue(StackLayout.SpacingProperty, 0d);
            pasteContent.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Center);
            pasteContent.SetValue(VisualElement.InputTransparentProperty, true);

            pasteIcon.SetValue(Label.TextProperty, "\uE14F");
            pasteIcon.SetDynamicResource(Label.TextColorProperty, "MyBlack");
            pasteIcon.FontFamily = (string)(OnPlatform<string>)Application.Current.Resources["Material"];
            pasteIcon.SetValue(Label.FontSizeProperty, 20d);
            pasteIcon.SetValue(VisualElement.InputTransparentProperty, true);
            pasteIcon.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Center);
            pasteIcon.SetValue(VisualElement.IsEnabledProperty, false);
            pasteContent.Children.Add(pasteIcon);

            pasteLabel.SetBinding(Label.TextProperty, "Strings[PASTE].Value");
            pasteLabel.SetDynamicResource(Label.TextColorProperty, "MyBlack");
            pasteLabel.SetValue(Label.FontSizeProperty, 13d);
            pasteLabel.SetValue(VisualElement.InputTransparentProperty, true);
            pasteLabel.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Center);
            pasteLabel.SetValue(VisualElement.IsEnabledProperty, false);
            pasteContent.Children.Add(pasteLabel);
            this.GridPaste.Children.Add(pasteContent);
            mainGrid.Children.Add(this.GridPaste);

            gridActionBar.SetValue(Grid.RowProperty, 1);
            gridActionBar.SetBinding(VisualElement.IsVisibleProperty, "IsMultiSelect");
            gridActionBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            gridActionBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            gridActionBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            this.btnCopy.SetValue(Grid.ColumnProperty, 0);
            this.btnCopy.SetBinding(Button.TextProperty, "Strings[COPY].Value");
            this.btnCopy.SetValue(View.MarginProperty, new Thickness(10, 10, 0, 10));
            this.btnCopy.Clicked += this.BtnCopy_Clicked;
            this.btnCopy.SetValue(View.HorizontalOptionsProperty, LayoutOptions.FillAndExpand);
            this.btnCopy.SetValue(View.VerticalOptionsProperty, LayoutOptions.FillAndExpand);
            gridActionBar.Children.Add(this.btnCopy);

            this.btnCut.SetValue(Grid.ColumnProperty, 1);
            this.btnCut.SetBinding(Button.TextProperty, "Strings[CUT].Value");
            this.btnCut.SetValue(View.MarginProperty, new Thickness(10, 10, 0, 10));
            this.btnCut.Clicked += this.BtnCut_Clicked;
            this.btnCut.SetValue(View.HorizontalOptionsProperty, LayoutOptions.FillAndExpand);
            this.btnCut.SetValue(View.VerticalOptionsProperty, LayoutOptions.FillAndExpand);
            gridActionBar.Children.Add(this.btnCut);

            this.btnDelete.SetValue(Grid.ColumnProperty, 2);
            this.btnDelete.SetBinding(Button.TextProperty, "Strings[DELETE].Value");
            this.btnDelete.SetValue(View.MarginProperty, new Thickness(10, 10, 10, 10));
            this.btnDelete.Clicked += this.BtnDelete_Clicked;
            this.btnDelete.SetValue(View.HorizontalOptionsProperty, LayoutOptions.FillAndExpand);
            this.btnDelete.SetValue(View.VerticalOptionsProperty, LayoutOptions.FillAndExpand);
            gridActionBar.Children.Add(this.btnDelete);
            mainGrid.Children.Add(gridActionBar);

            this.gridRenameOverlay.SetValue(global::Xamarin.Forms.Grid.RowSpanProperty, 2);
            this.gridRenameOverlay.SetValue(global::Xamarin.Forms.VisualElement.BackgroundColorProperty, global::Xamarin.Forms.Color.Transparent);
            this.gridRenameOverlay.SetValue(global::Xamarin.Forms.VisualElement.IsVisibleProperty, false);
            renameWindow.SetDynamicResource(VisualElement.BackgroundColorProperty, "Primary");
            renameWindow.SetValue(View.MarginProperty, new Thickness(30));
            renameWindow.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
            renameContent.SetValue(View.MarginProperty, new Thickness(5));
            renameContent.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
            renameContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            renameContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            renameTable.SetValue(Grid.RowProperty, 0);
            renameTable.Intent = TableIntent.Settings;
            renameTable.SetDynamicResource(MyTableView.GroupHeaderColorProperty, "SettingsTitle");
            renameTable.SetDynamicResource(MyTableView.GroupHeaderBackgroundProperty, "SettingsTitleBackground");
            renameTable.SetDynamicResource(MyTableView.SeparatorColorProperty, "SettingsSeparator");
            renameTable.SetDynamicResource(VisualElement.BackgroundColorProperty, "SettingsBackground");
            renameSection.SetBinding(TableSectionBase.TitleProperty, "Strings[RENAME].Value");
            this.txtFileName.SetBinding(EntryCell.LabelProperty, "Strings[FILENAME].Value");
            this.txtFileName.SetBinding(EntryCell.PlaceholderProperty, "Strings[FILENAME].Value");
            this.txtFileName.SetValue(EntryCell.KeyboardProperty, Keyboard.Chat);
            this.txtFileName.HorizontalTextAlignment = (TextAlignment)(OnPlatform<TextAlignment>)Application.Current.Resources["FormAlignmentRight"];
            this.txtFileName.SetDynamicResource(EntryCell.LabelColorProperty, "MediumGrayTextColor");
            this.txtFileName.SetDynamicResource(MyEntryCell.TextColorProperty, "MediumBlackTextColor");
            this.txtFileName.SetBinding(EntryCell.TextProperty, "Name");
            renameSection.Add(this.txtFileName);
            renameRoot.Add(renameSection);
            renameTable.Root = renameRoot;
            renameContent.Children.Add(renameTable);

            renameButtons.SetValue(Grid.RowProperty, 1);
            renameButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            renameButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            btnCancelRename.SetValue(Grid.ColumnProperty, 0);
            btnCancelRename.SetBinding(Button.TextProperty, "Strings[CANCEL].Value");
            btnCancelRename.SetDynamicResource(VisualElement.BackgroundColorProperty, "MyLightGray_Dark");
            btnCancelRename.SetValue(Button.TextColorProperty, Color.White);
            btnCancelRename.Clicked += this.BtnCancelRename_Clicked;
            renameButtons.Children.Add(btnCancelRename);
            btnRename.SetValue(Grid.ColumnProperty, 1);
            btnRename.SetBinding(Button.TextProperty, "Strings[RENAME].Value");
            btnRename.SetDynamicResource(VisualElement.BackgroundColorProperty, "MyBlue");
            btnRename.SetValue(Button.TextColorProperty, Color.White);
            btnRename.Clicked += this.BtnRename_Clicked;
            renameButtons.Children.Add(btnRename);
            renameContent.Children.Add(renameButtons);
            renameWindow.Children.Add(renameContent);
            this.gridRenameOverlay.Children.Add(renameWindow);
            mainGrid.Children.Add(this.gridRenameOverlay);

            this.gridNewDirectory.SetValue(global::Xamarin.Forms.Grid.RowSpanProperty, 2);
            this.gridNewDirectory.SetValue(global::Xamarin.Forms.VisualElement.BackgroundColorProperty, global::Xamarin.Forms.Color.Transparent);
            this.gridNewDirectory.SetValue(global::Xamarin.Forms.VisualElement.IsVisibleProperty, false);
            newDirectoryWindow.SetDynamicResource(VisualElement.BackgroundColorProperty, "Primary");
            newDirectoryWindow.SetValue(View.MarginProperty, new Thickness(30));
            newDirectoryWindow.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
            newDirectoryContent.SetValue(View.MarginProperty, new Thickness(5));
            newDirectoryContent.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
            newDirectoryContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            newDirectoryContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            newDirectoryTable.SetValue(Grid.RowProperty, 0);
            newDirectoryTable.Intent = TableIntent.Settings;
            newDirectoryTable.SetDynamicResource(MyTableView.GroupHeaderColorProperty, "SettingsTitle");
            newDirectoryTable.SetDynamicResource(MyTableView.GroupHeaderBackgroundProperty, "SettingsTitleBackground");
            newDirectoryTable.SetDynamicResource(MyTableView.SeparatorColorProperty, "SettingsSeparator");
            newDirectoryTable.SetDynamicResource(VisualElement.BackgroundColorProperty, "SettingsBackground");
            newDirectorySection.SetBinding(TableSectionBase.TitleProperty, "Strings[CREATE_FOLDER].Value");
            this.txtDirectoryName.SetBinding(EntryCell.LabelProperty, "Strings[FOLDERNAME].Value");
            this.txtDirectoryName.SetBinding(EntryCell.PlaceholderProperty, "Strings[FOLDERNAME].Value");
            this.txtDirectoryName.SetValue(EntryCell.KeyboardProperty, Keyboard.Chat);
            this.txtDirectoryName.HorizontalTextAlignment = (TextAlignment)(OnPlatform<TextAlignment>)Application.Current.Resources["FormAlignmentRight"];
            this.txtDirectoryName.SetDynamicResource(EntryCell.LabelColorProperty, "MediumGrayTextColor");
            this.txtDirectoryName.SetDynamicResource(MyEntryCell.TextColorProperty, "MediumBlackTextColor");
            this.txtDirectoryName.SetBinding(EntryCell.TextProperty, "Name");
            newDirectorySection.Add(this.txtDirectoryName);
            newDirectoryRoot.Add(newDirectorySection);
            newDirectoryTable.Root = newDirectoryRoot;
            newDirectoryContent.Children.Add(newDirectoryTable);

            newDirectoryButtons.SetValue(Grid.RowProperty, 1);
            newDirectoryButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            newDirectoryButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            btnCancelNewDirectory.SetValue(Grid.ColumnProperty, 0);
            btnCancelNewDirectory.SetBinding(Button.TextProperty, "Strings[CANCEL].Value");
            btnCancelNewDirectory.SetDynamicResource(VisualElement.BackgroundColorProperty, "MyLightGray_Dark");
            btnCancelNewDirectory.SetValue(Button.TextColorProperty, Color.White);
            btnCancelNewDirectory.Clicked += this.BtnCancelNewDirectory_Clicked;
            newDirectoryButtons.Children.Add(btnCancelNewDirectory);
            btnNewDirectory.SetValue(Grid.ColumnProperty, 1);
            btnNewDirectory.SetBinding(Button.TextProperty, "Strings[OK].Value");
            btnNewDirectory.SetDynamicResource(VisualElement.BackgroundColorProperty, "MyBlue");
            btnNewDirectory.SetValue(Button.TextColorProperty, Color.White);
            btnNewDirectory.Clicked += this.BtnNewDirectory_Clicked;
            newDirectoryButtons.Children.Add(btnNewDirectory);
            newDirectoryContent.Children.Add(newDirectoryButtons);
            newDirectoryWindow.Children.Add(newDirectoryContent);
            this.gridNewDirectory.Children.Add(newDirectoryWindow);
            mainGrid.Children.Add(this.gridNewDirectory);

            this.SetValue(global::Xamarin.Forms.ContentPage.ContentProperty, mainGrid);
        }
    }
}
