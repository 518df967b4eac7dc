using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Qualenix.Controls;

namespace Qualenix 
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TestPage : MyContentPage
    {
        public TestPage()
        {
            InitializeComponent();
            
        }

        private object FindStaticResource(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
                return value;
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }

        private DataTemplate CreateConnectionTemplate()
        {
            return new DataTemplate(() =>
            {
                var cell = new ViewCell();

                var disconnectItem = new MenuItem();
                disconnectItem.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
                disconnectItem.SetBinding(MenuItem.TextProperty, new Binding("BindingContext.Strings[DISCONNECT].Value", source: this));
                disconnectItem.IsDestructive = true;
                cell.ContextActions.Add(disconnectItem);

                var grid = new Grid { BackgroundColor = Color.Transparent };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var iconLabel = new MyLabel { Text = "\uE853" };
                iconLabel.SetDynamicResource(Label.TextColorProperty, "MyBlue");
                iconLabel.FontFamily = (string)FindStaticResource("Material");
                iconLabel.FontSize = 40;
                iconLabel.Margin = new Thickness(5);
                iconLabel.VerticalOptions = LayoutOptions.Center;
                grid.Children.Add(iconLabel);

                var userLabel = new MyLabel();
                Grid.SetColumn(userLabel, 1);
                userLabel.SetBinding(Label.TextProperty, new Binding("UserName"));
                userLabel.SetDynamicResource(Label.TextColorProperty, "MediumBlackTextColor");
                userLabel.VerticalOptions = LayoutOptions.Center;
                grid.Children.Add(userLabel);

                var infoStack = new StackLayout();
                Grid.SetColumn(infoStack, 2);
                infoStack.VerticalOptions = LayoutOptions.Center;
                infoStack.Margin = new Thickness(10);

                var machineLabel = new MyLabel();
                machineLabel.SetBinding(Label.TextProperty, new Binding("MachineName"));
                machineLabel.SetDynamicResource(Label.TextColorProperty, "LightGrayTextColor");
                machineLabel.HorizontalOptions = LayoutOptions.End;
                machineLabel.FontSize = 12;
                infoStack.Children.Add(machineLabel);

                var smb1Label = new MyLabel { Text = "SMB1" };
                smb1Label.SetDynamicResource(Label.TextColorProperty, "LightGrayTextColor");
                smb1Label.Opacity = 0.5;
                smb1Label.FontSize = 10;
                smb1Label.HorizontalOptions = LayoutOptions.End;
                smb1Label.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSMB1"));
                infoStack.Children.Add(smb1Label);

                var smb2Label = new MyLabel { Text = "SMB2" };
                smb2Label.SetDynamicResource(Label.TextColorProperty, "LightGrayTextColor");
                smb2Label.Opacity = 0.5;
                smb2Label.FontSize = 10;
                smb2Label.HorizontalOptions = LayoutOptions.End;
                smb2Label.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSMB2"));
                infoStack.Children.Add(smb2Label);

                grid.Children.Add(infoStack);

                cell.View = grid;
                return cell;
            });
        }
    }
}
