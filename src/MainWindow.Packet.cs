/*
 * Runs the engagement packet view of the main window. It inspects the engagement and shows three
 * lists: decisions needing attention, statement coverage and the change history. As the selection
 * moves, it drives the shared evidence pane. RefreshPacket rebuilds every list while
 * refreshingPacket keeps the selection handlers quiet, then runs RefreshPacketSelection once. The
 * packetCoverage and packetChanges flags choose the active tab, and every handler checks them.
 * Local OCR comparisons run in the background under the packetRead token, which is cancelled when
 * the selection moves. The operation field blocks edits while a long task runs, and assign and
 * exclude record an audit entry before the view is rebuilt.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace BankStatementsExtractor;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the view from a fresh inspection. With nextIndex, it selects the first decision
    /// needing attention at or after that index, and if there is none it takes the first such
    /// decision anywhere. Without it, it keeps the old decision by key, then falls back to the
    /// first needing attention, then the first decision. Example: with 5 decisions and nextIndex 9,
    /// the start clamps to 4, and if decision 4 needs no attention the search starts again from 0.
    /// </summary>
    void RefreshPacket(int? nextIndex = null)
    {
        // The old decision key and document Id are read before the lists get new ItemsSource
        // values, because replacing a source drops its selection.
        var oldKey = (PacketDecisionList.SelectedItem as PacketDecision)?.Key;
        var oldDocument = (PacketCoverageList.SelectedItem as PacketStatement)?.Document.Id;
        // The flag stops the three selection handlers from redrawing on every list change below,
        // and finally resets it even if the inspection throws.
        refreshingPacket = true;
        try
        {
            packetInspection = PacketIntake.Inspect(engagement);
            PacketTitle.Text = engagement.Name;
            PacketAccounts.Text = packetInspection.AccountCount.ToString();
            PacketMissing.Text = packetInspection.MissingCount.ToString();
            // Counts only decisions that require attention, although the list itself holds every
            // decision.
            PacketDecisionsCount.Text = packetInspection.Decisions.Count(item => item.RequiresAttention).ToString();
            PacketFiles.Text = packetInspection.Statements.Count.ToString();
            PacketUpdateButton.IsVisible = engagement.IntakeUpdates.Count > 0;
            RefreshPacketStatus();
            // An empty packetActor means no review name has been set this session.
            PacketActorButton.Content = packetActor.Length > 0 ? "Reviewing as " + packetActor
                : "Set review name";
            PacketDecisionList.ItemsSource = packetInspection.Decisions;
            // Sorted by account, then period start; a statement with no period has a null start,
            // which sorts before dated ones.
            PacketCoverageList.ItemsSource = packetInspection.Statements
                .OrderBy(item => item.Account)
                .ThenBy(item => item.Metadata.Period?.Start)
                .ToArray();
            // Maps each document Id to its statement name so history entries can be titled.
            // Entries whose document is not in the inspection fall back to the engagement name.
            var names = packetInspection.Statements.ToDictionary(item => item.Document.Id,
                item => item.Name);
            // History is reversed so the newest change is first and is the one selected.
            var changes = engagement.History.AsEnumerable().Reverse()
                .Select(entry => new PacketChange(entry,
                    names.GetValueOrDefault(entry.DocumentId) ?? engagement.Name))
                .ToArray();
            PacketChangesList.ItemsSource = changes;
            PacketChangesList.SelectedIndex = changes.Length > 0 ? 0 : -1;
            PacketChangesTab.Content = $"Changes ({changes.Length})";
            if (nextIndex is { } preferred && packetInspection.Decisions.Count > 0)
            {
                var start = Math.Clamp(preferred, 0, packetInspection.Decisions.Count - 1);
                PacketDecisionList.SelectedItem = packetInspection.Decisions.Skip(start)
                    .FirstOrDefault(item => item.RequiresAttention)
                    ?? packetInspection.Decisions.FirstOrDefault(item => item.RequiresAttention);
            }
            else
            {
                PacketDecisionList.SelectedItem = packetInspection.Decisions
                    .FirstOrDefault(item => item.Key == oldKey)
                    ?? packetInspection.Decisions.FirstOrDefault(item => item.RequiresAttention)
                    ?? packetInspection.Decisions.FirstOrDefault();
            }
            PacketCoverageList.SelectedItem = packetInspection.Statements
                .FirstOrDefault(item => oldDocument == item.Document.Id)
                ?? packetInspection.Statements.FirstOrDefault();
        }
        finally { refreshingPacket = false; }
        // Runs after the flag is cleared, so the evidence pane is redrawn exactly once for the
        // final selections.
        RefreshPacketSelection();
        UpdateActions();
    }

    /// <summary>
    /// Example: 7 statements with 2 omitted give "5 in review · 2 excluded". A review record that
    /// is not signed off reads as needing renewal, and no record reads as in preparation.
    /// </summary>
    void RefreshPacketStatus()
    {
        var included = packetInspection.Statements.Count(item => !item.Omitted);
        var omitted = packetInspection.Statements.Count - included;
        var review = engagement.SignedOff ? "Reviewed by " + engagement.Review!.Reviewer
            : engagement.Review != null ? "Sign-off needs renewal" : "In preparation";
        PacketStatusLine.Text = $"{included} in review · {omitted} excluded · {review}";
    }

    void PacketDecisionsClick(object? sender, RoutedEventArgs e) => SetPacketTab(false, false);

    void PacketCoverageClick(object? sender, RoutedEventArgs e) => SetPacketTab(true, false);

    void PacketChangesClick(object? sender, RoutedEventArgs e) => SetPacketTab(false, true);

    /// <summary>
    /// Callers pass at most one true flag, and both false selects the decisions tab; list
    /// visibility and the "active" style class follow the same flags.
    /// </summary>
    void SetPacketTab(bool coverage, bool changes = false)
    {
        packetCoverage = coverage;
        packetChanges = changes;
        PacketDecisionList.IsVisible = !coverage && !changes;
        PacketCoverageList.IsVisible = coverage;
        PacketChangesList.IsVisible = changes;
        PacketDecisionsTab.Classes.Set("active", !coverage && !changes);
        PacketCoverageTab.Classes.Set("active", coverage);
        PacketChangesTab.Classes.Set("active", changes);
        RefreshPacketSelection();
        UpdatePacketActions();
    }

    /// <summary>
    /// Each list handler reacts only when its own tab is active and no rebuild is running, so a
    /// change in a hidden list never redraws the evidence.
    /// </summary>
    void PacketDecisionSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (!refreshingPacket && !packetCoverage && !packetChanges) RefreshPacketSelection();
    }

    void PacketChangeSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (!refreshingPacket && packetChanges) RefreshPacketSelection();
    }

    void PacketCoverageSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (!refreshingPacket && packetCoverage) RefreshPacketSelection();
    }

    /// <summary>
    /// Resets the related-evidence toggle, cancels any pending OCR read and hides old candidates
    /// before showing the selection of the active tab. Nothing is shown while the packet workspace
    /// is hidden. A readable decision starts a comparison automatically when no operation runs.
    /// </summary>
    void RefreshPacketSelection()
    {
        showingRelated = false;
        packetRead?.Cancel();
        PacketCandidates.ItemsSource = null;
        PacketCandidatePanel.IsVisible = false;
        PacketEmptyDecisions.IsVisible = !packetCoverage && !packetChanges &&
            packetInspection.Decisions.Count == 0;
        PacketEmptyCoverage.IsVisible = packetCoverage && packetInspection.Statements.Count == 0;
        PacketEmptyChanges.IsVisible = packetChanges && PacketChangesList.ItemCount == 0;
        if (PacketWorkspace.IsVisible && packetChanges
            && PacketChangesList.SelectedItem is PacketChange change)
        {
            PacketDecisionNote.Text = change.Detail;
            // Shows the corrected evidence when the entry has one, otherwise the original.
            ShowPacketEvidence(change.Entry.DocumentId, change.Title,
                change.Entry.UpdatedEvidence ?? change.Entry.OriginalEvidence);
        }
        else if (PacketWorkspace.IsVisible && !packetCoverage && !packetChanges
            && PacketDecisionList.SelectedItem is PacketDecision decision)
        {
            PacketDecisionNote.Text = decision.Detail;
            ShowPacketEvidence(decision.DocumentId, decision.Title, decision.Evidence);
            if (operation == null && PacketSuggestions.CanRead(decision))
            {
                // Not awaited; ComparePacketDecisionAsync catches its own failures.
                _ = ComparePacketDecisionAsync();
            }
        }
        else if (PacketWorkspace.IsVisible && packetCoverage
            && PacketCoverageList.SelectedItem is PacketStatement statement)
        {
            PacketDecisionNote.Text = statement.Name + " · " + statement.Period;
            ShowPacketEvidence(statement.Document.Id, "Statement period",
                statement.Metadata.PeriodSource ?? statement.Metadata.AccountSource);
        }
        else PacketDecisionNote.Text = packetCoverage ? "Import a folder or files to see coverage."
            : packetChanges ? "Select a change to see its evidence."
            : "Select a decision to inspect its source.";
        UpdatePacketActions();
    }

    /// <summary>
    /// Document Id behind the selection in the active tab, or null when that tab has no selection.
    /// </summary>
    Guid? SelectedPacketDocument => packetChanges
        ? (PacketChangesList.SelectedItem as PacketChange)?.Entry.DocumentId
        : packetCoverage
        ? (PacketCoverageList.SelectedItem as PacketStatement)?.Document.Id
        : (PacketDecisionList.SelectedItem as PacketDecision)?.DocumentId;

    /// <summary>
    /// Also selects the matching statement in the main document list. preservePacketView is true
    /// only for that assignment and is reset in finally. A null source shows a fixed notice instead
    /// of a highlight.
    /// </summary>
    void ShowPacketEvidence(Guid? id, string title, SourceSpan? source)
    {
        var item = documents.FirstOrDefault(entry => entry.Statement.Id == id);
        if (item != null && Documents.SelectedItem != item)
        {
            preservePacketView = true;
            try { Documents.SelectedItem = item; } finally { preservePacketView = false; }
        }
        SetEvidence(title, source, source == null
            ? "No exact source field is available for this finding." : null);
        UpdatePacketActions();
    }

    /// <summary>Shows and enables the packet buttons as the selected item and any running operation allow.</summary>
    void UpdatePacketActions()
    {
        var idle = operation == null;
        var decision = packetCoverage || packetChanges ? null : PacketDecisionList.SelectedItem as PacketDecision;
        // Previous and Next are enabled together because navigation wraps around the list.
        PacketPrevious.IsEnabled = PacketNext.IsEnabled = idle && ActivePacketList.ItemCount > 0;
        // On the changes tab the toggle swaps between before and after evidence; on decisions it
        // needs related evidence.
        PacketRelated.IsVisible = packetChanges ? PacketChangesList.SelectedItem is PacketChange : decision?.RelatedEvidence != null;
        PacketOpenStatement.IsEnabled = PacketAssign.IsEnabled = PacketExclude.IsEnabled = idle && SelectedPacketDocument != null;
        PacketCompare.IsVisible = decision != null && PacketSuggestions.CanRead(decision);
        PacketCompare.IsEnabled = idle;
        PacketReviewFinding.IsVisible = decision?.Code == "SOURCE_ROW";
        // Accept appears only when the chosen candidate's exact source is highlighted on the
        // displayed page (see CandidateOnScreen).
        PacketAccept.IsVisible = idle && PacketCandidates.SelectedItem is CandidateChoice choice && CandidateOnScreen(choice.Item);
    }

    void PacketNextClick(object? sender, RoutedEventArgs e) => MovePacketSelection(1);

    void PacketPreviousClick(object? sender, RoutedEventArgs e) => MovePacketSelection(-1);

    ListBox ActivePacketList => packetChanges ? PacketChangesList
        : packetCoverage ? PacketCoverageList : PacketDecisionList;

    /// <summary>
    /// Wraps around both ends: with 4 items, index 3 plus 1 gives (3+1+4)%4 = 0, and index 0 minus
    /// 1 gives (0-1+4)%4 = 3. Adding ItemCount keeps the operand non-negative, since C# % keeps the
    /// sign. With no selection, forward goes to the first item and backward to the last.
    /// </summary>
    void MovePacketSelection(int direction)
    {
        if (operation != null) return;
        var list = ActivePacketList;
        if (list.ItemCount == 0) return;
        var next = list.SelectedIndex < 0 ? (direction > 0 ? 0 : list.ItemCount - 1)
            : (list.SelectedIndex + direction + list.ItemCount) % list.ItemCount;
        list.SelectedIndex = next;
        list.ScrollIntoView(next);
    }

    void PacketRelatedClick(object? sender, RoutedEventArgs e)
    {
        // Each click flips between the primary evidence and the related one; for a change, these
        // are after and before correction.
        showingRelated = !showingRelated;
        if (packetChanges && PacketChangesList.SelectedItem is PacketChange change)
            ShowPacketEvidence(change.Entry.DocumentId, showingRelated ? "Before correction" : "After correction",
                showingRelated ? change.Entry.OriginalEvidence : change.Entry.UpdatedEvidence);
        else if (PacketDecisionList.SelectedItem is PacketDecision decision)
            ShowPacketEvidence(showingRelated ? decision.RelatedDocumentId : decision.DocumentId,
                showingRelated ? "Related source evidence" : decision.Title,
                showingRelated ? decision.RelatedEvidence : decision.Evidence);
    }

    /// <summary>
    /// Leaves the packet workspace for the statement review workspace and cancels any pending read.
    /// A decision tied to an issue opens the Exceptions tab and selects the issue with the same
    /// code, message and transaction number; otherwise it highlights the decision's own evidence.
    /// </summary>
    void PacketOpenStatementClick(object? sender, RoutedEventArgs e)
    {
        var id = SelectedPacketDocument;
        var item = documents.FirstOrDefault(entry => entry.Statement.Id == id);
        if (item == null) return;
        var decision = packetCoverage || packetChanges ? null
            : PacketDecisionList.SelectedItem as PacketDecision;
        if (Documents.SelectedItem != item) Documents.SelectedItem = item;
        packetRead?.Cancel();
        PacketWorkspace.IsVisible = false;
        ReviewWorkspace.IsVisible = true;
        ExportButtonLabel.Text = "Export Excel";
        if (decision?.Issue is { } target)
        {
            SetTab(ReviewTab.Exceptions);
            ExceptionList.SelectedItem = ExceptionList.Items.OfType<ReviewIssue>()
                .FirstOrDefault(issue => issue.Code == target.Code
                    && issue.Message == target.Message
                    && issue.Transaction?.Number == target.Transaction?.Number);
        }
        else if (decision?.Evidence is { } source)
            SetEvidence(decision.Title, source);
        UpdateActions();
    }

    async void PacketCompareClick(object? sender, RoutedEventArgs e) =>
        await ComparePacketDecisionAsync();

    async Task ComparePacketDecisionAsync()
    {
        // Returns quietly unless no operation runs, a decision is selected, it names a document,
        // and the engagement holds that statement.
        if (operation != null || PacketDecisionList.SelectedItem is not PacketDecision item
            || item.DocumentId is not { } id || engagement.Statements.FirstOrDefault(
                entry => entry.Id == id, null) is not { } doc) return;
        // Cancels an earlier read so that only the newest comparison can fill the candidate list.
        packetRead?.Cancel();
        using var cancel = new CancellationTokenSource();
        try
        {
            packetRead = cancel;
            PacketDecisionNote.Text = item.Detail + " · Comparing local OCR readings…";
            UpdatePacketActions();
            // The OCR reading runs off the UI thread; the await resumes on the UI thread, where
            // the controls below are changed.
            var suggestions = await Task.Run(
                () => PacketSuggestions.ReadAsync(doc, item, cancel.Token), cancel.Token);
            // Results are dropped if the read was cancelled, the workspace was closed or the user
            // moved to another decision while it ran.
            if (cancel.IsCancellationRequested
                || !PacketWorkspace.IsVisible
                || PacketDecisionList.SelectedItem != item) return;
            if (suggestions.Count == 0)
            {
                PacketDecisionNote.Text = item.Detail + " · No supported alternate reading; decision stays open.";
                return;
            }
            PacketDecisionNote.Text = item.Detail;
            PacketCandidates.ItemsSource = suggestions.Select(candidate => new CandidateChoice(candidate)).ToArray();
            PacketCandidatePanel.IsVisible = true;
            PacketCandidates.SelectedIndex = 0;
            SetActivity("Confirm the highlighted source, then accept or move to the next decision.");
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // A failure after cancellation is ignored, since the user has already moved on.
            if (!cancel.IsCancellationRequested)
                PacketDecisionNote.Text = "Could not compare the source readings. " + error.Message;
        }
        finally
        {
            // Clears packetRead only if it still points to this source, so a newer comparison
            // keeps its token; this runs before using disposes the source.
            if (packetRead == cancel) packetRead = null;
            UpdatePacketActions();
        }
    }

    void PacketCandidateSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (PacketCandidates.SelectedItem is not CandidateChoice choice) return;
        // Shows the field and its old value, as money when it parses to an amount, else the raw
        // text or "unassigned".
        PacketBeforeValue.Text =
            $"{choice.Item.Field} " + (Display.TryReviewAmount(choice.Item.Previous,
                out var amount) && amount.HasValue ? Display.Money(amount) : choice.Item.Previous ?? "unassigned");
        PacketCandidateReason.Text = choice.Item.Reason;
        // Highlights the candidate's source, which puts its page on screen so CandidateOnScreen
        // can pass and Accept can show.
        ShowPacketEvidence(choice.Item.Document.Id,
            $"Candidate · entry {choice.Item.Row} · {choice.Item.Field}", choice.Item.Source);
        UpdatePacketActions();
    }

    async void PacketAcceptClick(object? sender, RoutedEventArgs e) =>
        await AcceptPacketCandidateAsync();

    async Task AcceptPacketCandidateAsync()
    {
        if (operation != null || PacketCandidates.SelectedItem is not CandidateChoice choice
            || !CandidateOnScreen(choice.Item)) return;
        // The decision index is taken before any dialog so the acceptance can continue the queue
        // from this position.
        var index = PacketDecisionList.SelectedIndex;
        string? AcceptCandidate(string? actor, int index) =>
            new CandidateAcceptance { window = this, choice = choice, index = index }.ApplyCorrection(actor?.Trim() ?? "");
        // With no review name yet, the editor asks for one and applies the correction from its
        // confirm callback, whose returned error text keeps the dialog open. With a name already
        // set, the correction applies directly and any error goes to the activity line.
        if (packetActor.Length == 0)
        {
            var actor = Input(engagement.Preparer, "Your name");
            await ShowEditorAsync("Record this correction", "Confirm the selected reading against the highlighted source.",
                [Labeled("Your name", actor)], () => AcceptCandidate(actor.Text, index), 430, "Accept and next");
            return;
        }
        if (AcceptCandidate(packetActor, index) is { } error) SetActivity(error);
    }

    /// <summary>
    /// True only when this exact statement, source span and page are displayed on a visible canvas,
    /// so a reading is never accepted unseen.
    /// </summary>
    bool CandidateOnScreen(PacketSuggestion candidate) => statement == candidate.Document
        && activeSource == candidate.Source && displayedPage == candidate.Source.Page
        && PageCanvas.IsVisible;

    /// <summary>
    /// Stores the review name only in packetActor for this window; a blank name is rejected and the
    /// text is trimmed.
    /// </summary>
    async void PacketActorClick(object? sender, RoutedEventArgs e)
    {
        var actor = Input(packetActor.Length > 0 ? packetActor : engagement.Preparer, "Your name");
        await ShowEditorAsync("Review identity", "This name is used for corrections accepted from the engagement queue.",
            [Labeled("Your name", actor)], () =>
            {
                if (string.IsNullOrWhiteSpace(actor.Text)) return "Enter your name.";
                packetActor = actor.Text.Trim();
                PacketActorButton.Content = "Reviewing as " + packetActor;
                return null;
            }, 430, "Save changes");
    }

    /// <summary>
    /// Does nothing while an operation runs or when the selection has no coverage entry. The
    /// account is prefilled only when the metadata has an account key.
    /// </summary>
    async void PacketAssignClick(object? sender, RoutedEventArgs e)
    {
        if (packetInspection.Statements.FirstOrDefault(entry =>
            entry.Document.Id == SelectedPacketDocument) is not { } item
            || operation != null) return;
        var doc = item.Document;
        var account = Input(item.Metadata.AccountKey == null ? null : item.Account,
            "Exact label to use for this account");
        var start = Input(DateEntry(item.Metadata.Period?.Start), "YYYY-MM-DD");
        var end = Input(DateEntry(item.Metadata.Period?.End), "YYYY-MM-DD");
        var (actor, reason) = AuditInputs();
        await ShowEditorAsync("Assign account and period",
            "Use the same account label across its statements. Verify the dates against the source.",
            [Labeled("Account label", account), Labeled("Period start", start),
            Labeled("Period end", end), Labeled("Your name", actor), Labeled("Reason", reason)],
            () =>
            {
                // Requires a label and two parseable dates with the end not before the start; for
                // example, 2024-03-31 to 2024-03-01 is rejected.
                if (string.IsNullOrWhiteSpace(account.Text) || !TryDate(start.Text, out var first)
                    || !TryDate(end.Text, out var last) || last < first) return "Enter an account label and a valid date range.";
                if (AuditError(actor, reason) is { } error) return error;
                var next = new PacketAssignment(account.Text.Trim(), first, last);
                // An unchanged assignment closes the dialog without an audit entry.
                if (next == doc.PacketAssignment) return null;
                doc.PacketAssignment = next;
                // The audit entry keeps the old and new account and period and points at the
                // period or account source.
                engagement.Record(doc.Id, actor.Text, "Assign", "Account and period",
                    item.Account + " · " + item.Period,
                    $"{next.Account} · {first:yyyy-MM-dd} – {last:yyyy-MM-dd}", reason.Text,
                    item.Metadata.PeriodSource ?? item.Metadata.AccountSource);
                EngagementChanged();
                RefreshPacket();
                return null;
            }, 430, "Save changes");
    }

    /// <summary>
    /// The same dialog toggles between excluding and restoring, based on the current exclusion; the
    /// trimmed reason becomes the exclusion value.
    /// </summary>
    async void PacketExcludeClick(object? sender, RoutedEventArgs e)
    {
        if (packetInspection.Statements.FirstOrDefault(entry =>
            entry.Document.Id == SelectedPacketDocument) is not { } item
            || operation != null) return;
        var doc = item.Document;
        var restore = doc.PacketExclusion != null;
        var (actor, reason) = AuditInputs();
        await ShowEditorAsync(restore ? "Restore statement" : "Exclude statement",
            restore ? "This file will return to coverage checks and totals."
            : "Its source stays in the packet. It will be left out of coverage and totals.",
            [Labeled("Your name", actor), Labeled("Reason", reason)], () =>
            {
                if (AuditError(actor, reason) is { } error) return error;
                doc.PacketExclusion = restore ? null : reason.Text!.Trim();
                engagement.Record(doc.Id, actor.Text, restore ? "Restore" : "Exclude",
                    "Statement treatment", restore ? "Excluded" : "Included",
                    restore ? "Included" : "Excluded", reason.Text, item.Metadata.PeriodSource);
                EngagementChanged();
                RefreshPacket();
                return null;
            }, 430, "Save changes");
    }

    async void CopyMissingClick(object? sender, RoutedEventArgs e)
    {
        // Returns early when no clipboard is available or nothing is missing, and the export
        // access check runs before copying.
        if (Clipboard == null || packetInspection.MissingCount == 0) return;
        try
        {
            if (!await RequireExportAccessAsync()) return;
            await Clipboard.SetTextAsync(packetInspection.RequestText);
            SetActivity("Missing-evidence request copied.");
        }
        catch (Exception error) { SetActivity("Could not copy the request. " + error.Message); }
    }

    async void ExportPacketClick(object? sender, RoutedEventArgs e) => await ExportWholePacketAsync();

    /// <summary>
    /// Asks for a zip destination first, and a null path means the picker was dismissed. The export
    /// runs in the background under BeginOperation's token. Progress&lt;string&gt;, created here on
    /// the UI thread, sends each progress message back through SetActivity. EndOperation always
    /// runs, cancellation is reported as an activity and other failures open a notice.
    /// </summary>
    async Task ExportWholePacketAsync()
    {
        if (operation != null || engagement.Statements.Count == 0) return;
        try
        {
            var path = await PickDestinationAsync("Export entire engagement", PacketZip, "zip",
                SuggestedName(engagement.Name) + " - Handoff");
            if (path == null) return;
            EnablePacketReview();
            using var cancel = BeginOperation("Preparing engagement handoff…");
            var progress = new Progress<string>(SetActivity);
            try
            {
                await Task.Run(() => PacketExport.SaveAsync(path, engagement, cancel.Token,
                    progress), cancel.Token);
                SetActivity("Exported " + Path.GetFileName(path) + ".");
            }
            catch (OperationCanceledException) { SetActivity("Engagement export canceled."); }
            finally { EndOperation(); }
        }
        catch (Exception error) { await ShowNoticeAsync("Could not export engagement", error.Message); }
    }

}
