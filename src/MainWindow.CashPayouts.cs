/*
 * Runs the cash workpaper window of the main window: a menu of cash tasks, small modal dialogs, a
 * single busy-operation guard and the Stripe payout flow. BeginOperation stores a
 * CancellationTokenSource in the shared operation field and disables actions, and EndOperation
 * clears it again. Both CashWorkpaperClick and CashActionAsync refuse to start while that field is
 * set. The menu dialog only records a choice; the chosen action runs after it closes, through
 * CashActionAsync, which turns cancellation into a status line and other exceptions into a notice.
 * Payouts move from import to review, then deposit verification, then a journal draft, and each
 * step that saves data ends in CashChanged to refresh the views.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace BankStatementsExtractor;

public sealed partial class MainWindow
{
    /// <summary>
    /// Shows modal text whose scroll area is capped at 300 pixels. The single button is both
    /// default and cancel, so Enter and Escape both close it, and the task completes only once the
    /// dialog is closed.
    /// </summary>
    async Task ShowNoticeAsync(string title, string content)
    {
        var dialog = Dialog(title, 520);
        var close = new Button { Content = "Close", IsDefault = true, IsCancel = true };
        close.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel { Margin = new(22), Spacing = 15, Children =
        {
            new ScrollViewer { MaxHeight = 300, Content = new TextBlock { Text = content, TextWrapping = TextWrapping.Wrap } },
            close
        }};
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Shared dialog shell: callers choose the width, while the height follows the content (at
    /// least 130) and the window cannot be resized.
    /// </summary>
    static Window Dialog(string title, int width) => new()
    {
        Title = title,
        Width = width,
        SizeToContent = SizeToContent.Height,
        MinHeight = 130,
        CanResize = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Background = Brush.Parse("#FCFAFE")
    };

    /// <summary>
    /// Replaces the shared source without checking for a running one, so callers test operation
    /// first. The caller disposes the returned source with using and must pair this with
    /// EndOperation in a finally block, or the buttons stay disabled.
    /// </summary>
    CancellationTokenSource BeginOperation(string text)
    {
        operation = new();
        SetActivity(text);
        UpdateActions();
        return operation;
    }

    /// <summary>
    /// Only clears the field; disposing the source is left to the caller's using.
    /// </summary>
    void EndOperation()
    {
        operation = null;
        UpdateActions();
    }

    /// <summary>
    /// Every listed button needs the idle state. Export also depends on the visible workspace: the
    /// packet view needs at least one engagement statement, otherwise a loaded statement is
    /// required. Cancel is shown only while busy.
    /// </summary>
    void UpdateActions()
    {
        bool idle = operation == null;
        EngagementButton.IsEnabled = LayoutsButton.IsEnabled = idle;
        IntakeButton.IsEnabled = PacketSampleButton.IsEnabled = idle;
        RereadButton.IsEnabled = idle;
        ImportButton.IsEnabled = DropButton.IsEnabled = SampleButton.IsEnabled = BrokerageSampleButton.IsEnabled = idle;
        ExportButton.IsEnabled = (PacketWorkspace.IsVisible ? engagement.Statements.Count > 0 : statement != null) && idle;
        EditRowButton.IsEnabled = selectedRow != null && idle;
        EditExceptionButton.IsEnabled = (ExceptionList.SelectedItem as ReviewIssue)?.Transaction != null && idle;
        CancelButton.IsVisible = !idle;
        UpdatePacketActions();
    }

    /// <summary>
    /// Only signals the token; the work must observe it and throw OperationCanceledException, which
    /// CashActionAsync reports as a canceled status.
    /// </summary>
    void CancelClick(object? sender, RoutedEventArgs e) => operation?.Cancel();

    void SetActivity(string text)
    {
        Activity.Text = text;
        ToolTip.SetTip(Activity, text);
    }

    async void CashWorkpaperClick(object? sender, RoutedEventArgs e)
    {
        // Being an async void handler, it returns quietly while busy instead of queuing the menu.
        if (operation != null) return;
        var dialog = Dialog("Cash workpaper", 760);
        var inspection = PacketIntake.Inspect(engagement);
        var payouts = CashWorkpaper.Payouts(engagement, inspection.Statements);
        var journals = CashWorkpaper.CurrentJournals(engagement, inspection.Statements);
        // A question with no responses counts as open, because LastOrDefault gives null and the
        // null-conditional then compares null with null.
        int open = engagement.ClientQuestions.Count(row => row.Responses.LastOrDefault()?.ReviewedBy == null);
        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(new TextBlock { Text = engagement.Name, FontSize = 25, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = "Cash workpaper", Foreground = Brush.Parse("#655F74") });
        var main = new StackPanel { Margin = new(24), Spacing = 16, Children = { content } };
        var menu = new CashMenuDialog { dialog = dialog, content = main };
        // Each tuple is a button caption paired with the action to run; the section headings use
        // counts taken once, when the dialog opens.
        void Add(string text, params (string Text, Func<Task> Run)[] actions) => menu.AddChoiceSection(text, actions);
        Add($"Payouts · {payouts.Count(row => row.Confirmed != null)} verified of {payouts.Length}",
            ("Import Stripe CSV…", ImportProcessorAsync), ("Review payout evidence…", ReviewPayoutsAsync));
        Add($"Journals · {journals.Count(row => row.Reviewer != null)} approved, {journals.Count(row => row.Reviewer == null)} drafts",
            ("Draft from ledger finding…", DraftLedgerAsync), ("Review journals…", ReviewJournalsAsync), ("Export approved CSV…", ExportJournalsAsync));
        Add(engagement.PriorCashSetup == null ? "Prior workpaper" : "Prior workpaper · " + engagement.PriorCashSetup.Label,
            ("Bring forward prior setup…", BringForwardAsync), ("Map an Excel template…", MapTemplateAsync),
            ("Set a recurring rule…", SetCashRuleAsync), ("View rule matches…", ViewRuleMatchesAsync));
        Add(engagement.CashWorkpaperSnapshot == null ? "Workbook review" : "Workbook review · " + engagement.CashWorkpaperSnapshot.FileName,
            ("Fill mapped Excel workbook…", FillFirmWorkbookAsync), ("Preview and refresh…", RefreshFirmWorkbookAsync), ("Review worksheet outputs…", ReviewFirmWorksheetsAsync));
        Add($"Client questions · {open} waiting or unreviewed",
            ("Draft a client question…", DraftClientQuestionAsync), ("Review requests and replies…", ReviewClientQuestionsAsync), ("Import a text reply…", ImportClientReplyAsync));
        var close = new Button { Content = "Close", IsCancel = true };
        close.Click += menu.OnCloseClicked;
        main.Children.Add(close);
        // Window height minus 80, kept between 400 and 720: a 600-pixel window gives 520, a
        // 1000-pixel window gives 720 and a 300-pixel window gives 400.
        dialog.Content = new ScrollViewer { MaxHeight = Math.Max(400, Math.Min(720, Bounds.Height - 80)), Content = main };
        await dialog.ShowDialog(this);
        // Runs only when the menu recorded a choice, and only after the dialog has closed.
        if (menu.chosen != null) await CashActionAsync(menu.chosen);
    }

    async Task CashActionAsync(Func<Task> action)
    {
        if (operation != null) return;
        try { await action(); }
        catch (OperationCanceledException) { SetActivity("Cash workpaper operation canceled."); }
        catch (Exception error) { await ShowNoticeAsync("Cash workpaper", error.Message); }
    }

    /// <summary>
    /// With showQueue false only the engagement refresh and the status line run. The status is set
    /// last, after the refresh calls.
    /// </summary>
    void CashChanged(string status, bool showQueue = true)
    {
        if (showQueue) EnablePacketReview();
        EngagementChanged();
        if (showQueue) ShowPacketOverview();
        SetActivity(status);
    }

    async Task ImportProcessorAsync()
    {
        // Eligible accounts are non-omitted, non-brokerage statements with an account key and an
        // explicit period. Grouping keeps the first statement per key, so the picker index maps
        // straight into this array.
        var accounts = PacketIntake.Inspect(engagement).Statements.Where(row => !row.Omitted && row.Document.Brokerage == null
            && row.Metadata.AccountKey != null && row.Metadata.Period?.Explicit == true)
            .GroupBy(row => row.Metadata.AccountKey!).Select(group => group.First()).ToArray();
        if (accounts.Length == 0) throw new InvalidDataException("Import a bank statement with a verified account and period first.");
        string? file = await PickLocalAsync("Choose the Stripe itemized payout reconciliation CSV", LedgerCsv);
        // A null path means the picker was dismissed, so nothing changes.
        if (file == null) return;
        var account = Picker(accounts.Select(row => row.Account));
        var actor = CashActor();
        var replace = new CheckBox { Content = "Replace the previous Stripe report for this account" };
        // Stays -1 unless the validator accepted; closing the editor any other way returns at the
        // check below.
        int selected = -1;
        await ShowEditorAsync("Import Stripe payouts", "Each payout is compared with deposits in this bank account. Use a combined report when replacing an earlier period.",
            new Control[] { Labeled("Bank account", account), Labeled("Your name", actor), replace }, () =>
            {
                if (account.SelectedIndex < 0 || string.IsNullOrWhiteSpace(actor.Text)) return "Choose a bank account and enter your name.";
                // An account that already has a report needs the replace box ticked before the
                // editor accepts it.
                if (engagement.ProcessorReports.Any(item => item.AccountKey == accounts[account.SelectedIndex].Metadata.AccountKey)
                    && replace.IsChecked != true) return "Confirm replacement or choose another account.";
                selected = account.SelectedIndex;
                return null;
            }, width: 620, commit: "Read report");
        if (selected < 0) return;
        var scope = accounts[selected];
        // EndOperation in finally re-enables actions on failure or cancellation, but CashChanged
        // and the review run only after success.
        using var cancel = BeginOperation("Reading Stripe payout records…");
        try
        {
            var report = await Task.Run(() =>
            {
                using var stream = File.OpenRead(file);
                // The file is parsed on a worker thread, and the same token can cancel both the
                // task start and the parse.
                return ProcessorReport.Read(stream, Path.GetFileName(file), scope.Account, scope.Metadata.AccountKey!, cancel.Token);
            }, cancel.Token);
            // Transactions from reports of other accounts; any overlap rejects the whole import
            // before the engagement is touched.
            var external = engagement.ProcessorReports.Where(item => item.AccountKey != report.AccountKey).SelectMany(item => item.Records).Select(row => row.Transaction).ToHashSet();
            if (report.Records.Any(row => external.Contains(row.Transaction)))
                throw new InvalidDataException("This report includes a processor transaction already assigned to a different bank account.");
            // At most one report per account key is kept, because the old one is removed before
            // the new one is added.
            var previous = engagement.ProcessorReports.SingleOrDefault(item => item.AccountKey == report.AccountKey);
            engagement.ProcessorReports.RemoveAll(item => item.AccountKey == report.AccountKey);
            engagement.ProcessorReports.Add(report);
            if (previous != null)
            {
                // A previous payout loses its confirmation when the file name changed (then every
                // previous payout does), when the payout is missing from the new report, or when
                // its rows differ in content or order. For example, with the same file name,
                // payout P1 with unchanged rows stays confirmed while a dropped payout P2 loses
                // its key "account:P2".
                var newRecords = report.Records.GroupBy(row => row.Payout).ToDictionary(group => group.Key, group => group.ToArray());
                var changed = previous.Records.GroupBy(row => row.Payout)
                    .Where(group => report.FileName != previous.FileName || !newRecords.TryGetValue(group.Key, out var rows) || !group.SequenceEqual(rows))
                    .Select(group => report.AccountKey + ":" + group.Key).ToHashSet();
                engagement.PayoutConfirmations.RemoveAll(item => changed.Contains(item.Key));
            }
            // The audit entry keeps both the replaced and the new file name; the old name is null
            // on a first import.
            engagement.Record(Guid.Empty, actor.Text!, "Import Stripe payouts", scope.Account, previous?.FileName, report.FileName,
                $"{report.Records.Length} itemized USD records.");
        }
        finally { EndOperation(); }
        CashChanged("Stripe report imported. Review the suggested bank deposits.");
        // Goes straight into review so the suggested deposits can be checked.
        await ReviewPayoutsAsync();
    }

    async Task ReviewPayoutsAsync()
    {
        // Recomputed from the current engagement, so earlier imports and confirmations are
        // reflected.
        var payouts = CashWorkpaper.Payouts(engagement, PacketIntake.Inspect(engagement).Statements);
        if (payouts.Length == 0) throw new InvalidDataException("Import a Stripe report first.");
        var pick = Picker(payouts.Select(row => $"{row.Date:MMM d} · {Display.Money(row.Net)} · {row.Id} · {row.Status}"));
        var actions = Picker(new[] { "Inspect processor records and bank evidence", "Verify a bank deposit", "Draft a journal from a verified payout" });
        int action = -1;
        await ShowEditorAsync("Review payouts", "Choose a payout and open its processor records, verify a bank deposit, or draft its entry.", [
            Labeled("Payout", pick), Labeled("Action", actions)
        ], () => { action = actions.SelectedIndex; return null; }, width: 750, commit: "Continue");
        if (action < 0) return;
        var payout = payouts[pick.SelectedIndex];
        // Action index 0 falls through to the inspection report below; 1 verifies a deposit and 2
        // drafts a journal.
        if (action == 1) { await VerifyPayoutAsync(payout); return; }
        if (action == 2) { await DraftPayoutAsync(payout); return; }
        // A verified payout shows only its confirmed deposit, otherwise all candidates; a nearby
        // deposit is appended in both cases.
        IEnumerable<BankMovement> matches = payout.Confirmed != null ? [payout.Confirmed] : payout.Candidates;
        if (payout.Nearby != null) matches = matches.Append(payout.Nearby);
        var bank = matches.Select(row => new ReportItem(row.Label, row.Entry.Description + " · printed " + row.Source.Text,
            [row.Evidence("Open exact bank amount")])).ToArray();
        var trace = payout.Rows.Select(row => new ReportItem($"{payout.Report.FileName} · CSV line {row.Line} · {row.Transaction}",
            $"{row.Category} · Gross {Display.Money(row.Gross)} · Fee {Display.Money(row.Fee)} · Net {Display.Money(row.Net)}", [])).ToArray();
        string detail = $"Charges {Display.Money(payout.Sales)} · Refunds {Display.Money(payout.Refunds)} · Fees {Display.Money(payout.Fees)}";
        // The difference is the nearby amount minus the payout net: a 1,000.00 deposit against a
        // 990.00 net shows 10.00.
        await ShowReportAsync(payout.Id, $"{payout.Status} · Net {Display.Money(payout.Net)}\n{detail}" +
            (payout.Nearby == null ? "" : "\nPossible difference " + Display.Money(payout.Nearby.Amount - payout.Net) + "."), ("Bank evidence", bank), ("Stripe records", trace));
    }

    async Task VerifyPayoutAsync(PayoutResult payout)
    {
        // The status text becomes the message, which CashActionAsync shows as a notice.
        if (!payout.CanChoose) throw new InvalidDataException(payout.Status);
        var pick = Picker(payout.Candidates.Select(row => $"{row.Label} · {row.Entry.Description} · p. {row.Source.Page}"));
        var actor = CashActor();
        bool chosen = false;
        await ShowEditorAsync("Verify bank deposit", $"{payout.Id} · expected {Display.Money(payout.Net)} from {payout.Rows.Length} processor records. Compare the source before choosing.", [
            Labeled("Deposit", pick), Labeled("Your name", actor)
        ], () =>
        {
            if (string.IsNullOrWhiteSpace(actor.Text)) return "Enter your name.";
            chosen = true;
            return null;
        }, width: 680, commit: "Verify deposit");
        if (!chosen) return;
        // The picker was built from Candidates in the same order, so its index selects the chosen
        // deposit.
        CashWorkpaper.ConfirmPayout(engagement, payout, payout.Candidates[pick.SelectedIndex], actor.Text!);
        CashChanged("Deposit verified and linked to the original bank amount.");
    }

    async Task DraftPayoutAsync(PayoutResult payout)
    {
        // Drafting needs a confirmed deposit, so the bank side of the entry comes from verified
        // evidence.
        if (payout.Confirmed == null) throw new InvalidDataException("Verify the bank deposit first.");
        var actor = CashActor();
        var bank = Input(null, "Bank GL account");
        var gross = Input(null, "Firm-approved gross offset account");
        var fees = Input(null, "Processing fees account");
        var refunds = Input(null, "Refunds account");
        var reason = Input(null, "What did you check in the existing books?");
        JournalDraft? draft = null;
        await ShowEditorAsync("Draft payout journal", $"Debit bank {Display.Money(payout.Net)}, refunds {Display.Money(payout.Refunds)}, fees {Display.Money(payout.Fees)}. " +
            $"Credit gross charges {Display.Money(payout.Sales)}. Check what was already booked and choose the firm's accounts.", [
            Labeled("Bank", bank), Labeled("Gross charges offset", gross), Labeled("Refunds", refunds), Labeled("Fees", fees),
            Labeled("Prepared by", actor), Labeled("Existing books checked", reason)
        ], () =>
        {
            if (string.IsNullOrWhiteSpace(reason.Text)) return "Document what you checked in the existing books.";
            // Empty fields are passed as empty strings and account checks are left to
            // BuildPayoutDraft. Its InvalidDataException message is returned so the editor stays
            // open with that error.
            try { draft = CashWorkpaper.BuildPayoutDraft(payout, actor.Text ?? "", bank.Text ?? "", gross.Text ?? "", refunds.Text ?? "", fees.Text ?? ""); }
            catch (InvalidDataException error) { return error.Message; }
            return null;
        }, width: 630, commit: "Save balanced draft");
        // Null unless a draft was built and the editor committed.
        if (draft == null) return;
        // The text about the existing books is saved with the draft, which waits for a separate
        // reviewer.
        CashWorkpaper.SaveDraft(engagement, draft, reason.Text!);
        CashChanged("Balanced draft saved for a separate reviewer.");
    }
}
