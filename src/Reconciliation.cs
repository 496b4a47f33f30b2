/*
 * Reconciles extracted statement rows against the opening and closing balances, printed running
 * balances and printed totals, and proposes corrected amounts by re-reading a row's source
 * regions. ReadAsync records the arithmetic issues of the current statement as a baseline. It
 * re-recognizes each amount field's box, puts the candidate value on a copy of the statement and
 * reconciles that copy. A candidate is kept only if it clears at least one baseline check and adds
 * no new one. Apply writes a chosen suggestion through RegionCorrection, but only if the field
 * still holds the value seen when it was read.
 */
namespace BankStatementsExtractor;

/// <summary>
/// Row is the transaction Number, and Previous is the field's formatted value at read time, which
/// Apply compares against to detect later edits. Checks holds phrases describing the checks the
/// value clears.
/// </summary>
public sealed record PacketSuggestion(Statement Document, int Row, Field Field,
    string Previous, decimal Value, SourceSpan Source, IReadOnlyList<string> Checks)
{
    public string Label => $"{Field} {Display.Money(Value)}";
    public string Reason => string.Join(" · ", Checks);
}

public static class PacketSuggestions
{
    /// <summary>
    /// The or-patterns bind to Code alone, so a decision qualifies when it has a transaction and
    /// one of these three codes.
    /// </summary>
    public static bool CanRead(PacketDecision item) => item.Issue?.Transaction != null && item.Code is "RUNNING" or "AMOUNT" or "OCR";

    /// <summary>Re-reads the source region of each amount field and keeps only
    /// numbers that improve the arithmetic checks without adding new failures.</summary>
    public static async Task<IReadOnlyList<PacketSuggestion>> ReadAsync(Statement document, PacketDecision decision, CancellationToken cancellation = default)
    {
        var row = decision.Issue?.Transaction;
        if (row == null || !CanRead(decision) || row.Excluded) return [];
        // Check also resets and sets NeedsReview on the live rows, so building the baseline has
        // that side effect.
        var baseline = ArithmeticChecks(Reconciler.Check(document));
        var found = new List<PacketSuggestion>();
        foreach (var field in new[] { Field.Credit, Field.Debit, Field.Balance })
        {
            // Credit and Debit fall back to the unclassified amount's source only while neither
            // has a value. Balance has no fallback.
            var source = row.Evidence.GetValueOrDefault(field) ??
                ((field is Field.Credit or Field.Debit) && (row.Credit ?? row.Debit) == null ? row.UnclassifiedSource : null);
            if (source == null) continue;
            var previous = RegionCorrection.RowValue(row, field);
            // Widens the recognized box by 0.004 on each horizontal side and 0.003 on each
            // vertical side, in the same units as the source box.
            var box = Region.FromEdges(source.Box.X - 0.004, source.Box.Y - 0.003, source.Box.Right + 0.004, source.Box.Bottom + 0.003);
            SourceSpan reread;
            try { reread = await DocumentReader.RecognizeRegionAsync(document, source.Page, box, cancellation); }
            catch (InvalidDataException) { continue; }
            if (!BrokerageParser.TryFieldNumber(BrokerageField.CashBalance, reread.Text, out var value)) continue;
            if (field is Field.Credit or Field.Debit)
            {
                // An explicit sign must agree with the field, so a negative reading offered as a
                // Credit is dropped. The stored value is then unsigned.
                if (BrokerageParser.TryExplicitCashSign(reread.Text, out var explicitNegative) && explicitNegative != (field == Field.Debit)) continue;
                value = Math.Abs(value);
            }
            // A reading equal to the current value would change nothing, so it is skipped.
            if ((field == Field.Credit ? row.Credit : field == Field.Debit ? row.Debit : row.Balance) == value) continue;
            var result = Project(document, row.Number, field, value, reread);
            if (result == null) continue;
            var remaining = ArithmeticChecks(result);
            // Improved lists the baseline checks absent after projection. For baseline
            // {RUNNING:5:, ENDING_VARIANCE::} and remaining {ENDING_VARIANCE::}, this yields
            // "Running balance ties at entry 5". If remaining also held RUNNING:6:, the next line
            // rejects the candidate.
            var improved = baseline.Where(pair => !remaining.ContainsKey(pair.Key)).Select(pair => pair.Value).ToList();
            if (remaining.Keys.Any(key => !baseline.ContainsKey(key))) continue;
            // An AMOUNT row suppresses the computed ending, so ENDING_VARIANCE may be missing from
            // the baseline. This line credits a closing tie that only the projection reveals.
            if (decision.Code == "AMOUNT" && result.ComputedEnding.HasValue && result.Variance == 0) improved.Add("Closing balance ties with this assignment");
            if (improved.Count == 0) continue;
            found.Add(new PacketSuggestion(document, row.Number, field, previous, value, reread, improved.Distinct().ToArray()));
        }
        // Candidates that clear more checks come first.
        return found.OrderByDescending(item => item.Checks.Count).ToArray();
    }

    public static string? Apply(Engagement engagement, PacketSuggestion item, string actor)
    {
        var row = item.Document.Transactions.SingleOrDefault(row => row.Number == item.Row);
        // The comparison uses the formatted string, so any edit to this field since the read
        // invalidates the suggestion.
        if (row == null || row.Excluded || RegionCorrection.RowValue(row, item.Field) != item.Previous) return "The transaction changed. Re-read the field again.";
        if (item.Checks.Count == 0) return "This candidate has no supporting reconciliation check.";
        return new RegionCorrection(item.Document, row, item.Field).Apply(engagement, actor,
            "Confirmed the locally re-read source field. " + item.Reason + ".",
            RegionCorrection.Format(item.Value), item.Source);
    }

    /// <summary>
    /// Keys look like "RUNNING:7:" or "PRINTED_TOTAL::Credits". The first word of a printed-total
    /// message separates credit totals from debit totals. Grouping collapses duplicates, and each
    /// value describes the check as passing.
    /// </summary>
    private static Dictionary<string, string> ArithmeticChecks(Reconciliation result) => result.Issues
        .Where(issue => issue.Code is "RUNNING" or "ENDING_VARIANCE" or "PRINTED_TOTAL")
        .GroupBy(issue => $"{issue.Code}:{issue.Transaction?.Number}:{(issue.Code == "PRINTED_TOTAL" ? issue.Message.Split(' ')[0] : "")}")
        .ToDictionary(group => group.Key, group => group.First().Code switch
        {
            "RUNNING" => $"Running balance ties at entry {group.First().Transaction?.Number}",
            "ENDING_VARIANCE" => "Closing balance ties",
            _ => $"{group.First().Message.Split(' ')[0]} match the printed total",
        });

    /// <summary>Reconciles a throwaway copy holding the candidate value; the
    /// original statement is left unchanged.</summary>
    private static Reconciliation? Project(Statement original, int entry, Field field, decimal value, SourceSpan source)
    {
        // The copy gets new Statement and Transaction objects, so setting a value and running
        // Check do not touch the original rows. Source spans and evidence entries are still shared
        // by reference.
        var copy = new Statement(original.Name, original.SourceBytes, original.Extension, original.OriginalPath)
        {
            Opening = original.Opening, Closing = original.Closing, OpeningOverride = original.OpeningOverride, ClosingOverride = original.ClosingOverride,
            PrintedCredits = original.PrintedCredits, PrintedDebits = original.PrintedDebits, IsCreditCard = original.IsCreditCard, Brokerage = original.Brokerage,
        };
        copy.ExtractionIssues.AddRange(original.ExtractionIssues);
        foreach (var row in original.Transactions)
        {
            var next = new Transaction(row.Number, row.Source)
            {
                Date = row.Date, Description = row.Description, Credit = row.Credit, Debit = row.Debit, Balance = row.Balance,
                Excluded = row.Excluded, SourceReviewed = row.SourceReviewed, UnclassifiedAmount = row.UnclassifiedAmount,
                ExpectsBalance = row.ExpectsBalance, UnclassifiedSource = row.UnclassifiedSource,
            };
            next.ExtractionNotes.AddRange(row.ExtractionNotes);
            foreach (var pair in row.Evidence) next.Evidence.Add(pair.Key, pair.Value);
            // A non-null result from SetRowValue abandons the whole projection, and the candidate
            // is then skipped by the caller.
            if (row.Number == entry && RegionCorrection.SetRowValue(next, field, RegionCorrection.Format(value), source) != null) return null;
            copy.Transactions.Add(next);
        }
        return Reconciler.Check(copy);
    }
}

public static class Reconciler
{
    public static Reconciliation Check(Statement statement)
    {
        var issues = new List<ReviewIssue>(statement.ExtractionIssues);
        var opening = statement.OpeningValue;
        var endingValue = statement.ClosingValue;
        var cashLabel = statement.Brokerage == null ? "" : " cash";
        if (opening == null) issues.Add(new ReviewIssue("OPENING", $"Opening{cashLabel} balance is missing.", null, null));
        if (endingValue == null) issues.Add(new ReviewIssue("CLOSING", $"Closing{cashLabel} balance is missing.", null, null));
        CheckConfidence("opening balance", statement.Opening, statement.OpeningOverride != null, issues);
        CheckConfidence("closing balance", statement.Closing, statement.ClosingOverride != null, issues);
        CheckConfidence("printed credits", statement.PrintedCredits, false, issues);
        CheckConfidence("printed debits", statement.PrintedDebits, false, issues);
        decimal credits = 0, debits = 0;
        decimal? running = opening;
        // An incomplete brokerage cash ledger disables the running-balance comparison and the
        // computed ending.
        var cashLedgerReliable = statement.Brokerage?.CashLedgerIncomplete != true;
        var skipComputedEnding = !cashLedgerReliable;
        var included = 0;
        foreach (var row in statement.Transactions)
        {
            // Excluded rows are reset as well, so they never keep a stale review flag.
            row.NeedsReview = false;
            if (row.Excluded) continue;
            included++;
            var before = issues.Count;
            var hasAmount = row.Credit != null || row.Debit != null;
            // Extraction notes make the amount count as unread until the source is marked
            // reviewed.
            var unreadAmount = row.ExtractionNotes.Count > 0 && !row.SourceReviewed;
            if (!hasAmount || unreadAmount)
            {
                var message = unreadAmount ? string.Join(" ", row.ExtractionNotes.Distinct()) : "Credit or debit is missing.";
                issues.Add(new ReviewIssue("AMOUNT", message, row.Source, row));
                skipComputedEnding = true;
            }
            if (!row.SourceReviewed)
                foreach (var (field, source) in row.Evidence.Where(x => x.Value.Confidence < 75))
                    issues.Add(new ReviewIssue("OCR", $"Low OCR confidence in {field.ToString().ToLowerInvariant()}.", source, row));
            if (string.IsNullOrWhiteSpace(row.Description))
                issues.Add(new ReviewIssue("DESCRIPTION", "Description is missing.", row.Source, row));
            if (row.ExpectsBalance && row.Balance == null && !row.SourceReviewed)
                issues.Add(new ReviewIssue("RUNNING_MISSING", "Check the missing printed running balance against this row.", row.Source, row));
            credits += row.Credit ?? 0;
            debits += row.Debit ?? 0;
            if (hasAmount && !unreadAmount)
            {
                // On a credit card, credits reduce the balance. From 100, a 20 credit gives 120 on
                // a bank statement but 80 on a card.
                var delta = (statement.IsCreditCard ? -1 : 1) * ((row.Credit ?? 0) - (row.Debit ?? 0));
                running = running == null ? null : running + delta;
            }
            else running = null;
            if (row.Balance is decimal printed)
            {
                if (cashLedgerReliable && running is decimal expected && expected != printed)
                    issues.Add(new ReviewIssue("RUNNING", $"Running balance differs by {Display.Money(expected - printed)}. Expected {Display.Money(expected)}.",
                        row.Evidence.GetValueOrDefault(Field.Balance) ?? row.Source, row));
                // Reseeding from the printed value confines a mismatch to one row instead of
                // cascading through later rows.
                running = printed;
            }
            // The row is flagged if any issue was added during its own iteration.
            row.NeedsReview = issues.Count > before;
        }
        // An empty statement is accepted only when it truly has no rows, opening equals a non-null
        // closing, and both printed totals exist and are zero.
        if (included == 0 && !(opening == endingValue && opening != null && statement.Transactions.Count == 0 && statement.PrintedCredits?.Value == 0 && statement.PrintedDebits?.Value == 0))
            issues.Add(new ReviewIssue("ROWS", "No transactions are included. Check the source for activity.", null, null));
        // With opening 1000, credits 300 and debits 450, the computed ending is 850, or 1150 for a
        // card. It stays null after any row with a missing or unread amount.
        decimal? computedEnding = skipComputedEnding ? null : opening is decimal openingValue ?
            (statement.IsCreditCard ? openingValue + debits - credits : openingValue + credits - debits) : null;
        // The difference is computed minus closing, so a positive value means the rows account for
        // more than the closing balance.
        var difference = computedEnding is decimal computed && endingValue is decimal reviewed ? computed - reviewed : (decimal?)null;
        if (difference is decimal outstanding && outstanding != 0) issues.Add(new ReviewIssue("ENDING_VARIANCE", $"Closing{cashLabel} balance differs by {Display.Money(outstanding)}.", statement.Closing?.Source, null));
        CheckTotal("Credits", credits, statement.PrintedCredits, issues); CheckTotal("Debits", debits, statement.PrintedDebits, issues);
        return new Reconciliation(credits, debits, computedEnding, difference, issues);
    }
    private static void CheckConfidence(string label, SourceTotal? total, bool edited, List<ReviewIssue> issues)
    {
        // A null total makes the lifted comparison false, so missing totals raise no OCR issue
        // here. Edited balances are exempt.
        if (!edited && total?.Source.Confidence < 75) issues.Add(new ReviewIssue("OCR", "Low OCR confidence in the " + label + ".", total.Source, null));
    }
    private static void CheckTotal(string label, decimal calculated, SourceTotal? total, List<ReviewIssue> issues)
    {
        // The reported difference is calculated minus printed. A missing printed total is not
        // checked.
        if (total != null && calculated != total.Value) issues.Add(new ReviewIssue("PRINTED_TOTAL", label + " differ from the printed total by " + Display.Money(calculated - total.Value) + ".", total.Source, null));
    }
}
