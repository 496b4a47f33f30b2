/*
 * Checks whether each security's share count rolls forward from a prior brokerage statement to the
 * current one: opening holdings plus in-period buys and sells should equal the reported closing
 * holdings. Validate gates the request, and Calculate runs it again before building a
 * symbol-sorted map of Position accumulators. The map is filled from both statements' holdings and
 * then from the current statement's activity, which ShareAction classifies and DateInPeriod dates.
 * Anything that cannot be counted with confidence becomes a position flag or a report-wide note,
 * and either one withholds the activity figure so the row asks for review instead of showing a
 * tie.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BankStatementsExtractor;

/// <summary>
/// One output row per symbol. An amount is null when a share count or the activity total could not
/// be used, and Difference is Expected minus Reported.
/// </summary>
public sealed record PositionCheck(
    string Symbol,
    decimal? Opening,
    decimal? Activity,
    decimal? Expected,
    decimal? Reported,
    decimal? Difference,
    string Status,
    IReadOnlyList<PositionEvidence> Evidence);

/// <summary>
/// Notes are report-wide warnings with duplicates removed. UnassignedEvidence holds holdings or
/// activity whose symbol failed the Symbol check, so they belong to no row.
/// </summary>
public sealed record RollforwardReport(
    IReadOnlyList<PositionCheck> Rows,
    IReadOnlyList<string> Notes,
    IReadOnlyList<PositionEvidence> UnassignedEvidence);

public static class HoldingsRollforward
{
    /// <summary>
    /// Mutable per-symbol accumulator; several holding lines with the same symbol add into one
    /// instance.
    /// </summary>
    private sealed class Position
    {
        public decimal Opening;
        public decimal Reported;
        public decimal Activity;
        /// <summary>
        /// Each flag is set once any contributing holding on that side lacks a numeric quantity, so
        /// the sum is reported as null rather than as a partial total.
        /// </summary>
        public bool OpeningUnknown;
        public bool ClosingUnknown;
        /// <summary>
        /// Reasons that block the activity total; duplicates are removed when the row is built.
        /// </summary>
        public List<string> Flags { get; } = [];
        public List<PositionEvidence> Evidence { get; } = [];
    }

    /// <summary>
    /// Returns the first user-facing reason the pair cannot be compared, or null when it can. The
    /// checks run in order: both ids resolve to distinct brokerage statements, each covers one
    /// account, the identifiers agree when both are present, the user confirmed the account, the
    /// periods line up, and both statements have holdings.
    /// </summary>
    public static string? Validate(Engagement engagement, RollforwardRequest request)
    {
        var previous = engagement.Statements.Find(x => x.Id == request.Previous);
        var current = engagement.Statements.Find(x => x.Id == request.Current);
        var previousBrokerage = previous?.Brokerage;
        var currentBrokerage = current?.Brokerage;
        if (previousBrokerage is null || currentBrokerage is null || ReferenceEquals(previous, current))
        {
            return "Choose two different brokerage statements.";
        }
        if (previousBrokerage.MultipleAccounts || currentBrokerage.MultipleAccounts)
        {
            return "Use statements for one account at a time.";
        }
        // Only compared when both statements captured an identifier; a missing one leaves the
        // decision to the confirmation check below.
        if (previousBrokerage.AccountId is { } first && currentBrokerage.AccountId is { } second
            && !BrokerageParser.SameAccount(first, second))
        {
            return "The statements show different brokerage account identifiers.";
        }
        if (!request.SameAccountConfirmed)
        {
            return "Confirm that the two statements cover the same account.";
        }
        // Start must be exactly the day after PriorClose, and the span is capped at 366 day
        // numbers. For example, Start 2024-01-01 with End 2024-12-31 gives 365 and passes.
        if (request.Start.DayNumber != request.PriorClose.DayNumber + 1 || request.End < request.Start
            || request.End.DayNumber - request.Start.DayNumber > 366)
        {
            return "Use consecutive periods and a current period no longer than one year.";
        }
        if (previousBrokerage.Holdings.Count == 0 || currentBrokerage.Holdings.Count == 0)
        {
            return "Both statements need captured holdings to run the comparison.";
        }
        return null;
    }

    public static RollforwardReport Calculate(Engagement engagement, RollforwardRequest request)
    {
        // Validation is repeated so Calculate can be called on its own. A failure yields an empty
        // report carrying the reason as its only note.
        if (Validate(engagement, request) is { } problem)
        {
            return new RollforwardReport([], [problem], []);
        }
        var previousStatement = engagement.Statements.Single(x => x.Id == request.Previous);
        var currentStatement = engagement.Statements.Single(x => x.Id == request.Current);
        // Sorted, so the rows come out in case-insensitive ordinal symbol order.
        var positions = new SortedDictionary<string, Position>(StringComparer.OrdinalIgnoreCase);
        var notes = new List<string>();
        var unassigned = new List<PositionEvidence>();
        // Any note later makes every row's activity null, so these statement-level warnings turn
        // the whole report into a review.
        if (previousStatement.Pages.Any(page => page.Problem is not null)
            || currentStatement.Pages.Any(page => page.Problem is not null))
        {
            notes.Add("A source page could not be read. Check the completeness of the holdings and activity.");
        }
        if (currentStatement.ExtractionIssues.Any(issue => issue.Code is "BROKERAGE_ACTIVITY"
            or "LAYOUT_SHIFT" or "LAYOUT_HEADER"))
        {
            notes.Add("The current activity layout needs review before confirming position movements.");
        }

        // Sums quantities per symbol into Opening for the prior statement or Reported for the
        // current one. A holding with no quantity adds zero but marks that side unknown.
        void addHoldings(Statement statement, bool opening)
        {
            foreach (var record in statement.Brokerage.Holdings)
            {
                var symbol = Symbol(record);
                var shares = record.Values.GetValueOrDefault(BrokerageField.Quantity);
                var label = opening ? "Prior holding" : "Current holding";
                var evidence = new PositionEvidence(statement.Id, label,
                    shares?.Source ?? record.Source);
                if (symbol is null)
                {
                    notes.Add($"{label} has no reliable symbol in {statement.Name}.");
                    unassigned.Add(evidence);
                    continue;
                }
                var position = GetPosition(positions, symbol);
                position.Evidence.Add(evidence);
                if (opening)
                {
                    position.Opening += shares?.Number ?? 0;
                    position.OpeningUnknown |= shares?.Number is null;
                }
                else
                {
                    position.Reported += shares?.Number ?? 0;
                    position.ClosingUnknown |= shares?.Number is null;
                }
            }
        }

        addHoldings(previousStatement, true);
        addHoldings(currentStatement, false);

        // Only the current statement's transactions move shares, and pending settlements are
        // skipped entirely.
        foreach (var transaction in currentStatement.Transactions)
        {
            if (transaction.Brokerage is not { } record || record.PendingSettlement)
            {
                continue;
            }
            var action = record.Text(BrokerageField.Activity);
            if (action.Length == 0) action = record.Text(BrokerageField.Description);
            var movement = ShareAction(action);
            // A line with no recognised share action and no quantity field is dropped without
            // evidence or a flag.
            if (movement == 0 && !record.Values.ContainsKey(BrokerageField.Quantity))
            {
                continue;
            }
            var symbol = Symbol(record);
            var quantity = record.Values.GetValueOrDefault(BrokerageField.Quantity);
            var evidence = new PositionEvidence(currentStatement.Id,
                $"Activity {transaction.Number} · {action}",
                quantity?.Source ?? record.Values.GetValueOrDefault(BrokerageField.Activity)?.Source ?? record.Source);
            if (symbol is null)
            {
                unassigned.Add(evidence);
                notes.Add($"Activity {transaction.Number} may affect shares and has no reliable symbol.");
                continue;
            }
            var position = GetPosition(positions, symbol);
            position.Evidence.Add(evidence);
            // When the action text has a source different from the evidence source, it is recorded
            // as a second evidence item.
            if (record.Values.GetValueOrDefault(BrokerageField.Activity) is { Source: not null } actionValue
                && actionValue.Source != evidence.Source)
            {
                position.Evidence.Add(new PositionEvidence(currentStatement.Id,
                    $"Activity {transaction.Number} · type", actionValue.Source));
            }
            // Date preference: the trade date when requested and present, else the settlement
            // date, else the transaction's own date.
            var tradeText = request.UseTradeDate ? record.Text(BrokerageField.Date) : null;
            var date = tradeText is { Length: > 0 }
                ? tradeText
                : record.Text(BrokerageField.SettlementDate) is { Length: > 0 } settlement
                    ? settlement : transaction.Date;
            // The checks below run in this order, and the first failure flags the position and
            // skips the line, so one line adds at most one flag.
            if (!DateInPeriod(date, request.Start, request.End))
            {
                position.Flags.Add($"Activity {transaction.Number} date needs review");
                continue;
            }
            if (movement is not (-1 or 1))
            {
                position.Flags.Add($"Activity {transaction.Number} needs corporate-action or transfer review");
                continue;
            }
            if (transaction.Excluded)
            {
                position.Flags.Add($"Activity {transaction.Number} was excluded. Verify its effect on shares.");
                continue;
            }
            if (quantity?.Number is not { } number)
            {
                position.Flags.Add($"Activity {transaction.Number} quantity is missing");
                continue;
            }
            // Direction comes from the action text, not from the sign of the quantity: a sale with
            // a quantity of -5 or 5 subtracts 5 either way.
            position.Activity += movement * Math.Abs(number);
        }

        var hasNotes = notes.Count > 0;
        var rows = new List<PositionCheck>();
        foreach (var (symbol, position) in positions)
        {
            var flags = position.Flags.Distinct().ToArray();
            var opening = position.OpeningUnknown ? null : (decimal?)position.Opening;
            var reported = position.ClosingUnknown ? null : (decimal?)position.Reported;
            // Activity is withheld if this position has flags or the report has any notes. Lifted
            // decimal arithmetic then makes Expected and Difference null as well.
            var activity = flags.Length == 0 && !hasNotes ? (decimal?)position.Activity : null;
            var expected = opening + activity;
            var difference = expected - reported;
            // Example: opening 100, a buy of 20 and a sale of 5 give activity 15 and expected 115.
            // Reported 115 ties, while reported 110 is a share difference of 5. With no flags but
            // a null difference, the row reads as incomplete evidence.
            var status = flags.Length == 0
                ? difference == 0 ? "Ties" : difference is null ? "Review · incomplete evidence" : "Share difference"
                : "Review · " + string.Join("; ", flags);
            rows.Add(new PositionCheck(symbol, opening, activity, expected, reported, difference, status,
                position.Evidence));
        }
        return new RollforwardReport(rows, notes.Distinct().ToArray(), unassigned);
    }

    /// <summary>
    /// Returns the accumulator for a symbol, creating an empty one on first use.
    /// </summary>
    private static Position GetPosition(SortedDictionary<string, Position> positions, string symbol)
    {
        if (!positions.TryGetValue(symbol, out var position))
        {
            positions.Add(symbol, position = new());
        }
        return position;
    }

    /// <summary>
    /// Normalises the symbol to trimmed upper case. It is accepted only with 1 to 18 characters, at
    /// least one letter or digit, and nothing but ASCII letters, digits, '.', '-' or '/'; otherwise
    /// null sends the line to unassigned evidence.
    /// </summary>
    private static string? Symbol(BrokerageRecord record)
    {
        var text = record.Symbol.Trim().ToUpperInvariant();
        return text is { Length: > 0 and <= 18 } && text.Any(char.IsLetterOrDigit)
            && text.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '/')
                ? text : null;
    }

    /// <summary>
    /// Classifies activity text: 1 adds shares, -1 removes them, 2 needs corporate-action or
    /// transfer review, and 0 is not a share movement. A leading "you " is dropped, so "You Bought"
    /// reads as "bought".
    /// </summary>
    private static int ShareAction(string action)
    {
        var text = action.Trim().ToLowerInvariant();
        if (text.StartsWith("you ", StringComparison.Ordinal))
        {
            text = text[4..];
        }
        // Review keywords match anywhere in the text and win over the buy and sell prefixes, so
        // "bought option" returns 2. The prefixes "transfer in" and "transfer out" are tried
        // before the bare "transfer" fallback.
        return text.Contains("split")
               || text.Contains("merger")
               || text.Contains("spin-off")
               || text.Contains("spinoff")
               || text.Contains("symbol change")
               || text.Contains("corporate action")
               || text.Contains("stock dividend")
               || text.Contains("reverse")
               || text.Contains("adjustment")
               || text.Contains("journal")
               || text.Contains("exchange")
               || text.Contains("option")
               || text.Contains("assignment")
                   ? 2
                   : StartsWithWord("buy", "bought", "purchase", "reinvest",
                       "reinvestment", "transfer in", "shares received", "receive") ? 1
                       : StartsWithWord("sell", "sold", "sale", "redemption",
                           "transfer out", "shares delivered", "deliver") ? -1
                           : StartsWithWord("transfer", "securities transfer") ? 2 : 0;

        // A prefix counts only as a whole word: "sell" matches "sell 10" but not "seller".
        bool StartsWithWord(params string[] names) => names.Any(name =>
            text.StartsWith(name, StringComparison.Ordinal)
            && (text.Length == name.Length || !char.IsLetterOrDigit(text[name.Length])));
    }

    /// <summary>
    /// Returns whether the text, parsed with Display.Culture, falls between start and end
    /// inclusive. A date that fails to parse counts as outside the period, and the caller flags it.
    /// </summary>
    private static bool DateInPeriod(string? text, DateOnly start, DateOnly end)
    {
        var formats = new[] { "yyyy-M-d", "M/d/yyyy", "M/d/yy", "MMM d yyyy", "MMM d, yyyy", "MMMM d yyyy", "MMMM d, yyyy" };
        if (DateOnly.TryParseExact(text, formats, Display.Culture, System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                out var first))
        {
            return first >= start && first <= end;
        }
        // Dates without a year are tried against each year the period touches, with '.' and '-'
        // read as '/'. For example, "12.31" in a July 2023 to June 2024 period becomes "12/31
        // 2023", which is in range.
        var projected = text?.Replace('.', '/').Replace('-', '/');
        for (var year = start.Year; year <= end.Year; year++)
        {
            if (DateOnly.TryParseExact($"{projected} {year}", new[] { "M/d yyyy", "MMM d yyyy", "MMMM d yyyy" },
                    Display.Culture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var parsed)
                && parsed >= start && parsed <= end)
            {
                return true;
            }
        }
        return false;
    }
}
