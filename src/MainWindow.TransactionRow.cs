/*
 * Builds one transaction list row in code as a bordered six-column grid. Five clickable field
 * buttons, for date, description, credit, debit and balance, show text bound by name to the row's
 * data context, and a small status label fills the last column. Every button's click goes to the
 * FieldClick method of the window found through the service provider, so that window must be
 * resolvable before the row is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BankStatementsExtractor;

public sealed partial class MainWindow : Window
{
    private partial class ListTemplates
    {
        public static object BuildTransactionRow(IServiceProvider serviceProvider)
        {
            var window = GetRootWindow(serviceProvider);

            var border = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFF0EDF4),
                BorderThickness = new Thickness(0d, 0d, 0d, 1d),
                Padding = new Thickness(11d, 3d, 10d, 3d),
                Height = 39d
            };

            var grid = new Grid();
            border.Child = grid;
            // Fixed columns total 53+76+76+81+55 = 341 pixels; the description column's star width
            // takes whatever row width is left.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(53d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(76d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(76d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(81d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(55d, GridUnitType.Pixel))
            };

            Button AddFieldButton(int column, string tag, string textPath, bool isNumber)
            {
                var button = new Button();
                grid.Children.Add(button);
                // Column 0 is already the grid default, so setting it is skipped.
                if (column != 0)
                {
                    Grid.SetColumn(button, column);
                }
                button.Classes.Add("field");
                if (isNumber)
                {
                    button.Classes.Add("number");
                }
                // Passing false means the handler is not called for clicks another handler has
                // already marked handled.
                button.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(window.FieldClick), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
                // The tag is the field name and can differ from the bound path, for example tag
                // "Credit" with path "CreditText".
                button.Tag = tag;
                button.FontSize = 11d;

                var text = new TextBlock();
                button.Content = text;
                // The path is resolved by reflection against the row's data context at run time,
                // so a misspelled name only shows up as an empty cell.
                text.Bind(TextBlock.TextProperty, new ReflectionBinding(textPath));
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                return button;
            }

            var dateButton = AddFieldButton(0, "Date", "Date", false);
            dateButton.HorizontalAlignment = HorizontalAlignment.Stretch;

            // Because long descriptions are cut with an ellipsis, the full text is also bound as
            // the tooltip.
            var descriptionButton = AddFieldButton(1, "Description", "Description", false);
            descriptionButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            ((TextBlock)descriptionButton.Content).Bind(ToolTip.TipProperty, new ReflectionBinding("Description"));

            var creditButton = AddFieldButton(2, "Credit", "CreditText", true);
            creditButton.Foreground = new ImmutableSolidColorBrush(0xFF246F55);

            AddFieldButton(3, "Debit", "DebitText", true);

            AddFieldButton(4, "Balance", "BalanceText", true);

            var status = new TextBlock();
            grid.Children.Add(status);
            Grid.SetColumn(status, 5);
            status.Bind(TextBlock.TextProperty, new ReflectionBinding("StatusText"));
            status.FontSize = 9d;
            status.Classes.Add("muted");
            // The "review" class is added while NeedsReview is true and removed when it is false.
            status.BindClass("review", new ReflectionBinding("NeedsReview"), null);
            status.VerticalAlignment = VerticalAlignment.Center;
            status.HorizontalAlignment = HorizontalAlignment.Center;

            return border;
        }
    }
}
