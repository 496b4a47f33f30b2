/*
 * Exercises save, export, workpaper, mapping and engagement features end to end against a
 * generated one-page statement PDF. The Workspace helper builds that PDF once in a shared temp
 * folder and opens a MainWindow with a null license. It then imports the statement through the
 * private AddDocument. Tests call private handlers and fields by reflection and drive dialogs by
 * polling OwnedWindows and raising Click events. Each test clears engagementDirty before closing,
 * so the unsaved-changes prompt does not hold the window open.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ClosedXML.Excel;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace BankStatementsExtractor.Tests;

/// <summary>The trial workspace as "Try free" opens it, holding a statement imported the way ImportAsync reads it.</summary>
static class Workspace
{
    /// <summary>
    /// Shared by every test. Outputs get a GUID prefix through Output, while the statement PDF
    /// keeps one fixed name and is reused.
    /// </summary>
    internal static readonly string Folder = Directory.CreateTempSubdirectory("bse-tests-").FullName;

    /// <summary>
    /// Searches the runtime type with every binding flag, so private handlers are reached. An
    /// unknown name fails at the null-forgiving operator, and exceptions from the target arrive
    /// wrapped in TargetInvocationException.
    /// </summary>
    internal static object? Call(object target, string name, params object?[] arguments) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(target, arguments);

    /// <summary>
    /// Reads a public or private field and casts it. A wrong name or a wrong type fails here rather
    /// than in the assertion.
    /// </summary>
    internal static T Get<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target)!;

    internal static void Set(object target, string name, object? value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.SetValue(target, value);

    internal static async Task<MainWindow> OpenAsync(bool withStatement = true)
    {
        var main = new MainWindow();
        // With a null license the window takes the trial path, which the refusal tests rely on.
        main.AttachLicense(null!);
        main.Show();
        if (withStatement)
        {
            var statement = await DocumentReader.ReadFileAsync(StatementPdf());
            // DocumentItem is a private nested type, so it is built through Activator from the
            // read statement and a false flag, then added with a true flag.
            var item = Activator.CreateInstance(typeof(MainWindow).GetNestedType("DocumentItem", BindingFlags.NonPublic)!, statement, false);
            Call(main, "AddDocument", item, true);
        }
        return main;
    }

    internal static Engagement Engagement(MainWindow main) => Get<Engagement>(main, "engagement");

    internal static string Activity(MainWindow main) => main.FindControl<TextBlock>("Activity")!.Text ?? "";

    /// <summary>Waits for the newest dialog over the owner and hands it back once it can be closed.</summary>
    internal static async Task<Window> DialogAsync(Window owner, Func<Window, bool>? match = null)
    {
        // Polls at most 400 times at 25 ms, about ten seconds. A window counts only once it holds
        // an enabled cancel button, so a dialog that is visible but not yet usable is skipped.
        for (var wait = 0; wait < 400; wait++)
        {
            // LastOrDefault takes the most recently opened matching window. With no match filter,
            // any visible owned window qualifies.
            if (owner.OwnedWindows.LastOrDefault(window => window.IsVisible && (match?.Invoke(window) ?? true)) is { } dialog
                && Buttons(dialog).Any(button => button.IsCancel && button.IsEnabled))
                return dialog;
            await Task.Delay(25);
        }
        throw new TimeoutException("No dialog opened.");
    }

    internal static async Task WaitAsync(Func<bool> done)
    {
        // Same ten-second budget. The final assertion checks done again, so a timeout fails the
        // test instead of passing silently.
        for (var wait = 0; wait < 400 && !done(); wait++) await Task.Delay(25);
        Assert.True(done());
    }

    internal static IEnumerable<T> Find<T>(Window dialog) where T : Control =>
        Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(dialog).OfType<T>();

    static IEnumerable<Button> Buttons(Window dialog) => Find<Button>(dialog);

    /// <summary>
    /// Single throws if zero or several buttons carry that exact text, so labels must be unique
    /// within a dialog.
    /// </summary>
    internal static void Click(Window dialog, string content) =>
        Buttons(dialog).Single(button => (string?)button.Content == content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Starts a gated action in the trial workspace, closes the licence dialog it opens as a trial user would, and returns the activity line.</summary>
    internal static async Task<string> RefusedAsync(MainWindow main, Func<object?> start)
    {
        // start may return a Task or null. The task is awaited only after the licence dialog is
        // closed, since the gated action waits on that dialog.
        var running = start();
        var dialog = await DialogAsync(main, window => window is LicenseWindow);
        Click(dialog, "Done");
        if (running is Task task) await task;
        // Up to 100 polls of 25 ms, about 2.5 seconds. When start returned null there is no task
        // to await, so this loop is what waits for the refusal text.
        for (var wait = 0; wait < 100 && !Activity(main).StartsWith("Review is free"); wait++) await Task.Delay(25);
        return Activity(main);
    }

    static string StatementPdf()
    {
        var path = Path.Combine(Folder, "Northline October.pdf");
        // Built on first use; every later import reads the same file.
        if (File.Exists(path)) return path;
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.Letter);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // PDF coordinates rise from the bottom, so each top offset is subtracted from the Letter
        // height of 792 points; a line at top 50 lands at y 742.
        void Text(string text, double x, double top) => page.AddText(text, 10, new PdfPoint(x, 792 - top), font);
        Text("Northline Bank", 50, 50);
        Text("Checking account number: 44012207", 50, 70);
        Text("Statement period: October 1, 2026 through October 31, 2026", 50, 90);
        // The summary reconciles: 1,000 + 500 − 200 = 1,300, which the workpaper tests read back
        // as 1,300 and a zero in B12.
        Text("Beginning balance $1,000.00", 50, 120);
        Text("Total deposits and other credits $500.00", 50, 140);
        Text("Total withdrawals and other debits $200.00", 50, 160);
        Text("Ending balance $1,300.00", 50, 180);
        // Each amount below sits under its heading: 425 near Deposits at 420, and 345 near
        // Withdrawals at 330.
        Text("Date", 50, 220); Text("Description", 100, 220); Text("Withdrawals", 330, 220); Text("Deposits", 420, 220); Text("Balance", 510, 220);
        // Two lines whose running balances match the summary. The payroll line is expected in
        // Transactions row 2 and the rent line in row 3.
        Text("10/02", 50, 245); Text("Payroll deposit", 100, 245); Text("500.00", 425, 245); Text("1,500.00", 510, 245);
        Text("10/05", 50, 265); Text("Rent payment", 100, 265); Text("200.00", 345, 265); Text("1,300.00", 510, 265);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }
}

public class WorkpaperTests
{
    /// <summary>
    /// Compared verbatim with the activity line after every refused save or export.
    /// </summary>
    const string Refusal = "Review is free. Activate Syvalix to save or export your work.";
    /// <summary>
    /// One shared argument object is passed to every handler invoked by reflection.
    /// </summary>
    static readonly RoutedEventArgs Click = new();

    /// <summary>
    /// A fresh GUID per call keeps outputs in the shared folder from overwriting each other.
    /// </summary>
    static string Output(string name) => Path.Combine(Workspace.Folder, Guid.NewGuid().ToString("N") + " " + name);

    /// <summary>
    /// Each private click handler is invoked with the window as sender. An equal file count shows
    /// nothing was written, and engagementDirty staying true shows the refused save did not mark
    /// the work as saved.
    /// </summary>
    [Theory]
    [InlineData("ExportClick")]
    [InlineData("ExportPacketClick")]
    [InlineData("StarterFirmWorkpaperClick")]
    [InlineData("SaveEngagementClick")]
    [InlineData("SavePacketClick")]
    public Task TrialSaveOrExportAsksForActivationAndWritesNothing(string handler) => Headless.Run(async () =>
    {
        var main = await Workspace.OpenAsync();
        var files = Directory.GetFiles(Workspace.Folder).Length;
        Assert.Equal(Refusal, await Workspace.RefusedAsync(main, () => Workspace.Call(main, handler, main, Click)));
        Assert.Equal(files, Directory.GetFiles(Workspace.Folder).Length);
        Assert.True(Workspace.Get<bool>(main, "engagementDirty"));
        // Clearing the flag lets Close go through without the unsaved-changes prompt.
        Workspace.Set(main, "engagementDirty", false);
        main.Close();
    });

    [Fact]
    public Task W1SingleStatementWorkpaperHasLiveFormulasAndLinkedEvidence() => Headless.Run(async () =>
    {
        var main = await Workspace.OpenAsync();
        var engagement = Workspace.Engagement(main);
        var path = Output("Workpaper.xlsx");
        await Workpaper.SaveAsync(path, engagement.Statements.Single(), default, engagement);
        using var book = new XLWorkbook(path);
        // Sheet order is checked exactly, not just membership.
        Assert.Equal(["Reconciliation", "Transactions", "Exceptions", "Source evidence", "Review history"], book.Worksheets.Select(sheet => sheet.Name));
        var reconciliation = book.Worksheet("Reconciliation");
        // B10 must hold a formula, not a stored value, and it evaluates to the statement's 1,300.
        // B12 evaluates to 0.
        Assert.True(reconciliation.Cell("B10").HasFormula);
        Assert.Equal(1300d, reconciliation.Cell("B10").GetDouble());
        Assert.Equal(0d, reconciliation.Cell("B12").GetDouble());
        Assert.Equal("Rent payment", book.Worksheet("Transactions").Cell("C3").GetString());
        var evidence = book.Worksheet("Source evidence");
        Assert.NotEmpty(evidence.Pictures);
        // The evidence link points into the source PDF through a #page fragment.
        Assert.Contains("#page=1", evidence.Cell("G2").GetHyperlink().ExternalAddress.ToString());
        // Attaching an empty BrokerageData and saving again over the same path adds two sheets
        // after the five standard ones, hence Skip(5).
        engagement.Statements.Single().Brokerage = new BrokerageData();
        await Workpaper.SaveAsync(path, engagement.Statements.Single(), default, engagement);
        using var brokerage = new XLWorkbook(path);
        Assert.Equal(["Brokerage activity", "Holdings"], brokerage.Worksheets.Select(sheet => sheet.Name).Skip(5));
        Workspace.Set(main, "engagementDirty", false);
        main.Close();
    });

    [Fact]
    public Task W2HandoffZipHoldsWorkbookPacketAndRequestAndReopens() => Headless.Run(async () =>
    {
        var main = await Workspace.OpenAsync();
        var engagement = Workspace.Engagement(main);
        Workspace.Call(main, "EnablePacketReview");
        var path = Output("Handoff.zip");
        await PacketExport.SaveAsync(path, engagement);
        using (var zip = ZipFile.OpenRead(path))
        {
            // Entry order inside the zip is part of what is checked.
            Assert.Equal(["Engagement workpaper.xlsx", "Review packet.bse", "Missing evidence request.txt"], zip.Entries.Select(entry => entry.FullName));
            using var book = new XLWorkbook(new MemoryStream(ReadEntry(zip, "Engagement workpaper.xlsx")));
            Assert.Contains("Statements", book.Worksheets.Select(sheet => sheet.Name));
            Assert.Contains("Source evidence", book.Worksheets.Select(sheet => sheet.Name));
        }
        // EngagementStore opens the handoff zip itself, and the transaction count survives the
        // round trip.
        var reopened = await EngagementStore.OpenAsync(path);
        Assert.Equal(engagement.Statements.Single().Transactions.Count, reopened.Statements.Single().Transactions.Count);
        Workspace.Set(main, "engagementDirty", false);
        main.Close();
    });

    static byte[] ReadEntry(ZipArchive zip, string name)
    {
        using var copy = new MemoryStream();
        // Copies the whole entry into a byte array; a missing entry name fails at the
        // null-forgiving operator.
        zip.GetEntry(name)!.Open().CopyTo(copy);
        return copy.ToArray();
    }

    [Fact]
    public async Task W3StarterWorkbookNamesEveryScheduleRange()
    {
        var path = Output("Starter.xlsx");
        await FirmWorkpaper.StarterAsync(path);
        using var book = new XLWorkbook(path);
        // Assert.Equal compares element by element, so the defined names must follow ScheduleNames
        // order.
        Assert.Equal(FirmWorkpaper.ScheduleNames(), book.DefinedNames.Select(name => name.Name));
        Assert.All(book.DefinedNames, name => Assert.Equal(1001, name.Ranges.Single().RowCount()));
        Assert.Equal(["Statements", "Transactions", "Decisions", "Ledger", "Payouts", "Journals"], book.Worksheets.Select(sheet => sheet.Name));
    }

    [Fact]
    public Task W4MappingDialogSavesAMappedCopyThatReadTemplatePreviews() => Headless.Run(async () =>
    {
        var template = Output("Template.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Bank");
            // Only the header row is written; the mapped range B2:D4 reaches two rows below it.
            sheet.Cell("B2").Value = "Account"; sheet.Cell("C2").Value = "Closing"; sheet.Cell("D2").Value = "Status";
            book.SaveAs(template);
        }
        // The dialog is driven without showing it. Every control and field its handlers read is
        // set below by reflection, so a field the handlers start reading must be added to this
        // list.
        var mapping = Activator.CreateInstance(typeof(MainWindow).GetNestedType("MappingDialog", BindingFlags.NonPublic)!)!;
        Workspace.Set(mapping, "source", template);
        var preview = (TemplatePreview)Workspace.Call(mapping, "ReadPreview")!;
        var names = FirmWorkpaper.ScheduleNames();
        var schedule = new ComboBox { ItemsSource = names, SelectedIndex = 0 };
        var controls = new (string, object)[] { ("preview", preview), ("scheduleNames", names), ("schedule", schedule),
            ("sheet", new ComboBox { ItemsSource = new[] { "Bank" }, SelectedIndex = 0 }), ("address", new TextBox { Text = "B2:D4" }),
            ("fields", new TextBox()), ("error", new TextBlock()), ("summary", new TextBlock()), ("availableFields", new TextBlock()),
            ("grid", new Grid()), ("dialog", new Window()), ("destination", Output("Mapped.xlsx")), ("token", new CancellationTokenSource()) };
        foreach (var (name, value) in controls) Workspace.Set(mapping, name, value);
        // Adds a mapping for the first schedule, then one for the second, then removes one. The
        // final assertion expects only BSE_Statements to remain.
        Workspace.Call(mapping, "OnAddMappingClick", null, Click);
        schedule.SelectedIndex = 1;
        Workspace.Call(mapping, "OnAddMappingClick", null, Click);
        Workspace.Call(mapping, "OnRemoveMappingClick", null, Click);
        Workspace.Call(mapping, "OnApplyClick", null, Click);
        // The save state below reads the mapping from this same instance.
        Assert.True(Workspace.Get<bool>(mapping, "apply"));
        var save = Activator.CreateInstance(typeof(MainWindow).GetNestedType("MappedCopySaveState", BindingFlags.NonPublic)!)!;
        Workspace.Set(save, "mapping", mapping);
        Workspace.Set(save, "names", new HashSet<string>());
        await (Task)Workspace.Call(save, "SaveAsync")!;
        // ReadTemplate reads the mapped copy back and reports the range with an absolute address.
        var range = FirmWorkpaper.ReadTemplate(Workspace.Get<string>(mapping, "destination")).Ranges.Single();
        Assert.Equal(("BSE_Statements", "Bank", "$B$2:$D$4"), (range.Schedule, range.Sheet, range.Address));
    });

    /// <summary>Fills a starter workbook from the window's engagement, as FillFirmWorkbookAsync does, keeping the snapshot.</summary>
    static async Task<(MainWindow Main, Engagement Engagement, string Filled)> FilledAsync()
    {
        // The window is returned so callers can clear its dirty flag and close it.
        var main = await Workspace.OpenAsync();
        var engagement = Workspace.Engagement(main);
        var starter = Output("Starter.xlsx");
        await FirmWorkpaper.StarterAsync(starter);
        var filled = Output("Filled.xlsx");
        // Later preview and refresh calls compare against the snapshot stored here.
        engagement.CashWorkpaperSnapshot = await FirmWorkpaper.FillAsync(starter, filled, engagement);
        return (main, engagement, filled);
    }

    [Fact]
    public Task W5FillWritesSchedulesAndEvidenceAndTheEngagementKeepsTheSnapshot() => Headless.Run(async () =>
    {
        var (main, engagement, filled) = await FilledAsync();
        using (var book = new XLWorkbook(filled))
        {
            // G2 carries 1,300, the statement's ending balance.
            Assert.Equal(1300d, book.Worksheet("Statements").Cell("G2").GetDouble());
            Assert.Equal("Rent payment", book.Worksheet("Transactions").Cell("C3").GetString());
            // Filling adds BSE Review and BSE Evidence sheets beyond the starter's six.
            Assert.True(book.TryGetWorksheet("BSE Review", out _));
            Assert.True(book.Worksheet("BSE Evidence").Pictures.Count > 0);
        }
        var saved = Output("Engagement.bse");
        await EngagementStore.SaveAsync(saved, engagement);
        // After a save and reopen of the .bse file, the snapshot keeps only the file name, not the
        // full path, and the same fingerprint.
        var reopened = (await EngagementStore.OpenAsync(saved)).CashWorkpaperSnapshot!;
        Assert.Equal(Path.GetFileName(filled), reopened.FileName);
        Assert.Equal(engagement.CashWorkpaperSnapshot!.Fingerprint, reopened.Fingerprint);
        Workspace.Set(main, "engagementDirty", false);
        main.Close();
    });

    [Fact]
    public Task W6PreviewShowsTheChangesAndRefreshWritesThem() => Headless.Run(async () =>
    {
        var (main, engagement, filled) = await FilledAsync();
        var previous = engagement.CashWorkpaperSnapshot!;
        // Previewing against the snapshot just taken, with nothing changed, yields no changes.
        Assert.Empty(FirmWorkpaper.PreviewRefresh(filled, engagement, previous).Changes);
        // Excluding the second transaction, the rent line in row 3, makes the preview non-empty,
        // and the refresh then leaves Transactions!C3 empty.
        engagement.Statements.Single().Transactions[1].Excluded = true;
        var preview = FirmWorkpaper.PreviewRefresh(filled, engagement, previous);
        Assert.NotEmpty(preview.Changes);
        var refreshed = Output("Refreshed.xlsx");
        engagement.CashWorkpaperSnapshot = await FirmWorkpaper.RefreshAsync(filled, refreshed, engagement, previous, preview);
        using var book = new XLWorkbook(refreshed);
        Assert.True(book.Worksheet("Transactions").Cell("C3").IsEmpty());
        // The new snapshot holds one pending change per previewed change.
        Assert.Equal(preview.Changes.Length, engagement.CashWorkpaperSnapshot.PendingChanges!.Length);
        Workspace.Set(main, "engagementDirty", false);
        main.Close();
    });

    [Fact]
    public Task W7RecordWorksheetReviewStoresTheApprovalAndShowsARefusal() => Headless.Run(async () =>
    {
        var (main, engagement, _) = await FilledAsync();
        engagement.Preparer = "Pat Preparer";
        // Started without awaiting; it shows a chooser, then a record dialog, and completes after
        // an approval is recorded.
        var review = (Task)Workspace.Call(main, "ReviewFirmWorksheetsAsync")!;
        var choose = await Workspace.DialogAsync(main);
        // Index 2 in the chooser's last combo box is expected to pick the sheet of the snapshot's
        // first cell, as the final assertion checks.
        Workspace.Find<ComboBox>(choose).Last().SelectedIndex = 2;
        Workspace.Click(choose, "Continue");
        // The filter skips the chooser so the record dialog is returned.
        var record = await Workspace.DialogAsync(main, window => window != choose);
        var boxes = Workspace.Find<TextBox>(record).ToArray();
        // The reviewer differs from the preparer only in letter case. The refusal below shows the
        // two still count as the same name.
        boxes[0].Text = "pat preparer"; boxes[1].Text = "Tied to the bank statement.";
        Workspace.Click(record, "Record approval");
        // The dialog stays open after a refusal, so the same boxes are corrected and submitted
        // again.
        Assert.Contains(Workspace.Find<TextBlock>(record), text => text.Text == "Choose a worksheet, name a reviewer distinct from the preparer, and include a review note.");
        boxes[0].Text = "Riley Reviewer";
        Workspace.Click(record, "Record approval");
        await review;
        var approval = engagement.CashWorkpaperSnapshot!.Approvals.Single();
        Assert.Equal(("Riley Reviewer", engagement.CashWorkpaperSnapshot.Cells[0].Sheet), (approval.Reviewer, approval.Sheet));
        Workspace.Set(main, "engagementDirty", false);
        main.Close();
    });

    [Fact]
    public Task E1NewEngagementTakesTheNameAndPreparer() => Headless.Run(async () =>
    {
        var main = await Workspace.OpenAsync(withStatement: false);
        Workspace.Call(main, "NewEngagementClick", main, Click);
        var editor = await Workspace.DialogAsync(main);
        var boxes = Workspace.Find<TextBox>(editor).ToArray();
        // The padded name is stored trimmed, as the assertion below shows.
        boxes[0].Text = " Harbor Dental 2026 "; boxes[1].Text = "Pat Preparer";
        Workspace.Click(editor, "Create engagement");
        var engagement = Workspace.Engagement(main);
        Assert.Equal(("Harbor Dental 2026", "Pat Preparer"), (engagement.Name, engagement.Preparer));
        // Creating an engagement marks the window dirty.
        Assert.True(Workspace.Get<bool>(main, "engagementDirty"));
        Workspace.Set(main, "engagementDirty", false);
        main.Close();
    });

    [Fact]
    public Task E2OpenedEngagementIsShownWithItsStatementsAndPath() => Headless.Run(async () =>
    {
        var main = await Workspace.OpenAsync();
        var saved = Output("Engagement.bse");
        await EngagementStore.SaveAsync(saved, Workspace.Engagement(main));
        var other = await Workspace.OpenAsync(withStatement: false);
        // A second, empty window takes the reopened engagement and records the path it came from.
        Workspace.Call(other, "DisplayEngagement", await EngagementStore.OpenAsync(saved), saved);
        Assert.Equal(saved, Workspace.Get<string>(other, "engagementPath"));
        Assert.Equal("1", other.FindControl<TextBlock>("DocumentCount")!.Text);
        Assert.Equal(2, Workspace.Engagement(other).Statements.Single().Transactions.Count);
        Workspace.Set(main, "engagementDirty", false);
        main.Close();
        other.Close();
    });

    /// <summary>Each answer to the unsaved-changes prompt; in trial "Activate and save" opens the gate and saves nothing.</summary>
    [Theory]
    [InlineData("Cancel", false)]
    [InlineData("Activate and save", false)]
    [InlineData("Continue without saving", true)]
    public Task E4ClosingWithUnsavedChangesAsksFirst(string answer, bool closes) => Headless.Run(async () =>
    {
        var main = await Workspace.OpenAsync();
        // The imported statement leaves the window dirty, so Close shows the prompt instead of
        // closing.
        main.Close();
        var prompt = await Workspace.DialogAsync(main);
        Workspace.Click(prompt, answer);
        // The prompt starts the gated save itself, so RefusedAsync gets no task to await. With no
        // licence, nothing is saved and the window stays open.
        if (answer == "Activate and save") Assert.Equal(Refusal, await Workspace.RefusedAsync(main, () => null));
        // Waits up to one second for visibility to change; Cancel and the refused activation leave
        // the window open.
        for (var wait = 0; wait < 40 && main.IsVisible == closes; wait++) await Task.Delay(25);
        Assert.Equal(closes, !main.IsVisible);
        Workspace.Set(main, "engagementDirty", false);
        main.Close();
    });

    /// <summary>EngagementStore refuses a damaged or foreign packet with its own message.</summary>
    [Theory]
    [InlineData("source", "The embedded source for Northline October.pdf failed its integrity check.")]
    [InlineData("version", "This engagement format or its document identifiers are invalid.")]
    [InlineData("duplicate", "This engagement format or its document identifiers are invalid.")]
    [InlineData("pages", "Page or transaction numbering is invalid in Northline October.pdf.")]
    public Task E2DamagedEngagementIsRefused(string damage, string message) => Headless.Run(async () =>
    {
        var main = await Workspace.OpenAsync();
        var saved = Output("Engagement.bse");
        await EngagementStore.SaveAsync(saved, Workspace.Engagement(main));
        JsonNode packet;
        // The .bse file is gzip-compressed JSON. Each case edits that tree and writes it back
        // before reopening.
        using (var read = new GZipStream(File.OpenRead(saved), CompressionMode.Decompress)) packet = JsonNode.Parse(read)!;
        var document = packet["Documents"]![0]!;
        // One byte appended to the embedded original changes its content, so its integrity check
        // fails.
        if (damage == "source") document["Original"] = Convert.ToBase64String([.. Convert.FromBase64String((string)document["Original"]!).Append((byte)0)]);
        if (damage == "version") packet["Version"] = 2;
        // A cloned document repeats its identifiers and gets the same message as the unsupported
        // Version.
        if (damage == "duplicate") packet["Documents"]!.AsArray().Add(document.DeepClone());
        // Renumbering the first page to 2 breaks the page sequence.
        if (damage == "pages") document["Pages"]![0]!["Number"] = 2;
        using (var write = new GZipStream(File.Create(saved), CompressionLevel.Fastest)) JsonSerializer(write, packet);
        // Every case must surface as InvalidDataException with its exact message.
        Assert.Equal(message, (await Assert.ThrowsAsync<InvalidDataException>(() => EngagementStore.OpenAsync(saved))).Message);
        Workspace.Set(main, "engagementDirty", false);
        main.Close();
    });

    /// <summary>
    /// Disposing the writer flushes its bytes into the gzip stream before the caller disposes that
    /// stream.
    /// </summary>
    static void JsonSerializer(Stream stream, JsonNode node)
    {
        using var writer = new System.Text.Json.Utf8JsonWriter(stream);
        node.WriteTo(writer);
    }

    /// <summary>Refresh refuses what would overwrite a reviewer's edit, values never previewed, or the source itself.</summary>
    [Theory]
    [InlineData("edited", "Transactions!C2 was edited. Preserve that edit in a separate copy before refreshing.")]
    [InlineData("stale", "The workbook or statement data changed since preview. Run the preview again.")]
    [InlineData("same file", "Choose a separate output file to keep the source workbook intact.")]
    [InlineData("unmapped", "Add at least one supported workbook-level BSE_ named range.")]
    public Task W6RefreshRules(string case_, string message) => Headless.Run(async () =>
    {
        var (main, engagement, filled) = await FilledAsync();
        var previous = engagement.CashWorkpaperSnapshot!;
        // The preview is taken before each case alters its inputs, so the refresh works from a
        // preview those inputs no longer match.
        var preview = FirmWorkpaper.PreviewRefresh(filled, engagement, previous);
        Func<Task> refresh = () => FirmWorkpaper.RefreshAsync(filled, Output("Refreshed.xlsx"), engagement, previous, preview);
        // A cell that fill wrote is changed in the source workbook after the preview; refresh must
        // refuse rather than overwrite it.
        if (case_ == "edited")
        {
            using var book = new XLWorkbook(filled);
            book.Worksheet("Transactions").Cell("C2").Value = "Payroll (client note)";
            book.Save();
        }
        // Engagement data changes after the preview was taken.
        if (case_ == "stale") engagement.Statements.Single().Transactions[0].Excluded = true;
        // The output path equals the input workbook.
        if (case_ == "same file") refresh = () => FirmWorkpaper.RefreshAsync(filled, filled, engagement, previous, preview);
        if (case_ == "unmapped")
        {
            var blank = Output("Blank.xlsx");
            using (var book = new XLWorkbook()) { book.AddWorksheet("Sheet1"); book.SaveAs(blank); }
            // A workbook with no BSE_ named range is refused by FillAsync with the same exception
            // type.
            refresh = () => FirmWorkpaper.FillAsync(blank, Output("Filled.xlsx"), engagement);
        }
        Assert.Equal(message, (await Assert.ThrowsAsync<InvalidDataException>(refresh)).Message);
        Workspace.Set(main, "engagementDirty", false);
        main.Close();
    });

    /// <summary>A mapped copy needs a mapping, a header with data rows, known headings, and leaves existing values unless clearing is chosen.</summary>
    [Theory]
    [InlineData("none", "Map at least one schedule.")]
    [InlineData("one row", "Select a header and data rows in a range of at most 150,000 cells.")]
    [InlineData("headings", "BSE_Statements needs recognized, unique column headings.")]
    [InlineData("data", "Bank!B3 contains data. Select clearing for that schedule or change the range.")]
    [InlineData("cleared", null)]
    public async Task W4MappingRules(string case_, string? message)
    {
        var template = Output("Template.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Bank");
            // The headings case repeats Account, so the headings are not unique; B3 holds an older
            // value inside the mapped range.
            sheet.Cell("B2").Value = "Account"; sheet.Cell("C2").Value = case_ == "headings" ? "Account" : "Closing";
            sheet.Cell("B3").Value = "Last year's account";
            book.SaveAs(template);
        }
        var mapped = Output("Mapped.xlsx");
        // The one-row case maps only the header row B2:C2, leaving no data rows.
        WorkpaperRange[] mappings = case_ == "none" ? [] : [new("BSE_Statements", "Bank", case_ == "one row" ? "B2:C2" : "B2:C5", [], null)];
        // Only the cleared case marks BSE_Statements for clearing; without it, B3's value blocks
        // the save.
        var clear = new HashSet<string>(case_ == "cleared" ? ["BSE_Statements"] : []);
        var save = () => FirmWorkpaper.SaveTemplateAsync(template, mapped, mappings, clear);
        if (message is not null)
        {
            Assert.Equal(message, (await Assert.ThrowsAnyAsync<InvalidDataException>(save)).Message);
            // A refused save must leave no output file behind.
            Assert.False(File.Exists(mapped));
            return;
        }
        await save();
        using var result = new XLWorkbook(mapped);
        // Clearing empties the data rows but keeps the header row.
        Assert.True(result.Worksheet("Bank").Cell("B3").IsEmpty());
        Assert.Equal("Account", result.Worksheet("Bank").Cell("B2").GetString());
    }
}
