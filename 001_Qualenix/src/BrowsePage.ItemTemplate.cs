/*
 * Builds the row template for a list of file entries, where each row item supplies Name, Size,
 * LastWriteTime and IsFile. Every row gets six context actions (open, copy, cut, paste, rename,
 * delete), each carrying the row item as its CommandParameter and wired to a page handler. Action
 * captions come from the page's own BindingContext rather than the row item. The visible row is a
 * three-column grid: an icon-font glyph, the name, and a size-over-date stack.
 */
using Xamarin.Forms;

namespace Qualenix
{
	public partial class BrowsePage : Qualenix.Controls.MyContentPage
	{
	    /// <summary>
	    /// The factory lambda runs once for each cell the list creates, so every cell gets its own
	    /// MenuItem instances and handler subscriptions.
	    /// </summary>
	    DataTemplate LoadDataTemplate ()
	    {
	        return new DataTemplate (() => {
	            var cell = new ViewCell ();

	            var menuItem = new MenuItem ();
	            // The "." path binds to the row's whole binding context, so the click handlers can
	            // read the entry from the sender's CommandParameter.
	            menuItem.SetBinding (MenuItem.CommandParameterProperty, ".");
	            // The cell's BindingContext is the row item, so Source is set to ctlPage to reach
	            // the page's BindingContext and look up the OPEN key in its Strings indexer.
	            menuItem.SetBinding (MenuItem.TextProperty, new Binding { Source = ctlPage, Path = "BindingContext.Strings[OPEN].Value" });
	            menuItem.Clicked += OnOpen;
	            cell.ContextActions.Add (menuItem);

	            // The variable is reused for each action, and the order of the Add calls sets the
	            // order of the actions.
	            menuItem = new MenuItem ();
	            menuItem.SetBinding (MenuItem.CommandParameterProperty, ".");
	            menuItem.SetBinding (MenuItem.TextProperty, new Binding { Source = ctlPage, Path = "BindingContext.Strings[COPY].Value" });
	            menuItem.Clicked += OnCopy;
	            cell.ContextActions.Add (menuItem);

	            menuItem = new MenuItem ();
	            menuItem.SetBinding (MenuItem.CommandParameterProperty, ".");
	            menuItem.SetBinding (MenuItem.TextProperty, new Binding { Source = ctlPage, Path = "BindingContext.Strings[CUT].Value" });
	            menuItem.Clicked += OnCut;
	            cell.ContextActions.Add (menuItem);

	            menuItem = new MenuItem ();
	            menuItem.SetBinding (MenuItem.CommandParameterProperty, ".");
	            menuItem.SetBinding (MenuItem.TextProperty, new Binding { Source = ctlPage, Path = "BindingContext.Strings[PASTE].Value" });
	            menuItem.Clicked += OnPaste;
	            cell.ContextActions.Add (menuItem);

	            menuItem = new MenuItem ();
	            menuItem.SetBinding (MenuItem.CommandParameterProperty, ".");
	            menuItem.SetBinding (MenuItem.TextProperty, new Binding { Source = ctlPage, Path = "BindingContext.Strings[RENAME].Value" });
	            menuItem.Clicked += OnRename;
	            cell.ContextActions.Add (menuItem);

	            // IsDestructive lets the platform style delete as a destructive action.
	            menuItem = new MenuItem { IsDestructive = true };
	            menuItem.SetBinding (MenuItem.CommandParameterProperty, ".");
	            menuItem.SetBinding (MenuItem.TextProperty, new Binding { Source = ctlPage, Path = "BindingContext.Strings[DELETE].Value" });
	            menuItem.Clicked += OnDelete;
	            cell.ContextActions.Add (menuItem);

	            var primaryLayout = new StackLayout { BackgroundColor = Color.Transparent };

	            // Column 0 and column 2 size to their content, and the star column 1 gives the
	            // name all remaining width.
	            var gridLayout = new Grid { ColumnSpacing = 0 };
	            gridLayout.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Auto });
	            gridLayout.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });
	            gridLayout.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Auto });

	            // The Material resource is stored as an OnPlatform<string>, and the explicit cast
	            // to string picks the current platform's font family for the glyph label.
	            var image = new Qualenix.Controls.MyLabel {
	                FontFamily = (string)(OnPlatform<string>)Application.Current.Resources ["Material"],
	                FontSize = 40,
	                Margin = 10,
	                HorizontalOptions = LayoutOptions.Center,
	                VerticalOptions = LayoutOptions.Center
	            };
	            // Both the glyph and its colour bind to the whole item through converters, so the
	            // converters receive the entry itself and not a single property.
	            image.SetBinding (Label.TextProperty, new Binding (".", converter: (Application.Current.Resources ["myFileNameToGlyph"] as IValueConverter)));
	            image.SetBinding (Label.TextColorProperty, new Binding (".", converter: (Application.Current.Resources ["myFileNameToColor"] as IValueConverter)));
	            gridLayout.Children.Add (image);
	            
	            var lblName = new Qualenix.Controls.MyLabel { 
	                VerticalOptions = LayoutOptions.Center
	            };
	            Grid.SetColumn (lblName, 1);
	            lblName.SetBinding (Label.TextProperty, new Binding ("Name"));
	            // SetDynamicResource keeps the colour tied to the resource key, so replacing
	            // MediumBlackTextColor at runtime recolours existing rows.
	            lblName.SetDynamicResource (Label.TextColorProperty, "MediumBlackTextColor");
	            gridLayout.Children.Add (lblName);

	            // Column 2 holds a vertical stack with the size above the date, inset by 10 on the
	            // left and right.
	            var sizeLayout = new StackLayout { VerticalOptions = LayoutOptions.Center, Margin = new Thickness (10, 0) };
	            Grid.SetColumn (sizeLayout, 2);
	            var lblSize = new Qualenix.Controls.MyLabel { 
	                HorizontalOptions = LayoutOptions.End,
	                FontSize = 13
	            };
	            lblSize.SetBinding (Label.TextProperty, new Binding ("Size", converter: (Application.Current.Resources ["myFileSizeConverter"] as IValueConverter)));
	            lblSize.SetDynamicResource (Label.TextColorProperty, "MediumBlackTextColor");
	            // The size label is hidden whenever IsFile is false, while the date label below
	            // stays visible for every entry.
	            lblSize.SetBinding (VisualElement.IsVisibleProperty, new Binding ("IsFile"));
	            sizeLayout.Children.Add (lblSize);

	            var lblDate = new Qualenix.Controls.MyLabel { 
	                HorizontalOptions = LayoutOptions.End,
	                FontSize = 11
	            };
	            lblDate.SetBinding (Label.TextProperty, new Binding ("LastWriteTime", converter: (Application.Current.Resources ["myDateFileConverter"] as IValueConverter)));
	            lblDate.SetDynamicResource (Label.TextColorProperty, "LightGrayTextColor");
	            sizeLayout.Children.Add (lblDate);
	            gridLayout.Children.Add (sizeLayout);
	            primaryLayout.Children.Add (gridLayout);

	            // The grid is wrapped in a transparent StackLayout, which becomes the cell's view.
	            cell.View = primaryLayout;

	            return cell;
	        });
	    }
	}
}
