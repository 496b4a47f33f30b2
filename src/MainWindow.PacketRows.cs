/*
 * Builds, in code rather than markup, the row templates for two lists: packet statements and
 * packet changes. Each method returns a Border with a bottom divider around a two-column Grid. The
 * "*" column holds a stacked semibold headline and muted detail text, and the "Auto" column sizes
 * to fit a small muted label on the right. All text comes from bindings resolved against each
 * row's DataContext. Items must therefore expose Account, Period, Name and Status, or Title,
 * Detail and an Entry with an Actor. Neither method reads serviceProvider.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BankStatementsExtractor
{
    public sealed partial class MainWindow : Window
    {
        private partial class ListTemplates
        {
            /// <summary>
            /// Builds one statement row. Each call returns a fresh control tree, so every list item
            /// gets its own controls and bindings, and no instance is shared between rows.
            /// </summary>
            public static object BuildPacketStatementRow(IServiceProvider serviceProvider)
            {
                // Only the bottom edge has thickness, which draws a one-pixel divider between
                // stacked rows. Padding and brush match BuildPacketChangeRow so both lists look alike, so
                // change them together.
                return new Border
                {
                    Padding = new Thickness(13, 9, 13, 9),
                    BorderBrush = new ImmutableSolidColorBrush(0xFFF0EDF4),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new StackPanel
                            {
                                // Puts three pixels between the Account line and the Period/Name
                                // line. The stack sits in the "*" column, so it gets the width
                                // left after the Status column takes what it needs. Account is cut
                                // off with an ellipsis once it is wider than that.
                                Spacing = 3,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The "!" indexer attaches a binding instead of a fixed
                                        // value. The path "Account" is looked up on the row's
                                        // DataContext, so a renamed item property would leave this
                                        // text blank without a compile error.
                                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Account"),
                                        FontWeight = FontWeight.SemiBold,
                                        FontSize = 12,
                                        TextTrimming = TextTrimming.CharacterEllipsis
                                    },
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // Period and Name sit side by side, eight pixels
                                                // apart. Both carry the "muted" style class, so
                                                // their colour comes from whatever style selects
                                                // that class, not from this method.
                                                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Period"),
                                                Classes =
                                                {
                                                    "muted"
                                                },
                                                FontSize = 11
                                            },
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Name"),
                                                Classes =
                                                {
                                                    "muted"
                                                },
                                                FontSize = 11,
                                                TextTrimming = TextTrimming.CharacterEllipsis
                                            }
                                        }
                                    }
                                }
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Status"),
                                Classes =
                                {
                                    "muted"
                                },
                                FontSize = 10,
                                Margin = new Thickness(8, 0, 0, 0)
                            }
                        }
                    }
                };
            }

            /// <summary>
            /// Builds one change row with the same outer frame as the statement row. The right-hand
            /// label binds "Entry.Actor", a two-step path that reads Actor from the item's Entry
            /// property rather than from the item itself.
            /// </summary>
            public static object BuildPacketChangeRow(IServiceProvider serviceProvider)
            {
                // Padding, border brush and the bottom-only border thickness repeat the statement
                // row's values. Editing one row and not the other makes the two lists look
                // different.
                return new Border
                {
                    Padding = new Thickness(13, 9, 13, 9),
                    BorderBrush = new ImmutableSolidColorBrush(0xFFF0EDF4),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new StackPanel
                            {
                                // Three pixels between Title and Detail, the same spacing as the
                                // statement row's text stack.
                                Spacing = 3,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Title and Detail both truncate with an ellipsis. Detail
                                        // also binds its tooltip to the same property, so hovering
                                        // shows the full text when it has been cut short.
                                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Title"),
                                        FontWeight = FontWeight.SemiBold,
                                        FontSize = 12,
                                        TextTrimming = TextTrimming.CharacterEllipsis
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Detail"),
                                        Classes =
                                        {
                                            "muted"
                                        },
                                        FontSize = 11,
                                        TextTrimming = TextTrimming.CharacterEllipsis,
                                        [!ToolTip.TipProperty] = new Avalonia.Data.Binding("Detail")
                                    }
                                }
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Entry.Actor"),
                                Classes =
                                {
                                    "muted"
                                },
                                FontSize = 10,
                                Margin = new Thickness(9, 0, 0, 0)
                            }
                        }
                    }
                };
            }
        }
    }
}
