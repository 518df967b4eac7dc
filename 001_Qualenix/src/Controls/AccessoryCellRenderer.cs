/*
 * Renders an AccessoryCell on Android as a native cell view whose accessory slot holds one chevron
 * image. GetCellCore reuses or creates that view, then copies text, detail, height, enabled state
 * and chevron from the cell into it. Later property changes go to the same update methods. Every
 * Update method writes through the View property, so they rely on GetCellCore having run first.
 * The chevron drawable is chosen from the red channel of ChevronColor.
 */
using System;
using System.ComponentModel;
using Android.Content;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

[assembly: Xamarin.Forms.ExportCell(typeof(Qualenix.Controls.AccessoryCell), typeof(Qualenix.Controls.AccessoryCellRenderer))]

namespace Qualenix.Controls
{
    public class AccessoryCellRenderer : CellRenderer
    {
        /// <summary>
        /// The native view last handed out by GetCellCore; the Update methods write to it.
        /// </summary>
        internal AccessoryCellView View { get; private set; }

        protected override AView GetCellCore(Cell item, AView convertView, AViewGroup parent, Context context)
        {
            // A recycled view is kept only if it already is an AccessoryCellView; any other
            // convertView is dropped and a new view is built.
            if ((View = convertView as AccessoryCellView) == null)
            {
                View = new AccessoryCellView(context, item);
            }

            UpdateMainText();
            UpdateDetailText();
            UpdateHeight();
            UpdateIsEnabled();
            UpdateChevron();
            // The image is hidden after each fill, reused views included.
            View.SetImageVisible(false);
            return View;
        }

        protected override void OnCellPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Any exception from an update is caught and ignored, so a failed update can leave the
            // view partly changed.
            try
            {
                if (args.PropertyName == TextCell.TextProperty.PropertyName || args.PropertyName == TextCell.TextColorProperty.PropertyName)
                {
                    UpdateMainText();
                }
                else if (args.PropertyName == TextCell.DetailProperty.PropertyName || args.PropertyName == TextCell.DetailColorProperty.PropertyName)
                {
                    UpdateDetailText();
                }
                else if (args.PropertyName == Cell.IsEnabledProperty.PropertyName)
                {
                    UpdateIsEnabled();
                }
                else if (args.PropertyName == "RenderHeight")
                {
                    UpdateHeight();
                }

                // A separate if, not part of the else-if chain, so it is tested on every property
                // change.
                if (args.PropertyName == AccessoryCell.ChevronColorProperty.PropertyName)
                {
                    UpdateChevron();
                }
            }
            catch (Exception) { }
        }

        void UpdateDetailText()
        {
            var cell = (AccessoryCell)Cell;
            View.DetailText = cell.Detail;
            View.SetDetailTextColor(cell.DetailColor);
        }

        void UpdateHeight()
        {
            View.SetRenderHeight(Cell.RenderHeight);
        }

        void UpdateIsEnabled()
        {
            var cell = (AccessoryCell)Cell;
            View.SetIsEnabled(cell.IsEnabled);
        }

        void UpdateMainText()
        {
            var cell = (AccessoryCell)Cell;
            View.MainText = cell.Text;
            // Sets the view's default main text colour to Color.Default before the cell's
            // TextColor is applied.
            View.SetDefaultMainTextColor(Xamarin.Forms.Color.Default);
            View.SetMainTextColor(cell.TextColor);
        }

        void UpdateChevron()
        {
            var accessoryCell = Cell as AccessoryCell;
            // Color.Default leaves the chevron as it is. Otherwise a red channel above 0.5 selects
            // the dark theme: R = 0.8 gives true, and R = 0.5 gives false.
            if (View != null && accessoryCell != null && accessoryCell.ChevronColor != Xamarin.Forms.Color.Default)
            {
                View.SetChevronDarkTheme(accessoryCell.ChevronColor.R > 0.5);
            }
        }

        #region InnerType CellView
        /// <summary>
        /// Native cell view whose accessory slot is a RelativeLayout holding one ImageView;
        /// SetChevronDarkTheme finds the image as that layout's first child.
        /// </summary>
        public class AccessoryCellView : BaseCellView
        {
            public AccessoryCell Cell { get; set; }

            public AccessoryCellView(Context context, Cell cell)
                : base(context, cell)
            {
                Android.Widget.RelativeLayout rl = new Android.Widget.RelativeLayout(context);
                rl.SetGravity(Android.Views.GravityFlags.CenterVertical);

                var image = new ImageView(context);
                int resImage = ResourceManager.GetDrawableByName("expander_open_holo_dark");
                rl.AddView(image);

                base.SetAccessoryView(rl);
                // Gives the image the non-dark drawable before any ChevronColor is applied.
                this.SetChevronDarkTheme(false);
                SetImageVisible(false);
            }

            public void SetChevronDarkTheme(bool bIsDark)
            {
                // The cast assumes the accessory view is the RelativeLayout built in the
                // constructor.
                if (this.AccessoryView != null)
                {
                    ImageView iv = ((Android.Widget.RelativeLayout)this.AccessoryView).GetChildAt(0) as ImageView;
                    if (iv != null)
                    {
                        // true picks expander_open_holo_light, and false picks
                        // expander_open_holo_dark.
                        int resImage = ResourceManager.GetDrawableByName(bIsDark ? "expander_open_holo_light" : "expander_open_holo_dark");
                        iv.SetBackgroundResource(resImage);
                    }
                }
            }

            public void OnCheckedChanged(Android.Widget.CompoundButton buttonView, bool isChecked)
            {
            }
        }
        #endregion
    }
}
