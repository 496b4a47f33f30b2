/*
 * Checks brokerage statement reading and the holdings roll-forward end to end. Statements are
 * drawn as one-page PDFs from compact cell strings and read through DocumentReader. They are then
 * either inspected directly or loaded into a shown MainWindow whose private handlers are invoked
 * by reflection. The UI facts cover evidence display, region re-reading, the comparison setup
 * dialog and the roll-forward report. The theories pin the table, cell, summary-line and account
 * rules of extraction, and the validation and per-security arithmetic of HoldingsRollforward,
 * using hand-built Statement and BrokerageRecord objects.
 */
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
    /// <summary>
    /// Symbol and description are left-aligned, while the four numeric columns end at their x. A
    /// header without market value and cost basis is not taken as a holdings table, as the second
    /// table case expects.
    /// </summary>
    const string HoldingsHeader = "50:Symbol|110:Description|330>Quantity|390>Price|480>Market value|560>Cost basis";
    /// <summary>
    /// Activity columns in the same style. A table that lacks settle date, description, price and
    /// amount makes the reader report BROKERAGE_ACTIVITY instead of rows.
    /// </summary>
    const string ActivityHeader = "50:Trade date|110:Settle date|170:Activity|240:Symbol|290:Description|440>Quantity|490>Price|560>Amount";

    /// <summary>
    /// A label at 50 pt with its amount ending at 330 pt. This is the shape the summary cases read
    /// as account values or cash balances.
    /// </summary>
    static string Summary(string label, string amount) => $"50:{label}|330>{amount}";
    /// <summary>
    /// Every holding prints price 1.00 and cost basis 900.00; only the symbol, quantity and market
    /// value vary.
    /// </summary>
    static string Holding(string symbol, string quantity, string value = "1,000.00") => $"50:{symbol}|110:{symbol} Fund|330>{quantity}|390>1.00|480>{value}|560>900.00";
    /// <summary>
    /// Trade date 10/03 and settle date 10/05 both fall inside the 2026-10-01 to 2026-10-31 period
    /// used by the roll-forward, so these trades count on either date basis.
    /// </summary>
    static string Trade(string action, string symbol, string quantity, string amount) => $"50:10/03|110:10/05|170:{action}|240:{symbol}|290:{symbol} Fund|440>{quantity}|490>1.00|560>{amount}";

    /// <summary>
    /// Draws one Letter page in 9 pt Helvetica, with one text line per string, and returns the PDF
    /// bytes for DocumentReader.
    /// </summary>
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
                // Each cell needs a ':' or '>' marker. Everything before the first marker is the x
                // position, parsed with the invariant culture so that '.' is the decimal point.
                var split = cell.IndexOfAny([':', '>']);
                var x = double.Parse(cell[..split], CultureInfo.InvariantCulture);
                var text = cell[(split + 1)..];
                // For right alignment the text is measured from the origin, so the end of its last
                // glyph is its width. Subtracting that width makes '480>1,000.00' finish at x =
                // 480.
                if (cell[split] == '>') x -= page.MeasureText(text, 9, new PdfPoint(0, 0), font)[^1].EndBaseLine.X;
                page.AddText(text, 9, new PdfPoint(x, y), font);
            }
            // Lines step down 16 pt from y = 740, so the fourth string sits at 692. All cells of
            // one string share a baseline.
            y -= 16;
        }
        return builder.Build();
    }

    /// <summary>
    /// Prior-period statement: ending value 3,000.00 and three holdings, CRGX 100, MPLE 250 and
    /// RDGE 80, with no activity table.
    /// </summary>
    static Task<Statement> September() => DocumentReader.ReadAsync("September.pdf", Pdf([.. Heading,
        Summary("Ending account value", "3,000.00"), "50:Holdings", HoldingsHeader,
        Holding("CRGX", "100.000"), Holding("MPLE", "250.000"), Holding("RDGE", "80.000"), "50:End of statement"]));

    /// <summary>
    /// Current period against September: CRGX 100 + 40 bought = 140 and MPLE 250 + 3.412 reinvested
    /// = 253.412. RDGE prints 56 against 80 − 25 sold = 55, which is the one-share gap the report
    /// case looks for. The printed ending cash 815.88 equals 1,000.00 − 400.00 − 34.12 + 250.00.
    /// </summary>
    static byte[] October() => Pdf([.. Heading,
        Summary("Beginning account value", "3,000.00"), Summary("Ending account value", "3,815.88"),
        Summary("Beginning cash balance", "1,000.00"), Summary("Ending cash balance", "815.88"),
        "50:Holdings", HoldingsHeader, Holding("CRGX", "140.000"), Holding("MPLE", "253.412"), Holding("RDGE", "56.000"),
        "50:Activity", ActivityHeader, Trade("Bought", "CRGX", "40.000", "400.00"), Trade("Reinvestment", "MPLE", "3.412", "34.12"),
        Trade("Sold", "RDGE", "25.000", "250.00"), "50:End of statement"]);

    /// <summary>
    /// Invokes a private instance method by name, so handlers run with the sender and event
    /// arguments given. The arguments must match the method's parameters in count and order.
    /// </summary>
    static object? Call(object target, string name, params object?[] arguments) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, arguments);

    /// <summary>
    /// Reads a private field of the window, such as the engagement or the current evidence target.
    /// </summary>
    static T Field<T>(MainWindow window, string name) =>
        (T)typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;

    // Adds the statements as ImportAsync does after reading them.
    static MainWindow Window(params Statement[] statements)
    {
        var window = new MainWindow();
        window.Show();
        // DocumentItem is private to the window, so it is created by reflection from the statement
        // and a false flag, then passed to AddDocument with true.
        var item = typeof(MainWindow).GetNestedType("DocumentItem", BindingFlags.NonPublic)!;
        foreach (var statement in statements) Call(window, "AddDocument", Activator.CreateInstance(item, statement, false), true);
        return window;
    }

    /// <summary>
    /// Searches the logical tree, which reaches controls nested inside a dialog's panels.
    /// </summary>
    static IEnumerable<T> Controls<T>(Window dialog) => dialog.GetLogicalDescendants().OfType<T>();

    /// <summary>
    /// Raising the Click routed event runs the button's handlers directly, without pointer input.
    /// </summary>
    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [Fact]
    public Task B2_HoldingAndAccountValuesShowTheirSourceAndARereadCorrectionIsRecorded() => Headless.Run(async () =>
    {
        var october = await DocumentReader.ReadAsync("October.pdf", October());
        var window = Window(october);
        var evidence = window.FindControl<TextBlock>("EvidenceText")!;
        // Switches the window to the holdings view before a holding field is chosen.
        Call(window, "HoldingsClick", null, new RoutedEventArgs());
        // Holdings[1] is MPLE. Its fractional quantity shows whether the printed text is kept
        // exactly as read.
        var holding = october.Brokerage!.Holdings[1];
        // A bare Button stands in for the row control: the handler takes the record from
        // DataContext and the field name from Tag.
        Call(window, "HoldingFieldClick", new Button { DataContext = holding, Tag = "Quantity" }, new RoutedEventArgs());
        // The evidence line names the page and the printed text, and Quantity stays the string
        // 253.412.
        Assert.Equal(("Page 1 · 253.412", "253.412"), (evidence.Text, holding.Quantity));
        // The field list for the chosen holding also offers its cost basis.
        Assert.Contains(window.FindControl<ItemsControl>("BrokerageFieldList")!.ItemsSource!.Cast<BrokerageValue>(), value => value.Label == "Cost basis");

        Call(window, "AccountValuesClick", null, new RoutedEventArgs());
        // AccountValues is keyed by BrokerageField, so the closing value is chosen through the
        // same click path as any field button.
        Call(window, "BrokerageFieldClick", new Button { DataContext = october.Brokerage.AccountValues[BrokerageField.ClosingAccountValue] }, new RoutedEventArgs());
        Assert.Equal("Page 1 · 3,815.88", evidence.Text);

        // RereadRegionAsync: OCR of the chosen box, then Apply with the reviewer's accepted value.
        var target = Field<RegionCorrection>(window, "evidenceTarget");
        // Runs OCR on page 1 within the box recorded as the source of the chosen value.
        var candidate = await DocumentReader.RecognizeRegionAsync(october, 1, target.Source!.Box);
        // Only digits are compared, so separators or spacing in the recognized text do not matter:
        // 3,815.88 reduces to 381588.
        Assert.Equal("381588", string.Concat(candidate.Text.Where(char.IsDigit)));
        // Apply returns null when it succeeds. The reviewer's 3,815.80 is stored even though OCR
        // read 3,815.88.
        Assert.Null(target.Apply(Field<Engagement>(window, "engagement"), "Dana", "Checked the page", "3,815.80", candidate));
        Assert.Equal(3815.80m, october.Brokerage.AccountValues[BrokerageField.ClosingAccountValue].Number);
        var entry = Field<Engagement>(window, "engagement").History[^1];
        // The history entry stores both numbers without thousands separators: 3815.88 before and
        // 3815.80 after.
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
        // The setup task stays pending while its dialog is open. It is awaited only after the
        // report it opens has been closed.
        var setup = (Task)Call(window, "ConfigureRollforwardAsync")!;
        var dialog = window.OwnedWindows.Single();
        // The boxes come in dialog order: prior close date, current start, current end, then the
        // actor's name.
        var boxes = Controls<TextBox>(dialog).ToArray();
        (boxes[0].Text, boxes[1].Text, boxes[2].Text, boxes[3].Text) = ("2026-09-30", "2026-10-01", "2026-10-31", "Dana");
        var compare = Controls<Button>(dialog).Single(button => (string?)button.Content == "Compare holdings");
        var sameAccount = Controls<CheckBox>(dialog).Single(box => box.Content is "I verified these statements cover the same account");
        Assert.False(sameAccount.IsChecked);
        // With the same-account box unchecked, Compare shows the message and stores no comparison.
        Click(compare);
        Assert.Contains(Controls<TextBlock>(dialog), text => text.Text == "Confirm that the two statements cover the same account.");
        Assert.Null(engagement.HoldingsComparison);

        sameAccount.IsChecked = true;
        Click(compare);
        // The saved request pairs the prior and current Ids with the three typed dates,
        // same-account confirmation true and trade-date basis false.
        Assert.Equal(new RollforwardRequest(september.Id, october.Id, new(2026, 9, 30), new(2026, 10, 1), new(2026, 10, 31), true, false), engagement.HoldingsComparison);
        Assert.Equal(("Dana", "Comparison", "Holdings roll-forward"), (engagement.History[^1].Actor, engagement.History[^1].Action, engagement.History[^1].Field));
        // The report opens asynchronously after the click. This loop polls up to 50 times at 20
        // ms, about one second, before requiring exactly one owned window.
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
        // The renderer is private and static, so it is fetched by reflection and invoked with the
        // PDF bytes, page 1 and no cancellation.
        var render = typeof(DocumentReader).GetMethod("RenderWithPopplerAsync", BindingFlags.Static | BindingFlags.NonPublic)!;
        var scan = await (Task<byte[]>)render.Invoke(null, [October(), 1, CancellationToken.None])!;
        // Reading the rendered image under a .png name makes the October statement come from a
        // scan rather than from PDF text.
        var october = await DocumentReader.ReadAsync("October scan.png", scan);
        var september = await September();
        var window = Window(september, october);
        var engagement = Field<Engagement>(window, "engagement");
        // Setting the request directly skips the setup dialog; OpenRollforwardClick then builds
        // the report from this request.
        engagement.HoldingsComparison = new(september.Id, october.Id, new(2026, 9, 30), new(2026, 10, 1), new(2026, 10, 31), true, false);
        Call(window, "OpenRollforwardClick", null, new RoutedEventArgs());
        var report = window.OwnedWindows.Single();
        var texts = Controls<TextBlock>(report).Select(text => text.Text).ToArray();
        Assert.Contains("RDGE · Share difference", texts);
        // RDGE: opening 80 plus movement −25 gives an expected 55. The reported 56 makes the
        // difference 55 − 56 = −1.
        Assert.Contains("Opening 80   Movement -25   Expected 55\nReported 56   Difference -1", texts);
        // CRGX (100 + 40 = 140) and MPLE (250 + 3.412 = 253.412) tie, and they are the only rows
        // that tie.
        Assert.Equal(["CRGX · Ties", "MPLE · Ties"], texts.Where(text => text?.EndsWith("· Ties") == true));
        // The sold trade, the third activity row on page 1, is offered as a button that leads to
        // its source.
        Assert.Contains(Controls<Button>(report), button => (string?)button.Content == "Activity 3 · Sold · p. 1");
        report.Close();

        // The RDGE difference appears under the same title among the engagement's exceptions.
        Assert.Contains(engagement.Exceptions(), exception => exception == "RDGE · Share difference");
        engagement.PacketReviewEnabled = true;
        // With packet review enabled, Inspect yields exactly one ROLLFORWARD decision. That
        // decision links the prior statement as its document and the current one as the related
        // document.
        var decision = Assert.Single(PacketIntake.Inspect(engagement).Decisions, decision => decision.Code == "ROLLFORWARD");
        Assert.Equal(("RDGE · Share difference", september.Id, october.Id), (decision.Title, decision.DocumentId, decision.RelatedDocumentId));
        Assert.Contains(decision.Detail, engagement.Exceptions());
        window.Close();
    });

    /// <summary>
    /// A complete CRGX holding and a complete bought trade. The table theory reuses them under
    /// different headers and sections.
    /// </summary>
    const string HoldingRow = "50:CRGX|110:CRGX Fund|330>140.000|390>1.00|480>1,000.00|560>900.00";
    const string TradeRow = "50:10/03|110:10/05|170:Bought|240:CRGX|290:CRGX Fund|440>40.000|490>1.00|560>400.00";

    /// <summary>
    /// Puts the standard three-line heading in front of the given lines.
    /// </summary>
    static Task<Statement> Read(params string[] lines) => DocumentReader.ReadAsync("Statement.pdf", Pdf([.. Heading, .. lines]));

    /// <summary>
    /// Joins each distinct issue code as ' · CODE'. The result is an empty string when the
    /// statement has no issues.
    /// </summary>
    static string Codes(Statement statement) => string.Concat(statement.ExtractionIssues.Select(issue => " · " + issue.Code).Distinct());

    [Theory]
    [InlineData("", HoldingsHeader, HoldingRow, "1 holdings · 0 activity · 0 pending")]
    [InlineData("", "50:Symbol|110:Description|330>Quantity|390>Price", HoldingRow, "0 holdings · 0 activity · 0 pending")]
    [InlineData("", ActivityHeader, TradeRow, "0 holdings · 1 activity · 0 pending")]
    [InlineData("50:Pending settlements", ActivityHeader, TradeRow, "0 holdings · 0 activity · 1 pending")]
    [InlineData("50:Activity", "50:Trade date|170:Activity|240:Symbol|440>Quantity", TradeRow, "0 holdings · 0 activity · 0 pending · BROKERAGE_ACTIVITY")]
    [InlineData("50:Activity", "50:Date|290:Description|560>Amount", "50:10/28|290:Advisory fee|560>60.00", "0 holdings · 1 activity · 0 pending")]
    [InlineData("50:Disclosures", "50:Date|290:Description|560>Amount", "50:10/28|290:Advisory fee|560>60.00", "0 holdings · 0 activity · 0 pending")]
    public async Task TheHeaderAndItsSectionDecideWhichTableARowBelongsTo(string section, string header, string row, string expected)
    {
        // An empty section is dropped, so the header follows the heading directly.
        var statement = await Read([.. new[] { section }.Where(line => line.Length > 0), header, row]);
        var activity = statement.Transactions;
        // A pending row is excluded from activity yet flagged PendingSettlement: in the Pending
        // settlements case it counts as 0 activity and 1 pending. The fee row under Activity
        // counts as activity, while the same row under Disclosures is read as neither.
        Assert.Equal(expected, $"{statement.Brokerage!.Holdings.Count} holdings · {activity.Count(line => !line.Excluded)} activity · " +
            $"{activity.Count(line => line.Brokerage!.PendingSettlement)} pending{Codes(statement)}");
    }

    [Theory]
    [InlineData("3.412", "1,000.00", "3.412 · 1000.00")]
    [InlineData("3.412", "(1,000.00)", "3.412 · -1000.00")]
    [InlineData("3.412", "1,000.005", "3.412 ·  · Holding 1. Check market value.")]
    [InlineData("3.412", "-", "3.412 ·  · Holding 1. Market value is missing.")]
    [InlineData("-", "1,000.00", " · 1000.00 · Holding 1. Quantity is missing.")]
    public async Task HoldingCellsKeepTheirPrecisionAndFlagWhatCannotBeRead(string quantity, string value, string expected)
    {
        // Only the quantity and market value cells vary; the symbol, price and cost basis stay
        // fixed.
        var statement = await Read(HoldingsHeader, $"50:CRGX|110:CRGX Fund|330>{quantity}|390>1.00|480>{value}|560>900.00");
        var holding = Assert.Single(statement.Brokerage!.Holdings);
        // An unreadable cell leaves its number null, which joins as an empty piece, and the issue
        // messages follow. For example, (1,000.00) reads as −1000.00, 1,000.005 has a third
        // decimal and is refused, and '-' counts as missing.
        Assert.Equal(expected, string.Join(" · ", [holding.Values.GetValueOrDefault(BrokerageField.Quantity)?.Number,
            holding.Values.GetValueOrDefault(BrokerageField.MarketValue)?.Number, .. statement.ExtractionIssues.Select(issue => issue.Message)]));
    }

    [Theory]
    [InlineData("Bought", "400.00", "debit 400.00")]
    [InlineData("Dividend", "12.00", "credit 12.00")]
    [InlineData("Journal", "+50.00", "credit 50.00")]
    [InlineData("Journal", "50.00", "unassigned 50.00 · Cash direction is unclear. Check the activity and assign the amount.")]
    [InlineData("Sold", "-250.00", "unassigned -250.00 · The printed amount sign conflicts with the activity type.")]
    public async Task CashDirectionComesFromThePrintedSignOrTheActivity(string action, string amount, string expected)
    {
        // The amount cell is printed exactly as given, so a leading sign reaches the reader.
        var statement = await Read(ActivityHeader, $"50:10/03|110:10/05|170:{action}|240:CRGX|290:CRGX Fund|440>1.000|490>1.00|560>{amount}");
        var row = Assert.Single(statement.Transactions);
        // Credit is checked first, then debit. A row with neither reports its UnclassifiedAmount.
        var cash = row.Credit is { } credit ? $"credit {credit}" : row.Debit is { } debit ? $"debit {debit}" : $"unassigned {row.UnclassifiedAmount}";
        // Only the first extraction note is compared. Bought is a debit and Dividend a credit by
        // type. Journal needs a printed '+' to be a credit. Sold printed with '−' conflicts with
        // its type and stays unassigned with its sign kept.
        Assert.Equal(expected, string.Join(" · ", [cash, .. row.ExtractionNotes.Take(1)]));
    }

    [Theory]
    [InlineData("50:Beginning account value|330>3,000.00", "OpeningAccountValue 3000.00")]
    [InlineData("50:Total holdings market value|330>2,800.00", "TotalHoldings 2800.00")]
    [InlineData("50:Ending cash balance|330>815.88", "cash 815.88 · BROKERAGE_ACTIVITY")]
    [InlineData("50:Ending account value|330>3,815.88|400>3,000.00", " · BROKERAGE_CONTROL")]
    [InlineData("50:Ending account value|330>3,815.88\n50:Ending account value|330>3,800.00", "ClosingAccountValue 3815.88 · BROKERAGE_VALUE")]
    [InlineData("50:Ending cash balance|330>815.88\n50:Ending cash balance|330>800.00", "cash 815.88 · BROKERAGE_CASH · BROKERAGE_ACTIVITY")]
    public async Task SummaryLinesGiveTheAccountValuesAndTheCashBalances(string lines, string expected)
    {
        // A case may hold two summary lines separated by '\n'.
        var statement = await Read(lines.Split('\n'));
        var values = statement.Brokerage!.AccountValues.Values.Select(value => $"{value.Field} {value.Number}");
        // Closing cash is listed only when the statement has a Closing value. A second amount on
        // one label line gives no value and BROKERAGE_CONTROL. A repeated label with another
        // amount keeps the first and adds BROKERAGE_VALUE, or BROKERAGE_CASH for cash.
        Assert.Equal(expected, string.Join(" ", [.. values, .. statement.Closing is { } closing ? [$"cash {closing.Value}"] : Array.Empty<string>()]) + Codes(statement));
    }

    [Theory]
    [InlineData("50:Account number: XXXX-4521", "77304521 False")]
    [InlineData("50:Account ending in 4521", "77304521 False")]
    [InlineData("50:Account number: 8810-4521", " True · BROKERAGE_ACCOUNTS")]
    [InlineData("50:Account number: 7730-9999", " True · BROKERAGE_ACCOUNTS")]
    public async Task AnotherAccountNumberMarksTheStatementAsMultipleAccounts(string line, string expected)
    {
        // The added line follows the heading's 7730-4521 line. A masked or last-four match keeps
        // 77304521 as the account. Any other full number leaves the AccountId empty, sets
        // MultipleAccounts and adds BROKERAGE_ACCOUNTS.
        var statement = await Read(line, HoldingsHeader, HoldingRow);
        Assert.Equal(expected, $"{statement.Brokerage!.AccountId} {statement.Brokerage.MultipleAccounts}{Codes(statement)}");
    }

    /// <summary>
    /// All hand-built evidence sits on page 1 in the same small box; only the text differs.
    /// </summary>
    static SourceSpan Span(string text) => new(1, new Region(0.1, 0.1, 0.1, 0.01), text, null);

    /// <summary>
    /// A null text leaves the field out of Values altogether. Only Quantity gets a number, parsed
    /// with the invariant culture, so '0.5' becomes 0.5.
    /// </summary>
    static BrokerageRecord Record(params (BrokerageField Field, string? Text)[] cells)
    {
        var record = new BrokerageRecord(Span("row"));
        foreach (var (field, text) in cells.Where(cell => cell.Text is not null))
            record.Values[field] = new(field, Span(text!), field == BrokerageField.Quantity ? decimal.Parse(text!, CultureInfo.InvariantCulture) : null);
        return record;
    }

    static Statement Holdings(string name, params (string Symbol, string? Quantity)[] holdings)
    {
        // Both statements of a comparison get the same AccountId, so the account check passes
        // unless a case changes it.
        var statement = new Statement(name, [], ".pdf", null) { Brokerage = new() { AccountId = "77304521" } };
        foreach (var (symbol, quantity) in holdings)
            statement.Brokerage.Holdings.Add(Record((BrokerageField.Symbol, symbol), (BrokerageField.Quantity, quantity)));
        return statement;
    }

    static Transaction Activity(Statement statement, string action, string symbol, string? quantity, string trade = "10/03", string settle = "10/05")
    {
        // The number is the count plus one, so the first row appears as 'Activity 1' in messages.
        // The trade date also becomes the transaction Date.
        var row = new Transaction(statement.Transactions.Count + 1, Span(action)) { Date = trade, Brokerage = Record((BrokerageField.Date, trade),
            (BrokerageField.SettlementDate, settle), (BrokerageField.Activity, action), (BrokerageField.Symbol, symbol), (BrokerageField.Quantity, quantity)) };
        statement.Transactions.Add(row);
        return row;
    }

    static (Engagement, RollforwardRequest) Comparison(Statement prior, Statement current, bool useTradeDate = false)
    {
        var engagement = new Engagement();
        engagement.Statements.AddRange([prior, current]);
        // Prior close 2026-09-30, current period 2026-10-01 to 2026-10-31, and the same account
        // confirmed. Only the date basis varies between calls.
        return (engagement, new(prior.Id, current.Id, new(2026, 9, 30), new(2026, 10, 1), new(2026, 10, 31), true, useTradeDate));
    }

    [Theory]
    [InlineData("valid", null)]
    [InlineData("masked account", null)]
    [InlineData("period of 366 days", null)]
    [InlineData("same statement", "Choose two different brokerage statements.")]
    [InlineData("bank statement", "Choose two different brokerage statements.")]
    [InlineData("multiple accounts", "Use statements for one account at a time.")]
    [InlineData("other account", "The statements show different brokerage account identifiers.")]
    [InlineData("unconfirmed", "Confirm that the two statements cover the same account.")]
    [InlineData("gap after prior close", "Use consecutive periods and a current period no longer than one year.")]
    [InlineData("end before start", "Use consecutive periods and a current period no longer than one year.")]
    [InlineData("period of 367 days", "Use consecutive periods and a current period no longer than one year.")]
    [InlineData("no current holdings", "Both statements need captured holdings to run the comparison.")]
    public void ValidateRefusesWhatCannotBeCompared(string setup, string? expected)
    {
        var prior = Holdings("September.pdf", ("CRGX", "100"));
        var current = Holdings("October.pdf", ("CRGX", "100"));
        var (engagement, request) = Comparison(prior, current);
        // Each named setup changes one part of an otherwise valid request. 366 days after the
        // start is still accepted and 367 is refused. A start of October 2 leaves a gap after the
        // September 30 close.
        request = setup switch
        {
            "same statement" => request with { Current = prior.Id },
            "unconfirmed" => request with { SameAccountConfirmed = false },
            "gap after prior close" => request with { Start = new(2026, 10, 2) },
            "end before start" => request with { End = new(2026, 9, 30) },
            "period of 366 days" => request with { End = request.Start.AddDays(366) },
            "period of 367 days" => request with { End = request.Start.AddDays(367) },
            _ => request
        };
        // The masked identifier is expected to pass, while a different full identifier is refused.
        if (setup == "masked account") current.Brokerage!.AccountId = "XXXX4521";
        if (setup == "other account") current.Brokerage!.AccountId = "88104521";
        if (setup == "multiple accounts") current.Brokerage!.MultipleAccounts = true;
        if (setup == "no current holdings") current.Brokerage!.Holdings.Clear();
        // A statement without brokerage data gets the same message as choosing one statement
        // twice.
        if (setup == "bank statement") current.Brokerage = null;
        // Validate returns null when the comparison can run, and otherwise the message shown to
        // the user.
        Assert.Equal(expected, HoldingsRollforward.Validate(engagement, request));
    }

    /// <summary>
    /// Bought 10 on an opening of 100 expects 110: a reported 110 ties with 0, and a reported 111
    /// gives −1. A settlement on 11/02, after the 10/31 end, needs review unless the trade-date
    /// basis is chosen. A Dividend without quantity ties. A split, a missing quantity or an
    /// excluded row sends the row to review.
    /// </summary>
    [Theory]
    [InlineData("Bought", "10", "10/03", "10/05", false, false, "110", "Ties 0")]
    [InlineData("Reinvestment", "0.5", "10/03", "10/05", false, false, "100.5", "Ties 0.0")]
    [InlineData("Sold", "-10", "10/03", "10/05", false, false, "90", "Ties 0")]
    [InlineData("Bought", "10", "10/03", "10/05", false, false, "111", "Share difference -1")]
    [InlineData("Dividend", null, "10/03", "10/05", false, false, "100", "Ties 0")]
    [InlineData("Bought", "10", "10/30", "11/02", false, false, "110", "Review · Activity 1 date needs review")]
    [InlineData("Bought", "10", "10/30", "11/02", true, false, "110", "Ties 0")]
    [InlineData("Stock split", "100", "10/03", "10/05", false, false, "200", "Review · Activity 1 needs corporate-action or transfer review")]
    [InlineData("Bought", null, "10/03", "10/05", false, false, "110", "Review · Activity 1 quantity is missing")]
    [InlineData("Bought", "10", "10/03", "10/05", false, true, "110", "Review · Activity 1 was excluded. Verify its effect on shares.")]
    public void EachSecurityRollsFromItsOpeningThroughItsActivityToTheReportedQuantity(string action, string? quantity, string trade, string settle,
        bool useTradeDate, bool excluded, string reported, string expected)
    {
        var prior = Holdings("September.pdf", ("CRGX", "100"));
        var current = Holdings("October.pdf", ("CRGX", reported));
        // The exclusion flag of the single activity row comes from the case.
        Activity(current, action, "CRGX", quantity, trade, settle).Excluded = excluded;
        var (engagement, request) = Comparison(prior, current, useTradeDate);
        // One security on both sides gives one row. Status and Difference are joined and trimmed,
        // so a row without a difference reads as its status alone.
        var row = Assert.Single(HoldingsRollforward.Calculate(engagement, request).Rows);
        Assert.Equal(expected, $"{row.Status} {row.Difference}".Trim());
    }

    [Theory]
    [InlineData("activity without symbol", "Activity 2 may affect shares and has no reliable symbol.", "Review · incomplete evidence")]
    [InlineData("holding without symbol", "Current holding has no reliable symbol in October.pdf.", "Review · incomplete evidence")]
    [InlineData("unread page", "A source page could not be read. Check the completeness of the holdings and activity.", "Review · incomplete evidence")]
    [InlineData("activity layout issue", "The current activity layout needs review before confirming position movements.", "Review · incomplete evidence")]
    [InlineData("prior quantity missing", null, "Review · incomplete evidence")]
    [InlineData("new position", null, "Ties")]
    public void StatementNotesWithholdActivityFromEveryRow(string setup, string? note, string status)
    {
        // Each setup adds one defect to an otherwise tying CRGX roll-forward of 100 + 10 = 110.
        var prior = Holdings("September.pdf", ("CRGX", setup == "prior quantity missing" ? null : "100"));
        var current = Holdings("October.pdf", ("CRGX", setup == "new position" ? "10" : "110"));
        Activity(current, "Bought", "CRGX", "10");
        if (setup == "activity without symbol") Activity(current, "Sold", "", "5");
        if (setup == "holding without symbol") current.Brokerage!.Holdings.Add(Record((BrokerageField.Quantity, "5")));
        if (setup == "unread page") current.Pages.Add(new(1, "Tesseract OCR", [], "OCR returned no readable words."));
        if (setup == "activity layout issue") current.ExtractionIssues.Add(new("BROKERAGE_ACTIVITY", "Could not identify columns in an activity table."));
        // The prior holding becomes MPLE at 0, so CRGX has no opening row. 0 + 10 bought against
        // 10 reported ties with no note.
        if (setup == "new position") prior.Brokerage!.Holdings[0] = Record((BrokerageField.Symbol, "MPLE"), (BrokerageField.Quantity, "0"));
        var (engagement, request) = Comparison(prior, current);
        var report = HoldingsRollforward.Calculate(engagement, request);
        // A statement-level note holds back all activity, so even the tying CRGX row becomes
        // 'Review · incomplete evidence'. A missing prior quantity does the same without a note.
        Assert.Equal(note is null ? [] : [note], report.Notes);
        Assert.Equal(status, report.Rows.Single(row => row.Symbol == "CRGX").Status);
    }
}
