/*
 * Builds, in code, the list cell that shows one SMB session: a destructive "disconnect" context
 * action, and a three-column grid with an icon, the user name, and a right-aligned stack with the
 * machine name and protocol tags. Labels bind to the item's UserName, MachineName, IsSMB1 and
 * IsSMB2. Colors are set as dynamic resources, so a resource change restyles existing cells. The
 * root field must be set before LoadDataTemplate runs, because the menu item's handler and its
 * text binding both go through it.
 */
using Qualenix.Controls;
using Xamarin.Forms;

namespace Qualenix {

    public partial class SMBPage : MyContentPage {

        private sealed partial class SessionTemplate {

            internal SMBPage root;

            internal object LoadDataTemplate() {
                var cell = new ViewCell();

                var disconnectItem = new MenuItem();
                // With root still null, this line throws a NullReferenceException.
                disconnectItem.Clicked += new System.EventHandler(root.OnDisconnect);
                // Binding "." makes the command parameter the cell's own binding context, which is
                // the session item of that row.
                disconnectItem.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
                // The source is the element named "ctlPage", not the cell, so the text comes from
                // the page's BindingContext.Strings entry keyed DISCONNECT rather than from the
                // session item.
                disconnectItem.SetBinding(MenuItem.TextProperty, new Binding("BindingContext.Strings[DISCONNECT].Value", source: root.FindByName<object>("ctlPage")));
                disconnectItem.IsDestructive = true;
                cell.ContextActions.Add(disconnectItem);

                var grid = new Grid {
                    BackgroundColor = Color.Transparent,
                    ColumnSpacing = 0d
                };
                // The columns are Auto, Star and Auto. The icon and the info stack take their
                // natural width, and the user name fills whatever is left between them.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var iconLabel = new MyLabel { Text = "\uE853" };
                iconLabel.SetDynamicResource(Label.TextColorProperty, "MyBlue");
                object materialFont;
                // The "Material" entry is looked up in the page's resources first, then in the
                // application's. If neither has it, the indexer lookup throws.
                if (root.Resources == null || !root.Resources.TryGetValue("Material", out materialFont))
                    materialFont = Application.Current.Resources["Material"];
                // The cast needs the resource to be an OnPlatform<string>; any other type throws
                // InvalidCastException. The conversion to string picks the value for the running
                // platform.
                iconLabel.FontFamily = (string)(OnPlatform<string>)materialFont;
                iconLabel.FontSize = 40d;
                iconLabel.Margin = new Thickness(5d);
                iconLabel.VerticalOptions = LayoutOptions.Center;
                grid.Children.Add(iconLabel);

                var userNameLabel = new MyLabel();
                Grid.SetColumn(userNameLabel, 1);
                userNameLabel.SetBinding(Label.TextProperty, "UserName");
                userNameLabel.SetDynamicResource(Label.TextColorProperty, "MediumBlackTextColor");
                userNameLabel.VerticalOptions = LayoutOptions.Center;
                grid.Children.Add(userNameLabel);

                var infoStack = new StackLayout();
                Grid.SetColumn(infoStack, 2);
                infoStack.VerticalOptions = LayoutOptions.Center;
                infoStack.Margin = new Thickness(10d);

                var machineNameLabel = new MyLabel();
                machineNameLabel.SetBinding(Label.TextProperty, "MachineName");
                machineNameLabel.SetDynamicResource(Label.TextColorProperty, "LightGrayTextColor");
                machineNameLabel.HorizontalOptions = LayoutOptions.End;
                machineNameLabel.FontSize = 12d;
                infoStack.Children.Add(machineNameLabel);

                var smb1Label = new MyLabel { Text = "SMB1" };
                smb1Label.SetDynamicResource(Label.TextColorProperty, "LightGrayTextColor");
                smb1Label.Opacity = 0.5d;
                smb1Label.FontSize = 10d;
                smb1Label.HorizontalOptions = LayoutOptions.End;
                // Each tag shows only while its flag is true, so a row can show both tags or
                // neither.
                smb1Label.SetBinding(VisualElement.IsVisibleProperty, "IsSMB1");
                infoStack.Children.Add(smb1Label);

                var smb2Label = new MyLabel { Text = "SMB2" };
                smb2Label.SetDynamicResource(Label.TextColorProperty, "LightGrayTextColor");
                smb2Label.Opacity = 0.5d;
                smb2Label.FontSize = 10d;
                smb2Label.HorizontalOptions = LayoutOptions.End;
                smb2Label.SetBinding(VisualElement.IsVisibleProperty, "IsSMB2");
                infoStack.Children.Add(smb2Label);

                grid.Children.Add(infoStack);
                cell.View = grid;
                return cell;
            }
        }
    }
}
