/*
 * Turns parsed bank statements into dated, signed movements and finds deposits on other accounts
 * that could match a withdrawal. It also marks which transaction-like lines on statement pages
 * were captured as rows. Read filters statements and rows, uses Date to resolve dates against the
 * statement period, and returns movements sorted by date; Trace takes one withdrawal plus that
 * list. SourceCoverage.Inspect merges captured rows with candidate lines found in page words,
 * computing the candidates once per statement object.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace BankStatementsExtractor;

public sealed record BankMovement(PacketStatement Statement, Transaction Entry, DateOnly Date, decimal Amount)
{
    /// <summary>
    /// A positive Amount uses the credit field's evidence and anything else uses the debit field's;
    /// when that field has no evidence, the row's whole span is used.
    /// </summary>
    public SourceSpan Source => Entry.Evidence.GetValueOrDefault(Amount > 0 ? Field.Credit : Field.Debit) ?? Entry.Source;

    public PositionEvidence Evidence(string label) => new(
        Statement.Document.Id,
        label,
        Source,
        default);

    public string Label => $"{Date:MMM d, yyyy} · {Statement.Account} · {Display.Money(Amount)}";
}

public sealed record TransferCandidate(
    BankMovement Withdrawal,
    BankMovement[] Deposits,
    string Reason);

public static class EngagementMovements
{
    /// <summary>
    /// Keeps rows with exactly one of credit or debit, a positive amount and a date inside the
    /// period, and only from non-omitted, non-brokerage statements that have an account key and an
    /// explicit period. Credits stay positive and debits are negated, so a debit of 250 becomes
    /// -250.
    /// </summary>
    public static BankMovement[] Read(IEnumerable<PacketStatement> statements)
    {
        return statements
            .Where(item =>
                !item.Omitted &&
                item.Document.Brokerage is null &&
                item.Metadata.AccountKey is not null &&
                item.Metadata.Period?.Explicit == true)
            .SelectMany(item => item.Document.Transactions
                .Where(row =>
                    // Rows the user excluded, or that the reader flagged and nobody has reviewed, do not
                    // transfer.
                    !row.Excluded &&
                    (row.ExtractionNotes.Count is 0 || row.SourceReviewed) &&
                    row.Credit.HasValue ^ row.Debit.HasValue)
                .Select(row => (Row: row, Date: Date(row.Date, item.Metadata.Period!)))
                .Where(pair => pair.Date is not null && (pair.Row.Credit ?? pair.Row.Debit) > 0)
                .Select(pair => new BankMovement(
                    item,
                    pair.Row,
                    pair.Date!.Value,
                    pair.Row.Credit ?? -pair.Row.Debit!.Value)))
            .OrderBy(item => item.Date)
            .ToArray();
    }

    /// <summary>
    /// A full date must fall inside the period. Otherwise the value gets each year of the period
    /// appended. For "Jan 3" and Dec 15 2023 to Jan 14 2024, only 2024 fits. A period holding Jan 3
    /// in two years returns null because it is ambiguous.
    /// </summary>
    public static DateOnly? Date(string value, PacketPeriod period)
    {
        if (PacketIntake.ParseDate(value, out DateOnly parsed))
            return parsed >= period.Start && parsed <= period.End ? parsed : null;
        // Periods whose start and end years differ by more than one are rejected rather than
        // searched.
        if (period.End.Year - period.Start.Year > 1)
            return null;
        DateOnly? match = null;
        for (int year = period.Start.Year; year <= period.End.Year; year++)
        {
            if (DateOnly.TryParseExact(
                    $"{value.Trim()} {year}",
                    ["M/d yyyy", "MMM d yyyy", "MMMM d yyyy"],
                    Display.Culture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out DateOnly candidate) &&
                candidate >= period.Start && candidate <= period.End)
            {
                if (match.HasValue)
                    return null;
                match = candidate;
            }
        }
        return match;
    }

    public static IReadOnlyList<TransferCandidate> Trace(
        BankMovement withdrawal,
        IEnumerable<BankMovement> movements)
    {
        // Withdrawals carry negative amounts, so negating gives a positive target; deposits and
        // zero return an empty list.
        decimal amount = -withdrawal.Amount;
        if (amount <= 0)
            return [];
        // Deposits qualify if they are no larger than the target, sit on a different account and
        // fall within three days either way.
        IEnumerable<BankMovement> near = movements.Where(row =>
            row.Amount > 0 &&
            row.Amount <= amount &&
            row.Statement.Metadata.AccountKey != withdrawal.Statement.Metadata.AccountKey &&
            Math.Abs(row.Date.DayNumber - withdrawal.Date.DayNumber) <= 3);
        List<TransferCandidate> found = [];
        foreach (IGrouping<string, BankMovement> accountGroup in near.GroupBy(row => row.Statement.Metadata.AccountKey!))
        {
            BankMovement[] candidates = accountGroup.ToArray();
            // Indexing by amount lets each deposit find its exact complement directly instead of
            // scanning every pair.
            ILookup<decimal, (BankMovement Row, int Index)> complements = candidates
                .Select((row, index) => (Row: row, Index: index))
                .ToLookup(item => item.Row.Amount);
            for (int index = 0; index < candidates.Length; index++)
            {
                BankMovement first = candidates[index];
                if (first.Amount == amount)
                {
                    found.Add(new TransferCandidate(withdrawal, [first], "Same amount on another account within three calendar days."));
                    // Collection stops at 100 candidates across all accounts; the same check ends
                    // the inner, outer and account loops in turn.
                    if (found.Count >= 100)
                        break;
                    continue;
                }
                foreach ((BankMovement second, int secondIndex) in complements[amount - first.Amount])
                {
                    // Keeps each pair once and stops a row pairing with itself. For a 500 target
                    // with 200 at index 0 and 300 at index 1, only index 0 records the pair.
                    if (secondIndex <= index)
                        continue;
                    found.Add(new TransferCandidate(withdrawal, [first, second], "Two deposits to the same account sum to the withdrawal."));
                    if (found.Count >= 100)
                        break;
                }
                if (found.Count >= 100)
                    break;
            }
            if (found.Count >= 100)
                break;
        }
        // Single-deposit matches come before pairs, and ties go to the match whose farthest
        // deposit is closest in days.
        return found
            .OrderBy(item => item.Deposits.Length)
            .ThenBy(item => item.Deposits.Max(row => Math.Abs(row.Date.DayNumber - withdrawal.Date.DayNumber)))
            .ToArray();
    }
}

public sealed record CoverageMark(SourceSpan Source, bool Captured, bool Excluded = false);

public static partial class SourceCoverage
{
    /// <summary>
    /// Keyed weakly by statement instance, so candidate detection runs once per object and entries
    /// go away once the statement is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Statement, CandidateRows> Cache = new();

    public static IReadOnlyList<CoverageMark> Inspect(Statement document)
    {
        // Rows without a positive-size box cannot be placed on the page and are left out.
        CoverageMark[] captured = document.Transactions
            .Where(row => row.Source.Box.Width > 0 && row.Source.Box.Height > 0)
            .Select(row => new CoverageMark(row.Source, true, row.Excluded))
            .ToArray();
        // A candidate line has at least three words, a date as its first word (or first two) at X
        // below 0.37, an amount-like word at X of 0.4 or more, and no balance or total wording.
        // Pages with a problem are skipped.
        SourceSpan[] candidates = Cache.GetValue(document, doc => new CandidateRows(doc.Pages
            .Where(page => page.Problem is null)
            .SelectMany(StatementParser.Lines)
            .Where(line =>
                line.Words.Count >= 3 &&
                line.Words[0].ReadingBox.X < 0.37 &&
                (StatementParser.IsTransactionDate(line.Words[0].Text) ||
                 StatementParser.IsTransactionDate(line.Words[0].Text + " " + line.Words[1].Text)) &&
                line.Words.Skip(1).Any(word => word.ReadingBox.X >= 0.4 && AmountToken().IsMatch(word.Text)) &&
                !IsControl(line.Text))
            .Select(line => line.Span)
            .ToArray())).Rows;
        ILookup<int, CoverageMark> byPage = captured.ToLookup(mark => mark.Source.Page);
        List<CoverageMark> results = [];
        results.AddRange(captured);
        results.AddRange(candidates
            .Where(source => !byPage[source.Page]
                .Any(mark => Math.Abs(mark.Source.Box.CenterY - source.Box.CenterY) <= Math.Max(0.004, source.Box.Height * 0.6)))
            .Select(source => new CoverageMark(source, false)));
        return results.AsReadOnly();
    }

    /// <summary>
    /// Matches amounts with exactly two decimals and comma grouping, an optional leading sign,
    /// dollar sign or parenthesis, and an optional trailing parenthesis, sign, CR or DR, in any
    /// case. Examples are "$1,234.56", "(45.00)" and "12.00cr".
    /// </summary>
    [GeneratedRegex(@"^(?:[+\-−]?\$?|\(\$?)[0-9][0-9,]*\.[0-9]{2}(?:\)|[+\-]|CR|DR)?$", RegexOptions.IgnoreCase)]
    private static partial Regex AmountToken();

    private sealed record CandidateRows(SourceSpan[] Rows);

    /// <summary>
    /// Upper-casing first makes the phrase checks case-insensitive.
    /// </summary>
    private static bool IsControl(string line)
    {
        string text = line.ToUpperInvariant();
        return text.Contains("OPENING BALANCE") || text.Contains("CLOSING BALANCE") ||
               text.Contains("ENDING BALANCE") || text.Contains("BEGINNING BALANCE") ||
               text.Contains("BALANCE FORWARD") || text.Contains("TOTAL CREDITS") ||
               text.Contains("TOTAL DEBITS") || text.Contains("STATEMENT PERIOD");
    }

    /// <summary>
    /// Invariant formatting with Y to five decimals gives a culture-independent key, so spans on
    /// one page with the same rounded top share a key.
    /// </summary>
    public static string Key(Guid document, SourceSpan source) =>
        FormattableString.Invariant($"{document}:source:{source.Page}:{source.Box.Y:F5}");
}
