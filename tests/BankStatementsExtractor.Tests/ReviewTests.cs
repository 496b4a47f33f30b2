/*
 * Exercises import, reading, layout capture, evidence tracing, corrections and sign-off through
 * the main window on the headless platform, and the parser and reconciler directly. StatementPdf
 * writes generated text statements into one temporary folder shared by every test, so each test
 * uses its own file names. Parse builds a page from positioned words without any PDF. Window tests
 * reach private handlers and fields by reflection through Call and Get, wait for owned dialogs
 * through Dialog, and read a dialog's refusal through Error. Most tests follow one order: open the
 * window, import and wait, act through a handler or a key, then assert on named controls and on
 * the Engagement's history.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace BankStatementsExtractor.Tests;

/// <summary>Import, reading, review and correction jobs, driven through the main window.</summary>
public class ReviewTests
{
    /// <summary>
    /// Created once for the run and shared, so each test must write files under distinct names.
    /// </summary>
    static readonly string Folder = Directory.CreateTempSubdirectory("bse-review-").FullName;
    /// <summary>
    /// 1,000.00 + 500.00 = 1,500.00, and − 120.25 = 1,379.75, which is the default closing, so
    /// these rows reconcile.
    /// </summary>
    static readonly string[][] Rows = [["11/03", "Payroll deposit", "", "500.00", "1,500.00"], ["11/07", "Grocery store", "120.25", "", "1,379.75"]];

    /// <summary>A text statement: header, opening and ending balance, then Date / Description / Withdrawals / Deposits / Balance rows.</summary>
    static string StatementPdf(string name, string closing = "1,379.75", string[][]? rows = null, int pages = 1, string balance = "Balance")
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        for (var number = 0; number < pages; number++)
        {
            var page = builder.AddPage(PageSize.Letter);
            // Lines start at y 740 above the bottom edge and step 18 points down.
            double y = 740;
            // Empty cells are skipped, so a blank Withdrawals or Deposits cell prints nothing at
            // all.
            void Line(params (string Text, double X)[] words) { foreach (var (text, x) in words.Where(word => word.Text.Length > 0)) page.AddText(text, 10, new PdfPoint(x, y), font); y -= 18; }
            Line(("Maple Street Bank", 40));
            Line(("Checking account number: 5512340987", 40));
            Line(("Statement period: November 1, 2026 through November 30, 2026", 40));
            Line(("Beginning balance", 40), ("1,000.00", 250));
            Line(("Ending balance", 40), (closing, 250));
            // The balance heading is a parameter so a page can carry a heading that differs from
            // the one a layout was captured from.
            Line(("Date", 40), ("Description", 90), ("Withdrawals", 350), ("Deposits", 440), (balance, 520));
            // Only the first page carries rows, and later pages repeat the header block. Row
            // values sit a few points right of their headings: 358, 448 and 522 against 350, 440
            // and 520.
            foreach (var row in number == 0 ? rows ?? Rows : [])
                Line((row[0], 40), (row[1], 90), (row[2], 358), (row[3], 448), (row[4], 522));
        }
        var path = Path.Combine(Folder, name);
        // name may include a subfolder, which is created before the write.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>
    /// Picks the single method with this name and argument count, whether instance or static and
    /// whatever its access. No match or several matches throw.
    /// </summary>
    static object? Call(object target, string name, params object?[] args) =>
        target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Single(method => method.Name == name && method.GetParameters().Length == args.Length).Invoke(target, args);
    /// <summary>
    /// Reads a private instance field by name.
    /// </summary>
    static T Get<T>(object target, string name) => (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;
    static void Click(object window, string handler) => Call(window, handler, null, new RoutedEventArgs());
    static string? Text(Window window, string name) => window.FindControl<TextBlock>(name)!.Text;

    static MainWindow Open()
    {
        var main = new MainWindow();
        main.Show();
        return main;
    }

    static async Task Import(MainWindow main, params string[] paths)
    {
        var items = new List<IStorageItem>();
        foreach (var path in paths)
            items.Add(Directory.Exists(path)
                ? (await main.StorageProvider.TryGetFolderFromPathAsync(new Uri(path)))!
                : (await main.StorageProvider.TryGetFileFromPathAsync(new Uri(path)))!);
        await (Task)Call(main, "ImportAsync", items, null)!;
    }

    /// <summary>Opens one statement file and waits for its page image.</summary>
    static async Task<(MainWindow Main, Statement Statement)> OpenStatement(string path)
    {
        var main = Open();
        await Import(main, path);
        // The first page image appearing is the sign that the imported statement finished loading.
        await Headless.Until(() => main.FindControl<Image>("PageImage")!.Source is not null);
        return (main, Get<Statement>(main, "statement"));
    }

    static async Task<Window> Dialog(Window owner)
    {
        await Headless.Until(() => owner.OwnedWindows.Count > 0);
        // The newest owned window is the dialog just opened.
        return owner.OwnedWindows[^1];
    }

    static TextBox[] Boxes(Window dialog) => [.. dialog.GetLogicalDescendants().OfType<TextBox>()];
    static void Press(Window dialog, string content) => dialog.GetLogicalDescendants().OfType<Button>()
        .First(button => button.Content as string == content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// Takes the last visible text block whose foreground brush prints as that colour string. The
    /// dialogs here show their refusal in it.
    /// </summary>
    static string? Error(Window dialog) => dialog.GetLogicalDescendants().OfType<TextBlock>().LastOrDefault(block => block.IsVisible && block.Foreground?.ToString() == "#ffa03d31")?.Text;

    [Fact]
    public Task SingleImportOpensTheFileSkipsItsUnchangedRepeatAndReportsAnUnreadableFileInADialog() => Headless.Run(async () =>
    {
        var main = Open();
        var broken = Path.Combine(Folder, "broken.pdf");
        File.WriteAllText(broken, "not a statement");
        // The import is held rather than awaited because it is still running while the notice
        // dialog is open. It is awaited after the notice is closed.
        var failing = Import(main, broken);
        var notice = await Dialog(main);
        Assert.Contains(notice.GetLogicalDescendants().OfType<TextBlock>(), block => block.Text?.Contains("broken.pdf · ") == true);
        notice.Close();
        await failing;
        // A single-file import reports the failure in a dialog and records nothing in
        // IntakeFailures.
        Assert.Empty(Get<Engagement>(main, "engagement").IntakeFailures);

        var good = StatementPdf("single.pdf");
        await Import(main, good);
        Assert.Equal("single.pdf", Get<Statement>(main, "statement").Name);
        Assert.True(main.FindControl<Control>("ReviewWorkspace")!.IsVisible);
        // Importing the same unchanged file again is skipped with a message and still leaves one
        // statement.
        await Import(main, good);
        Assert.Equal("Selected statements are already open.", Text(main, "Activity"));
        Assert.Single(Get<Engagement>(main, "engagement").Statements);
        main.Close();
    });

    [Fact]
    public Task DroppingSeveralFilesMakesAPacketImportThatQueuesTheUnreadableOne() => Headless.Run(async () =>
    {
        var main = Open();
        var broken = Path.Combine(Folder, "packet", "broken.pdf");
        var first = StatementPdf("packet/first.pdf");
        File.WriteAllText(broken, "not a statement");
        var dropped = new DataTransfer();
        foreach (var path in new[] { first, StatementPdf("packet/second.pdf", "1,400.00"), broken })
            dropped.Add(DataTransferItem.CreateFile((await main.StorageProvider.TryGetFileFromPathAsync(new Uri(path)))!));
        // DragEnter comes before Drop, as in a real drag. Dropping several files makes this a
        // packet import.
        main.DragDrop(new Point(300, 300), RawDragEventType.DragEnter, dropped, DragDropEffects.Copy);
        main.DragDrop(new Point(300, 300), RawDragEventType.Drop, dropped, DragDropEffects.Copy);
        var engagement = Get<Engagement>(main, "engagement");
        // The import is done once the failure is recorded and the private operation token source
        // is cleared.
        await Headless.Until(() => engagement.IntakeFailures.Count > 0 && Get<CancellationTokenSource?>(main, "operation") is null);
        Assert.Equal(2, engagement.Statements.Count);
        Assert.Contains(engagement.IntakeFailures.Keys, key => key.EndsWith("broken.pdf"));
        Assert.True(main.FindControl<Control>("PacketWorkspace")!.IsVisible);
        // The unreadable file goes to the queue, and no dialog opens.
        Assert.Empty(main.OwnedWindows);
        main.Close();
    });

    [Fact]
    public Task ClientFolderImportRecursesIntoSubfolders() => Headless.Run(async () =>
    {
        StatementPdf("client/top.pdf");
        StatementPdf("client/2026/nov/nested.pdf");
        File.WriteAllText(Path.Combine(Folder, "client", "notes.txt"), "not a statement");
        var main = Open();
        await Import(main, Path.Combine(Folder, "client"));
        // Names are sorted because import order is not what is asserted. The text file is not
        // imported.
        Assert.Equal(["nested.pdf", "top.pdf"], Get<Engagement>(main, "engagement").Statements.Select(doc => doc.Name).Order());
        main.Close();
    });

    /// <summary>The layout a user captures from the header row of <paramref name="statement"/>'s first page.</summary>
    static StatementLayout Captured(Statement statement, string name = "Maple checking")
    {
        // The single line starting with "Date Description" is the header row.
        var header = StatementParser.Lines(statement.Pages[0]).Single(line => line.Text.StartsWith("Date Description"));
        BrokerageField[] fields = [BrokerageField.Date, BrokerageField.Description, BrokerageField.Debit, BrokerageField.Credit, BrokerageField.CashBalance];
        // Groups found within the header box are mapped to fields in order. This assumes the five
        // headings give exactly five groups, and a sixth group would index past fields.
        var groups = StatementLayout.Groups(statement.Pages[0], header.Span.Box);
        return new(name, LayoutKind.Bank, [.. groups.Select((group, index) => new LayoutColumn(group.Header, fields[index], group.Position))]);
    }

    [Fact]
    public Task ImportWithASavedLayoutParsesWithThatLayout() => Headless.Run(async () =>
    {
        var source = await DocumentReader.ReadFileAsync(StatementPdf("layout-source.pdf"), null, default);
        var saved = Path.Combine(Folder, "maple.bslayout");
        await StatementLayout.SaveAsync(saved, Captured(source));
        var main = Open();
        // The reopened layout is passed as ImportAsync's second argument, where other tests pass
        // null.
        await (Task)Call(main, "ImportAsync", new[] { await main.StorageProvider.TryGetFileFromPathAsync(new Uri(StatementPdf("layout.pdf"))) }, await StatementLayout.OpenAsync(saved))!;
        var statement = Get<Engagement>(main, "engagement").Statements.Single();
        Assert.Equal("Maple checking", statement.AppliedLayout);
        // With the layout applied, the 500.00 deposit reads as a credit and the 120.25 withdrawal
        // reads as a debit.
        Assert.Equal([500.00m, null], statement.Transactions.Select(row => row.Credit));
        Assert.Equal([null, 120.25m], statement.Transactions.Select(row => row.Debit));
        main.Close();
    });

    [Theory]
    [InlineData(0, "Balance", null)]
    [InlineData(0.05, "Balance", "LAYOUT_SHIFT")]
    [InlineData(0, "Balances", "LAYOUT_HEADER")]
    public async Task ALayoutAppliesOnlyWhereThePageHeaderMatchesIt(double shift, string printedBalance, string? issue)
    {
        var layout = Captured(await DocumentReader.ReadFileAsync(StatementPdf("capture.pdf"), null, default));
        // Only the cash balance column moves left, by the shift. A shift of 0.05 is reported as
        // LAYOUT_SHIFT, and 0 changes nothing.
        layout = layout with { Columns = [.. layout.Columns.Select(column => column.Field == BrokerageField.CashBalance ? column with { Position = column.Position with { X = column.Position.X - shift } } : column)] };
        // Each case writes its own file. Printing "Balances" instead of "Balance" is reported as
        // LAYOUT_HEADER.
        var statement = await DocumentReader.ReadFileAsync(StatementPdf($"variant-{shift}-{printedBalance}.pdf", balance: printedBalance), null, default, layout);
        // Whenever a layout issue is reported, the layout is not applied.
        Assert.Equal(issue is null ? "Maple checking" : null, statement.AppliedLayout);
        Assert.Equal(issue, statement.ExtractionIssues.Select(item => item.Code).SingleOrDefault(code => code.StartsWith("LAYOUT")));
    }

    [Fact]
    public Task CapturingALayoutBuildsItFromTheDrawnHeaderRowAndTrialAsksForActivationBeforeSaving() => Headless.Run(async () =>
    {
        var (main, statement) = await OpenStatement(StatementPdf("capture-window.pdf"));
        var header = StatementParser.Lines(statement.Pages[0]).Single(line => line.Text.StartsWith("Date Description")).Span.Box;
        // Starts the save with the header box as drawn. The task completes only after the editor
        // is answered.
        var saving = (Task)Call(main, "SavePickedLayoutAsync", statement, statement.Pages[0], header)!;
        var editor = await Dialog(main);
        Boxes(editor)[0].Text = "Maple checking";
        // The first combo box is skipped. The rest are one per column group, and their proposals
        // are read through each item's Label property.
        var columns = editor.GetLogicalDescendants().OfType<ComboBox>().Skip(1).ToArray();
        Assert.Equal(["Date", "Description", "Ignore", "Ignore", "Cash balance"], columns.Select(box => box.SelectedItem!.GetType().GetProperty("Label")!.GetValue(box.SelectedItem)));
        Press(editor, "Save layout");
        // A mapping with no amount column is refused.
        Assert.Equal("Map Date, Description and at least one cash amount column.", Error(editor));
        // Each combo lists one entry ahead of the available fields, hence the +1 on each field's
        // index.
        columns[2].SelectedIndex = Array.IndexOf(StatementLayout.AvailableFields(LayoutKind.Bank), BrokerageField.Debit) + 1;
        columns[3].SelectedIndex = Array.IndexOf(StatementLayout.AvailableFields(LayoutKind.Bank), BrokerageField.Credit) + 1;
        Press(editor, "Save layout");
        await saving;
        // No license is attached to this window, so saving asks for activation and no layout file
        // is written.
        Assert.Equal("Review is free. Activate Syvalix to save or export your work.", Text(main, "Activity"));
        Assert.Empty(Directory.GetFiles(Folder, "*.bslayout", SearchOption.AllDirectories).Where(file => file.Contains("Maple checking")));
        main.Close();
    });

    [Fact]
    public Task CancelStopsARunningRead() => Headless.Run(async () =>
    {
        var main = Open();
        var scan = Path.Combine(Folder, "scan.png");
        // The file is an image of page 1 rather than a PDF, so there is no text to take directly.
        // Cancel is clicked right after the import starts.
        File.WriteAllBytes(scan, await DocumentReader.RenderPageAsync(await DocumentReader.ReadFileAsync(StatementPdf("to-scan.pdf"), null, default), 1));
        var reading = Import(main, scan);
        Click(main, "CancelClick");
        await reading;
        Assert.Equal("Import canceled. 0 statements imported.", Text(main, "Activity"));
        Assert.Empty(Get<Engagement>(main, "engagement").Statements);
        main.Close();
    });

    static readonly string[][] ErrorRows = [Rows[0], ["11/07", "Grocery store", "120.25", "", "1,389.75"], ["11/12", "Electric utility", "130.25", "", "1,249.50"]];

    [Fact]
    public Task OpeningAStatementShowsItsBalancesRowsExceptionsAndPages() => Headless.Run(async () =>
    {
        var (main, statement) = await OpenStatement(StatementPdf("open.pdf", "1,249.50", ErrorRows, pages: 2));
        // Calculated: 1,000 + 500 − 120.25 − 130.25 = 1,249.50, which equals the printed closing,
        // so the variance is zero.
        Assert.Equal(["$1,000.00", "$1,249.50", "$1,249.50", "$0.00"], new[] { "OpeningValue", "CalculatedValue", "ClosingValue", "VarianceValue" }.Select(name => Text(main, name)));
        Assert.Equal(3, main.FindControl<ListBox>("TransactionList")!.ItemCount);
        // Row 2 prints 1,389.75 where 1,379.75 follows, and row 3's 1,249.50 is 10.00 below
        // 1,389.75 − 130.25. The editing test shows that correcting row 2 alone clears both
        // exceptions.
        Assert.Equal("Exceptions (2)", main.FindControl<Button>("ExceptionsTab")!.Content);
        Assert.Equal("Page 1 / 2", Text(main, "PageLabel"));
        Click(main, "NextClick");
        // Page turns render asynchronously, and displayedPage tracks the page actually on screen.
        await Headless.Until(() => Get<int>(main, "displayedPage") == 2);
        Assert.Equal("Page 2 / 2", Text(main, "PageLabel"));
        // Back to the page on screen before the other page's render ends: the page stays shown.
        // Page 1 is cached, so the lock holds its render back until both clicks are done.
        lock (statement.PageImages)
        {
            Click(main, "PreviousClick");
            Click(main, "NextClick");
        }
        Assert.True(main.FindControl<Control>("PageCanvas")!.IsVisible && !main.FindControl<Control>("PreviewMessage")!.IsVisible);
        var zoomIn = main.FindControl<StackPanel>("PageTools")!.Children.OfType<Button>().Single(button => button.Content is "+");
        // The + button's position is taken before zooming.
        double place = zoomIn.Bounds.X;
        Click(main, "ZoomInClick");
        Assert.Equal("135%", main.FindControl<Button>("ZoomLabel")!.Content);
        main.UpdateLayout();
        // After layout the + button must not have moved, even though the zoom label's text
        // changed.
        Assert.Equal(place, zoomIn.Bounds.X);
        Click(main, "ZoomFitClick");
        Assert.Equal("Fit", main.FindControl<Button>("ZoomLabel")!.Content);
        main.Close();
    });

    [Fact]
    public Task SelectingARowAFieldABalanceOrAnExceptionShowsItsSource() => Headless.Run(async () =>
    {
        var (main, statement) = await OpenStatement(StatementPdf("trace.pdf", "1,249.50", ErrorRows));
        // Returns the evidence title and the last line of the evidence text, which names the page
        // and the printed words.
        string[] Shown() => [Text(main, "EvidenceTitle")!, Text(main, "EvidenceText")!.Split('\n').Last()];
        main.FindControl<ListBox>("TransactionList")!.SelectedIndex = 1;
        Assert.Equal(["Transaction 2", "Page 1 · 11/07 Grocery store 120.25 1,389.75"], Shown());
        Assert.True(main.FindControl<Control>("Highlight")!.IsVisible && main.FindControl<Control>("EvidenceCrop")!.IsVisible);
        // FieldClick reads the row from the sender's DataContext and the field from its Tag, so
        // any Button carrying both triggers it.
        Call(main, "FieldClick", new Button { DataContext = statement.Transactions[1], Tag = "Debit" }, new RoutedEventArgs());
        Assert.Equal(["Debit · Transaction 2", "Page 1 · 120.25"], Shown());
        Call(main, "CashEvidenceClick", new Button { Tag = "Opening" }, new RoutedEventArgs());
        Assert.Equal(["Opening balance", "Page 1 · 1,000.00"], Shown());
        // The first exception belongs to transaction 2 and points at its printed balance.
        main.FindControl<ListBox>("ExceptionList")!.SelectedIndex = 0;
        Assert.Equal(["Exception · Transaction 2", "Page 1 · 1,389.75"], Shown());
        Assert.True(main.FindControl<Control>("RereadButton")!.IsVisible);
        main.Close();
    });

    [Fact]
    public Task F8AndShiftF8StepThroughExceptionsAndWrapAround() => Headless.Run(async () =>
    {
        var main = Open();
        await Import(main, StatementPdf("steps.pdf", "1,249.50", ErrorRows));
        var exceptions = main.FindControl<ListBox>("ExceptionList")!;
        var visited = new List<int>();
        foreach (var modifiers in new[] { RawInputModifiers.None, RawInputModifiers.None, RawInputModifiers.None, RawInputModifiers.Shift })
        {
            main.KeyPress(Key.F8, modifiers, PhysicalKey.F8, null);
            visited.Add(exceptions.SelectedIndex);
        }
        // With two exceptions, three forward presses give 0, 1 and then wrap to 0. Shift+F8 from
        // the first wraps back to the last.
        Assert.Equal([0, 1, 0, 1], visited);
        Assert.True(main.FindControl<Control>("ExceptionsView")!.IsVisible);
        main.Close();
    });

    [Fact]
    public Task EditingARowNeedsANameAndReasonAndIsRecorded() => Headless.Run(async () =>
    {
        var main = Open();
        await Import(main, StatementPdf("edit.pdf", "1,249.50", ErrorRows));
        var statement = Get<Statement>(main, "statement");
        main.FindControl<ListBox>("TransactionList")!.SelectedIndex = 1;
        Click(main, "EditRowClick");
        var editor = await Dialog(main);
        var boxes = Boxes(editor);
        // Box 4 is the balance. Boxes 5 and 6, the name and the reason, are left blank for the
        // first attempt.
        boxes[4].Text = "1379.75";
        Press(editor, "Save changes");
        Assert.Equal("Enter your name and a reason for this change.", Error(editor));
        boxes[5].Text = "Dana Lee";
        boxes[6].Text = "Printed balance checked";
        Press(editor, "Save changes");
        Assert.Empty(main.OwnedWindows);
        Assert.Equal(1379.75m, statement.Transactions[1].Balance);
        var change = Get<Engagement>(main, "engagement").History.Single();
        // History keeps before and after as plain decimals without grouping.
        Assert.Equal(("Dana Lee", "1389.75", "1379.75", "Printed balance checked"), (change.Actor, change.Before, change.After, change.Reason));
        // Correcting row 2's balance clears both exceptions.
        Assert.Equal("Exceptions (0)", main.FindControl<Button>("ExceptionsTab")!.Content);
        main.Close();
    });

    [Theory]
    [InlineData("13/45", "", "120.25", false, false, "Enter a valid date (such as 10/31) and a description before including this row.")]
    [InlineData("13/45", "", "120.25", false, true, null)]
    [InlineData("11/07", "-5.00", "", false, false, "Enter amounts with up to two decimal places. Credits and debits must be positive or zero.")]
    [InlineData("11/07", "", "120.255", false, false, "Enter amounts with up to two decimal places. Credits and debits must be positive or zero.")]
    [InlineData("11/07", "", "", true, false, "Enter a credit or debit before confirming this row.")]
    public Task RowEditsAreCheckedBeforeTheyApply(string date, string credit, string debit, bool reviewed, bool excluded, string? message) => Headless.Run(async () =>
    {
        var main = Open();
        await Import(main, StatementPdf($"checks-{date.Replace('/', '-')}-{credit}-{debit}-{reviewed}-{excluded}.pdf"));
        main.FindControl<ListBox>("TransactionList")!.SelectedIndex = 1;
        Click(main, "EditRowClick");
        var editor = await Dialog(main);
        // Boxes 0, 2 and 3 are date, credit and debit. Every case gets the same name and reason,
        // so only the row values decide the outcome.
        var boxes = Boxes(editor);
        (boxes[0].Text, boxes[2].Text, boxes[3].Text, boxes[5].Text, boxes[6].Text) = (date, credit, debit, "Dana Lee", "Checked");
        // The first check box marks the row reviewed and the second excludes it.
        var checks = editor.GetLogicalDescendants().OfType<CheckBox>().ToArray();
        (checks[0].IsChecked, checks[1].IsChecked) = (reviewed, excluded);
        Press(editor, "Save changes");
        // A null message means the editor closed. An excluded row is accepted even with an
        // impossible date and no description.
        Assert.Equal(message, main.OwnedWindows.Count == 0 ? null : Error(editor));
        main.Close();
    });

    [Fact]
    public Task ABalanceOverrideAppliesAndABlankRestoresTheCapturedValue() => Headless.Run(async () =>
    {
        var main = Open();
        await Import(main, StatementPdf("balances.pdf"));
        var statement = Get<Statement>(main, "statement");
        async Task Override(string closing)
        {
            Click(main, "BalancesClick");
            var editor = await Dialog(main);
            // Box 1 is the closing balance, and boxes 2 and 3 are the name and the reason.
            var boxes = Boxes(editor);
            (boxes[1].Text, boxes[2].Text, boxes[3].Text) = (closing, "Dana Lee", "Checked the closing balance");
            Press(editor, "Save changes");
            Assert.Empty(main.OwnedWindows);
        }
        await Override("1,400.00");
        // Variance is calculated minus closing: 1,379.75 − 1,400.00 = −20.25, shown with a minus
        // sign.
        Assert.Equal((1400.00m, 1400.00m, "−$20.25"), (statement.ClosingOverride, statement.ClosingValue, Text(main, "VarianceValue")));
        // A blank box removes the override, and the captured closing comes back.
        await Override("");
        Assert.Equal((null, 1379.75m, "$0.00"), (statement.ClosingOverride, statement.ClosingValue, Text(main, "VarianceValue")));
        Assert.Equal(["1379.75 → 1400.00", "1400.00 → 1379.75"], Get<Engagement>(main, "engagement").History.Select(change => change.Before + " → " + change.After));
        main.Close();
    });

    [Fact]
    public Task ReReadingABoxByOcrProposesItsTextAndAppliesTheRecordedCorrection() => Headless.Run(async () =>
    {
        var (main, statement) = await OpenStatement(StatementPdf("reread.pdf", "1,249.50", ErrorRows));
        var row = statement.Transactions[1];
        var printed = statement.Transactions[0].Evidence[Field.Balance].Box;
        // The box is row 1's printed balance, grown by 0.01 on each side horizontally and 0.005
        // vertically. The read for row 2's balance therefore proposes 1,500.00.
        var box = Region.FromEdges(printed.X - 0.01, printed.Y - 0.005, printed.Right + 0.01, printed.Bottom + 0.005);
        Call(main, "FieldClick", new Button { DataContext = row, Tag = "Balance" }, new RoutedEventArgs());
        Click(main, "RereadClick");
        Assert.True(main.FindControl<Control>("RegionActions")!.IsVisible);
        // Escape cancels the pending region pick.
        main.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(main.FindControl<Control>("RegionActions")!.IsVisible);
        Click(main, "RereadClick");
        // Completes the pick with the box directly. The task finishes once the proposal dialog is
        // answered.
        var reading = (Task)Call(main, "CompleteRegionAsync", box)!;
        var proposal = await Dialog(main);
        var boxes = Boxes(proposal);
        Assert.Equal("1,500.00", boxes[0].Text);
        (boxes[1].Text, boxes[2].Text) = ("Dana Lee", "Read the balance again");
        Press(proposal, "Apply correction");
        await reading;
        // The reading replaces row 2's balance, and history records the old printed value.
        Assert.Equal(1500.00m, row.Balance);
        Assert.Equal(("Dana Lee", "1389.75", "1500.00"), Get<Engagement>(main, "engagement").History.Select(change => (change.Actor, change.Before, change.After)).Single());
        main.Close();
    });

    [Theory]
    [InlineData("Card purchase hardware")]
    [InlineData("Grocery supply store")]
    public async Task RegionalOcrKeepsTheWordOrderOfTheField(string description)
    {
        var statement = await DocumentReader.ReadFileAsync(StatementPdf($"{description}.pdf", rows: [Rows[0], ["11/07", description, "120.25", "", "1,379.75"]]), null, default);
        var printed = statement.Transactions[1].Evidence[Field.Description].Box;
        // Same padding as above, around the description, whose words must come back in printed
        // order.
        var reading = await DocumentReader.RecognizeRegionAsync(statement, 1, Region.FromEdges(printed.X - 0.01, printed.Y - 0.005, printed.Right + 0.01, printed.Bottom + 0.005));
        Assert.Equal(description, reading.Text);
    }

    [Fact]
    public Task TheRowOverlayMarksCapturedPossiblyMissedAndExcludedRows() => Headless.Run(async () =>
    {
        var (main, statement) = await OpenStatement(StatementPdf("coverage.pdf", "1,249.50", ErrorRows));
        var missed = statement.Transactions[0];
        // Removing the first row leaves its printed line uncaptured, and the new first row is then
        // excluded.
        statement.Transactions.Remove(missed);
        statement.Transactions[0].Excluded = true;
        Click(main, "ToggleCoverageClick");
        Assert.StartsWith("2 captured · 1 possible misses on this page", Text(main, "CoverageLegend"));
        var marks = SourceCoverage.Inspect(statement);
        // Each mark pairs its captured and excluded flags. The third mark is the uncaptured one.
        Assert.Equal([(true, true), (true, false), (false, false)], marks.Select(mark => (mark.Captured, mark.Excluded)));
        // It sits on the removed row's line, compared to three decimal places.
        Assert.Equal(missed.Source.Box.CenterY, marks[2].Source.Box.CenterY, 3);
        // Adding the source key marks that line as seen. Toggling the overlay off and on redraws
        // the marks.
        Get<Engagement>(main, "engagement").ReviewedSourceRows.Add(SourceCoverage.Key(statement.Id, marks[2].Source));
        Click(main, "ToggleCoverageClick");
        Click(main, "ToggleCoverageClick");
        Assert.StartsWith("2 captured · 0 possible misses on this page", Text(main, "CoverageLegend"));
        // All three marks are still drawn, including the one already seen.
        Assert.Equal(3, main.FindControl<Canvas>("CoverageLayer")!.Children.Count);
        main.Close();
    });

    [Fact]
    public Task OpenOriginalHandsTheFilesPathToTheSystemOpener() => Headless.Run(async () =>
    {
        var bin = Directory.CreateDirectory(Path.Combine(Folder, "bin")).FullName;
        var log = Path.Combine(Folder, "opened.txt");
        // A shell script named xdg-open writes its first argument to the log, and is then made
        // executable.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > '{log}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The file name contains a space, so the log shows whether the path arrived as a single
        // argument.
        var path = StatementPdf("original file.pdf");
        var main = Open();
        await Import(main, path);
        var searched = Environment.GetEnvironmentVariable("PATH");
        // PATH is changed for the whole process, so it is restored in finally even if the click
        // throws.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + searched);
        try { Click(main, "OpenOriginalClick"); }
        finally { Environment.SetEnvironmentVariable("PATH", searched); }
        // The opener runs as a separate process, so the test waits for the log to be written.
        await Headless.Until(() => File.Exists(log) && File.ReadAllText(log).Length > 0);
        Assert.Equal(path, File.ReadAllText(log));
        // Once the file is deleted, the handler reports it as unavailable.
        File.Delete(path);
        Click(main, "OpenOriginalClick");
        Assert.Equal("Could not open the original. The file is unavailable.", Text(main, "Activity"));
        main.Close();
    });

    [Fact]
    public Task TheReviewReportListsHistoryAndOpenExceptionsWhoseLinksOpenTheEvidence() => Headless.Run(async () =>
    {
        var main = Open();
        await Import(main, StatementPdf("report.pdf", "1,249.50", ErrorRows));
        var statement = Get<Statement>(main, "statement");
        // Record adds a history entry directly, without an editor dialog.
        Get<Engagement>(main, "engagement").Record(statement.Id, "Dana Lee", "Edit", "Closing balance", "1249.50", "1250.00", "Checked");
        Click(main, "ReviewHistoryClick");
        var report = await Dialog(main);
        string?[] Texts() => [.. report.GetLogicalDescendants().OfType<TextBlock>().Select(block => block.Text)];
        var tabs = report.GetLogicalDescendants().OfType<TabControl>().Single();
        // Each tab is selected and laid out before its texts are read.
        tabs.SelectedIndex = 1;
        report.UpdateLayout();
        Assert.Contains("Edit · Closing balance", Texts());
        tabs.SelectedIndex = 0;
        report.UpdateLayout();
        Assert.Contains("Awaiting sign-off · 2 open exception(s)", Texts());
        Assert.Contains("RUNNING · report.pdf", Texts());
        // Each open exception has a "Page 1 · p. 1" link, and the second link leads to exception
        // index 1.
        report.GetLogicalDescendants().OfType<Button>().Where(button => (button.Content as string) == "Page 1 · p. 1")
            .ElementAt(1).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Empty(main.OwnedWindows);
        // The report is already closed, and the queued dispatcher work is run before the jump to
        // the exception is checked.
        Dispatcher.UIThread.RunJobs();
        Assert.True(main.FindControl<Control>("ExceptionsView")!.IsVisible);
        Assert.Equal(1, main.FindControl<ListBox>("ExceptionList")!.SelectedIndex);
        main.Close();
    });

    [Fact]
    public Task SignOffRefusesAnEditorAndNeedsOpenExceptionsAcknowledgedWithANote() => Headless.Run(async () =>
    {
        var main = Open();
        await Import(main, StatementPdf("signoff.pdf", "1,249.50", ErrorRows));
        var engagement = Get<Engagement>(main, "engagement");
        engagement.Record(Get<Statement>(main, "statement").Id, "Dana Lee", "Edit", "Closing balance", "1249.50", "1250.00", "Checked");
        Click(main, "SignOffClick");
        var editor = await Dialog(main);
        // Box 0 is the preparer and box 1 the reviewer. The first reviewer differs only in case
        // from the editor recorded above.
        var boxes = Boxes(editor);
        (boxes[0].Text, boxes[1].Text) = ("Pat Quinn", "dana lee");
        Press(editor, "Sign off");
        Assert.Equal("Use a reviewer name distinct from the preparer and editors.", Error(editor));
        boxes[1].Text = "Sam Park";
        Press(editor, "Sign off");
        Assert.Equal("Acknowledge the open exceptions and add a review note.", Error(editor));
        // The single check box acknowledges the open exceptions, and box 2 holds the note.
        editor.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        boxes[2].Text = "Running balances explained by the client";
        Press(editor, "Sign off");
        Assert.Empty(main.OwnedWindows);
        Assert.True(engagement.SignedOff);
        // Sign-off is itself recorded as the last history action.
        Assert.Equal(("Sam Park", "Pat Quinn", "Sign-off"), (engagement.Review!.Reviewer, engagement.Preparer, engagement.History[^1].Action));
        main.Close();
    });

    /// <summary>Parses one page whose lines are given as words and their left edges.</summary>
    static Statement Parse(params (string Text, double X)[][] lines)
    {
        var statement = new Statement("built.pdf", [], ".pdf", null);
        statement.Pages.Add(new SourcePage(1, "PDF text", [.. lines.SelectMany((line, index) => line.SelectMany(word => word.Text.Split(' ')
            .Select((part, at) => new SourceWord(part, new Region(word.X + at * 0.05, 0.1 + index * 0.03, part.Length * 0.008, 0.01)))))]));
        // Parsing fills the statement's transactions and balances from those words.
        StatementParser.Parse(statement);
        return statement;
    }

    /// <summary>
    /// Slash forms put the month first, so 13/01 and 31/10 are refused, and February accepts 29 but
    /// not 30.
    /// </summary>
    [Theory]
    [InlineData("10/31", true)]
    [InlineData("10/31/2026", true)]
    [InlineData("2026-10-31", true)]
    [InlineData("Oct 31", true)]
    [InlineData("10.31.26", true)]
    [InlineData("2/29", true)]
    [InlineData("2/30", false)]
    [InlineData("13/01", false)]
    [InlineData("31/10", false)]
    public void TransactionDatesAreRecognizedInTheirPrintedForms(string text, bool date) =>
        Assert.Equal(date, StatementParser.IsTransactionDate(text));

    /// <summary>
    /// Parentheses, a minus sign or DR make a debit, and a plus sign or CR makes a credit. No sign
    /// leaves the amount unassigned. A minus with CR, or a single decimal place, yields no row.
    /// </summary>
    [Theory]
    [InlineData("(12.00)", null, "12.00", null)]
    [InlineData("-12.00", null, "12.00", null)]
    [InlineData("12.00 DR", null, "12.00", null)]
    [InlineData("+12.00", "12.00", null, null)]
    [InlineData("$1,234.56 CR", "1234.56", null, null)]
    [InlineData("1,234.56", null, null, "1234.56")]
    [InlineData("-12.00 CR", null, null, null)]
    [InlineData("12.0", null, null, null)]
    public void ASignedAmountColumnTakesItsDirectionFromTheAmountsOwnSign(string amount, string? credit, string? debit, string? unassigned)
    {
        // One Amount column with no Withdrawals or Deposits heading. SingleOrDefault gives null
        // when the amount is rejected, and then all three values compare as null.
        var row = Parse([("Date", 0.06), ("Description", 0.15), ("Amount", 0.70)], [("11/03", 0.06), ("Service fee", 0.15), (amount, 0.70)]).Transactions.SingleOrDefault();
        // Values are compared through ToString, so the scale counts: 12.00 must read back as
        // "12.00".
        Assert.Equal((credit, debit, unassigned), (row?.Credit?.ToString(), row?.Debit?.ToString(), row?.UnclassifiedAmount?.ToString()));
    }

    [Theory]
    [InlineData("1,379.75", "1,379.75", "")]
    [InlineData("1,389.75", "1,379.75", "RUNNING")]
    [InlineData("1,379.75", "1,400.00", "ENDING_VARIANCE")]
    [InlineData("", "1,379.75", "RUNNING_MISSING")]
    public void ReconciliationChainsTheOpeningBalanceThroughTheRowsToTheClosingBalance(string printed, string closing, string issues)
    {
        // The computed ending is 1,000 + 500 − 120.25 = 1,379.75 in every case. The printed
        // balance of the second row and the closing vary to raise RUNNING, ENDING_VARIANCE or
        // RUNNING_MISSING.
        var statement = Parse(
            [("Beginning balance", 0.06), ("1,000.00", 0.4)],
            [("Ending balance", 0.06), (closing, 0.4)],
            [("Date", 0.06), ("Description", 0.15), ("Withdrawals", 0.55), ("Deposits", 0.70), ("Balance", 0.85)],
            [("11/03", 0.06), ("Payroll", 0.15), ("500.00", 0.70), ("1,500.00", 0.85)],
            [("11/07", 0.06), ("Grocery", 0.15), ("120.25", 0.55), (printed, 0.85)]);
        var result = Reconciler.Check(statement);
        // Issue codes are joined with commas, so a clean statement gives an empty string.
        Assert.Equal((1379.75m, issues), (result.ComputedEnding, string.Join(",", result.Issues.Select(issue => issue.Code))));
    }

    [Theory]
    [InlineData(false, "Pat Quinn", "Sam Park", true, "Checked", "Import a statement before signing off.")]
    [InlineData(true, "", "Sam Park", true, "Checked", "Enter the preparer's name first.")]
    [InlineData(true, "Pat Quinn", "PAT QUINN", true, "Checked", "Use a reviewer name distinct from the preparer and editors.")]
    [InlineData(true, "Pat Quinn", " Dana Lee ", true, "Checked", "Use a reviewer name distinct from the preparer and editors.")]
    [InlineData(true, "Pat Quinn", " ", true, "Checked", "Use a reviewer name distinct from the preparer and editors.")]
    [InlineData(true, "Pat Quinn", "Sam Park", false, "Checked", "Acknowledge the open exceptions and add a review note.")]
    [InlineData(true, "Pat Quinn", "Sam Park", true, " ", "Acknowledge the open exceptions and add a review note.")]
    [InlineData(true, "Pat Quinn", "Sam Park", true, "Checked", null)]
    public void SignOffNeedsAnIndependentReviewerAndAcknowledgedExceptions(bool imported, string preparer, string reviewer, bool acknowledge, string note, string? error)
    {
        var engagement = new Engagement();
        var statement = new Statement("empty.pdf", [], ".pdf", null);
        if (imported) engagement.Statements.Add(statement);
        // This edit makes its actor an editor, who cannot then sign off. When imported is false
        // the statement is never added, but history still refers to its id.
        engagement.Record(statement.Id, "Dana Lee", "Edit", "Closing balance", "1.00", "2.00", "Checked");
        // An earlier sign-off by the same reviewer does not make them an editor.
        engagement.Record(statement.Id, "Sam Park", "Sign-off", "Engagement", "", "", "Signed");
        engagement.Preparer = preparer;
        // Names are compared ignoring case and outer spaces, and a blank reviewer is refused in
        // the same way. Sign returns the refusal text or null, and SignedOff follows the result.
        Assert.Equal(error, engagement.Sign(reviewer, note, acknowledge));
        Assert.Equal(error is null, engagement.SignedOff);
    }
}
