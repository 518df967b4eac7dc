using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace Qualenix.Controls
{
	/// <summary>
	/// Vertical stack with one child per item of ItemsSource, built from ItemTemplate. It follows
	/// Add, Remove and Reset from an INotifyCollectionChanged source.
	/// </summary>
	public class MyRepeaterView : StackLayout
	{
		public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create (
			propertyName: "ItemTemplate", 
			returnType: typeof(DataTemplate), 
			declaringType: typeof(MyRepeaterView), 
			defaultValue: default(DataTemplate), 
			defaultBindingMode: BindingMode.OneWay,
			propertyChanged: (bindable, oldValue, newValue) => ItemsChanged (bindable, ((MyRepeaterView)bindable).ItemsSource, ((MyRepeaterView)bindable).ItemsSource));

		public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create (
			"ItemsSource", 
			typeof(ICollection), 
			typeof(MyRepeaterView), 
			propertyChanged: ItemsChanged);

		public MyRepeaterView ()
		{
			// No gap between the rows.
			this.Spacing = 0;
		}

		public ICollection ItemsSource {
			get { return (ICollection)GetValue (ItemsSourceProperty); }
			set { SetValue (ItemsSourceProperty, value); }
		}

		public DataTemplate ItemTemplate {
			get { return (DataTemplate)GetValue (ItemTemplateProperty); }
			set { SetValue (ItemTemplateProperty, value); }
		}

		/// <summary>
		/// The template may produce a View or a ViewCell; a ViewCell is unwrapped to its View.
		/// Returns null when ItemTemplate is unset.
		/// </summary>
		protected virtual View ViewFor (object item)
		{
			View vView = null;
			if (ItemTemplate != null) {
				object vContent = ItemTemplate.CreateContent ();

				vView = vContent as View;
				if (vView == null) {
					vView = (vContent as ViewCell).View;
				}
				vView.BindingContext = item;
			}
			return vView;
		}

		static void ItemsChanged (BindableObject bindable, object oldValue, object newValue)
		{
			MyRepeaterView vMe = bindable as MyRepeaterView;
			if (vMe == null) {
				return;
			}

			// unsubscribe from event if observable
			if (oldValue != null && oldValue is INotifyCollectionChanged) {
				((INotifyCollectionChanged)oldValue).CollectionChanged -= vMe.RepeaterView_CollectionChanged;
			}
			// Every new source or template rebuilds the children from scratch. A null source or
			// template leaves no children and no subscription.
			vMe.Children.Clear();
			ICollection vNewValues = (ICollection)newValue;
			if (vNewValues == null || vMe.ItemTemplate == null) {
				return;
			}
			
			foreach (object vItem in vNewValues) {
				vMe.Children.Add(vMe.ViewFor(vItem));
			}
			vMe.UpdateUIHackFix ();

			// subscribe to event if observable
			if (newValue is INotifyCollectionChanged) {
				((INotifyCollectionChanged)newValue).CollectionChanged += vMe.RepeaterView_CollectionChanged;
			}
		}

		void RepeaterView_CollectionChanged (object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action) {
			case NotifyCollectionChangedAction.Add:
				if (e.NewItems != null) {
					int vIndex = e.NewStartingIndex < 0 ? this.Children.Count : e.NewStartingIndex;
					foreach (var item in e.NewItems) {
						this.Children.Insert (vIndex++, ViewFor (item));
					}
				}
				break;
			case NotifyCollectionChangedAction.Remove:
				if (e.OldItems != null) {
					foreach (object vItem in e.OldItems) {
						// Views are matched to items by Equals on the BindingContext, so each
						// removed occurrence takes out the first view bound to an equal item.
						View vViewChild = this.Children.FirstOrDefault (a => Equals (a.BindingContext, vItem));
						if (vViewChild != null) {
							this.Children.Remove (vViewChild);
						}
					}
				}
				break;
			case NotifyCollectionChangedAction.Reset:
				this.Children.Clear ();
				break;
			case NotifyCollectionChangedAction.Replace:
			case NotifyCollectionChangedAction.Move:
				// A source must not raise Replace or Move; either one throws out of the
				// collection's notification.
				throw new NotSupportedException ();
			}

			UpdateUIHackFix ();
		}

		/// <summary>
		/// Parfois l'interface n'update pas lors de la gestion des éléments de la liste des serveurs.
		/// alors on passe par ce dégueu pour la réafficher
		/// </summary>
		void UpdateUIHackFix() {
			// With no children the view is hidden and lets touches pass through; any child shows
			// it again.
			this.Opacity = this.Children.Count > 0 ? 1 : 0;
			this.InputTransparent = this.Children.Count == 0;
		}
	}
}
