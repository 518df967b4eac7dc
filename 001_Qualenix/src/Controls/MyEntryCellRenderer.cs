/*
 * Extends the Android entry cell renderer so a MyEntryCell's TextColor tints the edit text, its
 * background and its hint. GetCellCore lets the base build the view, keeps it in a field and
 * applies the colour. Later TextColor changes apply it again through the same method.
 */
using System;
using System.ComponentModel;
using Android.Content;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using AAndroidColor = Android.Graphics.Color;
using AView = Android.Views.View;

[assembly: Xamarin.Forms.ExportCell(typeof(Qualenix.Controls.MyEntryCell), typeof(Qualenix.Controls.MyEntryCellRenderer))]

namespace Qualenix.Controls
{
    public class MyEntryCellRenderer : EntryCellRenderer
    {
        public MyEntryCellRenderer()
        {
        }

        EntryCellView mAndroidView = null;

        protected override AView GetCellCore(Cell item, AView convertView, ViewGroup parent, Context context)
        {
            // The as-cast leaves the field null if the base returns another view type, and
            // UpdateTextColor then does nothing.
            mAndroidView = base.GetCellCore(item, convertView, parent, context) as EntryCellView;

            UpdateTextColor();

            return mAndroidView;
        }

        protected override void OnCellPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            try
            {
                // The base handles the stock EntryCell properties first; any exception from either
                // step is swallowed.
                base.OnCellPropertyChanged(sender, args);

                if (args.PropertyName == MyEntryCell.TextColorProperty.PropertyName)
                {
                    UpdateTextColor();
                }
            }
            catch (ObjectDisposedException) { }
            catch (Exception) { }
            catch { }
        }

        void UpdateTextColor()
        {
            var cell = Cell as MyEntryCell;
            if (mAndroidView != null && cell != null && cell.TextColor != Xamarin.Forms.Color.Default)
            {
                mAndroidView.EditText.SetTextColor(cell.TextColor.ToAndroid());
                mAndroidView.EditText.Background.SetColorFilter(cell.TextColor.ToAndroid(), Android.Graphics.PorterDuff.Mode.SrcAtop);

                // Same RGB at alpha 0.35: a TextColor of (1, 0, 0, 1) gives a hint of (1, 0, 0,
                // 0.35).
                var hintColor = new Color(cell.TextColor.R, cell.TextColor.G, cell.TextColor.B, 0.35);
                mAndroidView.EditText.SetHintTextColor(hintColor.ToAndroid());
            }
        }
    }
}
