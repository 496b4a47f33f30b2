using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace BankStatementsExtractor.Tests;

/// <summary>Import, reading, review and correction jobs, driven through the main window.</summary>
public class ReviewTests
{
    static readonly string Folder = Directory.CreateTempSubdirectory("bse-review-").FullName;
    static readonly string[][] Rows = [["11/03", "Payroll deposit", "", "500.00", "1,500.00"], ["11/07", "Grocery store", "120.25", "", "1,379.75"]];

    /// <summary>A text statement: header, opening and ending balance, then Date / Description / Withdrawals / Deposits / Balance rows.</summary>
    static string StatementPdf(string name, string closing = "1,379.75", string[][]? rows = null, int pages = 1, string balance = "Balance")
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        for (var number = 0; number < pages; number++)
        {
            var page = builder.AddPage(PageSize.Letter);
            double y = 740;
            void Line(params (string Text, double X)[] words) { foreach (var (text, x) in words.Where(word => word.Text.Length > 0)) page.AddText(text, 10, new PdfPoint(x, y), font); y -= 18; }
            Line(("Maple Street Bank", 40));
            Line(("Checking account number: 5512340987", 40));
            Line(("Statement period: November 1, 2026 through November 30, 2026", 40));
            Line(("Beginning balance", 40), ("1,000.00", 250));
            Line(("Ending balance", 40), (closing, 250));
            Line(("Date", 40), ("Description", 90), ("Withdrawals", 350), ("Deposits", 440), (balance, 520));
            foreach (var row in number == 0 ? rows ?? Rows : [])
                Line((row[0], 40), (row[1], 90), (row[2], 358), (row[3], 448), (row[4], 522));
        }
        var path = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    static object? Call(object target, string name, params object?[] args) =>
        target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Single(method => method.Name == name && method.GetParameters().Length == args.Length).Invoke(target, args);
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
        await Until(() => main.FindControl<Image>("PageImage")!.Source is not null);
        return (main, Get<Statement>(main, "statement"));
    }

    static async Task Until(Func<bool> done)
    {
        for (var wait = 0; wait < 600 && !done(); wait++) await Task.Delay(25);
        Assert.True(done());
    }

    static async Task<Window> Dialog(Window owner)
    {
        await Until(() => owner.OwnedWindows.Count > 0);
        return owner.OwnedWindows[^1];
    }

    static TextBox[] Boxes(Window dialog) => [.. dialog.GetLogicalDescendants().OfType<TextBox>()];
    static void Press(Window dialog, string content) => dialog.GetLogicalDescendants().OfType<Button>()
        .First(button => button.Content as string == content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static string? Error(Window dialog) => dialog.GetLogicalDescendants().OfType<TextBlock>().LastOrDefault(block => block.IsVisible && block.Foreground?.ToString() == "#ffa03d31")?.Text;

    [Fact]
    public Task SingleImportOpensTheFileSkipsItsUnchangedRepeatAndReportsAnUnreadableFileInADialog() => Headless.Run(async () =>
    {
        var main = Open();
        var broken = Path.Combine(Folder, "broken.pdf");
        File.WriteAllText(broken, "not a statement");
        var failing = Import(main, broken);
        var notice = await Dialog(main);
        Assert.Contains(notice.GetLogicalDescendants().OfType<TextBlock>(), block => block.Text?.Contains("broken.pdf · ") == true);
        notice.Close();
        await failing;
        Assert.Empty(Get<Engagement>(main, "engagement").IntakeFailures);

        var good = StatementPdf("single.pdf");
        await Import(main, good);
        Assert.Equal("single.pdf", Get<Statement>(main, "statement").Name);
        Assert.True(main.FindControl<Control>("ReviewWorkspace")!.IsVisible);
        await Import(main, good);
        Assert.Equal("Selected statements are already open.", Text(main, "Activity"));
        Assert.Single(Get<Engagement>(main, "engagement").Statements);
        main.Close();
    });

    [Fact]
    public Task SeveralFilesMakeAPacketImportThatQueuesTheUnreadableOne() => Headless.Run(async () =>
    {
        var main = Open();
        var broken = Path.Combine(Folder, "packet", "broken.pdf");
        var first = StatementPdf("packet/first.pdf");
        File.WriteAllText(broken, "not a statement");
        await Import(main, first, StatementPdf("packet/second.pdf", "1,400.00"), broken);
        var engagement = Get<Engagement>(main, "engagement");
        Assert.Equal(2, engagement.Statements.Count);
        Assert.Contains(engagement.IntakeFailures.Keys, key => key.EndsWith("broken.pdf"));
        Assert.True(main.FindControl<Control>("PacketWorkspace")!.IsVisible);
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
        Assert.Equal(["nested.pdf", "top.pdf"], Get<Engagement>(main, "engagement").Statements.Select(doc => doc.Name).Order());
        main.Close();
    });

    /// <summary>The layout a user captures from the header row of <paramref name="statement"/>'s first page.</summary>
    static StatementLayout Captured(Statement statement, string name = "Maple checking")
    {
        var header = StatementParser.Lines(statement.Pages[0]).Single(line => line.Text.StartsWith("Date Description"));
        BrokerageField[] fields = [BrokerageField.Date, BrokerageField.Description, BrokerageField.Debit, BrokerageField.Credit, BrokerageField.CashBalance];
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
        await (Task)Call(main, "ImportAsync", new[] { await main.StorageProvider.TryGetFileFromPathAsync(new Uri(StatementPdf("layout.pdf"))) }, await StatementLayout.OpenAsync(saved))!;
        var statement = Get<Engagement>(main, "engagement").Statements.Single();
        Assert.Equal("Maple checking", statement.AppliedLayout);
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
        layout = layout with { Columns = [.. layout.Columns.Select(column => column.Field == BrokerageField.CashBalance ? column with { Position = column.Position with { X = column.Position.X - shift } } : column)] };
        var statement = await DocumentReader.ReadFileAsync(StatementPdf($"variant-{shift}-{printedBalance}.pdf", balance: printedBalance), null, default, layout);
        Assert.Equal(issue is null ? "Maple checking" : null, statement.AppliedLayout);
        Assert.Equal(issue, statement.ExtractionIssues.Select(item => item.Code).SingleOrDefault(code => code.StartsWith("LAYOUT")));
    }

    [Fact]
    public Task CapturingALayoutBuildsItFromTheDrawnHeaderRowAndTrialAsksForActivationBeforeSaving() => Headless.Run(async () =>
    {
        var (main, statement) = await OpenStatement(StatementPdf("capture-window.pdf"));
        var header = StatementParser.Lines(statement.Pages[0]).Single(line => line.Text.StartsWith("Date Description")).Span.Box;
        var saving = (Task)Call(main, "SavePickedLayoutAsync", statement, statement.Pages[0], header)!;
        var editor = await Dialog(main);
        Boxes(editor)[0].Text = "Maple checking";
        var columns = editor.GetLogicalDescendants().OfType<ComboBox>().Skip(1).ToArray();
        Assert.Equal(["Date", "Description", "Ignore", "Ignore", "Cash balance"], columns.Select(box => box.SelectedItem!.GetType().GetProperty("Label")!.GetValue(box.SelectedItem)));
        Press(editor, "Save layout");
        Assert.Equal("Map Date, Description and at least one cash amount column.", Error(editor));
        columns[2].SelectedIndex = Array.IndexOf(StatementLayout.AvailableFields(LayoutKind.Bank), BrokerageField.Debit) + 1;
        columns[3].SelectedIndex = Array.IndexOf(StatementLayout.AvailableFields(LayoutKind.Bank), BrokerageField.Credit) + 1;
        Press(editor, "Save layout");
        await saving;
        Assert.Equal("Review is free. Activate Syvalix to save or export your work.", Text(main, "Activity"));
        Assert.Empty(Directory.GetFiles(Folder, "*.bslayout", SearchOption.AllDirectories).Where(file => file.Contains("Maple checking")));
        main.Close();
    });

    [Fact]
    public Task CancelStopsARunningRead() => Headless.Run(async () =>
    {
        var main = Open();
        var scan = Path.Combine(Folder, "scan.png");
        File.WriteAllBytes(scan, await DocumentReader.RenderPageAsync(await DocumentReader.ReadFileAsync(StatementPdf("to-scan.pdf"), null, default), 1));
        var reading = Import(main, scan);
        Click(main, "CancelClick");
        await reading;
        Assert.Equal("Import canceled. 0 statements imported.", Text(main, "Activity"));
        Assert.Empty(Get<Engagement>(main, "engagement").Statements);
        main.Close();
    });
}
