/*
 * Builds, in code, the repeated controls of the window's layout: a horizontal panel for news page
 * tabs, a single tab, and a fighter dock button. Every binding has no explicit source, so it
 * resolves against whatever DataContext the item receives when it is placed in the layout. Tabs
 * read Title and IsActive, and dock buttons read IsSelected, Portrait, Designation and Name.
 * Clicks go to OnNewsPageClick and OnDockFighterClick. Resources are looked up from the window,
 * and a missing or mistyped resource only leaves that property at its default.
 */
namespace Calretia.Launcher.Views {
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using Avalonia.Controls;
    using Avalonia.Controls.Shapes;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia;
    
    
    public sealed partial class MainWindow : Window {
        
        /// <summary>
        /// Static because, unlike the other builders, it needs no resource lookup on the window.
        /// </summary>
        private static Panel BuildNewsPagePanel() {
            StackPanel panel = new StackPanel();
            // Template priority still lets a local value set later override these values.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
            return panel;
        }
        
        private Control BuildNewsPageTab() {
            Grid grid = new Grid();
            
            Button button = new Button();
            button.Classes.Add("calretia-slide-btn");
            // The "active" class is added and removed as IsActive changes, so styles that target
            // calretia-slide-btn with that class can restyle the current tab.
            button.BindClass("active", new Binding("IsActive"), null);
            button.Click += OnNewsPageClick;
            button.Bind(ContentControl.ContentProperty, new Binding("Title"));
            button.Padding = new Thickness(10d, 0d, 10d, 0d);
            grid.Children.Add(button);
            
            // The bar shares the button's single grid cell and is added after it, so it draws over
            // the button's bottom edge. Its 6px side margins sit inside the button's 10px padding.
            Rectangle indicator = new Rectangle();
            indicator.Height = 2d;
            indicator.VerticalAlignment = VerticalAlignment.Bottom;
            // If the brush resource is absent, Fill stays unset, and the bar shows nothing even
            // while IsActive makes it visible.
            if (this.FindResource("AstralCobaltBrush") is IBrush cobaltBrush) {
                indicator.Fill = cobaltBrush;
            }
            // Binding the bar to the same IsActive as the class keeps the highlight bar and the
            // active style in step.
            indicator.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
            indicator.Margin = new Thickness(6d, 0d, 6d, 0d);
            grid.Children.Add(indicator);
            
            return grid;
        }
        
        private Control BuildDockFighterButton() {
            Button button = new Button();
            button.Classes.Add("calretia-dock-char");
            button.BindClass("active", new Binding("IsSelected"), null);
            button.Click += OnDockFighterClick;
            button.Margin = new Thickness(0d, 0d, 0d, 5d);
            
            // The fixed 38px first column matches the 38x38 portrait frame, and the star column
            // gives the rest of the width to the labels.
            Grid layout = new Grid();
            layout.ColumnDefinitions = new ColumnDefinitions {
                new ColumnDefinition(new GridLength(38d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star))
            };
            button.Content = layout;
            
            Border portraitFrame = new Border();
            Grid.SetColumn(portraitFrame, 0);
            portraitFrame.Width = 38d;
            portraitFrame.Height = 38d;
            portraitFrame.Background = new ImmutableSolidColorBrush(0xFF060714);
            portraitFrame.BorderBrush = new ImmutableSolidColorBrush(0x3AF4F6FA);
            portraitFrame.BorderThickness = new Thickness(1d, 1d, 1d, 1d);
            // Clipping crops the UniformToFill portrait to the square frame instead of letting it
            // overflow.
            portraitFrame.ClipToBounds = true;
            layout.Children.Add(portraitFrame);
            
            Image portrait = new Image();
            portrait.Bind(Image.SourceProperty, new Binding("Portrait"));
            portrait.Stretch = Stretch.UniformToFill;
            portraitFrame.Child = portrait;
            
            StackPanel labels = new StackPanel();
            Grid.SetColumn(labels, 1);
            labels.Margin = new Thickness(8d, 0d, 0d, 0d);
            labels.VerticalAlignment = VerticalAlignment.Center;
            labels.Spacing = 1d;
            layout.Children.Add(labels);
            
            TextBlock designation = new TextBlock();
            designation.Bind(TextBlock.TextProperty, new Binding("Designation"));
            if (this.FindResource("FontTelemetry") is FontFamily telemetryFont) {
                designation.FontFamily = telemetryFont;
            }
            designation.FontSize = 10d;
            // The code line takes the enclosing Button's foreground from the visual tree, so an
            // "active" style that changes the button's Foreground recolours it too. The name line
            // below has a fixed brush and does not change this way.
            designation.Bind(TextBlock.ForegroundProperty, new Binding("Foreground") {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                    AncestorType = typeof(Button),
                    Tree = TreeType.Visual
                }
            });
            labels.Children.Add(designation);
            
            TextBlock name = new TextBlock();
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            if (this.FindResource("FontExo") is FontFamily exoFont) {
                name.FontFamily = exoFont;
            }
            name.FontSize = 10.5d;
            name.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
            labels.Children.Add(name);
            
            return button;
        }
    }
}
