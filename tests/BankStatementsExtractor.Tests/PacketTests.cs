/*
 * Builds a two-account client folder of generated PDF statements and drives the engagement queue,
 * both through the main window and through PacketIntake, PacketSuggestions and IntakeUpdate
 * directly. The folder gives inspection something to find: a duplicate March file, a missing
 * checking February, a savings statement printed as page 1 of 2 with a dated total line, and a
 * March credit printed between the amount columns. Window tests import the folder through the
 * window's private ImportAsync by reflection, fill owned dialogs through Save, and read private
 * state back through EngagementOf and Shown. The other tests read the same PDFs with
 * DocumentReader and inspect an Engagement they assemble themselves.
 */
using System.Globalization;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace BankStatementsExtractor.Tests;

/// <summary>Engagement queue jobs, on a client folder of two accounts built in code.</summary>
public class PacketTests
{
    const string Bank = "Northline Bank";
    const string Checking = "Business Checking account number: 4401220735";
    const string Savings = "Business Savings account number: 4401224410";
    /// <summary>
    /// Checking January opens at 18,400.00, so these two rows end it at 18,400 + 6,250 − 1,850 =
    /// 22,800.00.
    /// </summary>
    static readonly (string, string, decimal)[] January = [("01/05", "Client deposit Harbor Design", 6250m), ("01/12", "Check 1041", -1850m)];
    /// <summary>
    /// In the folder, March opens at 25,000.00 and ends at 25,000 + 1,500 − 2,400 = 24,100.00. Its
    /// 1,500 credit is the row printed between the columns.
    /// </summary>
    static readonly (string, string, decimal)[] March = [("03/03", "Client deposit Pine Co", 1500m), ("03/10", "ACH Maple Realty rent", -2400m)];

    /// <summary>
    /// For month 2 this gives "February 1, 2026 through February 28, 2026". The end date is the
    /// first of the next month less one day, so month length and leap years come out right. Month
    /// names follow the current culture.
    /// </summary>
    static string Period(int month) => $"Statement period: {new DateTime(2026, month, 1):MMMM d, yyyy} through {new DateTime(2026, month, 1).AddMonths(1).AddDays(-1):MMMM d, yyyy}";

    /// <summary>One Letter page in the generic bank layout; the straddled row's amount sits midway between the Withdrawals and Deposits headings.</summary>
    static byte[] Pdf(string institution, string account, string[] periods, decimal opening, (string Date, string Text, decimal Amount)[] rows,
        string pages = "Page 1 of 1", int straddle = -1, (string Date, string Text, decimal Amount)? uncaptured = null)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.Letter);
        // The printed width of a text is the baseline end of its last glyph when the text is laid
        // out from the origin at 11 points. Right alignment uses it.
        double Width(string text) => page.MeasureText(text, 11, new PdfPoint(0, 0), font)[^1].EndBaseLine.X;
        // Callers give positions from the top of the page. PDF's origin is at the bottom left and
        // a Letter page is 792 points tall, so top 60 is drawn at y 732. With right set, x is the
        // right edge of the text.
        void Text(double x, double top, string text, bool right = false) => page.AddText(text, 11, new PdfPoint(right ? x - Width(text) : x, 792 - top), font);
        // Amounts print unsigned with invariant grouping, for example −1850 as 1,850.00. The
        // column alone carries the direction.
        static string Money(decimal value) => Math.Abs(value).ToString("#,##0.00", CultureInfo.InvariantCulture);
        var top = 60.0;
        // Header lines are drawn 26 points apart from top 60: institution, account, each period
        // given, then the page line.
        foreach (var line in new[] { institution, account }.Concat(periods).Append(pages)) { Text(50, top, line); top += 26; }
        // credits sums the positive rows and debits negates the sum of the negative rows, so both
        // print as positive totals. January gives 6,250.00 and 1,850.00.
        decimal credits = rows.Where(row => row.Amount > 0).Sum(row => row.Amount), debits = -rows.Where(row => row.Amount < 0).Sum(row => row.Amount);
        top = 200;
        // The printed summary is derived from the same rows, so the ending balance, opening +
        // credits − debits, always ties with the rows as generated.
        foreach (var (label, value) in new[] { ("Beginning balance", opening), ("Total deposits and other credits", credits), ("Total withdrawals and other debits", debits), ("Ending balance", opening + credits - debits) })
        { Text(50, top, label); Text(330, top, "$" + Money(value), true); top += 20; }
        top = 320;
        Text(50, top, "Date"); Text(110, top, "Description"); Text(400, top, "Withdrawals", true); Text(480, top, "Deposits", true); Text(560, top, "Balance", true);
        var balance = opening;
        foreach (var (row, index) in rows.Select((row, index) => (row, index)))
        {
            top += 22;
            balance += row.Amount;
            Text(50, top, row.Date); Text(110, top, row.Text);
            // middle is halfway between the centres of the Withdrawals and Deposits headings. The
            // straddled amount uses middle plus half its own width as its right edge, so it is
            // centred there and sits under neither heading.
            var middle = (400 - Width("Withdrawals") / 2 + 480 - Width("Deposits") / 2) / 2;
            // Other rows are right-aligned at 400 under Withdrawals when negative, or at 480 under
            // Deposits when positive. The default straddle of −1 matches no index.
            Text(index == straddle ? middle + Width(Money(row.Amount)) / 2 : row.Amount < 0 ? 400 : 480, top, Money(row.Amount), true);
            Text(560, top, Money(balance), true);
        }
        // The extra dated line is drawn one row below the last row, in the Deposits column. It is
        // kept out of the running balance and the summary totals.
        if (uncaptured is { } extra) { Text(50, top + 22, extra.Date); Text(110, top + 22, extra.Text); Text(480, top + 22, Money(extra.Amount), true); }
        return builder.Build();
    }

    /// <summary>Checking January and March (with a copy; March row 1 straddles the amount columns), savings February printed "Page 1 of 2"
    /// with a dated total line the parser keeps out of the rows.</summary>
    static string ClientFolder()
    {
        // Each call makes a new temporary folder, so tests never share or reuse files.
        var folder = Directory.CreateTempSubdirectory("packet-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "checking"));
        Directory.CreateDirectory(Path.Combine(folder, "savings"));
        File.WriteAllBytes(Path.Combine(folder, "checking", "2026-01 checking.pdf"), Pdf(Bank, Checking, [Period(1)], 18400m, January));
        var march = Pdf(Bank, Checking, [Period(3)], 25000m, March, straddle: 0);
        File.WriteAllBytes(Path.Combine(folder, "checking", "2026-03 checking.pdf"), march);
        // A byte-identical second copy of March, which inspection is expected to report as
        // DUPLICATE_FILE.
        File.WriteAllBytes(Path.Combine(folder, "checking", "2026-03 copy.pdf"), march);
        // Savings February runs from 45,012.40 to 46,512.40. It is printed as page 1 of 2, with
        // the dated total line below its only row.
        File.WriteAllBytes(Path.Combine(folder, "savings", "2026-02 savings.pdf"), Pdf(Bank, Savings, [Period(2)], 45012.40m,
            [("02/12", "Deposit from operating", 1500m)], "Page 1 of 2", uncaptured: ("02/28", "Total deposits and other credits", 1500m)));
        return folder;
    }

    /// <summary>
    /// Paths are sorted so statements come back in a fixed order, and WhenAll keeps that order in
    /// its result array.
    /// </summary>
    static async Task<Statement[]> ReadFolder(string folder) => await Task.WhenAll(Directory.GetFiles(folder, "*.pdf", SearchOption.AllDirectories)
        .Order().Select(path => DocumentReader.ReadFileAsync(path)));

    /// <summary>
    /// Looks the method up by name only, so an overloaded name would make GetMethod throw an
    /// ambiguity error.
    /// </summary>
    static object? Call(object target, string name, params object?[] arguments) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, arguments);

    /// <summary>
    /// Handlers are invoked with a null sender and a bare RoutedEventArgs.
    /// </summary>
    static void Click(MainWindow main, string handler) => Call(main, handler, null, new RoutedEventArgs());

    static T Named<T>(MainWindow main, string name) where T : Control => main.FindControl<T>(name)!;

    /// <summary>
    /// Reads the window's private engagement field by reflection.
    /// </summary>
    static Engagement EngagementOf(MainWindow main) => (Engagement)typeof(MainWindow).GetField("engagement", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(main)!;

    /// <summary>
    /// Returns null when the Documents list has no selection. Otherwise it reads the selected
    /// item's Statement property by reflection.
    /// </summary>
    static Statement? Shown(MainWindow main) => (Statement?)Named<ListBox>(main, "Documents").SelectedItem?.GetType().GetProperty("Statement")!.GetValue(Named<ListBox>(main, "Documents").SelectedItem);

    /// <summary>Imports the client folder as the window's folder import does, which opens the queue.</summary>
    static async Task<MainWindow> ImportAsync(string folder, MainWindow? main = null)
    {
        // A window is created and shown only when none is passed, so a later import can add to the
        // same engagement.
        if (main == null) { main = new MainWindow(); main.Show(); }
        // An existing file path is imported as a file and anything else is opened as a folder.
        IStorageItem item = File.Exists(folder) ? (await main.StorageProvider.TryGetFileFromPathAsync(new Uri(folder)))!
            : (await main.StorageProvider.TryGetFolderFromPathAsync(new Uri(folder)))!;
        // The private ImportAsync takes the items and a null second argument.
        await (Task)Call(main, "ImportAsync", new[] { item }, null)!;
        return main;
    }

    /// <summary>Fills the open editor's text boxes in order (null keeps a value) and presses its save button; returns the refusal shown, or null once it closed.</summary>
    static async Task<string?> Save(MainWindow main, params string?[] values)
    {
        await Headless.Until(() => main.OwnedWindows.Count > 0);
        // The newest owned window is taken to be the editor that was just opened.
        var dialog = main.OwnedWindows[^1];
        var boxes = dialog.GetLogicalDescendants().OfType<TextBox>().ToArray();
        // Boxes are matched to values by index in logical-tree order. A null value keeps that
        // box's current text, and more values than boxes would throw.
        for (var index = 0; index < values.Length; index++) if (values[index] != null) boxes[index].Text = values[index];
        // Pressing the dialog's default button raises the same routed Click event a user would.
        dialog.GetLogicalDescendants().OfType<Button>().Single(button => button.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The short delay gives the dialog time to close or to show its refusal before its state
        // is read.
        await Task.Delay(50);
        // This relies on the dialog content being a StackPanel whose fourth child holds the
        // refusal text.
        return dialog.IsVisible ? ((TextBlock)((StackPanel)dialog.Content!).Children[3]).Text : null;
    }

    [Fact]
    public Task QueueOpensAfterAPacketImportAndLeadsFromEachDecisionToItsSource() => Headless.Run(async () =>
    {
        var main = await ImportAsync(ClientFolder());
        var list = Named<ListBox>(main, "PacketDecisionList");
        Assert.True(Named<Control>(main, "PacketWorkspace").IsVisible);
        Assert.Equal("2", Named<TextBlock>(main, "PacketAccounts").Text);
        Assert.Equal(0, list.SelectedIndex);
        // AMOUNT comes first, and selecting it opens the March file where the straddled credit
        // sits.
        Assert.Equal("AMOUNT", ((PacketDecision)list.SelectedItem!).Code);
        Assert.Equal("2026-03 checking.pdf", Shown(main)!.Name);
        // F8 moves to the next decision and Shift+F8 moves back to the previous one.
        main.KeyPress(Key.F8, RawInputModifiers.None, PhysicalKey.F8, null);
        Assert.Equal(1, list.SelectedIndex);
        main.KeyPress(Key.F8, RawInputModifiers.Shift, PhysicalKey.F8, null);
        Assert.Equal(0, list.SelectedIndex);
        // The gap decision has a related statement, and PacketRelated is expected to show January.
        var gap = list.Items.OfType<PacketDecision>().Single(item => item.Code == "PERIOD_GAP");
        list.SelectedItem = gap;
        Assert.True(Named<Button>(main, "PacketRelated").IsVisible);
        Click(main, "PacketRelatedClick");
        Assert.Equal("2026-01 checking.pdf", Shown(main)!.Name);
        list.SelectedIndex = 0;
        Click(main, "PacketOpenStatementClick");
        Assert.True(Named<Control>(main, "ReviewWorkspace").IsVisible);
        Assert.Equal("AMOUNT", ((ReviewIssue)Named<ListBox>(main, "ExceptionList").SelectedItem!).Code);
        Click(main, "PacketOverviewClick");
        Click(main, "PacketCoverageClick");
        // All four files are listed in coverage, including the duplicate copy.
        Assert.Equal(4, Named<ListBox>(main, "PacketCoverageList").ItemCount);
        Click(main, "PacketChangesClick");
        // No later import has happened yet, so the changes view is empty.
        Assert.True(Named<Control>(main, "PacketEmptyChanges").IsVisible);
        main.Close();
    });

    [Fact]
    public Task CompareReadsTheStraddledAmountAgainAndOffersOnlyTheCreditThatTies() => Headless.Run(async () =>
    {
        var main = await ImportAsync(ClientFolder());
        var candidates = Named<ListBox>(main, "PacketCandidates");
        // Candidates are filled asynchronously, so the test waits for the first one.
        await Headless.Until(() => candidates.ItemCount > 0);
        // Only the credit is offered, because 25,000 + 1,500 − 2,400 = 24,100 matches the printed
        // ending. Reading 1,500 as a debit would give 21,100 instead.
        Assert.Equal("Credit $1,500.00", Assert.Single(candidates.Items)!.ToString());
        Assert.Contains("Closing balance ties with this assignment", Named<TextBlock>(main, "PacketCandidateReason").Text);
        main.Close();
    });

    [Fact]
    public Task AcceptingACandidateAsksTheNameOnceRecordsTheCorrectionAndMovesOn() => Headless.Run(async () =>
    {
        var main = await ImportAsync(ClientFolder());
        await Headless.Until(() => Named<Button>(main, "PacketAccept").IsVisible);
        // Ctrl+Enter accepts the selected candidate, which first asks for a name.
        main.KeyPress(Key.Enter, RawInputModifiers.Control, PhysicalKey.Enter, null);
        // An empty name is refused and the dialog stays open. The next Save, with a name, closes
        // it.
        Assert.Equal("Enter your name and a reason.", await Save(main, ""));
        Assert.Null(await Save(main, "Dana Lee"));
        var march = EngagementOf(main).Statements.First(item => item.Name == "2026-03 checking.pdf");
        Assert.Equal(1500m, march.Transactions[0].Credit);
        // Exactly one history entry exists, it carries the given name, AMOUNT leaves the queue,
        // and the selection moves to a decision that still needs attention.
        Assert.Equal("Dana Lee", EngagementOf(main).History.Single().Actor);
        Assert.DoesNotContain(Named<ListBox>(main, "PacketDecisionList").Items.OfType<PacketDecision>(), item => item.Code == "AMOUNT");
        Assert.True(((PacketDecision)Named<ListBox>(main, "PacketDecisionList").SelectedItem!).RequiresAttention);
        Assert.Equal("Reviewing as Dana Lee", Named<Button>(main, "PacketActorButton").Content);
        main.Close();
    });

    [Fact]
    public Task ReviewNameIsRequiredAndShownOnTheQueue() => Headless.Run(async () =>
    {
        var main = await ImportAsync(ClientFolder());
        Click(main, "PacketActorClick");
        // A name of only spaces is refused.
        Assert.Equal("Enter your name.", await Save(main, " "));
        // Surrounding spaces are trimmed before the name is shown on the actor button.
        Assert.Null(await Save(main, " Sam Park "));
        Assert.Equal("Reviewing as Sam Park", Named<Button>(main, "PacketActorButton").Content);
        main.Close();
    });

    [Fact]
    public Task AssigningAPeriodRefusesABadDateAndAnEndBeforeTheStart() => Headless.Run(async () =>
    {
        var main = await ImportAsync(ClientFolder());
        Click(main, "PacketCoverageClick");
        var coverage = Named<ListBox>(main, "PacketCoverageList");
        coverage.SelectedItem = coverage.Items.OfType<PacketStatement>().Single(item => item.Name == "2026-02 savings.pdf");
        Click(main, "PacketAssignClick");
        // Box 2 is the end date, and 2026-02-30 is not a date. Boxes 3 and 4 get a name and a
        // reason. The start keeps its filled-in value, which the stored assignment shows as
        // February 1.
        Assert.Equal("Enter an account label and a valid date range.", await Save(main, null, null, "2026-02-30", "Dana", "Checked the portal"));
        // An end of January 31 falls before the February 1 start and is refused as well. Values
        // typed earlier stay in the same open dialog.
        Assert.Equal("Enter an account label and a valid date range.", await Save(main, null, null, "2026-01-31"));
        Assert.Null(await Save(main, "Savings 4410", null, "2026-02-28"));
        var savings = EngagementOf(main).Statements.Single(item => item.Name == "2026-02 savings.pdf");
        Assert.Equal(new PacketAssignment("Savings 4410", new(2026, 2, 1), new(2026, 2, 28)), savings.PacketAssignment);
        Assert.Equal("Assign", EngagementOf(main).History.Single().Action);
        // Coverage shows the new label and renders the period with an en dash.
        Assert.Contains(coverage.Items.OfType<PacketStatement>(), item => item.Account == "Savings 4410" && item.Period == "Feb 1, 2026 – Feb 28, 2026");
        main.Close();
    });

    [Fact]
    public Task ExcludingAStatementLeavesItOutOfCoverageAndRestoringBringsItBack() => Headless.Run(async () =>
    {
        var main = await ImportAsync(ClientFolder());
        Click(main, "PacketCoverageClick");
        var coverage = Named<ListBox>(main, "PacketCoverageList");
        coverage.SelectedItem = coverage.Items.OfType<PacketStatement>().Single(item => item.Name == "2026-01 checking.pdf");
        // Excluding asks for a name and a reason in the dialog that opens.
        Click(main, "PacketExcludeClick");
        Assert.Null(await Save(main, "Dana", "Client sent the wrong account"));
        var january = EngagementOf(main).Statements.Single(item => item.Name == "2026-01 checking.pdf");
        Assert.Equal("Client sent the wrong account", january.PacketExclusion);
        // With January excluded, the duplicate copy and January are both out, two remain, and the
        // missing count drops from 2 to 1.
        Assert.StartsWith("2 in review · 2 excluded", Named<TextBlock>(main, "PacketStatusLine").Text);
        Assert.Equal("1", Named<TextBlock>(main, "PacketMissing").Text);
        // The same button restores an excluded statement, again with a name and a reason.
        Click(main, "PacketExcludeClick");
        Assert.Null(await Save(main, "Dana", "Right account after all"));
        Assert.Null(january.PacketExclusion);
        Assert.Equal("2", Named<TextBlock>(main, "PacketMissing").Text);
        main.Close();
    });

    [Fact]
    public Task ClearingAnUncapturedSourceRowNeedsANameAndReason() => Headless.Run(async () =>
    {
        var main = await ImportAsync(ClientFolder());
        var list = Named<ListBox>(main, "PacketDecisionList");
        // SOURCE_ROW comes from the savings total line, which was printed with a date but not
        // taken as a transaction.
        var finding = list.Items.OfType<PacketDecision>().Single(item => item.Code == "SOURCE_ROW");
        list.SelectedItem = finding;
        Assert.True(Named<Button>(main, "PacketReviewFinding").IsVisible);
        Click(main, "ReviewCoverageFindingClick");
        // The first Save leaves the reason blank and is refused. The second keeps the name and
        // fills only the reason.
        Assert.Equal("Enter your name and a reason for this change.", await Save(main, "Dana", ""));
        Assert.Null(await Save(main, null, "Printed total line, not a transaction"));
        // The finding's key is recorded in ReviewedSourceRows, and that removes it from the queue.
        Assert.Contains(finding.Key, EngagementOf(main).ReviewedSourceRows);
        Assert.DoesNotContain(list.Items.OfType<PacketDecision>(), item => item.Code == "SOURCE_ROW");
        main.Close();
    });

    /// <summary>
    /// A license that never activates: it reports ActivationRequired, has no receipt, and its
    /// ActivateAsync throws.
    /// </summary>
    sealed class TrialLicense : IAppLicense
    {
        public bool HasReceipt => false;
        public LicenseSnapshot Snapshot() => new(LicenseStanding.ActivationRequired);
        public void ObserveClock() { }
        public Task ActivateAsync(string purchaseKey, CancellationToken cancellation) => throw new InvalidOperationException("Refused.");
        public Task<LicenseSnapshot> CheckAsync(CancellationToken cancellation) => Task.FromResult(Snapshot());
        public void Dispose() { }
    }

    [Fact]
    public Task CopyingTheRequestInTrialAsksForActivationAndCopiesNothing() => Headless.Run(async () =>
    {
        var main = await ImportAsync(ClientFolder());
        main.AttachLicense(new TrialLicense());
        // In trial, copying the request opens the license window instead of copying.
        Click(main, "CopyMissingClick");
        await Headless.Until(() => main.OwnedWindows.OfType<LicenseWindow>().Any());
        main.OwnedWindows.OfType<LicenseWindow>().Single().Close();
        // Once the license window is closed, the activity line asks for activation.
        await Headless.Until(() => Named<TextBlock>(main, "Activity").Text == "Review is free. Activate Syvalix to save or export your work.");
        // The clipboard must hold no text afterwards.
        Assert.Null(await main.Clipboard!.TryGetTextAsync());
        main.Close();
    });

    [Fact]
    public Task ImportIntoAnExistingEngagementReportsAddedFilesAndClearedAndNewFindings() => Headless.Run(async () =>
    {
        var folder = ClientFolder();
        var main = await ImportAsync(folder);
        // The later February checking file goes into a different temporary folder and is imported
        // into the same window as a single file.
        var february = Path.Combine(Directory.CreateTempSubdirectory("later-").FullName, "2026-02 checking.pdf");
        // This file opens at 22,800, where January ends, and ends at 24,000. March opens at
        // 25,000, so the gap clears but a carry-forward finding appears.
        File.WriteAllBytes(february, Pdf(Bank, Checking, [Period(2)], 22800m, [("02/09", "Client deposit Pine Co", 1200m)]));
        await ImportAsync(february, main);
        Assert.True(Named<Button>(main, "PacketUpdateButton").IsVisible);
        var update = Assert.Single(EngagementOf(main).IntakeUpdates);
        Assert.Equal(["2026-02 checking.pdf"], update.AddedFiles);
        Click(main, "IntakeUpdatesClick");
        await Headless.Until(() => main.OwnedWindows.Count > 0);
        // The lines of the update dialog are compared as plain text.
        var texts = main.OwnedWindows[^1].GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text).ToArray();
        Assert.Contains("Cleared · Gap in statement coverage", texts);
        Assert.Contains("New · Closing balance does not carry forward", texts);
        main.OwnedWindows[^1].Close();
        main.Close();
    });

    [Fact]
    public async Task InspectFindsTheDuplicateTheGapAndTheMissingPageAndAsksForThem()
    {
        var engagement = new Engagement();
        engagement.Statements.AddRange(await ReadFolder(ClientFolder()));
        // Inspection runs on statements read straight from the folder, without a window.
        var inspection = PacketIntake.Inspect(engagement);
        Assert.Equal(2, inspection.AccountCount);
        Assert.Equal("AMOUNT", inspection.Decisions[0].Code);
        // The duplicate decision is expected to come last, and its statement is marked omitted.
        var duplicate = inspection.Decisions[^1];
        Assert.Equal("DUPLICATE_FILE", duplicate.Code);
        Assert.True(inspection.Statements.Single(item => item.Document.Id == duplicate.DocumentId).Omitted);
        Assert.Equal(Bank + " · checking •0735 · Feb 1, 2026 to Feb 28, 2026", inspection.Decisions.Single(item => item.Code == "PERIOD_GAP").Detail);
        Assert.Equal("2026-02 savings.pdf · Printed pages 2 of 2 are missing.", inspection.Decisions.Single(item => item.Code == "MISSING_PAGE").Detail);
        // The missing page and the gap are the two requested items. The duplicate is not one of
        // them.
        Assert.Equal(2, inspection.MissingCount);
        // RequestText is a lead line, a blank line, then one bullet per missing item, joined with
        // the platform newline.
        Assert.Equal(string.Join(Environment.NewLine, "Please send the following items so we can complete the statement review:", "",
            "• Northline Bank · savings •4410 · Feb 1, 2026 – Feb 28, 2026: pages 2 of 2.",
            "• Northline Bank · checking •0735 · Statement coverage for Feb 1, 2026 to Feb 28, 2026."), inspection.RequestText);
    }

    [Theory]
    [InlineData("Client Studio LLC", false, "ASSIGNMENT", "2026-02.pdf · Confirm its account before relying on coverage.")]
    [InlineData(Bank, true, "MULTIPLE_PERIODS", "2026-02.pdf contains conflicting printed periods. Review the source and import separate periods for coverage.")]
    public async Task InspectRoutesAnUnreadableIdentityToTheReviewer(string institution, bool twoPeriods, string code, string detail)
    {
        var engagement = new Engagement();
        // A single February statement. With two periods printed, the periods conflict. Otherwise
        // its account cannot be confirmed and it goes to assignment.
        engagement.Statements.Add(await DocumentReader.ReadAsync("2026-02.pdf", Pdf(institution, Checking,
            twoPeriods ? [Period(2), Period(3)] : [Period(2)], 22800m, [("02/09", "Client deposit Pine Co", 1200m)])));
        var decision = PacketIntake.Inspect(engagement).Decisions.Single(item => item.Code == code);
        Assert.Equal(detail, decision.Detail);
    }

    [Fact]
    public async Task AnAssignmentUnderAPrintedLabelJoinsThatAccountAndFillsItsGap()
    {
        var engagement = new Engagement();
        engagement.Statements.Add(await DocumentReader.ReadAsync("2026-01.pdf", Pdf(Bank, Checking, [Period(1)], 18400m, January)));
        engagement.Statements.Add(await DocumentReader.ReadAsync("2026-03.pdf", Pdf(Bank, Checking, [Period(3)], 22800m, [("03/10", "ACH Maple Realty rent", -2400m)])));
        // Nothing on this page names the bank or an account, so the statement cannot join checking
        // until it is assigned.
        var unread = await DocumentReader.ReadAsync("2026-02.pdf", Pdf("Client Studio LLC", "Monthly summary", ["Thank you for your business"], 22800m, [("02/09", "Client deposit Pine Co", 1200m)]));
        engagement.Statements.Add(unread);
        Assert.Contains(PacketIntake.Inspect(engagement).Decisions, item => item.Code == "PERIOD_GAP");
        // It is assigned for February under the printed account label of checking, which fills the
        // gap and leaves one account.
        unread.PacketAssignment = new(Bank + " · checking •0735", new(2026, 2, 1), new(2026, 2, 28));
        var inspection = PacketIntake.Inspect(engagement);
        Assert.Equal(1, inspection.AccountCount);
        Assert.DoesNotContain(inspection.Decisions, item => item.Code is "PERIOD_GAP" or "ASSIGNMENT");
        // The carry check compares January's end of 22,800 with February's opening of 22,800, then
        // February's end of 24,000 with March's opening of 22,800. Only the second pair differs.
        Assert.Single(inspection.Decisions, item => item.Code == "BALANCE_CARRY");
    }

    [Fact]
    public async Task ApplyRefusesAStaleOrUnsupportedReadingAndRecordsAnAcceptedOne()
    {
        var engagement = new Engagement();
        var march = await DocumentReader.ReadAsync("2026-03.pdf", Pdf(Bank, Checking, [Period(3)], 25000m, March, straddle: 0));
        engagement.Statements.Add(march);
        var row = march.Transactions[0];
        // The suggestion names the row, the Credit field, the row's current value for it, 1,500 as
        // the new credit, the unclassified source, and one supporting check.
        var reading = new PacketSuggestion(march, row.Number, Field.Credit, RegionCorrection.RowValue(row, Field.Credit), 1500m, row.UnclassifiedSource!, ["Credits match the printed total"]);
        // The same suggestion with an empty check list is refused.
        Assert.Equal("This candidate has no supporting reconciliation check.", PacketSuggestions.Apply(engagement, reading with { Checks = [] }, "Dana"));
        // Applying it once sets the credit and lets March reconcile: 25,000 + 1,500 − 2,400 =
        // 24,100.
        Assert.Null(PacketSuggestions.Apply(engagement, reading, "Dana"));
        Assert.Equal(1500m, row.Credit);
        Assert.Equal("Reconciled", Reconciler.Check(march).Status);
        // Applying it again is refused because the row no longer holds the value the suggestion
        // was built from. History keeps a single entry.
        Assert.Equal("The transaction changed. Re-read the field again.", PacketSuggestions.Apply(engagement, reading, "Dana"));
        Assert.Single(engagement.History);
    }

    [Fact]
    public void CompareSortsFindingsIntoNewChangedClearedAndUnchangedAndNamesOnlyTheAddedFiles()
    {
        var kept = new Statement("2026-01.pdf", [1], ".pdf", null);
        var added = new Statement("2026-02.pdf", [2], ".pdf", null);
        // The key is code plus detail, and the code is passed again as the title, so a changed
        // detail gives a changed key.
        PacketDecision Decision(string code, string detail) => new(code + detail, code, code, detail, kept.Id);
        // Before: a gap, a missing page, a carry difference of 100 vs 90, and a duplicate, all on
        // the kept file.
        var before = new PacketInspection([new(kept, null!, null!, false)],
            [Decision("PERIOD_GAP", "Jan to Feb"), Decision("MISSING_PAGE", "page 2"), Decision("BALANCE_CARRY", "100 vs 90"), Decision("DUPLICATE_FILE", "copy")]);
        var after = new PacketInspection([new(kept, null!, null!, false), new(added, null!, null!, false)],
            [Decision("MISSING_PAGE", "page 2"), Decision("BALANCE_CARRY", "100 vs 95"), Decision("OCR", "low"), Decision("DUPLICATE_FILE", "copy 2")]);
        // Only the kept file's id counts as already present, so the second statement is reported
        // as added.
        var update = IntakeUpdate.Compare(before, after, new HashSet<Guid> { kept.Id });
        Assert.Equal(["2026-02.pdf"], update.AddedFiles);
        // MISSING_PAGE is identical on both sides and is the one unchanged finding.
        Assert.Equal(1, update.Unchanged);
        // The carry detail changed, OCR is new and the gap cleared. DUPLICATE_FILE is left out of
        // the list even though its detail changed.
        Assert.Equal(["Changed BALANCE_CARRY", "New OCR", "Cleared PERIOD_GAP"], update.Findings.Select(item => item.State + " " + item.Title));
    }
}
