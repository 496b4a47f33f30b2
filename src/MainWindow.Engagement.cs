/*
 * Handles engagement-level work in the main window: refreshing and reviewing a filled firm
 * workpaper, drafting, sharing and answering client questions, and creating, opening, showing and
 * saving engagements. Each dialog flow builds its controls and passes them to ShowEditorAsync with
 * a callback. The callback returns a message to keep the dialog open, or null to accept. Captured
 * locals then tell the caller whether the user confirmed. Long work runs in Task.Run between
 * BeginOperation and EndOperation, and the operation's token goes to both the task and the worker.
 * DisplayEngagement replaces the whole engagement and clears the unsaved flag, which
 * EngagementChanged sets again.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ClosedXML.Excel;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.Graphics.Operations.InlineImages;
using UglyToad.PdfPig.Util;

namespace BankStatementsExtractor;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Needs a filled workpaper snapshot. It previews the refresh off the UI thread and shows the
    /// changes, then asks for a destination. It then writes a new copy from that same preview and
    /// stores the snapshot that RefreshAsync returns.
    /// </summary>
    async Task RefreshFirmWorkbookAsync()
    {
        var previous = engagement.CashWorkpaperSnapshot ??
            throw new InvalidDataException("Fill a mapped workpaper in this engagement first.");
        var source = await PickLocalAsync("Choose the previous export (" + previous.FileName + ")", FirmXlsx);
        if (source is null) return;
        WorkpaperPreview preview;
        using (var cancel = BeginOperation("Comparing the next workpaper with its previous outputs…"))
        {
            // EndOperation sits in finally, so the operation state clears on failure or
            // cancellation too. If anything throws, preview is never read.
            try { preview = await Task.Run(() => FirmWorkpaper.PreviewRefresh(source, engagement, previous, cancel.Token), cancel.Token); }
            finally { EndOperation(); }
        }
        var changes = preview.Changes.Select(WorkpaperChangeItem).ToArray();
        await ShowReportAsync("Preview workpaper changes",
            $"{changes.Length} changed cells or results · {preview.Snapshot.Approvals.Length} worksheet approvals carry forward.",
            ("Changes", changes));
        // Only the confirm button's callback sets save to true, so closing the dialog leaves it
        // false and the method stops.
        var save = false;
        await ShowEditorAsync("Save refreshed workpaper",
            "Save a new copy with the previewed values, refreshed formulas, and current review status.",
            Array.Empty<Control>(), () => { save = true; return null; }, 590, "Choose output file");
        if (!save) return;
        // Suggests a name beside the source, for example "Cash.xlsx" becomes "Cash - Refreshed".
        var target = await PickDestinationAsync("Save the refreshed workbook copy", FirmXlsx, "xlsx",
            Path.GetFileNameWithoutExtension(source) + " - Refreshed");
        if (target is null) return;
        // The using declaration disposes the operation at method exit, after the finally block has
        // already called EndOperation.
        using var update = BeginOperation("Writing the refreshed workpaper and evidence…");
        try
        {
            // The engagement keeps the previous snapshot unless RefreshAsync completes. A failed
            // or canceled write leaves it as it was.
            engagement.CashWorkpaperSnapshot = await Task.Run(() => FirmWorkpaper.RefreshAsync(source, target, engagement, previous, preview, update.Token), update.Token);
            CashChanged($"Saved refreshed workpaper. {changes.Length} outputs changed.");
        }
        finally { EndOperation(); }
    }

    /// <summary>
    /// Offers three actions for one worksheet of the saved snapshot. A SheetApprovalState object
    /// carries the snapshot, controls and results between the dialog callbacks.
    /// </summary>
    async Task ReviewFirmWorksheetsAsync()
    {
        var snapshot = engagement.CashWorkpaperSnapshot ??
            throw new InvalidDataException("Fill a mapped workpaper first.");
        // Distinct sheet names in order of first appearance. The picker is built from this same
        // array, so its index maps straight back into it.
        var sheets = snapshot.Cells.Select(item => item.Sheet).Distinct().ToArray();
        if (sheets.Length == 0)
            throw new InvalidDataException("The current workbook has no mapped data or formulas to review.");
        // An actionIndex of -1 is the sentinel that the Continue callback replaces with the chosen
        // action.
        var state = new SheetApprovalState { snapshot = snapshot, window = this, actionIndex = -1 };
        var pick = Picker(sheets.Select(name => state.DescribeSheet(name)!));
        state.action = Picker(new[] {
            "Inspect changes awaiting review",
            "Inspect all saved worksheet outputs",
            "Record worksheet review"
        });
        await ShowEditorAsync("Review worksheet outputs",
            "Scope is limited to the saved workbook " + snapshot.FileName + ".",
            new[] { Labeled("Worksheet", pick), Labeled("Action", state.action) },
            state.ReadActionIndex, 680, "Continue");
        // actionIndex stays -1 unless Continue is pressed.
        if (state.actionIndex < 0) return;
        state.sheet = sheets[pick.SelectedIndex];
        var sheet = state.sheet;
        if (state.actionIndex == 0)
        {
            // A null PendingChanges list is treated as no changes, so the report opens empty.
            var changes = (snapshot.PendingChanges ?? Array.Empty<WorkpaperChange>())
                .Where(state.IsChangeInSheet).Select(WorkpaperChangeItem).ToArray();
            await ShowReportAsync(sheet, "Changes since the last recorded review for this worksheet.", ("Changes", changes));
            return;
        }
        if (state.actionIndex == 1)
        {
            // Each output row is labelled "Sheet!Address · Schedule" and shows the saved display
            // value with its evidence link, if it has one.
            var outputs = snapshot.Cells.Where(state.IsCellInSheet).Select(content => new ReportItem(
                content.Sheet + "!" + content.Address + " · " + content.Schedule, FirmWorkpaper.DisplayValue(content),
                CellLinks(content))).ToArray();
            await ShowReportAsync(sheet, "Saved output values and their available evidence.", ("Outputs", outputs));
            return;
        }
        // Any other action index falls through to recording a review, which asks for a reviewer
        // and a note.
        state.reviewer = Input(null, "Reviewer name");
        state.note = Input(null, "What did you verify?");
        // ApproveSheetScope stores the approval through FirmWorkpaper.ApproveScope, or returns its
        // message to keep the dialog open.
        await ShowEditorAsync("Record worksheet review", sheet + " · " + snapshot.FileName,
            new[] { Labeled("Reviewer", state.reviewer), Labeled("Review note", state.note) },
            state.ApproveSheetScope, 600, "Record approval");
        // approvedScope is set only when the callback stored an approval, so a canceled dialog
        // reports nothing.
        if (state.approvedScope) CashChanged("Saved approval for " + sheet + ".");
    }

    /// <summary>
    /// Builds a link only when the cell has both a document id and an evidence span. Otherwise it
    /// returns an empty array and the row shows no source.
    /// </summary>
    static PositionEvidence[] CellLinks(WorkpaperCell cell) => cell.DocumentId is Guid document && cell.Evidence is { } span
        ? new[] { new PositionEvidence(document, "Source evidence", span, null) } : Array.Empty<PositionEvidence>();

    /// <summary>
    /// Labels a change row. Take a formula cell with no review flag whose display value stays
    /// "1,000" before and after: it gets " · Formula result · Formula changed" and "1,000 → 1,000".
    /// A cell flagged for review gets only " · Check calculation in Excel".
    /// </summary>
    static ReportItem WorkpaperChangeItem(WorkpaperChange change)
    {
        var content = change.Cell;
        var before = FirmWorkpaper.DisplayValue(change.Before);
        var after = FirmWorkpaper.DisplayValue(change.After);
        var method = content.CalculationNeedsReview ? " · Check calculation in Excel"
            : content.Formula ? " · Formula result" : "";
        if (before == after && !content.CalculationNeedsReview)
            method += content.Formula ? " · Formula changed" : " · Source changed";
        return new ReportItem(content.Sheet + "!" + content.Address + method, before + " → " + after, CellLinks(content));
    }

    async void PacketAskClientClick(object sender, RoutedEventArgs e)
        => await CashActionAsync(DraftClientQuestionAsync);

    async Task DraftClientQuestionAsync()
    {
        // Offers only findings that still need attention, and leaves out those with the
        // CLIENT_REPLY code.
        var findings = PacketIntake.Inspect(engagement).Decisions
            .Where(item => item.RequiresAttention && item.Code != "CLIENT_REPLY").ToArray();
        if (findings.Length == 0) throw new InvalidDataException("Choose an open finding to ask the client about.");
        var pick = Picker(findings.Select(item => item.Title + " · " + ShortText(item.Detail, 100)));
        var active = PacketDecisionList.SelectedItem as PacketDecision;
        // Preselects the finding whose Key matches the packet decision selected in the list. With
        // no match, the picker keeps its default selection.
        var selected = Array.FindIndex(findings, item => item.Key == active?.Key);
        if (selected >= 0) pick.SelectedIndex = selected;
        var question = CashText("Write only the detail the client needs to respond.", 105);
        // suggestion holds the last text written automatically. This lets the handler below tell
        // user edits apart from its own.
        var suggestion = CashWorkpaper.SuggestQuestion(findings[pick.SelectedIndex]);
        question.Text = suggestion;
        pick.SelectionChanged += (_, _) =>
        {
            var next = CashWorkpaper.SuggestQuestion(findings[pick.SelectedIndex]);
            // Replaces the question only when it is empty or still equals the previous suggestion.
            // If the user edited the text, switching findings keeps their wording.
            if (question.Text == suggestion || string.IsNullOrWhiteSpace(question.Text)) question.Text = next;
            suggestion = next;
        };
        var actor = CashActor();
        ClientQuestion? draft = null;
        await ShowEditorAsync("Draft a client question",
            "The shareable request contains the text you write and a reference code. Its private link to the original source stays in the engagement.",
            new[] { Labeled("Internal finding", pick), Labeled("Client-facing question", question), Labeled("Your name", actor) },
            () =>
            {
                // NewQuestion's validation errors become the dialog message. draft stays null
                // until a question is accepted.
                if (string.IsNullOrWhiteSpace(actor.Text)) return "Enter your name.";
                try { draft = CashWorkpaper.NewQuestion(findings[pick.SelectedIndex], question.Text ?? ""); }
                catch (InvalidDataException error) { return error.Message; }
                return null;
            }, 720, "Preview request");
        // A null draft means the dialog closed without a preview, so nothing is added or recorded.
        if (draft is null) return;
        engagement.ClientQuestions.Add(draft);
        // A question without a document is recorded against Guid.Empty. The entry links the
        // reference to the finding and its source.
        engagement.Record(draft.DocumentId ?? Guid.Empty, actor.Text!, "Draft client question", draft.Reference,
            null, draft.Finding, "Linked a client question to an engagement finding.", null, draft.Source, true);
        CashChanged("Client request " + draft.Reference + " saved.", true);
        // After a draft is saved, the shareable preview opens right away.
        await ShareClientQuestionAsync(draft);
    }

    /// <summary>
    /// Lists every client question. The chosen action either opens the share, attach or review
    /// flow, or shows the question with its replies.
    /// </summary>
    async Task ReviewClientQuestionsAsync()
    {
        var questions = engagement.ClientQuestions.ToArray();
        if (questions.Length == 0) throw new InvalidDataException("There are no client questions in this engagement.");
        var pick = Picker(questions.Select(row => $"{row.Reference} · {row.Status} · {row.Finding}"));
        var action = Picker(new[] {
            "Show the question, replies, and source",
            "Preview or save the shareable request",
            "Paste a reply for this request",
            "Review the latest reply"
        });
        // next stays -1 unless Continue is pressed. Action 0 is not matched below, so it reaches
        // the details report.
        int next = -1;
        await ShowEditorAsync("Client requests and replies",
            "Questions and replies stay attached to their original findings.",
            new[] { Labeled("Request", pick), Labeled("Action", action) },
            () => { next = action.SelectedIndex; return null; }, 710, "Continue");
        if (next < 0) return;
        var item = questions[pick.SelectedIndex];
        if (next == 1) { await ShareClientQuestionAsync(item); return; }
        if (next == 2) { await AttachClientReplyAsync(item, null); return; }
        if (next == 3) { await ReviewClientReplyAsync(item); return; }
        // One link to the original finding's source is shared by the question row and every reply
        // row.
        var links = item.DocumentId is Guid document && item.Source is { } span
            ? new[] { new PositionEvidence(document, "Original finding", span, null) } : Array.Empty<PositionEvidence>();
        var rows = new List<ReportItem> {
            new("Question", item.Question, links)
        };
        // Each reply row shows its local time and who recorded it. Reviewed replies get a second
        // line with the reviewer and note.
        rows.AddRange(item.Responses.Select(response => new ReportItem(
            $"{response.Time.ToLocalTime():g} · Recorded by {response.Actor}",
            response.Text + (response.ReviewedBy is null ? "" : "\nReviewed by "
                + response.ReviewedBy + " · " + response.ReviewNote), links)));
        await ShowReportAsync(item.Reference, item.Finding + " · " + item.Status,
            ("Request and replies", rows.ToArray()));
    }

    /// <summary>
    /// Shows ShareText read-only. Only when the user confirms does it write that exact text to a
    /// chosen .txt file named after the reference.
    /// </summary>
    async Task ShareClientQuestionAsync(ClientQuestion question)
    {
        var text = CashText("", 190);
        text.Text = question.ShareText;
        text.IsReadOnly = true;
        var save = false;
        await ShowEditorAsync("Preview shareable request",
            "This is the complete file to upload through the firm's existing client portal.",
            new Control[] { text }, () => { save = true; return null; }, 650, "Save request text");
        if (!save) return;
        var destination = await PickDestinationAsync("Save the client-facing request", TextFile, "txt", question.Reference);
        if (destination is null) return;
        await EngagementStore.WriteLocalAsync(destination, async file =>
        {
            // leaveOpen leaves the stream open for WriteLocalAsync to handle. Disposing the writer
            // at the end of the lambda flushes the text into it.
            using var writer = new StreamWriter(file, leaveOpen: true);
            await writer.WriteAsync(question.ShareText);
        }, CancellationToken.None);
        SetActivity("Saved " + question.Reference + " for the firm's client portal.");
    }

    /// <summary>
    /// ParseReply picks the matching question from the reply's text and returns the reply body.
    /// That body pre-fills the same attach dialog used for pasted replies.
    /// </summary>
    async Task ImportClientReplyAsync()
    {
        var source = await PickLocalAsync("Choose a client reply with its request reference on line one", TextFile);
        if (source is null) return;
        // The file's byte size is checked before the whole file is read into memory.
        if (new FileInfo(source).Length > 150000) throw new InvalidDataException("Choose a plain text reply of at most 32,000 characters.");
        var (question, text) = CashWorkpaper.ParseReply(engagement.ClientQuestions, await File.ReadAllTextAsync(source));
        await AttachClientReplyAsync(question, text);
    }

    /// <summary>
    /// text is null when this comes from the review list, so the reply box starts empty. On import
    /// it holds the parsed reply.
    /// </summary>
    async Task AttachClientReplyAsync(ClientQuestion item, string? text)
    {
        var reply = CashText("Paste the reply from your secure portal", 135);
        reply.Text = text;
        var actor = CashActor();
        var saved = false;
        await ShowEditorAsync("Attach client reply", item.Reference + "\n" + item.Question,
            new[] { Labeled("Client reply", reply), Labeled("Recorded by", actor) },
            () =>
            {
                // Only an InvalidDataException becomes a dialog message that keeps the dialog
                // open. Other exceptions leave the callback.
                try { CashWorkpaper.AttachReply(engagement, item, reply.Text ?? "", actor.Text ?? ""); }
                catch (InvalidDataException error) { return error.Message; }
                saved = true;
                return null;
            }, 680, "Attach reply");
        if (saved) CashChanged("Reply attached to " + item.Reference + ". It is ready for review.", true);
    }

    async Task ReviewClientReplyAsync(ClientQuestion item)
    {
        // Only the latest reply can be reviewed. If it already has a reviewer, or there are no
        // replies, the flow stops with a message.
        var response = item.Responses.LastOrDefault();
        if (response is null || response.ReviewedBy is not null) throw new InvalidDataException("There is no unreviewed reply for this request.");
        var actor = Input(null, "Reviewer name");
        var note = CashText("Summarize what the reply supports and any follow-up", 92);
        var saved = false;
        await ShowEditorAsync("Review the client reply", item.Reference + "\n" + ShortText(response.Text, 360),
            new[] { Labeled("Reviewer", actor), Labeled("Review note", note) },
            () =>
            {
                // saved is set only after ReviewReply succeeds, so a rejected review records
                // nothing and reports nothing.
                try { CashWorkpaper.ReviewReply(engagement, item, actor.Text ?? "", note.Text ?? ""); }
                catch (InvalidDataException error) { return error.Message; }
                saved = true;
                return null;
            }, 680, "Record review");
        if (saved) CashChanged("Review recorded for " + item.Reference + ". The original finding stays linked.", true);
    }

    /// <summary>
    /// A multi-line input of fixed height that accepts Enter and wraps long lines.
    /// </summary>
    static TextBox CashText(string hint, int height)
    {
        var box = Input(null, hint);
        box.Height = height;
        box.AcceptsReturn = true;
        box.TextWrapping = TextWrapping.Wrap;
        return box;
    }

    /// <summary>
    /// For example, a 120-character text with limit 100 becomes its first 100 characters plus an
    /// ellipsis, 101 characters in all. Text at or under the limit is returned unchanged.
    /// </summary>
    static string ShortText(string text, int limit = 100)
        => text.Length > limit ? text.Substring(0, limit) + "…" : text;

    /// <summary>
    /// Marks the engagement unsaved and redraws its status line.
    /// </summary>
    void EngagementChanged()
    {
        engagementDirty = true;
        RefreshEngagementStatus();
    }

    void RefreshEngagementStatus()
    {
        // A signed-off engagement shows the reviewer. An engagement with a Review that is not
        // signed off needs renewal. With no Review at all, it is still in preparation.
        var state = engagement.SignedOff ? "Reviewed by " + engagement.Review!.Reviewer :
            engagement.Review is not null ? "Review needs renewal" : "In preparation";
        EngagementStatus.Text = engagement.Name + " · " + state + (engagementDirty ? " · Unsaved" : "");
        ToolTip.SetTip(EngagementStatus, EngagementStatus.Text);
        // Packet status is redrawn only while the packet workspace is visible.
        if (PacketWorkspace.IsVisible) RefreshPacketStatus();
    }

    (TextBox Editor, TextBox Reason) AuditInputs()
        => (Input(engagement.Preparer, "Editor name"), Input(null, "What did you verify?"));

    /// <summary>
    /// Follows the dialog callback convention: it returns a message when either box is blank, or
    /// null when both have text.
    /// </summary>
    static string? AuditError(TextBox actor, TextBox reason) => string.IsNullOrWhiteSpace(actor.Text)
        || string.IsNullOrWhiteSpace(reason.Text) ? "Enter your name and a reason for this change." : null;

    /// <summary>
    /// Writes no balance value. It sets the opening or closing override source and records a
    /// history entry. Clearing an override (value null) sets bound to null, so the entry's new
    /// value and source fall back to the original balance. A non-null value keeps the existing
    /// override source, or the original source if there is none.
    /// </summary>
    void RecordBalanceEdit(Statement statement, bool opening, decimal? value, string actor, string reason)
    {
        var original = opening ? statement.Opening : statement.Closing;
        var before = opening ? statement.OpeningValue : statement.ClosingValue;
        var source = (opening ? statement.OpeningOverrideSource : statement.ClosingOverrideSource) ?? original?.Source;
        var bound = value is null ? null : source;
        if (opening) statement.OpeningOverrideSource = bound; else statement.ClosingOverrideSource = bound;
        engagement.Record(statement.Id, actor, "Edit", opening ? "Opening balance" : "Closing balance",
            RegionCorrection.Format(before), RegionCorrection.Format(value ?? original?.Value), reason,
            source, bound ?? original?.Source, affectsEngagement: true);
    }

    async void NewEngagementClick(object sender, RoutedEventArgs e)
    {
        // Does nothing while an operation runs or when the user declines to replace the current
        // engagement.
        if (operation is not null || !await ConfirmReplacementAsync()) return;
        var name = Input(null, "Client or engagement name");
        var preparer = Input(null, "Preparer name");
        await ShowEditorAsync("New engagement", "Keep each client's statements and review history together.",
            new[] { Labeled("Engagement name", name), Labeled("Preparer", preparer) }, () =>
        {
            if (string.IsNullOrWhiteSpace(name.Text)) return "Enter an engagement name.";
            // DisplayEngagement runs inside the callback, so the engagement is replaced only after
            // a name is accepted. EngagementChanged must follow it because DisplayEngagement
            // clears the unsaved flag.
            DisplayEngagement(new Engagement { Name = name.Text.Trim(), Preparer = preparer.Text?.Trim() ?? "" }, null);
            EngagementChanged();
            SetActivity("New engagement ready.");
            return null;
        }, 430, "Create engagement");
    }

    async void OpenEngagementClick(object sender, RoutedEventArgs e)
    {
        if (operation is not null) return;
        try
        {
            // Accepts saved .bse packets and .zip handoffs.
            var file = new FilePickerFileType("Review packets and handoffs") { Patterns = new[] { "*.bse", "*.zip" } };
            var path = await PickLocalAsync("Open engagement or handoff", file);
            if (path is null || !await ConfirmReplacementAsync()) return;
            using var cancel = BeginOperation("Opening review packet…");
            try
            {
                var loaded = await Task.Run(() => EngagementStore.OpenAsync(path, cancel.Token), cancel.Token);
                var importedHandoff = Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase);
                // A handoff opens with no path, so the next save asks for a destination and does
                // not write back to the .zip.
                DisplayEngagement(loaded, importedHandoff ? null : path);
                // The packet tab is switched only for a handoff with packet review enabled and
                // some history.
                if (importedHandoff && loaded.PacketReviewEnabled && loaded.History.Count > 0) SetPacketTab(false, true);
                SetActivity($"Opened {loaded.Name} · {loaded.Exceptions().Count} open exception(s)");
            }
            catch (OperationCanceledException) { SetActivity("Open canceled."); }
            finally { EndOperation(); }
        }
        catch (Exception error) { await ShowNoticeAsync("Could not open engagement", error.Message); }
    }

    /// <summary>
    /// Cancels any region edit, preview or packet read before swapping in the new engagement. It
    /// then rebuilds the document list from the statements and resets the workspace to match.
    /// </summary>
    void DisplayEngagement(Engagement loaded, string? path = null)
    {
        CancelRegion();
        previewOperation?.Cancel();
        packetRead?.Cancel();
        packetActor = "";
        engagement = loaded;
        engagementDirty = false;
        engagementPath = path;
        PacketWorkspace.IsVisible = false;
        ExportButtonLabel.Text = "Export Excel";
        SetPacketTab(false, false);
        documents.Clear();
        foreach (var item in loaded.Statements) documents.Add(new DocumentItem(item));
        DocumentCount.Text = documents.Count.ToString();
        // Packet-review engagements open the packet overview. Otherwise the first document is
        // selected, or, when there are none, every preview and evidence control is cleared.
        if (loaded.PacketReviewEnabled) ShowPacketOverview();
        else if (documents.Count > 0) Documents.SelectedIndex = 0;
        else
        {
            statement = null; selectedRow = null; activeSource = null; evidenceTarget = null;
            ReviewWorkspace.IsVisible = false; EmptyWorkspace.IsVisible = true;
            PageImage.Source = EvidenceImage.Source = null;
            bitmap?.Dispose(); bitmap = null; PageCanvas.IsVisible = EvidenceCrop.IsVisible = RereadButton.IsVisible = OpenOriginalButton.IsVisible = false;
            PageTools.IsEnabled = false; PageLabel.Text = "Page —"; SourceMethod.Text = "No statement selected";
            EvidenceTitle.Text = "Source evidence"; EvidenceText.Text = "Select a field to see its source.";
            PreviewMessage.IsVisible = true; PreviewMessage.Text = "Import a statement to see its source pages.";
        }
        UpdateActions();
        RefreshEngagementStatus();
    }

    async void SaveEngagementClick(object sender, RoutedEventArgs e) => await SaveEngagementAsync(false);
    async void SavePacketClick(object sender, RoutedEventArgs e) => await SaveEngagementAsync(true);

    /// <summary>
    /// Saves to the current path unless a new copy is wanted or there is no path yet. Returns true
    /// only after a completed save.
    /// </summary>
    async Task<bool> SaveEngagementAsync(bool newCopy)
    {
        if (operation is not null) return false;
        try
        {
            var destination = engagementPath;
            if (newCopy || destination is null)
                destination = await PickDestinationAsync("Save review packet", EngagementFiles, "bse", SuggestedName(engagement.Name));
            // Stops with false if no destination is chosen or export access is not granted.
            if (destination is null || !await RequireExportAccessAsync()) return false;
            var suggestedName = Path.GetFileNameWithoutExtension(destination);
            var originalName = engagement.Name;
            using var cancel = BeginOperation("Saving local review packet…");
            try
            {
                // An engagement still named "Untitled engagement" takes the file name. Both catch
                // blocks restore the old name, so a failed or canceled save leaves it unchanged.
                if (engagement.Name == "Untitled engagement") engagement.Name = suggestedName;
                await Task.Run(() => EngagementStore.SaveAsync(destination, engagement, cancel.Token), cancel.Token);
                // The path and the saved state change only after SaveAsync completes.
                engagementPath = destination;
                engagementDirty = false;
                RefreshEngagementStatus();
                SetActivity("Saved " + Path.GetFileName(destination));
                return true;
            }
            catch (OperationCanceledException)
            {
                engagement.Name = originalName;
                SetActivity("Save canceled.");
                return false;
            }
            catch
            {
                engagement.Name = originalName;
                throw;
            }
            finally { EndOperation(); }
        }
        catch (Exception error)
        {
            // Errors from choosing the file, checking access or saving all end here as a notice,
            // and the method returns false.
            await ShowNoticeAsync("Could not save engagement", error.Message);
            return false;
        }
    }
}
