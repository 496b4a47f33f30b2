/*
 * Handles several engagement actions in the main window. It follows a withdrawal to possible
 * deposits in other accounts and shows cropped page evidence side by side. It imports a ledger CSV
 * for one account and period, then shows the tie-out report, and it can load a fictional transfer
 * and ledger sample into an empty engagement. It also draws a per-page overlay of source-row
 * coverage and records reviews of possible missed rows. Most handlers do nothing while `operation`
 * is set, and long work sits between BeginOperation and EndOperation so it can be canceled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

namespace BankStatementsExtractor;

public sealed partial class MainWindow : Window {
    /// <summary>
    /// The dialogs return their results through fields on `state`. If `selected` or `candidate` is
    /// still null when a dialog returns, the flow ends there.
    /// </summary>
    async void TraceTransferClick(object? sender, RoutedEventArgs e) {
        if (operation is not null) return;
        var movements = EngagementMovements.Read(PacketIntake.Inspect(engagement).Statements);
        // Only movements with a negative amount become withdrawals, so zero and positive amounts
        // can't be picked as a transfer source.
        var state = new TransferDialogState { window = this, withdrawals = movements.Where(item => item.Amount < 0).ToArray() };
        if (state.withdrawals.Length == 0) {
            await ShowNoticeAsync("Follow a transfer",
                "Import statements with verified account assignments, periods, and withdrawals.");
            return;
        }

        state.filter = Input(null, "Amount, account, date or description");
        state.picker = new ComboBox { MaxWidth = 550, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The picker is filled once before the TextChanged handler is attached, so it already
        // lists every withdrawal when the dialog opens.
        state.ApplyFilter();
        state.filter.TextChanged += state.OnFilterChanged;

        await ShowEditorAsync("Follow a transfer",
            "Choose a withdrawal. The app compares other accounts within three calendar days.",
            [Labeled("Find withdrawal", state.filter), Labeled("Withdrawal", state.picker)], state.ValidateWithdrawal, 600, "Find deposits");
        if (state.selected is null) return;
        var selected = state.selected;

        // Trace receives the full movement list, withdrawals included, and pairs the chosen
        // withdrawal with deposit candidates.
        state.matches = EngagementMovements.Trace(selected, movements);
        var matches = state.matches;
        if (matches.Count == 0) {
            await ShowReportAsync("No matching deposits found", selected.Label,
                ("Source", new[] { new ReportItem("Withdrawal", selected.Entry.Description, [selected.Evidence("View withdrawal")]) }));
            return;
        }

        // Each option is numbered from 1 and lists the candidate's deposits as money and
        // month-day, joined with " + ". It ends with the account of the first deposit.
        state.options = new ComboBox {
            MaxWidth = 630,
            SelectedIndex = 0,
            ItemsSource = matches.Select((item, index) => $"{index + 1}. " +
                string.Join(" + ", item.Deposits.Select(row => $"{Display.Money(row.Amount)} · {row.Date:MMM d}")) +
                " · " + item.Deposits[0].Statement.Account).ToArray()
        };
        // When exactly 100 candidates come back, the count is shown as "100+".
        await ShowEditorAsync("Possible transfer matches", $"{selected.Label}\n{matches.Count}{(matches.Count == 100 ? "+" : "")} candidate(s). Verify the source before deciding.",
            [Labeled("Deposit candidate", state.options)], state.ValidateCandidate, 680, "Compare evidence");
        if (state.candidate is not null) await ShowTransferEvidenceAsync(state.candidate);
    }

    /// <summary>
    /// Builds one column for the withdrawal, then one for each deposit. Each column crops that
    /// row's source box from a rendered page image. Page images are cached by document id and page
    /// number, so rows on the same page are rendered only once.
    /// </summary>
    async Task ShowTransferEvidenceAsync(TransferCandidate candidate) {
        var dialog = Dialog("Transfer evidence", 895);
        var columns = new UniformGrid { Columns = candidate.Deposits.Length + 1 };
        var pages = new Dictionary<(Guid Document, int Page), Bitmap>();
        using var cancellation = BeginOperation("Loading transfer evidence…");
        try {
            foreach (var row in new[] { candidate.Withdrawal }.Concat(candidate.Deposits)) {
                var document = row.Statement.Document;
                var span = row.Source;
                if (!pages.TryGetValue((document.Id, span.Page), out var image)) {
                    // Rendering runs on the thread pool with the operation's token, so canceling
                    // stops both the render and the wait for it.
                    await using var stream = new MemoryStream(await Task.Run(() =>
                        DocumentReader.RenderPageAsync(document, span.Page, cancellation.Token),
                        cancellation.Token));
                    image = new Bitmap(stream);
                    pages.Add((document.Id, span.Page), image);
                }
                var box = span.Box;
                // Box coordinates are fractions of the page. They are scaled to pixels and padded
                // by 5 pixels on each side. For example, on a page 1000 pixels wide, X 0.1 and
                // Right 0.3 give left 95 and right 305, a crop 210 pixels wide. Right and bottom
                // are clamped to at least left+1 and top+1 so the rectangle is never empty.
                var left = Math.Clamp((int)Math.Floor(box.X * image.PixelSize.Width) - 5, 0, image.PixelSize.Width - 1);
                var top = Math.Clamp((int)Math.Floor(box.Y * image.PixelSize.Height) - 5, 0, image.PixelSize.Height - 1);
                var right = Math.Clamp((int)Math.Ceiling(box.Right * image.PixelSize.Width) + 5, left + 1, image.PixelSize.Width);
                var bottom = Math.Clamp((int)Math.Ceiling(box.Bottom * image.PixelSize.Height) + 5, top + 1, image.PixelSize.Height);
                var cropped = new CroppedBitmap { Source = image,
                    SourceRect = new PixelRect(left, top, right - left, bottom - top) };
                var open = new Button { Content = "Open source field" };
                // The evidence dialog closes before the source field opens, so the two windows
                // don't compete.
                open.Click += (_, _) => {
                    dialog.Close();
                    OpenEvidence(row.Evidence("Transfer amount"));
                };
                columns.Children.Add(new Border {
                    Background = Brushes.White,
                    BorderBrush = Brush.Parse("#E8E3EE"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12),
                    Margin = new Thickness(3),
                    Child = new StackPanel {
                        Spacing = 9,
                        Children = {
                            new TextBlock { Text = row.Amount < 0 ? "Withdrawal" : "Deposit", FontWeight = FontWeight.SemiBold },
                            new TextBlock { Text = Display.Money(row.Amount), FontSize = 23, FontWeight = FontWeight.SemiBold },
                            new TextBlock { Text = $"{row.Statement.Account}\n{row.Date:MMM d, yyyy} · {document.Name} · p. {span.Page}", TextWrapping = TextWrapping.Wrap },
                            new TextBlock { Text = row.Entry.Description, TextWrapping = TextWrapping.Wrap },
                            new Image { Source = cropped, Width = 160, Height = 42, Stretch = Stretch.Uniform,
                                HorizontalAlignment = HorizontalAlignment.Left },
                            open
                        }
                    }
                });
            }
        } catch (OperationCanceledException) {
            // A canceled load returns without a message. The finally block still ends the
            // operation and releases the page images.
            return;
        } catch (Exception exception) {
            SetActivity("Could not load the transfer source. " + exception.Message);
            return;
        } finally {
            EndOperation();
            // The cropped bitmaps draw from these page images, so on success the images stay alive
            // until the dialog closes.
            dialog.Closed += (_, _) => {
                foreach (var image in pages.Values) image.Dispose();
            };
            // Fewer columns than rows means an exception stopped the loop. The dialog will never
            // be shown, so the images are disposed right away.
            if (columns.Children.Count != candidate.Deposits.Length + 1)
                foreach (var image in pages.Values) image.Dispose();
        }
        var close = new Button { Content = "Close", IsCancel = true };
        close.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel { Margin = new Thickness(21), Spacing = 12, Children = {
            new TextBlock { Text = candidate.Reason, FontSize = 15, TextWrapping = TextWrapping.Wrap },
            columns, close } };
        // This line is reached only after every row has a column, because both catch blocks
        // return.
        SetActivity("Transfer source regions ready.");
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Only statements that are not omitted, are not brokerage documents, and have an account key
    /// and an explicit period can hold a ledger. They are grouped by account key and ordered by the
    /// first statement's account label.
    /// </summary>
    async void ImportLedgerClick(object? sender, RoutedEventArgs e) {
        if (operation is not null) return;
        var groups = PacketIntake.Inspect(engagement).Statements
            .Where(item => !item.Omitted && item.Document.Brokerage is null && item.Metadata.AccountKey is not null &&
                item.Metadata.Period?.Explicit == true)
            .GroupBy(item => item.Metadata.AccountKey!)
            .OrderBy(group => group.First().Account).ToArray();
        if (groups.Length == 0) {
            await ShowNoticeAsync("Import ledger CSV",
                "First import or assign a bank account with a verified statement period.");
            return;
        }
        try {
            var file = await PickLocalAsync("Choose a ledger CSV", LedgerCsv);
            if (file is null) return;
            var dialog = new LedgerImportDialog { window = this, groups = groups, file = file };
            // The picker items come from `groups` in the same order, so a selected index lines up
            // with the matching group.
            dialog.picker = new ComboBox { ItemsSource = groups.Select(group => group.First().Account).ToArray(), SelectedIndex = 0 };
            dialog.start = Input(null, "YYYY-MM-DD");
            dialog.end = Input(null, "YYYY-MM-DD");
            dialog.reverse = new CheckBox { Content = "Reverse cash signs from this export" };
            // The name field is prefilled with the packet actor when one is set, and with the
            // engagement preparer otherwise.
            dialog.actor = Input(packetActor.Length > 0 ? packetActor : engagement.Preparer, "Your name");
            // The date fields are prefilled from the chosen account's statement periods. Changing
            // the account overwrites any dates already typed.
            dialog.picker.SelectionChanged += dialog.OnPickerChanged;
            dialog.UpdateDatePeriod();
            await ShowEditorAsync("Import ledger CSV",
                "Use one cash account per export. Positive signed amounts and ledger debits are treated as money in.",
                [Labeled("Bank account", dialog.picker), Labeled("Start date", dialog.start), Labeled("End date", dialog.end), dialog.reverse, Labeled("Your name", dialog.actor)],
                dialog.ValidateSelection, 505, "Run tie-out");
            // A null `chosen` means the editor closed without a valid scope, and nothing is
            // imported.
            if (dialog.chosen is not { } scope) return;
            dialog.scope = scope;
            using var token = BeginOperation("Reading ledger CSV…");
            dialog.token = token;
            try {
                // Reading the CSV runs on the thread pool. The dialog keeps the scope and token
                // set just above, so those must be assigned before this call.
                var imported = await Task.Run(dialog.ReadLedger, token.Token);
                // A new import replaces the ledger with the same account and period, and the old
                // file name goes into the audit record.
                var previous = engagement.Ledgers.FirstOrDefault(dialog.MatchesScope);
                if (previous is not null) engagement.Ledgers.Remove(previous);
                engagement.Ledgers.Add(imported);
                // Importing a ledger turns on packet review, so the tie-out findings can appear in
                // the packet.
                EnablePacketReview();
                engagement.Record(Guid.Empty, scope.Actor, "Import ledger", scope.Account, previous?.FileName, imported.FileName,
                    $"Ledger tie-out scope {scope.From:yyyy-MM-dd} through {scope.To:yyyy-MM-dd}.", null, null, true);
                EngagementChanged();
                SetActivity($"{imported.Entries.Length} ledger lines imported.");
            } finally { EndOperation(); }
            // The overview and report are shown after EndOperation has run, outside the guarded
            // operation.
            ShowPacketOverview();
            await ShowLedgerReportAsync();
        } catch (OperationCanceledException) {
            SetActivity("Ledger import canceled.");
        } catch (Exception exception) {
            await ShowNoticeAsync("Could not import ledger", exception.Message);
        }
    }

    async void LedgerReportClick(object? sender, RoutedEventArgs e) {
        if (operation is null) await ShowLedgerReportAsync();
    }

    /// <summary>
    /// Every stored ledger is compared against the cash movements read from the current statements.
    /// Each finding keeps its ledger, and the findings are split into open and matched sections.
    /// The subtitle counts only the open ones.
    /// </summary>
    async Task ShowLedgerReportAsync() {
        var statements = PacketIntake.Inspect(engagement).Statements;
        var cash = EngagementMovements.Read(statements);
        var findings = engagement.Ledgers.SelectMany(ledger =>
            LedgerTieOut.Compare(ledger, cash, statements).Select(item => (Ledger: ledger, Finding: item))).ToArray();
        await ShowReportAsync("Ledger tie-out", $"{engagement.Ledgers.Count} account-period import(s) · {findings.Count(pair => pair.Finding.Open)} open findings",
            ("Open findings", findings.Where(pair => pair.Finding.Open).Select(BuildReportItem).ToArray()),
            ("Matched", findings.Where(pair => !pair.Finding.Open).Select(BuildReportItem).ToArray()));
    }

    async void AdvancedSampleClick(object? sender, RoutedEventArgs e) {
        if (operation is not null) return;
        // The sample needs an engagement with no statements and no ledgers, so it never mixes with
        // real work.
        if (engagement.Statements.Count > 0 || engagement.Ledgers.Count > 0) {
            await ShowNoticeAsync("Start a new engagement", "Keep the fictional transfer sample separate from the current work.");
            return;
        }
        using var cancel = BeginOperation("Loading the transfer and ledger sample…");
        try {
            // The whole sample engagement is built on the thread pool and handed to
            // DisplayEngagement only after it is complete.
            DisplayEngagement(await Task.Run(async () => {
                var loaded = new Engagement { Name = "Northline transfer · sample", PacketReviewEnabled = true };
                // Each asset is copied into memory first because ReadAsync takes a byte array.
                foreach (var name in new[] { "January checking.pdf", "January reserve.pdf" }) {
                    await using var source = OpenAdvancedAsset(name);
                    await using var buffer = new MemoryStream();
                    await source.CopyToAsync(buffer, cancel.Token);
                    loaded.Statements.Add(await DocumentReader.ReadAsync(name, buffer.ToArray(), cancellation: cancel.Token));
                }
                // The sample ledger is scoped to the first statement's account and period. If
                // either can't be read, an InvalidDataException is thrown and shown as a notice.
                var metadata = PacketIntake.Metadata(loaded.Statements[0]);
                if (metadata.AccountKey is null || metadata.Period is not { } period)
                    throw new InvalidDataException("The example account and period could not be read.");
                await using var ledger = OpenAdvancedAsset("January checking ledger.csv");
                loaded.Ledgers.Add(LedgerImport.Read(ledger, "January checking ledger.csv",
                    metadata.AccountKey, metadata.AccountLabel, period.Start, period.End, false, cancel.Token));
                return loaded;
            }, cancel.Token));
            EngagementChanged();
            SetActivity("Try Engagement → Follow a transfer, or open the ledger duplicate finding.");
        } catch (OperationCanceledException) {
            SetActivity("Sample canceled.");
        } catch (Exception exception) {
            await ShowNoticeAsync("Could not open sample", exception.Message);
        } finally {
            EndOperation();
        }
    }

    void ToggleCoverageClick(object? sender, RoutedEventArgs e) {
        showCoverage = !showCoverage;
        // The overlay is redrawn at the canvas's current size, so toggling takes effect at once.
        RefreshCoverageOverlay(PageCanvas.Width, PageCanvas.Height);
    }

    /// <summary>
    /// Redraws the row-coverage boxes for the displayed page. The layer is cleared first, so a
    /// hidden legend, a missing statement, no page, or a size of 1 pixel or less leaves an empty
    /// overlay. Boxes are in page fractions and are scaled by the given width and height.
    /// </summary>
    void RefreshCoverageOverlay(double width, double height) {
        CoverageLayer.Children.Clear();
        CoverageLegend.IsVisible = showCoverage && statement is not null && PageCanvas.IsVisible;
        CoverageToggle.Classes.Set("active", CoverageLegend.IsVisible);
        CoverageToggle.Content = showCoverage ? "Rows ✓" : "Rows";
        if (!CoverageLegend.IsVisible || statement is not { } current || displayedPage < 1 ||
            width <= 1 || height <= 1)
            return;
        var marks = SourceCoverage.Inspect(current).Where(item => item.Source.Page == displayedPage).ToArray();
        var missed = 0;
        foreach (var mark in marks) {
            // Only an uncaptured row whose key is in ReviewedSourceRows counts as reviewed.
            // Reviewed and captured rows are not counted as possible misses.
            var reviewed = !mark.Captured && engagement.ReviewedSourceRows.Contains(SourceCoverage.Key(current.Id, mark.Source));
            if (!mark.Captured && !reviewed) missed++;
            var box = mark.Source.Box;
            // Colors are checked in order: excluded or reviewed is gray, captured is green, and
            // anything else is amber. Each box is 2 pixels wider and 3 pixels taller than its
            // source and is moved 1 pixel up and left, never past 0. For example, X 0.2 and width
            // 0.1 on a 600-pixel page give left 119 and width 62.
            var border = new Border {
                Width = Math.Max(1, box.Width * width + 2),
                Height = Math.Max(1, box.Height * height + 3),
                CornerRadius = new CornerRadius(2),
                BorderThickness = new Thickness(1),
                BorderBrush = Brush.Parse(mark.Excluded || reviewed ? "#80758E" : mark.Captured ? "#278168" : "#AA6416"),
                Background = Brush.Parse(mark.Excluded || reviewed ? "#20785E8D" : mark.Captured ? "#293FA582" : "#45FFBD43")
            };
            Canvas.SetLeft(border, Math.Max(0, box.X * width - 1));
            Canvas.SetTop(border, Math.Max(0, box.Y * height - 1));
            CoverageLayer.Children.Add(border);
        }
        CoverageLegend.Text = $"{marks.Count(item => item.Captured)} captured · {missed} possible misses on this page\n" +
            "Green captured · amber review · gray excluded";
    }

    /// <summary>
    /// Only works on a selected SOURCE_ROW decision. The save callback returns an error message
    /// that keeps the editor open. Otherwise it adds the row key to ReviewedSourceRows, records the
    /// audit entry and refreshes the packet, so the overlay then shows that row in gray.
    /// </summary>
    async void ReviewCoverageFindingClick(object? sender, RoutedEventArgs e) {
        if (operation is not null ||
            PacketDecisionList.SelectedItem is not PacketDecision { Code: "SOURCE_ROW" } item) return;
        var (actor, reason) = AuditInputs();
        await ShowEditorAsync("Review the source row", "Record why this line should stay out of the transaction list.",
            [Labeled("Your name", actor), Labeled("Reason", reason)], () => {
                var error = AuditError(actor, reason);
                if (error is not null) return error;
                engagement.ReviewedSourceRows.Add(item.Key);
                engagement.Record(item.DocumentId ?? Guid.Empty, actor.Text, "Coverage review", "Source row",
                    "Possible miss", "Non-transaction", reason.Text, item.Evidence, null, true);
                EngagementChanged();
                RefreshPacket();
                return null;
            }, 430, "Save changes");
    }

    /// <summary>
    /// The workpaper fill is passed to CashActionAsync rather than run directly.
    /// </summary>
    async void FillFirmWorkpaperClick(object? sender, RoutedEventArgs e) =>
        await CashActionAsync(FillFirmWorkbookAsync);
}
