/*
 * Backs the workbook's modal dialogs with small state objects whose fields are filled by the
 * dialog code and whose methods serve as event handlers, filters and validation callbacks. Most
 * callbacks return a message string on bad input and null on success, and store their result in a
 * field only when they succeed. The mapping dialog draws a template sheet as a grid of buttons,
 * turns two clicks into a cell range and shades the cells inside the typed or clicked range. Other
 * classes carry the inputs for workpaper refreshes, sheet approvals, report cards, candidate
 * corrections, column layouts, transfer picking and ledger imports.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ClosedXML.Excel;


namespace BankStatementsExtractor;

public sealed partial class MainWindow : Window
{
    private sealed partial class MappingDialog
    {
        /// <summary>
        /// Rebuilds the button grid for the selected template sheet. It returns at once when no
        /// sheet is selected. The sheet must hold at least one cell, because Min and Max throw on
        /// an empty array.
        /// </summary>
        internal void RebuildGrid()
        {
            if (this.sheet.SelectedIndex < 0)
            {
                return;
            }

            // Any half-made range is dropped, since the buttons that began it are removed on the
            // next line.
            this.corner = null;
            this.grid.Children.Clear();
            TemplateCell[] cells = this.preview.Sheets[this.sheet.SelectedIndex].Cells;
            // Grid positions are offsets from the smallest row and column. For example, with top 3
            // and left 2, a cell at row 5, column 4 lands in grid row 2, column 2.
            int top = cells.Min(cell => cell.Row);
            int left = cells.Min(cell => cell.Column);
            // Adds one 27-pixel row per row number and one 94-pixel column per column number from
            // the smallest to the largest, so a row or column with no cell keeps its place.
            this.grid.RowDefinitions = new RowDefinitions(
                string.Join(",", Enumerable.Range(top, cells.Max(cell => cell.Row) - top + 1).Select(_ => "27")));
            this.grid.ColumnDefinitions = new ColumnDefinitions(
                string.Join(",", Enumerable.Range(left, cells.Max(cell => cell.Column) - left + 1).Select(_ => "94")));
            foreach (TemplateCell cell in cells)
            {
                // An empty cell shows its address so it can still be clicked. Long text is cut
                // with an ellipsis at 84 pixels, which fits inside the 94-pixel column.
                Button button = new()
                {
                    Content = new TextBlock
                    {
                        Text = cell.Text.Length == 0 ? cell.Address : cell.Text,
                        MaxWidth = 84,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        FontSize = 11
                    },
                    Tag = cell,
                    Padding = new Thickness(4),
                    Margin = new Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                // The tooltip shows the full address and text, because the label may be trimmed.
                ToolTip.SetTip(button, cell.Address + " · " + cell.Text);
                Grid.SetRow(button, cell.Row - top);
                Grid.SetColumn(button, cell.Column - left);
                // The first click stores a corner and shows its single address. The second click
                // builds the range and clears the corner, so a third click starts a new range.
                button.Click += (_, _) =>
                {
                    if (this.corner is null)
                    {
                        this.corner = cell;
                        this.address.Text = cell.Address;
                        return;
                    }

                    // Normalises the two corners so either click order gives
                    // top-left:bottom-right. Example: a first click at row 5, column 3 and a
                    // second at row 2, column 7 give row 2/column 3 to row 5/column 7. The
                    // addresses are built from the numbers, since a corner may hold no cell.
                    string topLeft = XLHelper.GetColumnLetterFromNumber(Math.Min(this.corner.Column, cell.Column)) + Math.Min(this.corner.Row, cell.Row);
                    string bottomRight = XLHelper.GetColumnLetterFromNumber(Math.Max(this.corner.Column, cell.Column)) + Math.Max(this.corner.Row, cell.Row);
                    this.corner = null;
                    this.address.Text = topLeft + ":" + bottomRight;
                };
                this.grid.Children.Add(button);
            }

            // The new buttons are shaded from whatever range is already in the address box.
            this.HighlightRange();
        }

        /// <summary>
        /// Shades every cell button inside the address box's range lavender and the others white.
        /// Dollar signs are stripped so absolute references parse. A single address yields one
        /// part, so parts[0] and parts[^1] are the same cell. For example, "$B$2:D4" gives rows 2
        /// to 4 and columns 2 to 4. If the first corner lies below or right of the second, no cell
        /// passes the test.
        /// </summary>
        internal void HighlightRange()
        {
            string[] parts = (this.address.Text ?? "").Replace("$", "").Split(':');
            (int first, int firstColumn) = MainWindow.ParseCellAddress(parts[0]);
            (int last, int lastColumn) = MainWindow.ParseCellAddress(parts[^1]);
            foreach (Button button in this.grid.Children.OfType<Button>())
            {
                // The Tag check skips any grid child that was not built from a template cell.
                if (button.Tag is not TemplateCell cell)
                {
                    continue;
                }

                bool inside = cell.Row >= first && cell.Row <= last
                    && cell.Column >= firstColumn && cell.Column <= lastColumn;
                button.Background = inside ? Brush.Parse("#E5D9FE") : Brushes.White;
            }
        }
    }

    /// <summary>
    /// Holds what a template save needs: the sheet names and the mapping dialog whose source,
    /// destination, mapped cells and cancellation source are used.
    /// </summary>
    private sealed class MappedCopySaveState
    {
        public HashSet<string> names = null!;

        public MappingDialog mapping = null!;

        internal Task SaveAsync()
        {
            // The mapped values are copied into a new array when the save starts. Cancelling the
            // mapping dialog's token source cancels the save.
            return FirmWorkpaper.SaveTemplateAsync(mapping.source, mapping.destination, [.. mapping.mapped.Values], names, mapping.token.Token);
        }
    }

    /// <summary>
    /// Carries the inputs for one workpaper refresh: the source, the prior snapshot, the target, a
    /// preview and the cancellation source. The owning window supplies the engagement.
    /// </summary>
    private sealed class WorkpaperRefreshRequest
    {
        public string source = null!;

        public MainWindow window = null!;

        public WorkpaperSnapshot? previous;

        public bool save;

        public string? target;

        public WorkpaperPreview? preview;

        public CancellationTokenSource update = null!;

        /// <summary>
        /// Only sets the save flag. It returns null to fit the error-or-null callback shape.
        /// </summary>
        internal string? MarkSaveRequested()
        {
            this.save = true;
            return null;
        }

        /// <summary>
        /// Before calling, target, preview and the window's engagement must be set, since each is
        /// null-forgiven here.
        /// </summary>
        internal Task<WorkpaperSnapshot> RefreshSnapshotAsync()
        {
            return FirmWorkpaper.RefreshAsync(
                this.source, this.target!, this.window.engagement!, this.previous, this.preview!, this.update.Token);
        }
    }

    /// <summary>
    /// Pairs a refresh request with its own cancellation source for building the preview.
    /// </summary>
    private sealed class PreviewRefreshRequest
    {
        public CancellationTokenSource token = null!;

        public WorkpaperRefreshRequest refresh = null!;

        /// <summary>
        /// Builds the preview from the same source and prior snapshot as the refresh, so previous
        /// must be set first.
        /// </summary>
        internal WorkpaperPreview BuildPreview()
        {
            return FirmWorkpaper.PreviewRefresh(
                this.refresh.source, this.refresh.window.engagement!, this.refresh.previous!, this.token.Token);
        }
    }

    /// <summary>
    /// Holds the controls and the snapshot used when a reviewer approves one sheet.
    /// </summary>
    private sealed class SheetApprovalState
    {
        public WorkpaperSnapshot snapshot = null!;

        public int actionIndex;

        public ComboBox action = null!;

        public string sheet = null!;

        public MainWindow window = null!;

        public TextBox reviewer = null!;

        public TextBox note = null!;

        public bool approvedScope;

        /// <summary>
        /// Returns a label such as "Sheet1 · Reviewed by Ana" or "Sheet1 · Needs review". It uses
        /// the sheet parameter, not the field. SingleOrDefault throws if the snapshot holds two
        /// approvals for the same sheet.
        /// </summary>
        internal string? DescribeSheet(string sheet)
        {
            WorkpaperApproval? workpaperApproval = this.snapshot.Approvals.SingleOrDefault(item => item.Sheet == sheet);
            return sheet + " · " + ((workpaperApproval != null) ? ("Reviewed by " + workpaperApproval.Reviewer) : "Needs review");
        }

        /// <summary>
        /// Copies the combo box choice into a field, which is -1 when nothing is selected. It
        /// returns null as a success result.
        /// </summary>
        internal string? ReadActionIndex()
        {
            this.actionIndex = this.action.SelectedIndex;
            return null;
        }

        /// <summary>
        /// Keeps only changes on this state's sheet.
        /// </summary>
        internal bool IsChangeInSheet(WorkpaperChange change)
        {
            return change.Cell.Sheet == this.sheet;
        }

        internal bool IsCellInSheet(WorkpaperCell cell)
        {
            return cell.Sheet == this.sheet;
        }

        /// <summary>
        /// Records the approval with empty strings in place of null text. An InvalidDataException
        /// becomes the returned message and leaves approvedScope false. Other exceptions propagate.
        /// The flag is set only after ApproveScope returns.
        /// </summary>
        internal string? ApproveSheetScope()
        {
            try
            {
                FirmWorkpaper.ApproveScope(
                    this.window.engagement!, this.sheet, this.reviewer.Text ?? "", this.note.Text ?? "");
            }
            catch (InvalidDataException ex)
            {
                return ex.Message;
            }

            this.approvedScope = true;
            return null;
        }
    }

    /// <summary>
    /// Builds the report dialog's contents and lets evidence buttons close the dialog and reach the
    /// main window.
    /// </summary>
    private sealed class ReportDialogBuilder
    {
        public Window dialog = null!;

        public MainWindow window = null!;

        internal void CloseOnClick(object? sender, RoutedEventArgs e)
        {
            this.dialog.Close();
        }

        /// <summary>
        /// With no rows it shows a short placeholder instead of an empty list. The list height
        /// follows the window height minus 225, clamped to 190–500. A 600-pixel window gives 375, a
        /// 300-pixel window gives 190 and a 900-pixel window gives 500.
        /// </summary>
        internal Control BuildReportList(ReportItem[] rows)
        {
            if (rows.Length == 0)
            {
                return new TextBlock
                {
                    Text = "No entries.",
                    Margin = new Thickness(8, 14)
                };
            }

            return new ListBox
            {
                ItemsSource = rows,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Height = Math.Clamp(this.window.Bounds.Height - 225, 190, 500),
                ItemTemplate = new FuncDataTemplate<ReportItem>((item, _) =>
                {
                    StackPanel stackPanel = new()
                    {
                        Spacing = 5
                    };
                    if (item == null)
                    {
                        return stackPanel;
                    }

                    stackPanel.Children.Add(new TextBlock
                    {
                        Text = item.Title,
                        FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap
                    });
                    stackPanel.Children.Add(new TextBlock
                    {
                        Text = item.Body,
                        TextWrapping = TextWrapping.Wrap
                    });
                    if (item.Links.Count > 0)
                    {
                        WrapPanel wrapPanel = new();
                        foreach (PositionEvidence link in item.Links)
                        {
                            // Each link gets its own handler object, so a click knows which
                            // evidence to open.
                            EvidenceLinkHandler handler = new()
                            {
                                reportDialog = this,
                                link = link
                            };
                            Button button = new()
                            {
                                Content = $"{handler.link.Label} · p. {handler.link.Source.Page}",
                                FontSize = 11,
                                Background = Brush.Parse("#F3EDF9"),
                                Foreground = Brush.Parse("#513590"),
                                CornerRadius = new CornerRadius(5),
                                Margin = new Thickness(0, 0, 5, 4)
                            };
                            button.Click += handler.OnLinkClicked;
                            wrapPanel.Children.Add(button);
                        }

                        stackPanel.Children.Add(wrapPanel);
                    }

                    Border border = new()
                    {
                        Background = Brushes.White,
                        BorderBrush = Brush.Parse("#E8E3EE"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(12),
                        Margin = new Thickness(0, 0, 0, 4),
                        Child = stackPanel
                    };
                    return border;
                })
            };
        }

        /// <summary>
        /// Builds the same card as the list template: a bold title, the wrapped body, then a row of
        /// page-labelled evidence buttons. A null item yields an empty panel.
        /// </summary>
        internal Control BuildReportItem(ReportItem? item, INameScope scope)
        {
            StackPanel stackPanel = new()
            {
                Spacing = 5
            };
            if (item == null)
            {
                return stackPanel;
            }

            stackPanel.Children.Add(new TextBlock
            {
                Text = item.Title,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            stackPanel.Children.Add(new TextBlock
            {
                Text = item.Body,
                TextWrapping = TextWrapping.Wrap
            });
            if (item.Links.Count > 0)
            {
                WrapPanel wrapPanel = new();
                foreach (PositionEvidence link in item.Links)
                {
                    // Each evidence button is bound to a separate handler holding its link.
                    EvidenceLinkHandler handler = new()
                    {
                        reportDialog = this,
                        link = link
                    };
                    Button button = new()
                    {
                        Content = $"{handler.link.Label} · p. {handler.link.Source.Page}",
                        FontSize = 11,
                        Background = Brush.Parse("#F3EDF9"),
                        Foreground = Brush.Parse("#513590"),
                        CornerRadius = new CornerRadius(5),
                        Margin = new Thickness(0, 0, 5, 4)
                    };
                    button.Click += handler.OnLinkClicked;
                    wrapPanel.Children.Add(button);
                }

                stackPanel.Children.Add(wrapPanel);
            }

            Border border = new()
            {
                Background = Brushes.White,
                BorderBrush = Brush.Parse("#E8E3EE"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 4),
                Child = stackPanel
            };
            return border;
        }
    }

    /// <summary>
    /// Connects one evidence button to the main window's evidence viewer.
    /// </summary>
    private sealed class EvidenceLinkHandler
    {
        public PositionEvidence link = null!;

        public ReportDialogBuilder reportDialog = null!;

        public Action openAction = null!;

        /// <summary>
        /// Closes the report dialog first, then posts the open to the UI dispatcher so it runs
        /// after the click has been handled. The delegate is created on the first click and reused
        /// after that.
        /// </summary>
        internal void OnLinkClicked(object? sender, RoutedEventArgs e)
        {
            this.reportDialog.dialog.Close();
            Dispatcher.UIThread.Post(this.openAction ??= this.OpenEvidenceLink);
        }

        internal void OpenEvidenceLink()
        {
            this.reportDialog.window.OpenEvidence(this.link);
        }
    }

    /// <summary>
    /// Holds one statement and decision whose suggestions are read under a cancellable token. The
    /// id is used to find the matching statement again.
    /// </summary>
    private sealed class PacketComparison
    {
        public Guid id;

        public Statement doc = null!;

        public PacketDecision item = null!;

        public CancellationTokenSource cancel = null!;

        internal bool MatchesStatement(Statement entry)
        {
            return entry.Id == this.id;
        }

        internal Task<IReadOnlyList<PacketSuggestion>> ReadSuggestionsAsync()
        {
            return PacketSuggestions.ReadAsync(this.doc, this.item, this.cancel.Token);
        }
    }

    private sealed class CandidateAcceptance
    {
        public MainWindow window;

        public CandidateChoice choice = null!;

        public int index;

        /// <summary>
        /// Applies the chosen correction as the given actor. An error message returns before
        /// anything on the window changes. On success the actor is remembered, the engagement is
        /// marked changed, then the reconciliation and the packet at index are refreshed and an
        /// activity line is written.
        /// </summary>
        internal string? ApplyCorrection(string actor)
        {
            string? error = PacketSuggestions.Apply(this.window.engagement!, this.choice.Item, actor);
            if (error != null)
            {
                return error;
            }

            this.window.packetActor = actor;
            this.window.EngagementChanged();
            this.window.RefreshReconciliation();
            this.window.RefreshPacket(this.index);
            this.window.SetActivity($"Recorded entry {this.choice.Item.Row} correction and updated the open decisions.");
            return null;
        }
    }

    private sealed class AcceptEditorContext
    {
        public TextBox actor = null!;

        public CandidateAcceptance correctionApplier = null!;

        internal string? ApplyWithActor()
        {
            // Trims the typed actor name and turns null into an empty string before applying.
            return this.correctionApplier.ApplyCorrection(this.actor.Text?.Trim() ?? "");
        }
    }

    /// <summary>
    /// Lets the user map each detected header group to a statement field and build a named layout.
    /// </summary>
    private sealed class ColumnMappingEditor
    {
        public (HeaderGroup Group, ComboBox Column)[] mappings = null!;

        public TextBox name = null!;

        public LayoutKind[] kinds = null!;

        public ComboBox kind = null!;

        public StatementLayout layout;

        internal void OnKindChanged(object? sender, SelectionChangedEventArgs e)
        {
            this.RefreshFieldChoices();
        }

        /// <summary>
        /// Only combo boxes holding a real field count, so "Ignore" choices, whose Field is null,
        /// are dropped. A kind must be selected, or the kinds lookup at index -1 throws. The layout
        /// field is set only when Validate reports no problem.
        /// </summary>
        internal string? BuildLayout()
        {
            LayoutColumn[] columns = [.. from item in this.mappings
                                      where item.Column.SelectedItem is FieldChoice fieldChoice && fieldChoice.Field.HasValue
                                      select new LayoutColumn(item.Group.Header,
                                          ((FieldChoice)item.Column.SelectedItem!).Field!.Value, item.Group.Position)];
            StatementLayout statementLayout = new(this.name.Text?.Trim() ?? "", this.kinds[this.kind.SelectedIndex], columns, 1);
            string? problem = statementLayout.Validate();
            if (problem != null)
            {
                return problem;
            }

            this.layout = statementLayout;
            return null;
        }

        /// <summary>
        /// Offers "Ignore" followed by the fields available for the chosen kind. Every combo box
        /// gets the same array and preselects the field guessed from its header, falling back to
        /// "Ignore". Changing the kind therefore replaces earlier picks. Nothing happens while no
        /// kind is selected.
        /// </summary>
        internal void RefreshFieldChoices()
        {
            if (this.kind.SelectedIndex < 0)
            {
                return;
            }

            List<FieldChoice> list = [new FieldChoice(null, "Ignore")];
            list.AddRange(from field in StatementLayout.AvailableFields(this.kinds[this.kind.SelectedIndex])
                          select new FieldChoice(field, BrokerageValue.LabelFor(field)));
            FieldChoice[] choices = list.ToArray();
            foreach (var (group, comboBox) in this.mappings)
            {
                comboBox.ItemsSource = choices;
                comboBox.SelectedItem = choices.FirstOrDefault(item => item.Field == BrokerageParser.GuessHeader(group.Header)) ?? choices[0];
            }
        }
    }

    /// <summary>
    /// Holds the filtered withdrawal list and the chosen withdrawal and transfer candidate.
    /// </summary>
    private sealed class TransferDialogState
    {
        public ComboBox picker = null!;

        public BankMovement? selected;

        public BankMovement[] visible = null!;

        public ComboBox options = null!;

        public TransferCandidate candidate = null!;

        public IReadOnlyList<TransferCandidate> matches = null!;

        public TextBox filter = null!;

        public BankMovement[] withdrawals = null!;

        public MainWindow window = null!;

        internal void OnFilterChanged(object? sender, TextChangedEventArgs e)
        {
            this.ApplyFilter();
        }

        /// <summary>
        /// The picker's items are built from visible in the same order, so its index maps straight
        /// back to a movement.
        /// </summary>
        internal string? ValidateWithdrawal()
        {
            if (this.picker.SelectedIndex < 0)
            {
                return "Choose a withdrawal.";
            }

            this.selected = this.visible[this.picker.SelectedIndex];
            return null;
        }

        /// <summary>
        /// Reads the candidate at the options index, which must line up with matches.
        /// </summary>
        internal string? ValidateCandidate()
        {
            if (this.options.SelectedIndex < 0)
            {
                return "Choose a candidate.";
            }

            this.candidate = this.matches[this.options.SelectedIndex];
            return null;
        }

        /// <summary>
        /// An empty query keeps every withdrawal. Otherwise a row matches when its label and
        /// description contain the text, ignoring case, or when the query parses as an amount whose
        /// absolute value equals the negated movement amount. For example, "250" or "-250" matches
        /// an amount of -250. Sorting on a descending bool puts the main window's selected row
        /// first. The list is cut to 500 entries.
        /// </summary>
        internal void ApplyFilter()
        {
            var source = from item in this.withdrawals
                         let query = this.filter.Text?.Trim() ?? ""
                         where query.Length == 0
                             || (item.Label + " " + item.Entry.Description).Contains(query, StringComparison.OrdinalIgnoreCase)
                             || (Display.TryReviewAmount(query, out decimal? amount) && amount.HasValue && Math.Abs(amount.Value) == -item.Amount)
                         orderby item.Entry == this.window.selectedRow descending
                         select item;
            this.visible = [.. source.Take(500)];
            this.picker.ItemsSource = this.visible.Select(item => item.Label + " · " + item.Entry.Description).ToArray();
            int index = Array.FindIndex(this.visible, item => item.Entry == this.window.selectedRow);
            // Selects the main window's row if it is still visible, otherwise the first row, or
            // nothing when the list is empty.
            this.picker.SelectedIndex = index >= 0 ? index : this.visible.Length != 0 ? 0 : -1;
        }
    }

    /// <summary>
    /// Holds the account groups, date boxes and options for importing a ledger file. It also holds
    /// the validated choice and the scope used for reading.
    /// </summary>
    private sealed class LedgerImportDialog
    {
        public IGrouping<string, PacketStatement>[] groups = null!;

        public MainWindow window;

        public TextBox start = null!;

        public TextBox end = null!;

        public ComboBox picker = null!;

        public TextBox actor = null!;

        public (string Key, string Account, DateOnly From, DateOnly To, bool Reverse, string Actor)? chosen;

        public CheckBox reverse = null!;

        public string file = null!;

        public (string Key, string Account, DateOnly From, DateOnly To, bool Reverse, string Actor) scope;

        public CancellationTokenSource token = null!;

        internal void OnPickerChanged(object? sender, SelectionChangedEventArgs e)
        {
            this.UpdateDatePeriod();
        }

        /// <summary>
        /// Requires two parsable dates in order, a selected account and a non-blank name. A ledger
        /// already on the same account that overlaps the range is refused unless its start and end
        /// match exactly, which allows a replacement. For example, against a ledger for one
        /// quarter, a range starting inside it but ending later is refused, while the identical
        /// quarter passes.
        /// </summary>
        internal string? ValidateSelection()
        {
            if (!TryDate(start.Text, out DateOnly from) || !TryDate(end.Text, out DateOnly to) || from > to || picker.SelectedIndex < 0)
            {
                return "Choose an account and valid dates.";
            }

            if (string.IsNullOrWhiteSpace(actor.Text))
            {
                return "Enter your name.";
            }

            IGrouping<string, PacketStatement> group = groups[picker.SelectedIndex];
            if (window.engagement!.Ledgers.Any(item => item.AccountKey == group.Key && item.Start <= to && item.End >= from && (item.Start != from || item.End != to)))
            {
                return "Choose a non-overlapping period or the exact period of the ledger to replace.";
            }

            // The account name comes from the group's first statement. An unset checkbox counts as
            // not reversed.
            chosen = (group.Key, group.First().Account, from, to, reverse.IsChecked == true, actor.Text.Trim());
            return null;
        }

        /// <summary>
        /// Reads using scope, not chosen, so scope must be filled before this runs.
        /// </summary>
        internal LedgerImport ReadLedger()
        {
            return LedgerImport.Read(this.file, this.scope.Key, this.scope.Account, this.scope.From, this.scope.To, this.scope.Reverse, this.token.Token);
        }

        /// <summary>
        /// Matches a ledger on account key and exact start and end only.
        /// </summary>
        internal bool MatchesScope(LedgerImport item)
        {
            return item.AccountKey == this.scope.Key && item.Start == this.scope.From && item.End == this.scope.To;
        }

        /// <summary>
        /// Fills the date boxes with the earliest start and the latest end among the selected
        /// account's statements. For example, statements covering two consecutive months give a
        /// range from the first one's start to the second one's end.
        /// </summary>
        internal void UpdateDatePeriod()
        {
            if (this.picker.SelectedIndex < 0)
            {
                return;
            }

            PacketPeriod[] periods = this.groups[this.picker.SelectedIndex]
                .Select(item => item.Metadata.Period).ToArray();
            this.start.Text = MainWindow.DateEntry(periods.Min(period => period.Start));
            this.end.Text = MainWindow.DateEntry(periods.Max(period => period.End));
        }
    }

    private sealed partial class CashMenuDialog
    {
        public Window dialog = null!;

        public Func<Task> chosen = null!;

        public StackPanel content;

        internal void OnCloseClicked(object? sender, RoutedEventArgs e)
        {
            this.dialog.Close();
        }
    }
}
