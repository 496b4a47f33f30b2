/*
 * Runs MainWindow's private sample handlers by reflection inside a headless Avalonia session, then
 * checks the engagement they loaded against the domain calculations. Start invokes a handler and
 * polls the private operation field until it becomes null. Tests whose handler opens a dialog call
 * TakeDialog instead, which reads the dialog's text and closes it. Because handlers and fields are
 * found by name at run time, renaming them breaks these tests only when they run. The last test
 * only opens the sample workbook found under the test's base directory.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ClosedXML.Excel;

namespace BankStatementsExtractor.Tests;

/// <summary>The sample jobs, started through the window's own handlers as its buttons start them.</summary>
public class SampleTests
{
    /// <summary>
    /// Handlers and state fields are private instance members, so every lookup needs both flags;
    /// without NonPublic the lookup returns null and the following member access throws.
    /// </summary>
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    static async Task<MainWindow> Start(string handler)
    {
        var main = new MainWindow();
        main.Show();
        // Handlers have the Click signature (sender, RoutedEventArgs), so the window itself is
        // passed as the sender.
        typeof(MainWindow).GetMethod(handler, Private)!.Invoke(main, [main, new RoutedEventArgs()]);
        // The pause gives the handler time to set operation; polling at once could find it still
        // null and return before the job has started.
        await Task.Delay(50);
        // A null operation field is taken to mean the sample job has finished.
        await Headless.Until(() => typeof(MainWindow).GetField("operation", Private)!.GetValue(main) is null);
        return main;
    }

    /// <summary>
    /// The handlers leave the loaded statements, ledgers and comparisons in this private field,
    /// which the tests then inspect directly.
    /// </summary>
    static Engagement EngagementOf(MainWindow main) => (Engagement)typeof(MainWindow).GetField("engagement", Private)!.GetValue(main)!;

    /// <summary>Waits for the report or notice the handler opens over the window, returns its text and closes it.</summary>
    static async Task<string> TakeDialog(MainWindow main)
    {
        // The last owned window is taken as the newest dialog.
        await Headless.Until(() => main.OwnedWindows.Any());
        var dialog = main.OwnedWindows.Last();
        // The pause lets the dialog build its visual tree, so its text blocks and buttons can be
        // found.
        await Task.Delay(100);
        // Button content that is not a string becomes null, which string.Join writes as an empty
        // line.
        var text = string.Join("\n", dialog.GetVisualDescendants().OfType<TextBlock>().Select(block => block.Text)
            .Concat(dialog.GetVisualDescendants().OfType<Button>().Select(button => button.Content as string)));
        dialog.Close();
        return text;
    }

    [Fact]
    public Task BankSampleOpensReconciled() => Headless.Run(async () =>
    {
        var main = await Start("SampleClick");
        var statement = Assert.Single(EngagementOf(main).Statements);
        Assert.NotEmpty(statement.Transactions);
        // The reconciliation is recomputed apart from the window, and the window's VarianceValue
        // must show the same zero as "$0.00".
        var result = Reconciler.Check(statement);
        Assert.Equal(0m, result.Variance);
        Assert.Empty(result.Issues);
        Assert.Equal("$0.00", main.FindControl<TextBlock>("VarianceValue")!.Text);
        main.Close();
    });

    [Fact]
    public Task BrokerageScanOpensWithActivityHoldingsAndAccountValues() => Headless.Run(async () =>
    {
        var main = await Start("BrokerageSampleClick");
        var statement = Assert.Single(EngagementOf(main).Statements);
        Assert.NotEmpty(statement.Transactions);
        Assert.Contains(statement.Brokerage!.Holdings, holding => holding.Symbol == "ALDR" && holding.Values.ContainsKey(BrokerageField.MarketValue));
        Assert.Contains(BrokerageField.ClosingAccountValue, statement.Brokerage.AccountValues.Keys);
        Assert.True(main.FindControl<Control>("HoldingsTab")!.IsVisible);
        main.Close();
    });

    [Fact]
    public Task HoldingsComparisonSampleTies() => Headless.Run(async () =>
    {
        var main = new MainWindow();
        main.Show();
        // Start is not used here because this handler leaves a dialog open, so TakeDialog waits
        // for the dialog instead.
        typeof(MainWindow).GetMethod("SampleRollforwardClick", Private)!.Invoke(main, [main, new RoutedEventArgs()]);
        var report = await TakeDialog(main);
        var engagement = EngagementOf(main);
        var rows = HoldingsRollforward.Calculate(engagement, engagement.HoldingsComparison!).Rows;
        Assert.Equal(5, rows.Count);
        Assert.All(rows, row => Assert.Equal("Ties", row.Status));
        Assert.Contains("MPLE", report);
        main.Close();
    });

    [Fact]
    public Task PacketSampleQueuesRealDecisions() => Headless.Run(async () =>
    {
        var main = await Start("PacketSampleClick");
        Assert.True(main.FindControl<Control>("PacketWorkspace")!.IsVisible);
        var decisions = PacketIntake.Inspect(EngagementOf(main)).Decisions;
        Assert.Contains(decisions, decision => decision.Code == "DUPLICATE_FILE");
        Assert.Contains(decisions, decision => decision.Code == "PERIOD_GAP");
        Assert.Contains(decisions, decision => decision.Code == "MISSING_PAGE");
        Assert.Contains(decisions, PacketSuggestions.CanRead);
        main.Close();
    });

    [Fact]
    public Task StripePayoutSampleMatchesItsDeposit() => Headless.Run(async () =>
    {
        var main = new MainWindow();
        main.Show();
        typeof(MainWindow).GetMethod("CashSampleClick", Private)!.Invoke(main, [main, new RoutedEventArgs()]);
        var review = await TakeDialog(main);
        var engagement = EngagementOf(main);
        // A single payout whose net of 12000 matches exactly one deposit candidate of 12000, which
        // the review shows as "12,000.00".
        var payout = Assert.Single(CashWorkpaper.Payouts(engagement, PacketIntake.Inspect(engagement).Statements));
        Assert.Equal(12000m, payout.Net);
        Assert.Equal(12000m, Assert.Single(payout.Candidates).Amount);
        Assert.Contains("12,000.00", review);
        main.Close();
    });

    [Fact]
    public Task TransferAndLedgerSampleFindsTheDepositAndTiesTheLedger() => Headless.Run(async () =>
    {
        var main = await Start("AdvancedSampleClick");
        var engagement = EngagementOf(main);
        var statements = PacketIntake.Inspect(engagement).Statements;
        var movements = EngagementMovements.Read(statements);
        // The outflow of -5000 is the transfer. Its trace must yield one match with one deposit,
        // and that deposit must come from a different document.
        var transfer = movements.Single(movement => movement.Amount == -5000m);
        var deposit = Assert.Single(Assert.Single(EngagementMovements.Trace(transfer, movements)).Deposits);
        Assert.NotEqual(transfer.Statement.Document.Id, deposit.Statement.Document.Id);
        var findings = LedgerTieOut.Compare(engagement.Ledgers.Single(), movements, statements);
        Assert.Contains(findings, finding => finding.Status == "Matched");
        Assert.Contains(findings, finding => finding.Status == "Possible duplicate in books");
        main.Close();
    });

    [Fact]
    public void SampleWorkbookShipsBesideTheProgram()
    {
        using var book = new XLWorkbook(Path.Combine(AppContext.BaseDirectory, "Samples", "Sample workpaper.xlsx"));
        Assert.Contains(book.Worksheets, sheet => sheet.Name == "Reconciliation");
        // At least one cell must hold a formula, not just a stored value.
        Assert.True(book.Worksheet("Reconciliation").CellsUsed().Any(cell => cell.HasFormula));
    }
}
