/*
 * Lets the user pick two brokerage statements and the period dates for a holdings roll-forward,
 * then shows the comparison report. The editor callback checks the inputs and
 * HoldingsRollforward.Validate before storing the request on the engagement.
 * HoldingsRollforward.Calculate then turns that request into report rows.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BankStatementsExtractor;

public sealed partial class MainWindow
{
    private async Task ConfigureRollforwardAsync()
    {
        // Does nothing while another operation is set.
        if (operation != null)
            return;
        var brokerage = documents.Where(item => item.Statement.Brokerage != null).ToArray();
        // A roll-forward needs a prior and a current statement, so fewer than two brokerage
        // statements stops here with a notice.
        if (brokerage.Length < 2)
        {
            await ShowNoticeAsync("Choose two brokerage statements",
                "Import consecutive statements for the same account, or try the sample holdings comparison.");
            return;
        }

        var existing = engagement.HoldingsComparison;
        var labels = brokerage.Select((item, index) => $"{index + 1}. {item.Title}").ToArray();
        // The current statement is chosen in order from the saved comparison, then the open
        // statement, then the last brokerage statement.
        var currentIndex = Array.FindIndex(brokerage,
            item => item.Statement.Id == existing?.Current);
        if (currentIndex < 0)
            currentIndex = Array.FindIndex(brokerage, item => item.Statement == statement);
        if (currentIndex < 0)
            currentIndex = brokerage.Length - 1;
        var previousIndex = Array.FindIndex(brokerage,
            item => item.Statement.Id == existing?.Previous);
        if (previousIndex < 0)
            previousIndex = currentIndex > 0 ? currentIndex - 1 : 1;

        var previousBox = new ComboBox
        {
            ItemsSource = labels,
            SelectedIndex = previousIndex,
            MaxWidth = 480
        };
        var currentBox = new ComboBox
        {
            ItemsSource = labels,
            SelectedIndex = currentIndex,
            MaxWidth = 480
        };
        var priorClose = Input(DateEntry(existing?.PriorClose), "YYYY-MM-DD");
        var start = Input(DateEntry(existing?.Start), "YYYY-MM-DD");
        var end = Input(DateEntry(existing?.End), "YYYY-MM-DD");
        var sameAccount = new CheckBox
        {
            Content = "I verified these statements cover the same account",
            IsChecked = existing?.SameAccountConfirmed ?? false
        };
        var useTrade = new CheckBox
        {
            Content = "Use trade date where reported",
            IsChecked = existing?.UseTradeDate ?? false
        };
        var actor = Input(engagement.Preparer, null);
        RollforwardRequest? accepted = null;
        await ShowEditorAsync("Set up holdings roll-forward",
            "Use consecutive periods. Settlement date is used when available unless you select trade date.",
            [
                Labeled("Prior statement", previousBox), Labeled("Current statement", currentBox),
                Labeled("Prior close date", priorClose), Labeled("Current period start", start),
                Labeled("Current period end", end), useTrade, sameAccount, Labeled("Your name", actor)
            ],
            () =>
            {
                // The callback returns an error text on bad input, or null once the request is
                // accepted. Unselected boxes or any date that is not exact YYYY-MM-DD fail this
                // check.
                if (previousBox.SelectedIndex < 0 || currentBox.SelectedIndex < 0 ||
                    !TryDate(priorClose.Text, out var prior) || !TryDate(start.Text, out var from) ||
                    !TryDate(end.Text, out var to))
                    return "Choose both statements and enter all three dates as YYYY-MM-DD.";
                if (string.IsNullOrWhiteSpace(actor.Text))
                    return "Enter your name.";
                var request = new RollforwardRequest(
                    brokerage[previousBox.SelectedIndex].Statement.Id,
                    brokerage[currentBox.SelectedIndex].Statement.Id, prior, from, to,
                    sameAccount.IsChecked == true, useTrade.IsChecked == true);
                var validationError = HoldingsRollforward.Validate(engagement, request);
                if (validationError != null)
                    return validationError;
                // The request is stored, recorded in the engagement history and announced only
                // when it differs from the saved comparison. Reopening with unchanged inputs still
                // shows the report.
                if (request != existing)
                {
                    engagement.HoldingsComparison = request;
                    engagement.Record(request.Current, actor.Text!, "Comparison", "Holdings roll-forward",
                        DateEntry(existing?.End), DateEntry(request.End),
                        $"Verified the same account and consecutive periods {from:yyyy-MM-dd} through {to:yyyy-MM-dd}.", null, null, true);
                    EngagementChanged();
                }
                accepted = request;
                return null;
            }, width: 510, commit: "Compare holdings");

        if (accepted is not null)
            await ShowRollforwardAsync(accepted);
    }

    private async Task ShowRollforwardAsync(RollforwardRequest request)
    {
        var report = HoldingsRollforward.Calculate(engagement, request);
        // Report notes come first as "Needs review" items carrying the unassigned evidence.
        // Positions follow, with rows whose status is not "Ties" sorted before tying rows, because
        // false orders before true.
        var rows = report.Notes.Select(note => new ReportItem("Needs review", note, report.UnassignedEvidence))
            .Concat(report.Rows.OrderBy(row => row.Status == "Ties").Select(PositionItem)).ToArray();
        // Counts every position whose status is anything other than "Ties" as flagged.
        var problems = report.Rows.Count(row => row.Status != "Ties");
        await ShowReportAsync("Holdings roll-forward",
            $"{request.Start:yyyy-MM-dd} through {request.End:yyyy-MM-dd} · {report.Rows.Count} securities · {problems} flagged\n" +
            "An absent position is counted as zero when both holdings tables are available. Pending activity is excluded.",
            ("Holdings", rows));
    }

    private static ReportItem PositionItem(PositionCheck row) => new(
        row.Symbol + " · " + row.Status,
        $"Opening {Shares(row.Opening)}   Movement {Shares(row.Activity)}   Expected {Shares(row.Expected)}\n" +
        $"Reported {Shares(row.Reported)}   Difference {Shares(row.Difference)}", row.Evidence);

    /// <summary>
    /// Shows up to eight decimal places without trailing zeros, grouped by Display.Culture. A null
    /// value shows as a dash.
    /// </summary>
    private static string Shares(decimal? value) => value?.ToString("#,##0.########", Display.Culture).TrimEnd('.') ?? "—";

    /// <summary>
    /// Formats with the invariant culture so dates round-trip through TryDate. A null date yields
    /// null, leaving the input empty.
    /// </summary>
    private static string? DateEntry(DateOnly? value) => value?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Trims the text, then accepts only the exact yyyy-MM-dd pattern. Null or malformed text
    /// returns false.
    /// </summary>
    private static bool TryDate(string? text, out DateOnly date) => DateOnly.TryParseExact(
        text?.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out date);
}
