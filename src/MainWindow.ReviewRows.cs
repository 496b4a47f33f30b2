/*
 * Builds in code the visual rows for the review lists: holding rows, warning message rows, a wrap
 * panel and brokerage field buttons. Each public builder takes a service provider. The builders
 * that attach click handlers first read the root object from it as the MainWindow, then wire the
 * window's handlers to the buttons they create. The text and tooltips use reflection bindings,
 * which look up properties such as Symbol, Message or DisplayValue by name on each row's data
 * context when the row is bound.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using ClosedXML.Excel;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.FileIO;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace BankStatementsExtractor;

public sealed partial class MainWindow : Window
{
    private partial class ListTemplates
    {
        /// <summary>
        /// The service lookup is null-forgiving, so a provider without an IRootObjectProvider ends
        /// in a NullReferenceException. A root object that is not a MainWindow fails the cast with
        /// InvalidCastException.
        /// </summary>
        private static MainWindow GetRootWindow(IServiceProvider serviceProvider)
            => (MainWindow)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

        /// <summary>
        /// Every button in a holding row shares the window's HoldingFieldClick handler. The field
        /// name stored in Tag is therefore what tells the four buttons of a row apart.
        /// </summary>
        private static Button CreateHoldingFieldButton(MainWindow window, string field, int column, bool isNumber)
        {
            var button = new Button
            {
                Tag = field,
                FontSize = 11d,
            };
            Grid.SetColumn(button, column);
            button.Classes.Add("field");
            // Numeric columns get the "number" style class and keep the default alignment. Text
            // columns stretch across their whole cell, so the full width is clickable.
            if (isNumber)
            {
                button.Classes.Add("number");
            }
            else
            {
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            button.Click += window.HoldingFieldClick;
            return button;
        }

        /// <summary>
        /// Columns are 70 px for the symbol, a star column for the description, 84 px for the
        /// quantity and 98 px for the market value. So only the description shrinks or grows with
        /// the list width.
        /// </summary>
        public static object BuildHoldingRow(IServiceProvider serviceProvider)
        {
            var window = GetRootWindow(serviceProvider);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("70,*,84,98"),
            };

            var symbolButton = CreateHoldingFieldButton(window, "Symbol", 0, false);
            symbolButton.Bind(ContentControl.ContentProperty, new ReflectionBinding("Symbol"));
            grid.Children.Add(symbolButton);

            var descriptionButton = CreateHoldingFieldButton(window, "Description", 1, false);
            // The description button's content is a TextBlock rather than bound Content, so long
            // titles are cut with an ellipsis. Its Tag is "Description", but the text it shows
            // comes from the Title property.
            var titleText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            titleText.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
            descriptionButton.Content = titleText;
            grid.Children.Add(descriptionButton);

            var quantityButton = CreateHoldingFieldButton(window, "Quantity", 2, true);
            quantityButton.Bind(ContentControl.ContentProperty, new ReflectionBinding("Quantity"));
            grid.Children.Add(quantityButton);

            var marketValueButton = CreateHoldingFieldButton(window, "MarketValue", 3, true);
            marketValueButton.Bind(ContentControl.ContentProperty, new ReflectionBinding("MarketValue"));
            grid.Children.Add(marketValueButton);

            // The fixed 39 px height and the 1 px bottom border give holding rows a uniform height
            // with a divider between them.
            return new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFF0EDF4),
                BorderThickness = new Thickness(0d, 0d, 0d, 1d),
                Padding = new Thickness(11d, 3d, 10d, 3d),
                Height = 39d,
                Child = grid,
            };
        }

        /// <summary>
        /// No click handlers are attached here, so the root window is never looked up and the
        /// provider goes unused.
        /// </summary>
        public static object BuildMessageRow(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("22,*,Auto"),
            };

            // The warning badge is aligned to the top, so it stays beside the first line when the
            // message wraps over several lines.
            var icon = new Border
            {
                Width = 14d,
                Height = 14d,
                CornerRadius = new CornerRadius(5d),
                Background = new ImmutableSolidColorBrush(0xFFFBEDDF),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = "!",
                    Foreground = new ImmutableSolidColorBrush(0xFF945027),
                    FontSize = 10d,
                    FontWeight = FontWeight.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            };
            grid.Children.Add(icon);

            var messageText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12d,
            };
            Grid.SetColumn(messageText, 1);
            messageText.Bind(TextBlock.TextProperty, new ReflectionBinding("Message"));
            grid.Children.Add(messageText);

            // The Auto column sizes to the location text, and the star column gives the message
            // the width that is left over. The 8 px left margin keeps the two apart.
            var locationText = new TextBlock
            {
                FontSize = 10d,
                Margin = new Thickness(8d, 0d, 0d, 0d),
            };
            Grid.SetColumn(locationText, 2);
            locationText.Bind(TextBlock.TextProperty, new ReflectionBinding("Location"));
            locationText.Classes.Add("muted");
            grid.Children.Add(locationText);

            return new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFF0EDF4),
                BorderThickness = new Thickness(0d, 0d, 0d, 1d),
                Padding = new Thickness(12d),
                Child = grid,
            };
        }

        public static object BuildWrapPanel(IServiceProvider serviceProvider)
        {
            return new WrapPanel();
        }

        /// <summary>
        /// The value text is cut at 165 px, so the tooltip is bound to the same DisplayValue to
        /// show the full value on hover. The button itself is capped at 251 px so that several fit
        /// on one line of a wrap panel.
        /// </summary>
        public static object BuildBrokerageFieldButton(IServiceProvider serviceProvider)
        {
            var window = GetRootWindow(serviceProvider);

            var button = new Button
            {
                MaxWidth = 251d,
                Margin = new Thickness(0d, 0d, 5d, 4d),
                Padding = new Thickness(7d, 4d, 7d, 4d),
            };
            button.Classes.Add("secondary");
            // All field buttons share the window's BrokerageFieldClick handler. Unlike holding
            // buttons, no Tag is set, so they differ only by their data context.
            button.Click += window.BrokerageFieldClick;
            button.Bind(ToolTip.TipProperty, new ReflectionBinding("DisplayValue"));

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6d,
            };

            var labelText = new TextBlock
            {
                FontSize = 10d,
            };
            labelText.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
            labelText.Classes.Add("muted");
            panel.Children.Add(labelText);

            var valueText = new TextBlock
            {
                FontSize = 11d,
                FontWeight = FontWeight.Medium,
                MaxWidth = 165d,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            valueText.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayValue"));
            panel.Children.Add(valueText);

            button.Content = panel;
            return button;
        }
    }

    /// <summary>
    /// Names the three review lists: transactions, holdings and exceptions.
    /// </summary>
    private enum ReviewTab
    {
        Transactions,
        Holdings,
        Exceptions,
    }
}
