/*
 * Window handlers for the cash workpaper: drafting balanced journal adjustments from open ledger
 * findings, reviewing, approving and exporting them, loading a sample engagement, bringing forward
 * a prior packet's setup, keeping recurring rules, and mapping a firm Excel workbook. Most
 * handlers build input controls, show a modal editor through ShowEditorAsync, and pass it a
 * callback that returns an error message or null. Results are captured in locals inside that
 * callback, and the engagement is changed only after the editor returns. Edits then end with
 * CashChanged. Bank data is re-read through PacketIntake.Inspect each time, so each view reflects
 * the current statements.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Platform.Storage;
using System.Threading.Tasks;

namespace BankStatementsExtractor;

public partial class MainWindow
{
    /// <summary>
    /// Drafts one adjustment against a ledger finding and saves it only when the editor's callback
    /// has built a draft without error.
    /// </summary>
    private async Task DraftLedgerAsync()
    {
        var packet = PacketIntake.Inspect(engagement);
        var movements = EngagementMovements.Read(packet.Statements);
        // Collects (ledger, finding) pairs across every ledger, keeping open findings tied to
        // exactly one bank transaction, so the picker's index maps straight back into this array.
        var open = engagement.Ledgers.SelectMany(ledger => LedgerTieOut.Compare(ledger, movements, packet.Statements).Where(finding => finding.Open && finding.Bank.Length == 1).Select(finding => (ledger, finding))).ToArray();
        if (open.Length == 0) throw new InvalidDataException("Import a ledger with an open finding linked to a bank transaction.");
        // Labels are built from the same array in the same order, which lets
        // open[pick.SelectedIndex] recover the pair.
        var pick = Picker(open.Select(pair => pair.finding.Status + " · " + pair.finding.Bank[0].Label));
        var amount = Input(null, "Verified adjustment");
        var debit = Input(null, "Debit GL account");
        var credit = Input(null, "Credit GL account");
        var memo = Input(null, "What did you verify and why?");
        var actor = CashActor();
        JournalDraft? draft = null;
        await ShowEditorAsync("Draft from a ledger finding", "After verifying the discrepancy, enter the adjustment and both accounts. The draft keeps the bank amount and candidate CSV records as supporting evidence.",
            [Labeled("Finding", pick), Labeled("Adjustment", amount), Labeled("Debit", debit), Labeled("Credit", credit), Labeled("Memo", memo), Labeled("Prepared by", actor)], () =>
            {
                // Rejects text that does not parse, a null result, zero and negatives; for example
                // "0" or "-50" returns the message and leaves draft null.
                if (!Display.TryReviewAmount(amount.Text ?? "", out var value) || value is null or <= 0m) return "Enter a positive adjustment.";
                var selected = open[pick.SelectedIndex];
                // Only InvalidDataException from the builder becomes a shown message; other
                // exceptions propagate out of the callback.
                try { draft = CashWorkpaper.BuildLedgerDraft(selected.ledger, selected.finding, actor.Text ?? "", value.Value, debit.Text ?? "", credit.Text ?? "", memo.Text ?? ""); } catch (InvalidDataException error) { return error.Message; }
                return null;
            }, 700, "Save balanced draft");
        // A null draft means the callback never succeeded, so nothing is saved.
        if (draft is null) return;
        CashWorkpaper.SaveDraft(engagement, draft, memo.Text);
        CashChanged("Balanced ledger adjustment saved for review.", true);
    }
    private async Task ReviewJournalsAsync()
    {
        // Needs at least one draft; otherwise the picker would be empty and SelectedIndex -1 would
        // fail the array lookup below.
        if (engagement.JournalDrafts.Count == 0) throw new InvalidDataException("There are no journal drafts.");
        // Ids of drafts that still match the freshly inspected statements; a draft missing from
        // this set has had its source change.
        var current = CashWorkpaper.CurrentJournals(engagement, PacketIntake.Inspect(engagement).Statements).Select(row => row.Id).ToHashSet();
        var drafts = engagement.JournalDrafts.ToArray();
        // "Source changed" takes precedence over the approval state, so an approved draft whose
        // source moved is labelled as changed.
        var pick = Picker(drafts.Select(row => row.Description + " · " + (!current.Contains(row.Id) ? "Source changed" : row.Reviewer is null ? "Draft" : "Approved")));
        var actions = Picker(["Inspect lines and source", "Approve the selected draft"]);
        // Stays -1 unless the Continue callback ran; that keeps an unconfirmed editor from
        // triggering either action.
        var action = -1;
        await ShowEditorAsync("Review journals", "Only current, approved drafts are eligible for export.", [Labeled("Journal", pick), Labeled("Action", actions)], () => { action = actions.SelectedIndex; return null; }, 680, "Continue");
        if (action < 0) return;
        var draft = drafts[pick.SelectedIndex];
        var summary = string.Join("\n", draft.Lines.Select(line => $"{line.Account} · Debit {Display.Money(line.Debit)} · Credit {Display.Money(line.Credit)}"));
        // Index 1 is "Approve the selected draft"; any other confirmed choice falls through to
        // inspection.
        if (action == 1)
        {
            var reviewer = Input(null, "Reviewer name");
            var note = Input(null, "What did you verify?");
            bool approved = false;
            // approved is set only after ApproveDraft returns without throwing, so a rejected
            // approval shows its message and reports no change.
            await ShowEditorAsync("Approve journal", summary, [Labeled("Reviewer", reviewer), Labeled("Review note", note)], () => { try { CashWorkpaper.ApproveDraft(engagement, draft, reviewer.Text ?? "", note.Text ?? ""); } catch (InvalidDataException error) { return error.Message; } approved = true; return null; }, 620, "Approve entry");
            if (approved) CashChanged("Journal approved for CSV export.", true);
            return;
        }
        // Each journal line becomes a report item; processor CSV line numbers are appended only
        // when the line has any, and every item cites the draft's bank amount as evidence.
        var lines = draft.Lines.Select(line => new ReportItem(line.Account, $"Debit {Display.Money(line.Debit)} · Credit {Display.Money(line.Credit)} · {line.Memo}" + (line.ProcessorLines.Length == 0 ? "" : "\n" + draft.ProcessorFile + " · CSV lines " + string.Join(", ", line.ProcessorLines)), [new(draft.Bank.Document, "Bank amount", draft.Bank.Source)])).ToArray();
        await ShowReportAsync(draft.Description, "Prepared by " + draft.Editor + " · Reviewer " + (draft.Reviewer ?? "pending"), ("Journal lines", lines));
    }
    private async Task ExportJournalsAsync()
    {
        // A cancelled destination picker returns before anything is written.
        var path = await PickDestinationAsync("Save approved journal entries as CSV", LedgerCsv, "csv", SuggestedName(engagement.Name) + " - Approved journals"); if (path is null) return;
        await CashWorkpaper.ExportJournalsAsync(path, engagement); SetActivity("Saved " + Path.GetFileName(path) + ". Map the columns to the firm's accounting import.");
    }

    /// <summary>
    /// Prefills the name with packetActor when it is non-empty, otherwise with the engagement's
    /// preparer.
    /// </summary>
    TextBox CashActor() => Input(packetActor.Length == 0 ? engagement.Preparer : packetActor, "Your name");
    /// <summary>
    /// async void event handler; the work runs inside CashActionAsync.
    /// </summary>
    private async void CashSampleClick(object? sender, RoutedEventArgs e) => await CashActionAsync(async () =>
    {
        // The sample only loads into an engagement with no statements, client questions or
        // processor reports.
        if (engagement.Statements.Count > 0 || engagement.ClientQuestions.Count > 0 || engagement.ProcessorReports.Count > 0) throw new InvalidDataException("Start a new engagement before opening the fictional payout sample.");
        using var cancel = BeginOperation("Opening the Stripe payout sample…");
        try
        {
            // Asset reading and parsing run on a worker thread with the operation's cancellation
            // token; the engagement is assembled there and shown afterwards on the caller's
            // context.
            var demo = await Task.Run(async () =>
            {
                using var source = OpenCashAsset("January Stripe checking.pdf");
                using var buffer = new MemoryStream(); await source.CopyToAsync(buffer, cancel.Token);
                var statement = await DocumentReader.ReadAsync("January Stripe checking.pdf", buffer.ToArray(), cancellation: cancel.Token);
                var meta = PacketIntake.Metadata(statement);
                var result = new Engagement { Name = "Northline Stripe · sample", PacketReviewEnabled = true, Preparer = "Alex" };
                result.Statements.Add(statement);
                using var reportSource = OpenCashAsset("Stripe itemized sample.csv");
                // The processor report needs the statement's account key; when the metadata has
                // none, loading stops with an error.
                result.ProcessorReports.Add(ProcessorReport.Read(reportSource, "Stripe itemized sample.csv", meta.AccountLabel, meta.AccountKey ?? throw new InvalidDataException("The sample account number could not be read."), cancel.Token));
                return result;
            }, cancel.Token);
            DisplayEngagement(demo);
            CashChanged("Sample ready. Open Engagement → Cash workpaper to verify the $12,000 deposit.", true);
        }
        finally { EndOperation(); }
        // Runs after EndOperation in the finally block, so the payout review opens once the busy
        // state has ended.
        await ReviewPayoutsAsync();
    });
    static ComboBox Picker(IEnumerable<string> values)
    {
        // Selects the first item, or -1 for an empty list; callers that index arrays with
        // SelectedIndex rely on the non-empty case.
        var items = values.ToArray(); return new() { ItemsSource = items, SelectedIndex = items.Length == 0 ? -1 : 0, MaxWidth = 655, HorizontalAlignment = HorizontalAlignment.Stretch };
    }

    private async Task BringForwardAsync()
    {
        // A cancelled file picker ends the handler.
        var file = await PickLocalAsync("Open the same client's prior review packet", EngagementFiles); if (file is null) return;
        // EndOperation runs even if opening the prior file throws.
        Engagement prior; using (var cancel = BeginOperation("Reading the prior workpaper setup…")) { try { prior = await EngagementStore.OpenAsync(file, cancel.Token); } finally { EndOperation(); } }
        // Any statement id shared with the current engagement means the same period was opened, so
        // the setup is not copied.
        if (prior.Statements.Any(row => engagement.Statements.Any(current => current.Id == row.Id))) throw new InvalidDataException("Open a separate current-period engagement before bringing forward the setup.");
        var priorSetup = CashWorkpaper.SetupFrom(prior);
        // Stops only when there are neither expected accounts nor recurring rules; either one
        // alone is enough.
        if (priorSetup.Accounts.Length == 0 && prior.CashRules.Count == 0) throw new InvalidDataException("The prior packet has no verified accounts or recurring rules.");
        var actor = CashActor();
        bool ok = false;
        var rules = new CheckBox { Content = "Bring forward approved recurring rules", IsChecked = true };
        await ShowEditorAsync("Bring forward prior setup",
            $"From {prior.Name} · {priorSetup.Accounts.Length} expected account(s) · {prior.CashRules.Count} recurring rule(s). " +
            "Confirm these are for the same client. The current workpaper will flag new and missing accounts.",
            [rules, Labeled("Your name", actor)], () => { if (string.IsNullOrWhiteSpace(actor.Text)) return "Enter your name."; ok = true; return null; }, 620, "Bring forward setup");
        if (!ok) return;
        engagement.PriorCashSetup = priorSetup;
        // Copies prior rules that no current rule matches on account key, payee and deposit
        // direction together; a prior rule differing in any one of them is added.
        if (rules.IsChecked == true) foreach (var rule in prior.CashRules.Where(rule => !engagement.CashRules.Any(current => current.AccountKey == rule.AccountKey && current.Payee == rule.Payee && current.Deposit == rule.Deposit))) engagement.CashRules.Add(rule);
        // Takes the prior name only for an untitled engagement with no statements yet.
        if (engagement.Statements.Count == 0 && engagement.Name == "Untitled engagement") engagement.Name = prior.Name;
        // Recorded with Guid.Empty as the document id.
        engagement.Record(Guid.Empty, actor.Text, "Bring forward cash setup", prior.Name, null, Path.GetFileName(file),
            $"{priorSetup.Accounts.Length} expected accounts. Recurring rules copied: {rules.IsChecked == true}.");
        CashChanged("Prior account setup is ready for the current statements.", true);
    }
    private async Task SetCashRuleAsync()
    {
        // The dialog object holds the editor's controls and state; its handlers and
        // ValidateAndBuildRule fill in rule and chosen.
        var editor = new RecurringRuleDialog();
        editor.Owner = this;
        // Only movements whose normalized description is non-empty can serve as rule examples.
        editor.cash = EngagementMovements.Read(PacketIntake.Inspect(engagement).Statements).Where(row => LedgerImport.Normalize(row.Entry.Description).Length > 0).ToArray();
        if (editor.cash.Length == 0) throw new InvalidDataException("Import a verified bank transaction to base the rule on.");
        editor.filter = Input(null, "Filter by description or amount");
        editor.pick = new ComboBox { MaxWidth = 635, HorizontalAlignment = HorizontalAlignment.Stretch };
        editor.category = Input(null, "Category or GL account");
        editor.expected = Input(null, "Expected absolute amount");
        // Default variation of 0.00 means only the exact expected amount gets a category
        // suggestion.
        editor.tolerance = Input("0.00", "Allowed variation");
        editor.actor = CashActor();
        editor.choices = [];
        editor.rule = null;
        editor.chosen = null;
        editor.filter.TextChanged += editor.OnFilterChanged;
        editor.pick.SelectionChanged += editor.OnPickChanged;
        // Populates the example list once before the editor opens; later filter and selection
        // changes go through the handlers just attached.
        editor.RefreshChoices();
        await ShowEditorAsync("Set a recurring rule", "Use an exact bank description, account, and cash direction. Matching amounts get a category suggestion. Variations outside your tolerance go to review.",
            [Labeled("Find a transaction", editor.filter), Labeled("Example", editor.pick), Labeled("Category", editor.category), Labeled("Expected amount", editor.expected), Labeled("Allowed variation", editor.tolerance), Labeled("Approved by", editor.actor)],
            editor.ValidateAndBuildRule, 700, "Save rule");
        // Both the built rule and the example transaction are needed; either missing means the
        // editor was not confirmed.
        if (editor.rule is null || editor.chosen is null) return;
        // Removes current rules that MatchesRule identifies with the new one before adding it, so
        // saving replaces rather than duplicates.
        engagement.CashRules.RemoveAll(editor.MatchesRule);
        engagement.CashRules.Add(editor.rule);
        engagement.Record(editor.chosen.Statement.Document.Id, editor.rule.ApprovedBy, "Approve recurring rule", editor.chosen.Entry.Description, null, editor.rule.Category, $"Expected {Display.Money(editor.rule.Expected)} within {Display.Money(editor.rule.Tolerance)}.", null, editor.chosen.Source);
        CashChanged("Recurring rule saved. Matching rows keep their source evidence.", true);
    }

    private Task ViewRuleMatchesAsync()
    {
        // Compares the absolute bank amount with the expected amount: a movement of -1,205.00
        // against expected 1,200.00 and tolerance 10.00 differs by 5.00, so it gets "Category
        // suggested"; with tolerance 0.00 it gets "Amount needs review".
        var matches = CashWorkpaper.RuleMatches(engagement, PacketIntake.Inspect(engagement).Statements).Select(item => new ReportItem(item.Movement.Entry.Description, item.Movement.Label + " · " + item.Rule.Category + " · " + (Math.Abs(Math.Abs(item.Movement.Amount) - item.Rule.Expected) <= item.Rule.Tolerance ? "Category suggested" : "Amount needs review"), [item.Movement.Evidence("Bank amount")])).ToArray();
        return ShowReportAsync("Recurring rules", $"{engagement.CashRules.Count} approved rule(s) · {matches.Length} current matches.", ("Matches", matches));
    }
    private async Task MapTemplateAsync()
    {
        var mapping = new MappingDialog();
        // The mapping dialog object carries the source path, preview and controls that its
        // handlers read and change.
        mapping.source = await PickLocalAsync("Choose last year's firm workbook or a blank template", FirmXlsx); if (mapping.source is null) return;
        // The workbook preview is read on a worker thread inside the busy state.
        using (var cancel = BeginOperation("Reading the workbook layout…")) { try { mapping.preview = await Task.Run(() => mapping.ReadPreview(), cancel.Token); } finally { EndOperation(); } }
        mapping.dialog = Dialog("Map a firm workbook", 1010);
        mapping.scheduleNames = FirmWorkpaper.ScheduleNames();
        mapping.schedule = Picker(mapping.scheduleNames);
        mapping.sheet = Picker(mapping.preview.Sheets.Select(item => item.Name));
        mapping.address = Input(null, "A5:H1200");
        mapping.fields = Input(null, "Optional, for example Description, Credit, , Suggested category");
        mapping.availableFields = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#655F74"), FontSize = 11 };
        // Keyed by schedule name, so existing ranges can be looked up or replaced per schedule;
        // duplicate schedule names in the preview make ToDictionary throw.
        mapping.mapped = mapping.preview.Ranges.ToDictionary(item => item.Schedule);
        mapping.summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        mapping.error = new TextBlock { Foreground = Brush.Parse("#9A293C"), TextWrapping = TextWrapping.Wrap };
        mapping.grid = new Grid();
        var clear = new CheckBox { Content = "Clear old values from the mapped input columns in the new copy" };
        // corner and apply start cleared; apply becomes true only through the dialog's save
        // handler.
        mapping.corner = null;
        mapping.apply = false;
        var add = new Button { Content = "Use selected range" }; add.Click += mapping.OnAddMappingClick;
        var remove = new Button { Content = "Remove mapping" }; remove.Click += mapping.OnRemoveMappingClick;
        var save = new Button { Content = "Save mapped copy", IsDefault = true }; save.Click += mapping.OnApplyClick;
        var cancelButton = new Button { Content = "Cancel", IsCancel = true }; cancelButton.Click += mapping.OnCancelClick;
        mapping.sheet.SelectionChanged += mapping.OnSourceSelectionChanged;
        mapping.schedule.SelectionChanged += mapping.OnScheduleSelectionChanged;
        mapping.address.TextChanged += mapping.OnAddressTextChanged;
        var form = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,*,*"), ColumnSpacing = 10 };
        var controls = new Control[] { Labeled("App schedule", mapping.schedule), Labeled("Worksheet", mapping.sheet), Labeled("Workbook range", mapping.address) };
        // Places schedule, worksheet and range pickers in columns 0, 1 and 2 of the form grid.
        for (int index = 0; index < controls.Length; index++) { Grid.SetColumn(controls[index], index); form.Children.Add(controls[index]); }
        mapping.dialog.Content = new StackPanel { Margin = new Thickness(23), Spacing = 9, Children = { new TextBlock { Text = "Select the heading row and output area", FontSize = 23, FontWeight = FontWeight.SemiBold }, new TextBlock { Text = "Click opposite corners in the preview, or type a larger range. Assign fields below if the firm uses different headings.", TextWrapping = TextWrapping.Wrap }, form, new ScrollViewer { MaxHeight = 336, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Content = mapping.grid }, Labeled("Fields in column order, with an empty entry for a column to skip", mapping.fields), mapping.availableFields, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { add, remove } }, mapping.summary, clear, mapping.error, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { save, cancelButton } } } };

        // Draws the preview grid, the mapping summary and the current schedule's selection before
        // the dialog is shown.
        mapping.RebuildGrid(); mapping.RefreshSummary(); mapping.LoadScheduleSelection();
        // Closing without the save handler leaves apply false, and nothing is written.
        await mapping.dialog.ShowDialog(this); if (!mapping.apply) return;
        mapping.destination = await PickDestinationAsync("Save the mapped Excel template", FirmXlsx, "xlsx", Path.GetFileNameWithoutExtension(mapping.source) + " - Mapped template"); if (mapping.destination is null) return;
        using (mapping.token = BeginOperation("Saving the mapped workbook copy…"))
        {
            try
            {
                var state = new MappedCopySaveState();
                state.mapping = mapping;
                // When clearing is checked, every mapped schedule name is passed, matched
                // case-insensitively; otherwise an empty set clears nothing.
                state.names = clear.IsChecked == true ? mapping.mapped.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase) : new HashSet<string>();
                // The copy is written on a worker thread; EndOperation runs in the finally block
                // whether or not saving succeeds.
                await Task.Run(() => state.SaveAsync(), mapping.token.Token);
                SetActivity("Mapped template saved as " + Path.GetFileName(mapping.destination) + ".");
            }
            finally { EndOperation(); }
        }
    }
}
