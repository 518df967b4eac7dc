/*
 * Builds, in code, the list row template for the network browse page: a ViewCell with six
 * context-menu actions and a three-column grid showing a glyph, the item name, and size and date
 * details. The constructor loads the XAML and sends one analytics event. Converters and fonts are
 * looked up by key, first in the page's resources and then in the application's. Menu text binds
 * to the page's BindingContext, while each menu item's command parameter carries the row's item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Qualenix.Controls;
using Microsoft.AppCenter.Analytics;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Qualenix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BrowseNetworkPage : MyContentPage
  {
	public BrowseNetworkPage ()
	{
	    InitializeComponent ();
	    var properties = new Dictionary<string, string>
	    {
		["Category"] = "ScreenPage",
		["DataType"] = "Navigation"
	    };
	    Analytics.TrackEvent("BrowseNetworkPage", properties);
	}

	ViewCell CreateItemCell ()
	{
	    var cell = new ViewCell();
	    // Each handler receives the row's item through the CommandParameter bound in
	    // CreateMenuItem.
	    cell.ContextActions.Add(CreateMenuItem("OPEN", OnOpen));
	    cell.ContextActions.Add(CreateMenuItem("COPY", OnCopy));
	    cell.ContextActions.Add(CreateMenuItem("CUT", OnCut));
	    cell.ContextActions.Add(CreateMenuItem("PASTE", OnPaste));
	    cell.ContextActions.Add(CreateMenuItem("RENAME", OnRename));
	    var deleteItem = CreateMenuItem("DELETE", OnDelete);
	    // Lets the platform show DELETE as a destructive action.
	    deleteItem.IsDestructive = true;
	    cell.ContextActions.Add(deleteItem);

	    var grid = new Grid { ColumnSpacing = 0 };
	    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
	    // Auto, Star, Auto: the glyph and details columns size to their content, and the name
	    // column takes whatever width remains between them.
	    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
	    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

	    var glyphLabel = new MyLabel
	    {
		FontFamily = (string)(OnPlatform<string>)GetResource("Material"),
		FontSize = 40,
		Margin = new Thickness(10),
		HorizontalOptions = LayoutOptions.Center,
		VerticalOptions = LayoutOptions.Center
	    };
	    // Path "." hands the whole item to the converters, not just one property.
	    glyphLabel.SetBinding(Label.TextProperty, new Binding(".", converter: (IValueConverter)GetResource("myFileNameToGlyph")));
	    glyphLabel.SetBinding(Label.TextColorProperty, new Binding(".", converter: (IValueConverter)GetResource("myFileNameToColor")));
	    grid.Children.Add(glyphLabel);

	    var nameLabel = new MyLabel { VerticalOptions = LayoutOptions.Center };
	    Grid.SetColumn(nameLabel, 1);
	    nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
	    nameLabel.SetDynamicResource(Label.TextColorProperty, "MediumBlackTextColor");
	    grid.Children.Add(nameLabel);

	    var detailsLayout = new StackLayout
	    {
		VerticalOptions = LayoutOptions.Center,
		Margin = new Thickness(10, 0)
	    };
	    Grid.SetColumn(detailsLayout, 2);

	    var sizeLabel = new MyLabel
	    {
		HorizontalOptions = LayoutOptions.End,
		FontSize = 13
	    };
	    sizeLabel.SetBinding(Label.TextProperty, new Binding("Size", converter: (IValueConverter)GetResource("myFileSizeConverter")));
	    sizeLabel.SetDynamicResource(Label.TextColorProperty, "MediumBlackTextColor");
	    // The size shows only when IsFile is true.
	    sizeLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFile"));
	    detailsLayout.Children.Add(sizeLabel);

	    var dateLabel = new MyLabel
	    {
		HorizontalOptions = LayoutOptions.End,
		FontSize = 11
	    };
	    dateLabel.SetBinding(Label.TextProperty, new Binding("LastWriteTime", converter: (IValueConverter)GetResource("myDateFileConverter")));
	    dateLabel.SetDynamicResource(Label.TextColorProperty, "LightGrayTextColor");
	    detailsLayout.Children.Add(dateLabel);

	    grid.Children.Add(detailsLayout);

	    var layout = new StackLayout { BackgroundColor = Color.Transparent };
	    layout.Children.Add(grid);
	    cell.View = layout;
	    return cell;
	}

	MenuItem CreateMenuItem (string key, EventHandler handler)
	{
	    var item = new MenuItem();
	    item.Clicked += handler;
	    item.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
	    // With source set to this, the path resolves against the page rather than the row item,
	    // e.g. BindingContext.Strings[COPY].Value.
	    item.SetBinding(MenuItem.TextProperty, new Binding("BindingContext.Strings[" + key + "].Value", source: this));
	    return item;
	}

	object GetResource (string key)
	{
	    // Page resources win; the application dictionary is the fallback, and its indexer throws
	    // if the key is absent there too.
	    if (Resources != null && Resources.TryGetValue(key, out object value))
		return value;
	    return Application.Current.Resources[key];
	}
    }
}
