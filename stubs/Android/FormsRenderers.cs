// Stand-in for the renderer side of Xamarin.Forms.Platform.Android: the base classes of the app's renderers
// and cell renderers, Color.ToAndroid, ResourceManager, and the ExportRenderer and ExportCell attributes.
// The platform (FormsPlatform) gives each shown view and cell the renderer the app exported for it, as the
// real one does: SetElement (OnElementChanged, then OnElementPropertyChanged on each change) and GetCell
// (GetCellCore, then OnCellPropertyChanged). There is no screen: nothing draws, views keep what is set on them.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using AndroidStub;
using AColor = Android.Graphics.Color;
using AContext = Android.Content.Context;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportCellAttribute : HandlerAttribute
    {
        public ExportCellAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public static class ColorExtensions
    {
        public static AColor ToAndroid(this Color self)
        {
            return new AColor((int)((uint)(self.A * 255) << 24 | (uint)(self.R * 255) << 16 | (uint)(self.G * 255) << 8 | (uint)(self.B * 255)));
        }
    }

    public static class ResourceManager
    {
        /// <summary>The id in the app's Resource.Drawable class, 0 when it has none.</summary>
        public static int GetDrawableByName(string name)
        {
            Type vDrawable = Phone.AppTypes.FirstOrDefault(t => t.Name == "Drawable" && t.DeclaringType?.Name == "Resource");
            object vValue = vDrawable?.GetField(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            return vValue is int vId ? vId : 0;
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public interface IVisualElementRenderer : IRegisterable
    {
        void SetElement(VisualElement element);
    }

    public abstract class ViewRenderer<TView, TNativeView> : AViewGroup, IVisualElementRenderer where TView : View where TNativeView : AView
    {
        protected ViewRenderer(AContext context) : base(context)
        {
        }

        public TView Element { get; private set; }
        public TNativeView Control { get; private set; }

        protected virtual TNativeView CreateNativeControl()
        {
            return default;
        }

        public void SetElement(VisualElement element)
        {
            TView vOld = Element;
            Element = (TView)element;
            if (vOld != null)
            {
                vOld.PropertyChanged -= OnElementPropertyChanged;
            }
            element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TView>(vOld, Element));
        }

        /// <summary>Makes the native control (CreateNativeControl) when the renderer has set none.</summary>
        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
            if (Control == null && e.NewElement != null)
            {
                Control = CreateNativeControl();
            }
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, global::Android.Widget.Button>
    {
        public ButtonRenderer(AContext context) : base(context)
        {
        }

        protected override global::Android.Widget.Button CreateNativeControl()
        {
            return new global::Android.Widget.Button(Context);
        }
    }

    /// <summary>
    /// Control stays null for a label in this stub, because CreateNativeControl is not overridden;
    /// in Xamarin.Forms, LabelRenderer makes a text view for the label when its element is set.
    /// </summary>
    public class LabelRenderer : ViewRenderer<Label, global::Android.Widget.TextView>
    {
        public LabelRenderer(AContext context) : base(context)
        {
        }
    }

    public class CellRenderer : IRegisterable
    {
        protected Cell Cell { get; set; }

        public AView GetCell(Cell item, AView convertView, AViewGroup parent, AContext context)
        {
            Cell = item;
            item.PropertyChanged += OnCellPropertyChanged;
            return GetCellCore(item, convertView, parent, context);
        }

        protected virtual AView GetCellCore(Cell item, AView convertView, AViewGroup parent, AContext context)
        {
            Cell = item;
            return new BaseCellView(context, item);
        }

        protected virtual void OnCellPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
        }
    }

    public class EntryCellRenderer : CellRenderer
    {
        protected override AView GetCellCore(Cell item, AView convertView, AViewGroup parent, AContext context)
        {
            Cell = item;
            return convertView as EntryCellView ?? new EntryCellView(context, item);
        }
    }

    public class SwitchCellRenderer : CellRenderer
    {
        protected override AView GetCellCore(Cell item, AView convertView, AViewGroup parent, AContext context)
        {
            Cell = item;
            return convertView as SwitchCellView ?? new SwitchCellView(context, item);
        }
    }

    public class BaseCellView : global::Android.Widget.LinearLayout
    {
        public BaseCellView(AContext context, Cell cell) : base(context)
        {
        }

        public AView AccessoryView { get; private set; }
        /// <summary>
        /// MainText and DetailText only hold their strings in this stub; in Xamarin.Forms they get
        /// and set the text of the cell's main and detail text views.
        /// </summary>
        public string MainText { get; set; }
        public string DetailText { get; set; }

        public void SetAccessoryView(AView view)
        {
            AccessoryView = view;
        }

        /// <summary>
        /// The color, image, enabled and height setters do nothing in this stub, unlike
        /// Xamarin.Forms, where BaseCellView applies them to its text views, image and layout.
        /// </summary>
        public void SetDefaultMainTextColor(Color defaultColor)
        {
        }

        public void SetMainTextColor(Color color)
        {
        }

        public void SetDetailTextColor(Color color)
        {
        }

        public void SetImageVisible(bool visible)
        {
        }

        public void SetIsEnabled(bool isEnable)
        {
        }

        public void SetRenderHeight(double height)
        {
        }
    }

    public class SwitchCellView : BaseCellView
    {
        public SwitchCellView(AContext context, Cell cell) : base(context, cell)
        {
            AddView(new global::Android.Widget.Switch(context));
        }
    }

    public class EntryCellView : global::Android.Widget.LinearLayout
    {
        public EntryCellView(AContext context, Cell cell) : base(context)
        {
            EditText = new global::Android.Widget.EditText(context);
            AddView(EditText);
        }

        public global::Android.Widget.EditText EditText { get; }
    }
}
