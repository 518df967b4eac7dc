/*
 * Keeps a set of tapped items beside the stock ListView selection. In Multiple mode the ItemTapped
 * handler toggles each tapped item in SelectedItems, and any change of SelectionMode clears that
 * set. IsMultiSelect is a boolean view over SelectionMode.
 */
using System.Collections;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Qualenix.Controls
{
    /// <summary>
    /// A ListView with the app's selection modes. In Multiple mode each tapped row is added to
    /// SelectedItems, or removed when it is already there; changing the mode empties SelectedItems.
    /// </summary>
    public class MyListView : ListView
    {
        public static readonly BindableProperty SelectedColorProperty = BindableProperty.Create("SelectedColor", typeof(Color), typeof(MyListView), Color.Default);
        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        /// <summary>
        /// The new property hides ListView.SelectionMode, so the base list keeps its own mode. The
        /// callback runs only when the value really changes, so setting the same mode keeps
        /// SelectedItems.
        /// </summary>
        public static readonly new BindableProperty SelectionModeProperty = BindableProperty.Create("SelectionMode", typeof(ListViewSelectionMode), typeof(MyListView), ListViewSelectionMode.Single,
            propertyChanged: (b, o, n) => ((MyListView)b).SelectedItems.Clear());
        public new ListViewSelectionMode SelectionMode
        {
            get { return (ListViewSelectionMode)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        public bool IsMultiSelect
        {
            get { return SelectionMode == ListViewSelectionMode.Multiple; }
            // Setting false picks Single, not None.
            set { SelectionMode = value ? ListViewSelectionMode.Multiple : ListViewSelectionMode.Single; }
        }

        public IList SelectedItems { get; } = new ObservableCollection<object>();

        public MyListView()
        {
            ItemTapped += (s, e) =>
            {
                if (SelectionMode != ListViewSelectionMode.Multiple)
                    return;
                // Contains and Remove go by the item's Equals, so a second tap on an equal item
                // removes it.
                if (SelectedItems.Contains(e.Item))
                    SelectedItems.Remove(e.Item);
                else
                    SelectedItems.Add(e.Item);
            };
        }
    }
}
