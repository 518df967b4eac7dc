/*
 * Android renderer for MySwitchCell that lets the shared cell set its label colour and
 * switch-thumb colour. GetCellCore builds the platform view through the base renderer, keeps it in
 * a field and applies both colours. Later property changes on the cell reapply the matching colour
 * to that same stored view.
 */
using System;
using Xamarin.Forms.Platform.Android;
using LibUtils;
using Android.Content;
using Android.Views;
using Xamarin.Forms;

[assembly: Xamarin.Forms.ExportCell(typeof(Qualenix.Controls.MySwitchCell), typeof(Qualenix.Controls.MySwitchCellRenderer))]

namespace Qualenix.Controls {
	public class MySwitchCellRenderer : SwitchCellRenderer {
		/// <summary>
		/// Holds the last SwitchCellView produced by GetCellCore; both Update methods do nothing
		/// while it is null.
		/// </summary>
		private SwitchCellView mAndroidView;

		protected override void OnCellPropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs args) {
			// Any exception here, including one from a disposed view, is swallowed, so a late
			// property change cannot crash the app.
			try {
				string vText = ((SwitchCell)(this.Cell)).Text;
				MyDebug.WriteLine (string.Format ("MySwitchCellRenderer PROPERTY CHANGED : {0}", vText));
				base.OnCellPropertyChanged (sender, args);

				if (args.PropertyName == MySwitchCell.LabelColorProperty.PropertyName) {
					this.UpdateTextColor ();
				}
				if (args.PropertyName == MySwitchCell.SwitchColorProperty.PropertyName) {
					this.UpdateSwitchColor ();
				}
			} catch (System.ObjectDisposedException) {
				 /*Ne peut pas faire de log ou attend que l'application soit déjà enregistrée chez Xamarin */
			} catch (Exception) {
			} catch  {
				/*Ne peut pas faire de log ou attend que l'application soit déjà enregistrée chez Xamarin */
			}
		}


		protected override Android.Views.View  GetCellCore (Cell item, Android.Views.View convertView, ViewGroup parent, Context context) {
			mAndroidView = base.GetCellCore(item, convertView, parent, context) as SwitchCellView;

			this.UpdateTextColor();
			this.UpdateSwitchColor();

			return mAndroidView;
		}

		private void UpdateTextColor() {
			MySwitchCell vCell = this.Cell as MySwitchCell;
			if (mAndroidView != null && vCell != null) {
				// Color.Default means no override, so the platform's own text colour stays.
				if (vCell.LabelColor != Color.Default) {
					mAndroidView.SetMainTextColor(vCell.LabelColor);
				}
			}
		}

		private void UpdateSwitchColor() {
			MySwitchCell vCell = this.Cell as MySwitchCell;
			if (mAndroidView != null && vCell != null) {
				if (vCell.SwitchColor != Color.Default) {
					// Only the first Switch among the direct children is tinted; the loop stops
					// there.
					for (int i = 0; i < mAndroidView.ChildCount; i++) {
						Android.Widget.Switch vSwitch = mAndroidView.GetChildAt (i) as Android.Widget.Switch;
						if (vSwitch != null) {
							// Multiply combines the chosen colour with the thumb drawable's
							// existing pixels instead of painting over them.
							vSwitch.ThumbDrawable.SetColorFilter (vCell.SwitchColor.ToAndroid (), Android.Graphics.PorterDuff.Mode.Multiply);
							break;
						}
					}
				}
			}
		}
	}
}
