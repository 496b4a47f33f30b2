using System.Globalization;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace BankStatementsExtractor.Tests;

public class BrokerageTests
{
    // Statement lines: cells split by '|'; "50:Text" starts at x = 50 pt, "330>Text" ends at x = 330 pt.
    static readonly string[] Heading = ["50:Birchwood Securities", "50:Individual Brokerage Account", "50:Account number: 7730-4521"];
    const string HoldingsHeader = "50:Symbol|110:Description|330>Quantity|390>Price|480>Market value|560>Cost basis";
    const string ActivityHeader = "50:Trade date|110:Settle date|170:Activity|240:Symbol|290:Description|440>Quantity|490>Price|560>Amount";

    static string Summary(string label, string amount) => $"50:{label}|330>{amount}";
    static string Holding(string symbol, string quantity, string value = "1,000.00") => $"50:{symbol}|110:{symbol} Fund|330>{quantity}|390>1.00|480>{value}|560>900.00";
    static string Trade(string action, string symbol, string quantity, string amount) => $"50:10/03|110:10/05|170:{action}|240:{symbol}|290:{symbol} Fund|440>{quantity}|490>1.00|560>{amount}";

    static byte[] Pdf(params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.Letter);
        var y = 740.0;
        foreach (var line in lines)
        {
            foreach (var cell in line.Split('|'))
            {
                var split = cell.IndexOfAny([':', '>']);
                var x = double.Parse(cell[..split], CultureInfo.InvariantCulture);
                var text = cell[(split + 1)..];
                if (cell[split] == '>') x -= page.MeasureText(text, 9, new PdfPoint(0, 0), font)[^1].EndBaseLine.X;
                page.AddText(text, 9, new PdfPoint(x, y), font);
            }
            y -= 16;
        }
        return builder.Build();
    }

    static Task<Statement> September() => DocumentReader.ReadAsync("September.pdf", Pdf([.. Heading,
        Summary("Ending account value", "3,000.00"), "50:Holdings", HoldingsHeader,
        Holding("CRGX", "100.000"), Holding("MPLE", "250.000"), Holding("RDGE", "80.000"), "50:End of statement"]));

    static byte[] October() => Pdf([.. Heading,
        Summary("Beginning account value", "3,000.00"), Summary("Ending account value", "3,815.88"),
        Summary("Beginning cash balance", "1,000.00"), Summary("Ending cash balance", "815.88"),
        "50:Holdings", HoldingsHeader, Holding("CRGX", "140.000"), Holding("MPLE", "253.412"), Holding("RDGE", "56.000"),
        "50:Activity", ActivityHeader, Trade("Bought", "CRGX", "40.000", "400.00"), Trade("Reinvestment", "MPLE", "3.412", "34.12"),
        Trade("Sold", "RDGE", "25.000", "250.00"), "50:End of statement"]);

    static object? Call(object target, string name, params object?[] arguments) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, arguments);

    static T Field<T>(MainWindow window, string name) =>
        (T)typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;

    // Adds the statements as ImportAsync does after reading them.
    static MainWindow Window(params Statement[] statements)
    {
        var window = new MainWindow();
        window.Show();
        var item = typeof(MainWindow).GetNestedType("DocumentItem", BindingFlags.NonPublic)!;
        foreach (var statement in statements) Call(window, "AddDocument", Activator.CreateInstance(item, statement, false), true);
        return window;
    }

    static IEnumerable<T> Controls<T>(Window dialog) => dialog.GetLogicalDescendants().OfType<T>();

    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [Fact]
    public Task B2_HoldingAndAccountValuesShowTheirSourceAndARereadCorrectionIsRecorded() => Headless.Run(async () =>
    {
        var october = await DocumentReader.ReadAsync("October.pdf", October());
        var window = Window(october);
        var evidence = window.FindControl<TextBlock>("EvidenceText")!;
        Call(window, "HoldingsClick", null, new RoutedEventArgs());
        var holding = october.Brokerage!.Holdings[1];
        Call(window, "HoldingFieldClick", new Button { DataContext = holding, Tag = "Quantity" }, new RoutedEventArgs());
        Assert.Equal(("Page 1 · 253.412", "253.412"), (evidence.Text, holding.Quantity));
        Assert.Contains(window.FindControl<ItemsControl>("BrokerageFieldList")!.ItemsSource!.Cast<BrokerageValue>(), value => value.Label == "Cost basis");

        Call(window, "AccountValuesClick", null, new RoutedEventArgs());
        Call(window, "BrokerageFieldClick", new Button { DataContext = october.Brokerage.AccountValues[BrokerageField.ClosingAccountValue] }, new RoutedEventArgs());
        Assert.Equal("Page 1 · 3,815.88", evidence.Text);

        // RereadRegionAsync: OCR of the chosen box, then Apply with the reviewer's accepted value.
        var target = Field<RegionCorrection>(window, "evidenceTarget");
        var candidate = await DocumentReader.RecognizeRegionAsync(october, 1, target.Source!.Box);
        Assert.Equal("381588", string.Concat(candidate.Text.Where(char.IsDigit)));
        Assert.Null(target.Apply(Field<Engagement>(window, "engagement"), "Dana", "Checked the page", "3,815.80", candidate));
        Assert.Equal(3815.80m, october.Brokerage.AccountValues[BrokerageField.ClosingAccountValue].Number);
        var entry = Field<Engagement>(window, "engagement").History[^1];
        Assert.Equal(("Regional OCR", "Closing account value", "3815.88", "3815.80"), (entry.Action, entry.Field, entry.Before, entry.After));
        window.Close();
    });

    [Fact]
    public Task B3_SetupRefusesAnUnconfirmedPairThenSavesAndRecordsTheComparison() => Headless.Run(async () =>
    {
        var september = await September();
        var october = await DocumentReader.ReadAsync("October.pdf", October());
        var window = Window(september, october);
        var engagement = Field<Engagement>(window, "engagement");
        var setup = (Task)Call(window, "ConfigureRollforwardAsync")!;
        var dialog = window.OwnedWindows.Single();
        var boxes = Controls<TextBox>(dialog).ToArray();
        (boxes[0].Text, boxes[1].Text, boxes[2].Text, boxes[3].Text) = ("2026-09-30", "2026-10-01", "2026-10-31", "Dana");
        var compare = Controls<Button>(dialog).Single(button => (string?)button.Content == "Compare holdings");
        Click(compare);
        Assert.Contains(Controls<TextBlock>(dialog), text => text.Text == "Confirm that the two statements cover the same account.");
        Assert.Null(engagement.HoldingsComparison);

        Controls<CheckBox>(dialog).Single(box => box.Content is "I verified these statements cover the same account").IsChecked = true;
        Click(compare);
        Assert.Equal(new RollforwardRequest(september.Id, october.Id, new(2026, 9, 30), new(2026, 10, 1), new(2026, 10, 31), true, false), engagement.HoldingsComparison);
        Assert.Equal(("Dana", "Comparison", "Holdings roll-forward"), (engagement.History[^1].Actor, engagement.History[^1].Action, engagement.History[^1].Field));
        for (var wait = 0; wait < 50 && window.OwnedWindows.Count == 0; wait++) await Task.Delay(20);
        var report = window.OwnedWindows.Single();
        Assert.Equal("Holdings roll-forward", report.Title);
        report.Close();
        await setup;
        window.Close();
    });

    [Fact]
    public Task B4_ReportOfAScannedStatementShowsEachSecurityAndItsDifferenceBecomesADecisionAndAnException() => Headless.Run(async () =>
    {
        var render = typeof(DocumentReader).GetMethod("RenderWithPopplerAsync", BindingFlags.Static | BindingFlags.NonPublic)!;
        var scan = await (Task<byte[]>)render.Invoke(null, [October(), 1, CancellationToken.None])!;
        var october = await DocumentReader.ReadAsync("October scan.png", scan);
        var september = await September();
        var window = Window(september, october);
        var engagement = Field<Engagement>(window, "engagement");
        engagement.HoldingsComparison = new(september.Id, october.Id, new(2026, 9, 30), new(2026, 10, 1), new(2026, 10, 31), true, false);
        Call(window, "OpenRollforwardClick", null, new RoutedEventArgs());
        var report = window.OwnedWindows.Single();
        var texts = Controls<TextBlock>(report).Select(text => text.Text).ToArray();
        Assert.Contains("RDGE · Share difference", texts);
        Assert.Contains("Opening 80   Movement -25   Expected 55\nReported 56   Difference -1", texts);
        Assert.Equal(["CRGX · Ties", "MPLE · Ties"], texts.Where(text => text?.EndsWith("· Ties") == true));
        Assert.Contains(Controls<Button>(report), button => (string?)button.Content == "View Activity 3 · Sold: p. 1");
        report.Close();

        Assert.Contains(engagement.Exceptions(), exception => exception == "RDGE · Share difference");
        engagement.PacketReviewEnabled = true;
        var decision = Assert.Single(PacketIntake.Inspect(engagement).Decisions, decision => decision.Code == "ROLLFORWARD");
        Assert.Equal(("RDGE · Share difference", september.Id, october.Id), (decision.Title, decision.DocumentId, decision.RelatedDocumentId));
        Assert.Contains(decision.Detail, engagement.Exceptions());
        window.Close();
    });
}
