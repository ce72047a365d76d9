/*
 * Builds, in code, one news card for the main window's list. The card is a flat button with a
 * fixed-width thumbnail column and a text column; the text column stacks a header row (category
 * badge and date) above the headline. The category, date, title, image and active state are bound
 * to the item's data context by property name. Brushes and fonts come from FindResource, which
 * looks in the window first and then in the application. The click handler is attached only when
 * the owning window can be resolved.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
namespace Calretia.Launcher.Views;
public sealed partial class MainWindow : Window
{
    private static class NewsCardBuilder
    {
        public static Control Build(IServiceProvider serviceProvider)
        {
            // Root is null when no provider is supplied or its root object is not a MainWindow.
            // The card is still built in that case, but no click handler is attached and resource
            // lookups go straight to the application.
            var rootProvider = serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
            var root = rootProvider?.RootObject as MainWindow;

            var button = new Button
            {
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(12),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            button.Classes.Add("calretia-flat");
            // The "active" style class is added or removed as the bound IsActive value changes, so
            // styles can mark the current page.
            button.BindClass("active", new Binding("IsActive"), null);
            if (root != null)
            {
                button.AddHandler(Button.ClickEvent, root.OnNewsPageClick);
            }

            // Column 0 is fixed at 92 pixels for the thumbnail, and column 1 takes all remaining
            // width, which bounds how wide the headline can grow.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(92, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                }
            };
            button.Content = grid;

            // A fixed height of 68 with clipping crops the UniformToFill image, which fills the
            // border and may overflow it.
            var imageBorder = new Border
            {
                Height = 68,
                BorderBrush = new ImmutableSolidColorBrush(0x28F4F6FA),
                BorderThickness = new Thickness(1),
                ClipToBounds = true
            };
            Grid.SetColumn(imageBorder, 0);
            var image = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            image.Bind(Image.SourceProperty, new Binding("Image"));
            imageBorder.Child = image;
            grid.Children.Add(imageBorder);

            var textPanel = new StackPanel
            {
                Margin = new Thickness(12, 0, 0, 0),
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var headerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            textPanel.Children.Add(headerPanel);

            var badge = new Border
            {
                Padding = new Thickness(6, 1, 6, 1)
            };
            // If the brush resource is not found, the badge keeps its default background rather
            // than failing.
            if (FindResource(root, "AstralCobaltBrush") is IBrush badgeBrush)
            {
                badge.Background = badgeBrush;
            }
            var badgeText = new TextBlock
            {
                FontSize = 9,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
            if (FindResource(root, "FontExo") is FontFamily badgeFont)
            {
                badgeText.FontFamily = badgeFont;
            }
            badge.Child = badgeText;
            headerPanel.Children.Add(badge);

            var dateText = new TextBlock
            {
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            dateText.Bind(TextBlock.TextProperty, new Binding("DateText"));
            if (FindResource(root, "FontTelemetry") is FontFamily dateFont)
            {
                dateText.FontFamily = dateFont;
            }
            if (FindResource(root, "MoonlitBrush") is IBrush dateBrush)
            {
                dateText.Foreground = dateBrush;
            }
            headerPanel.Children.Add(dateText);

            // Character-ellipsis trimming cuts a headline that is too long for the star column,
            // instead of widening the card.
            var titleText = new TextBlock
            {
                FontSize = 13,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            if (FindResource(root, "FontExo") is FontFamily titleFont)
            {
                titleText.FontFamily = titleFont;
            }
            textPanel.Children.Add(titleText);

            // The data context is left unset so bindings resolve against whatever item the list
            // assigns.
            return button;
        }

        /// <summary>
        /// Looks in the window's resources first, then the application's. It returns null when
        /// neither holds the key, so every caller type-checks the result and skips the assignment
        /// on a miss.
        /// </summary>
        private static object? FindResource(MainWindow? root, string key)
        {
            if (root != null && root.TryFindResource(key, out var value))
            {
                return value;
            }
            if (Application.Current != null && Application.Current.TryFindResource(key, out var appValue))
            {
                return appValue;
            }
            return null;
        }
    }
}
