/*
 * Implements the main window's region-based review: loading a sample packet, keyboard stepping
 * through exceptions, mapping an exception to the field it concerns, re-running OCR on a box drawn
 * over the rendered page, capturing column-header layouts, and opening the holdings rollforward
 * comparison. Box drawing is a small state machine. ArmRegion stores a callback and an optional
 * existing box, the pointer handlers track one drag in page fractions, and CompleteRegionAsync
 * disarms before invoking the callback. Long work is wrapped in BeginOperation/EndOperation, and
 * most handlers return early while `operation` is set. A correction is applied through
 * RegionCorrection.Apply, after which reconciliation and brokerage field views are refreshed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace BankStatementsExtractor;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// When the engagement already holds statements, this handler never loads anything. It reopens
    /// the packet overview if the engagement carries the sample name, and otherwise asks for a new
    /// engagement. With an empty engagement it reads each bundled asset into memory, parses it on
    /// the thread pool under the operation's token, and adds it.
    /// </summary>
    private async void PacketSampleClick(object? sender, RoutedEventArgs e)
    {
        if (operation is not null) return;
        if (engagement.Statements.Any())
        {
            // The sample is recognized only by this exact name, which is the same string assigned
            // below before any file is read.
            if (engagement.Name == "Maple Street Studio · sample")
            {
                ShowPacketOverview();
                return;
            }
            await ShowNoticeAsync("Try the sample in a new engagement", "Use Engagement → New engagement to keep the sample separate.");
            return;
        }
        using var cancel = BeginOperation("Loading the fictional client folder…");
        try
        {
            // The name is set and packet review enabled before loading, and the finally block
            // always shows the packet overview, so a canceled or failed load still leaves a
            // sample-named engagement with whatever files were added.
            engagement.Name = "Maple Street Studio · sample";
            EnablePacketReview();
            // The resource scan-003.pdf appears twice under different display names, so two
            // statements are read from identical bytes.
            var files = new[] { ("scan-001.pdf", "scan001.pdf"), ("scan-003.pdf", "statement-final.pdf"), ("scan-004.pdf", "scan004.pdf"), ("scan-005.pdf", "statement.pdf"), ("scan-003.pdf", "statement-final-2.pdf"), ("scan-006.pdf", "scan006.pdf") };
            foreach (var (resource, name) in files)
            {
                using var stream = AssetLoader.Open(new Uri($"avares://BankStatementsExtractor/Assets/Packet/{resource}"));
                using var bytes = new MemoryStream();
                await stream.CopyToAsync(bytes, cancel.Token);
                var statement = await Task.Run(() => DocumentReader.ReadAsync(name, bytes.ToArray(), cancellation: cancel.Token), cancel.Token);
                AddDocument(new(statement, true), false);
            }
            SetActivity("Sample folder loaded. Choose the first decision and compare its OCR readings.");
        }
        catch (OperationCanceledException) { SetActivity("Sample import canceled."); }
        catch (Exception ex) { SetActivity($"Sample import failed. {ex.Message}"); }
        finally { EndOperation(); ShowPacketOverview(); }
    }

    private void PreviousExceptionClick(object? sender, RoutedEventArgs e) => MoveException(-1);
    private void NextExceptionClick(object? sender, RoutedEventArgs e) => MoveException(1);
    /// <summary>
    /// Escape disarms a pending box even while an operation runs. F8 steps forward and Shift+F8
    /// steps back, through the packet selection when the packet workspace is shown and through
    /// exceptions otherwise. Ctrl+Enter accepts the packet candidate only when the accept button is
    /// visible.
    /// </summary>
    private async void ReviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && regionAction is not null)
        {
            CancelRegion();
            e.Handled = true;
        }
        else if (e.Key == Key.F8 && operation is null)
        {
            int direction = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1;
            if (PacketWorkspace.IsVisible)
                MovePacketSelection(direction);
            else
                MoveException(direction);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Control) && PacketWorkspace.IsVisible && PacketAccept.IsVisible && operation is null)
        {
            // Handled is set before the await because the key event has finished routing once the
            // method yields.
            e.Handled = true;
            await AcceptPacketCandidateAsync();
        }
    }

    private void MoveException(int direction)
    {
        // Without this check an empty list would make the modulo below divide by zero.
        if (operation is not null || ExceptionList.ItemCount == 0) return;
        SetTab(ReviewTab.Exceptions);
        int count = ExceptionList.ItemCount;
        int current = ExceptionList.SelectedIndex;
        // With no selection, forward picks the first item and backward the last. Otherwise the
        // index wraps, and adding count keeps the left operand of % non-negative. Example: count
        // 5, current 0, direction -1 gives (0 - 1 + 5) % 5 = 4, and current 4, direction 1 gives
        // 0.
        int next = current < 0
            ? direction > 0 ? 0 : count - 1
            : (current + direction + count) % count;
        ExceptionList.SelectedIndex = next;
        ExceptionList.ScrollIntoView(next);
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: a transaction field whose evidence
    /// equals the issue's source, then a field of that transaction's brokerage activity, then the
    /// opening balance, the closing balance, holding fields, and account-level values. It returns
    /// null when no statement is open or nothing matches.
    /// </summary>
    private RegionCorrection? ExceptionTarget(ReviewIssue issue)
    {
        if (statement is not { } document) return null;
        if (issue.Transaction is { } transaction && issue.Source is { } source)
        {
            foreach (var (field, evidence) in transaction.Evidence)
                if (evidence == source) return new(document, transaction, field);
            if (transaction.Brokerage is { } activity)
                foreach (var value in activity.Fields)
                    if (value.Source == source) return new(document, activity, value.Field, transaction);
        }
        // && binds tighter than ||, so this matches the OPENING code, or any non-null source equal
        // to the opening balance's source. The boolean passed is true here for opening and false
        // below for closing.
        if (issue.Code == "OPENING" || issue.Source is not null && issue.Source == document.Opening?.Source)
            return new(document, true);
        if (issue.Code is "CLOSING" or "ENDING_VARIANCE") return new(document, false);
        if (issue.Source is { } reading && document.Brokerage is { } brokerage)
        {
            foreach (var holding in brokerage.Holdings)
                foreach (var value in holding.Fields)
                    if (value.Source == reading) return new(document, holding, value.Field);
            foreach (var value in brokerage.AccountValues.Values)
                if (value.Source == reading) return new(document, (BrokerageRecord?)null, value.Field);
        }
        return null;
    }

    /// <summary>
    /// The target defaults to evidenceTarget. When an exceptions row with a transaction is
    /// selected, the user picks instead from every Field of that row plus its brokerage activity
    /// fields. The current target's label is preselected; IndexOf gives -1 when absent, which
    /// leaves the box empty.
    /// </summary>
    private async void RereadClick(object? sender, RoutedEventArgs e)
    {
        if (operation is not null || statement is not { } document) return;
        var target = evidenceTarget;
        if (ExceptionsView.IsVisible && ExceptionList.SelectedItem is ReviewIssue issue && issue.Transaction is { } row)
        {
            var items = Enum.GetValues<Field>().Select(field => new RegionCorrection(document, row, field)).ToList();
            if (row.Brokerage is { } activity)
                items.AddRange(activity.Fields.Select(value => new RegionCorrection(document, activity, value.Field, row)));
            var labels = items.Select(item => item.Label).ToArray();
            var choices = new ComboBox { ItemsSource = labels, SelectedIndex = Array.IndexOf(labels, target?.Label), HorizontalAlignment = HorizontalAlignment.Stretch };
            RegionCorrection? choice = null;
            await ShowEditorAsync("Choose a field", "Select the field to correct. You can draw a new box on the source page.", [Labeled("Field", choices)], () =>
            {
                if (choices.SelectedIndex < 0) return "Choose a field.";
                choice = items[choices.SelectedIndex];
                return null;
            }, 430, "Choose region");
            // A null choice means the dialog closed without a valid selection passing the
            // validator, so nothing is armed.
            if (choice is null) return;
            target = choice;
        }
        if (target is null) return;
        // When the source lives on another page, that page is shown first so the drawn box refers
        // to the page that holds the field.
        if (target.Source?.Page is { } page && page != displayedPage)
        {
            SetEvidence(target.Label, target.Source, null, target);
            await ShowPageAsync();
        }
        if (!PageCanvas.IsVisible)
        {
            SetActivity("Wait for the source page to render.");
            return;
        }
        // The page number is captured now, so navigating away before the drag finishes does not
        // change which page is read.
        var targetPage = displayedPage;
        // An existing box is offered for reuse only when it sits on this page and has positive
        // width.
        var existing = target.Source is { Page: var sourcePage, Box: var box } && sourcePage == targetPage && box.Width > 0 ? box : (Region?)null;
        ArmRegion("Drag a box around the complete field.", existing, selection => RereadRegionAsync(target, targetPage, selection));
    }

    /// <summary>
    /// EndOperation runs in finally before the dialog opens, so the confirmation dialog is not
    /// blocked by the operation guard. If the open statement changed while OCR ran, the result is
    /// dropped.
    /// </summary>
    private async Task RereadRegionAsync(RegionCorrection target, int page, Region selection)
    {
        using var cancel = BeginOperation("Reading selected region offline…");
        SourceSpan candidate;
        try { candidate = await Task.Run(() => DocumentReader.RecognizeRegionAsync(target.Statement, page, selection, cancel.Token), cancel.Token); }
        catch (OperationCanceledException) { SetActivity("Regional OCR canceled."); return; }
        catch (Exception ex) { SetActivity($"Regional OCR failed. {ex.Message}"); return; }
        finally { EndOperation(); }
        if (!ReferenceEquals(statement, target.Statement)) return;
        // Kept so the evidence highlight can return to the old source when the dialog is dismissed
        // or the correction is rejected.
        var previousSource = target.Source ?? activeSource;
        SetEvidence("Proposed source region", candidate, null, target);
        var entry = Input(candidate.Text);
        var (actor, reason) = AuditInputs();
        var readings = new Grid { ColumnDefinitions = new("*,12,*") };
        // When the source text differs from the value in use, both are shown. Example: source
        // "1,200.00" and value "1,250.00" shows the first, then "Value in use  1,250.00". A
        // missing value shows "—".
        var comparison = target.Source?.Text is { } current && current != (target.Current ?? "—") ? $"{current}\nValue in use  {target.Current ?? "—"}" : target.Current ?? "—";
        var existingReading = Labeled("Current source reading", new TextBlock { Text = comparison, TextWrapping = TextWrapping.Wrap });
        var proposedReading = Labeled("OCR proposed reading", new TextBlock { Text = candidate.Text, TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(proposedReading, 2);
        readings.Children.Add(existingReading);
        readings.Children.Add(proposedReading);
        var accepted = false;
        // The validator returns a message to keep the dialog open, or null to close it.
        // Reconciliation and the brokerage views refresh only after Apply succeeds.
        await ShowEditorAsync(target.Label, "Confirm the value against the highlighted source before applying it.",
            [readings, Labeled("Accepted value", entry), Labeled("Your name", actor), Labeled("Reason", reason)], () =>
            {
                if (AuditError(actor, reason) is { } issue) return issue;
                if (target.Apply(engagement, actor.Text, reason.Text, entry.Text ?? "", candidate) is { } error) return error;
                accepted = true;
                EngagementChanged();
                RefreshReconciliation();
                RefreshBrokerageFieldsAfterEdit();
                SetActivity("Correction recorded. Reconciliation recalculated.");
                return null;
            }, 430, "Apply correction");
        SetEvidence(target.Label, accepted ? candidate : previousSource, null, target);
    }

    /// <summary>
    /// Nothing is redrawn while the exceptions view is visible. For holdings, a fresh array is
    /// assigned and the same record reselected so the list shows edited values, then its fields are
    /// reshown. Otherwise the selected row's activity fields are shown, or the account values.
    /// </summary>
    private void RefreshBrokerageFieldsAfterEdit()
    {
        if (ExceptionsView.IsVisible) return;
        if (HoldingsView.IsVisible && HoldingsList.SelectedItem is BrokerageRecord holding)
        {
            HoldingsList.ItemsSource = statement?.Brokerage?.Holdings.ToArray();
            HoldingsList.SelectedItem = holding;
            ShowBrokerageFields(holding.Title, holding);
        }
        else if (selectedRow?.Brokerage is { } activity)
            ShowBrokerageFields($"Activity {selectedRow.Number}", activity);
        else
            ShowAccountValues();
    }

    /// <summary>
    /// Does nothing when the page canvas is hidden. CancelRegion first clears any earlier arming
    /// and pointer capture, so only one callback is pending at a time.
    /// </summary>
    private void ArmRegion(string hint, Region? existing, Func<Region, Task> action)
    {
        if (!PageCanvas.IsVisible) return;
        CancelRegion();
        regionAction = action;
        existingBox = existing;
        RegionHint.Text = hint;
        RegionActions.IsVisible = true;
        ReadExistingBox.IsVisible = existing is not null;
        PageCanvas.Cursor = new(StandardCursorType.Cross);
    }

    private void CancelRegionClick(object? sender, RoutedEventArgs e) => CancelRegion();
    /// <summary>
    /// Resets every piece of drag state and hides the selection rectangle, so a later press starts
    /// fresh.
    /// </summary>
    private void CancelRegion()
    {
        regionAction = null;
        existingBox = null;
        regionStart = null;
        var pointer = regionPointer;
        regionPointer = null;
        pointer?.Capture(null);
        RegionActions.IsVisible = RegionSelection.IsVisible = false;
        PageCanvas.Cursor = null;
    }
    private async void UseBoxClick(object? sender, RoutedEventArgs e)
    {
        if (existingBox is not { } source) return;
        // The reused box is padded by 0.003 horizontally and 0.002 vertically in page fractions.
        // Example: X 0.500 and Right 0.600 become 0.497 and 0.603.
        var box = Region.FromEdges(source.X - 0.003, source.Y - 0.002, source.Right + 0.003, source.Bottom + 0.002);
        await CompleteRegionAsync(box);
    }

    private void SourcePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a drag while a callback is armed. Capturing the pointer
        // keeps move and release events arriving when the cursor leaves the canvas.
        if (regionAction is null || !e.GetCurrentPoint(PageCanvas).Properties.IsLeftButtonPressed) return;
        regionStart = e.GetPosition(PageCanvas);
        regionPointer = e.Pointer;
        e.Pointer.Capture(PageCanvas);
        e.Handled = true;
    }
    private void SourcePointerMoved(object? sender, PointerEventArgs e)
    {
        // Events from any pointer other than the one that started the drag are ignored.
        if (regionStart is not { } start || regionPointer != e.Pointer) return;
        var box = DragBox(start, e.GetPosition(PageCanvas));
        Canvas.SetLeft(RegionSelection, box.X * PageCanvas.Width);
        Canvas.SetTop(RegionSelection, box.Y * PageCanvas.Height);
        RegionSelection.Width = box.Width * PageCanvas.Width;
        RegionSelection.Height = box.Height * PageCanvas.Height;
        RegionSelection.IsVisible = true;
        e.Handled = true;
    }
    private async void SourcePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (regionStart is not { } start || regionPointer != e.Pointer) return;
        var box = DragBox(start, e.GetPosition(PageCanvas));
        e.Handled = true;
        // A box under 0.4% of the width or 0.3% of the height counts as a click. The drag is
        // cleared but the callback stays armed, so the user can try again.
        if (box.Width < .004 || box.Height < .003)
        {
            regionStart = null;
            regionPointer = null;
            e.Pointer.Capture(null);
            RegionSelection.IsVisible = false;
            RegionHint.Text = "Drag a box around the complete field or header.";
            return;
        }
        await CompleteRegionAsync(box);
    }
    /// <summary>
    /// Converts two canvas points into fractions of the canvas size, whatever the drag direction.
    /// Example: canvas 1000×800, start (600,400), stop (400,480) gives left 0.4, top 0.5, right
    /// 0.6, bottom 0.6.
    /// </summary>
    private Region DragBox(Point start, Point stop) => Region.FromEdges(
        Math.Min(start.X, stop.X) / PageCanvas.Width, Math.Min(start.Y, stop.Y) / PageCanvas.Height,
        Math.Max(start.X, stop.X) / PageCanvas.Width, Math.Max(start.Y, stop.Y) / PageCanvas.Height);
    private async Task CompleteRegionAsync(Region box)
    {
        // The callback is taken before CancelRegion clears it. Disarming first means a second
        // release or Use box cannot run it twice.
        var action = regionAction;
        CancelRegion();
        if (action is not null) await action(box);
    }
    private void CaptureLayoutClick(object? sender, RoutedEventArgs e)
    {
        if (operation is not null || statement is not { } document || !PageCanvas.IsVisible)
        {
            SetActivity("Open a statement page before capturing its layout.");
            return;
        }
        // Single throws unless exactly one page has the displayed number.
        var source = document.Pages.Single(item => item.Number == displayedPage);
        ArmRegion("Draw across a single row of column headers.", null, selection =>
            SavePickedLayoutAsync(document, source, selection));
    }

    /// <summary>
    /// Needs at least three heading groups inside the box. ColumnMappingEditor rebuilds the
    /// per-heading field choices when the table type changes. Its BuildLayout acts as the dialog
    /// validator and sets `layout` on success, so a null layout means the dialog was dismissed.
    /// Failures while picking or saving the file are shown in a notice.
    /// </summary>
    private async Task SavePickedLayoutAsync(Statement document, SourcePage source, Region region)
    {
        var groups = StatementLayout.Groups(source, region);
        if (groups.Length < 3)
        {
            await ShowNoticeAsync("Choose one header row", "Include at least three column headings and keep the box clear of other lines.");
            return;
        }
        var kinds = Enum.GetValues<LayoutKind>();
        // The index order must match kinds: 0 is bank, 1 is brokerage activity and 2 is holdings.
        var kind = new ComboBox { ItemsSource = new[] { "Bank transactions", "Brokerage activity", "Brokerage holdings" }, SelectedIndex = document.Brokerage is null ? 0 : HoldingsView.IsVisible ? 2 : 1 };
        var name = Input(null, "Institution and statement type");
        var mappings = groups.Select(group =>
            (group, column: new ComboBox { MinWidth = 160 })).ToArray();
        var items = new List<Control> { Labeled("Layout name", name), Labeled("Table type", kind) };
        foreach (var (group, column) in mappings)
        {
            var row = new Grid { ColumnDefinitions = new("*,Auto") };
            row.Children.Add(new TextBlock { Text = group.Header, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(column, 1);
            row.Children.Add(column);
            items.Add(row);
        }
        var editor = new ColumnMappingEditor { mappings = mappings, name = name, kinds = kinds, kind = kind };
        kind.SelectionChanged += editor.OnKindChanged;
        editor.RefreshFieldChoices();
        await ShowEditorAsync("Capture statement layout", "Map printed headings to fields. Leave unrelated headings set to Ignore.", [.. items], editor.BuildLayout, 520, "Save layout");
        if (editor.layout is not { } layout) return;
        try
        {
            var path = await PickDestinationAsync("Save local layout", LayoutFiles, "bslayout", SuggestedName(layout.Name));
            if (path is null) return;
            await StatementLayout.SaveAsync(path, layout);
            SetActivity($"Saved layout {layout.Name}.");
        }
        catch (Exception ex) { await ShowNoticeAsync("Could not save layout", ex.Message); }
    }
    /// <summary>
    /// Two pickers run in order: the saved layout first, then any number of statement files, which
    /// are imported with that layout. Any failure along the way is reported in one notice.
    /// </summary>
    private async void ImportLayoutClick(object? sender, RoutedEventArgs e)
    {
        if (operation is not null) return;
        try
        {
            var path = await PickLocalAsync("Choose a saved statement layout", LayoutFiles);
            if (path is null) return;
            var layout = await StatementLayout.OpenAsync(path);
            var selected = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = $"Import using {layout.Name}", AllowMultiple = true, FileTypeFilter = [StatementFiles],
            });
            await ImportAsync(selected, layout);
        }
        catch (Exception ex) { await ShowNoticeAsync("Could not import with layout", ex.Message); }
    }


    /// <summary>
    /// Refuses when any non-sample document is open or a comparison is already saved. It opens the
    /// prior and current brokerage samples and finds them by name among sample documents. Then it
    /// builds a request with fixed period dates, same account confirmed and settlement dates rather
    /// than trade dates, and validates it before storing and showing it.
    /// </summary>
    private async void SampleRollforwardClick(object? sender, RoutedEventArgs e)
    {
        if (operation is not null) return;
        if (documents.Any(item => !item.Sample))
        {
            await ShowNoticeAsync("Keep sample files separate", "Start a new engagement before opening the sample comparison.");
            return;
        }
        if (engagement.HoldingsComparison is not null)
        {
            await ShowNoticeAsync("A comparison is already saved", "Open the existing comparison or use Set up holdings comparison to replace it.");
            return;
        }
        await OpenSampleAsync(PriorBrokerageSampleName);
        await OpenSampleAsync(BrokerageSampleName);
        var prior = documents.FirstOrDefault(item => item.Sample && item.Statement.Name == PriorBrokerageSampleName)?.Statement;
        var current = documents.FirstOrDefault(item => item.Sample && item.Statement.Name == BrokerageSampleName)?.Statement;
        if (prior is null || current is null) return;
        var configured = new RollforwardRequest(prior.Id, current.Id,
            new DateOnly(2026, 9, 30), new DateOnly(2026, 10, 1), new DateOnly(2026, 10, 31),
            SameAccountConfirmed: true, UseTradeDate: false);
        if (HoldingsRollforward.Validate(engagement, configured) is { } problem)
        {
            await ShowNoticeAsync("Sample comparison unavailable", problem);
            return;
        }
        // The request is stored and the engagement touched before showing, so the comparison stays
        // saved with the engagement.
        engagement.HoldingsComparison = configured;
        engagement.Touch();
        EngagementChanged();
        await ShowRollforwardAsync(configured);
    }

    private async void OpenRollforwardClick(object? sender, RoutedEventArgs e)
    {
        if (operation is not null) return;
        // Reopens the saved comparison when there is one; otherwise goes to configuration.
        if (engagement.HoldingsComparison is { } request)
            await ShowRollforwardAsync(request);
        else
            await ConfigureRollforwardAsync();
    }

    /// <summary>
    /// Always goes to configuration, which is the route for replacing a saved comparison.
    /// </summary>
    private async void ConfigureRollforwardClick(object? sender, RoutedEventArgs e) => await ConfigureRollforwardAsync();
}
