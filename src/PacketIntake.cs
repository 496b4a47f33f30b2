/*
 * Reads the printed header text of each imported statement to infer its account, statement period
 * and page numbering. It then turns those readings, together with reconciliation, source-coverage,
 * ledger and holdings results, into one ordered list of review decisions. Inspect is the entry
 * point. It calls Metadata for every statement; Metadata caches the ReadMetadata parse on the
 * statement and overlays any manual assignment. Each file is screened in turn for exclusion,
 * byte-identical duplication and its own problems, and then each account's statements are checked
 * for overlaps, gaps and balances that do not carry forward. Slice maps regex matches back to word
 * boxes so that decisions point at their printed source.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.IO;
namespace BankStatementsExtractor;
// Deliberately small and strict: only phrases rendered in the statement PDFs. Anything
// merely plausible still lands for explicit assignment rather than guessed in a covered
// working paper.
public static partial class PacketIntake
{
    private const string DateToken = @"(?:\d{4}-\d{1,2}-\d{1,2}|\d{1,2}/\d{1,2}/\d{2,4}|[A-Za-z]{3,9}\s+\d{1,2},?\s+\d{4})";

    /// <summary>
    /// The lookahead requires four consecutive digits ending at a word boundary, optionally
    /// preceded by masking characters (X, *, •), digits, hyphens or spaces. This keeps a caption
    /// followed only by masking from counting as an account. An optional run of four or more
    /// digits, separated by a hyphen or space, may follow the identifier.
    /// </summary>
    [GeneratedRegex(
        @"\b(?<label>(?:checking|savings|credit card|brokerage)?\s*account(?:\s+(?:number|no\.?|ending(?:\s+in)?))?\s*[:#]?)\s*(?<id>(?=[Xx*\d•\- ]*\d{4}\b)[Xx*\d•\-]+(?:\s*(?<=\s)[Xx*•]+)??(?:[- ]\d{4,})?)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex AccountPattern();

    /// <summary>
    /// Matches whole words only. ReadMetadata adds limits on length and wording before it takes a
    /// line as the institution name.
    /// </summary>
    [GeneratedRegex(@"\b(bank|credit union|securities|brokerage|investments|financial)\b", RegexOptions.IgnoreCase)]
    private static partial Regex InstitutionPattern();

    /// <summary>
    /// Accepts two dates joined by to, through, thru or a hyphen, en dash or em dash. Both captured
    /// dates must still pass ParseDate.
    /// </summary>
    [GeneratedRegex(
        @"(?<start>(?:\d{4}-\d{1,2}-\d{1,2}|\d{1,2}/\d{1,2}/\d{2,4}|[A-Za-z]{3,9}\s+\d{1,2},?\s+\d{4}))\s*(?:to|through|thru|[-–—])\s*(?<end>(?:\d{4}-\d{1,2}-\d{1,2}|\d{1,2}/\d{1,2}/\d{2,4}|[A-Za-z]{3,9}\s+\d{1,2},?\s+\d{4}))",
        RegexOptions.IgnoreCase)]
    private static partial Regex PeriodPattern();

    /// <summary>
    /// The month and year must make up the whole line, apart from an optional "statement
    /// period/month" caption and a trailing "page n of m". A month name inside running text is
    /// therefore never taken as a period.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:statement (?:period|month)\s*:?\s*)?(?<month>[A-Za-z]{3,9}\s+\d{4})(?:\s+page\s+\d+\s+of\s+\d+)?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex MonthPattern();

    /// <summary>
    /// Accepts forms such as "Page 2 of 5" and "pg. 2/5", with up to four digits on each side.
    /// </summary>
    [GeneratedRegex(@"\b(?:page|pg\.?)\s*(?<number>\d{1,4})\s*(?:of|/)\s*(?<total>\d{1,4})\b", RegexOptions.IgnoreCase)]
    private static partial Regex PagePattern();

    public static PacketInspection Inspect(Engagement engagement)
    {
        var statements = new List<PacketStatement>();
        var decisions = new List<PacketDecision>();
        var firstHashes = new Dictionary<string, Statement>();
        // Maps the compacted label of each unassigned, unexcluded statement to its printed account
        // key, but only where every statement with that label shares one key. A label that
        // resolves to two different keys is dropped rather than guessed. For example, a label
        // compacted to FIRSTBANKCHECKING1234 keeps its key only if every such statement agrees on
        // it.
        var assignments = engagement.Statements.Where(item => item is { PacketAssignment: null, PacketExclusion: null })
            .Select(Metadata)
            .Where(item => item.AccountKey is not null)
            .GroupBy(item => Key(item.AccountLabel))
            .Where(group => group.Select(item => item.AccountKey).Distinct().Count() == 1)
            .ToDictionary(group => group.Key, group => group.First().AccountKey!);

        foreach (var statement in engagement.Statements)
        {
            var meta = Metadata(statement);
            // A manually assigned statement whose typed account compacts to a label in that map
            // takes the printed key. It then joins the same continuity group as the printed
            // statements instead of staying under its separate "review:" key.
            if (statement.PacketAssignment is not null && assignments.TryGetValue(Key(meta.AccountLabel), out var assigned))
                meta = meta with { AccountKey = assigned };
            var reconciliation = Reconciler.Check(statement);
            // Deliberate removal is never reinterpreted as a duplicate.
            if (statement.PacketExclusion is { } exclusion)
            {
                statements.Add(new PacketStatement(statement, meta, reconciliation, false));
                decisions.Add(new PacketDecision($"{statement.Id}:excluded", "EXCLUDED_FILE",
                    "Statement excluded", $"{statement.Name} · {exclusion}", statement.Id, meta.PeriodSource ?? PageAnchor(statement, 1)));
                continue;
            }
            // Exclusion is tested before the hash is recorded. A later copy of an excluded file
            // therefore becomes the first copy of that content and is not reported as a duplicate.
            if (firstHashes.TryGetValue(statement.ContentHash, out var first))
            {
                // Only the repeat copy is passed true as the fourth argument. The continuity
                // grouping below leaves out rows whose Omitted is true.
                statements.Add(new PacketStatement(statement, meta, reconciliation, true));
                decisions.Add(new PacketDecision($"{statement.Id}:file", "DUPLICATE_FILE", "Exact duplicate excluded",
                    $"{statement.Name} matches {first.Name} byte for byte. Both sources remain available.", statement.Id, meta.AccountSource ?? PageAnchor(statement, 1), first.Id, PageAnchor(first, 1)));
                continue;
            }
            firstHashes.Add(statement.ContentHash, statement);
            statements.Add(new PacketStatement(statement, meta, reconciliation, false));
            // The running index is appended to each issue id, so two issues with the same code,
            // transaction, page and box position still get distinct decision ids.
            var issueIndex = 0;
            foreach (var issue in reconciliation.Issues)
                decisions.Add(new PacketDecision($"{statement.Id}:issue:{issue.Code}:{issue.Transaction?.Number}:{issue.Source?.Page}:{issue.Source?.Box.X}:{issueIndex++}",
                    issue.Code, CheckName(issue.Code), $"{statement.Name} · {issue.Message}", statement.Id, issue.Source, null, null, issue));
            // The else branch means a file with conflicting periods never also gets an assignment
            // request. Metadata reports no period and ignores assignments for such files.
            if (meta.MixedPeriods)
                decisions.Add(new PacketDecision($"{statement.Id}:multiple-periods", "MULTIPLE_PERIODS",
                    "More than one statement period", $"{statement.Name} contains conflicting printed periods. Review the source and import separate periods for coverage.",
                    statement.Id, meta.PeriodSource ?? PageAnchor(statement, 1)));
            else if (meta.AccountKey is null || meta.Period is null)
                decisions.Add(new PacketDecision($"{statement.Id}:identity", "ASSIGNMENT", "Confirm statement assignment",
                    $"{statement.Name} · Confirm its " + (meta.AccountKey is null && meta.Period is null ? "account and period" : meta.AccountKey is null ? "account" : "period") + " before relying on coverage.",
                    statement.Id, meta.AccountSource ?? meta.PeriodSource ?? PageAnchor(statement, 1)));
            CheckPages(statement, meta, decisions);
            // A row's coverage key doubles as the decision id, so rows already listed in
            // ReviewedSourceRows are skipped on later runs.
            if (engagement.PacketReviewEnabled)
                foreach (var mark in SourceCoverage.Inspect(statement).Where(item => !item.Captured))
                {
                    var key = SourceCoverage.Key(statement.Id, mark.Source);
                    if (engagement.ReviewedSourceRows.Contains(key)) continue;
                    decisions.Add(new PacketDecision(key, "SOURCE_ROW", "Possible uncaptured source row",
                        $"{statement.Name} · Page {mark.Source.Page} · {mark.Source.Text}", statement.Id, mark.Source));
                }
        }
        // Failures are ordered by key so the IMPORT decisions come out in the same order on every
        // run.
        foreach (var failure in engagement.IntakeFailures.OrderBy(item => item.Key))
            decisions.Add(new PacketDecision("import:" + failure.Key, "IMPORT", "File needs attention", $"{failure.Key} · {failure.Value}"));
        // Within each account, statements are sorted by start date. When two share a start, the
        // longer period comes first, so CheckContinuity meets the widest coverage first.
        foreach (var group in statements.Where(row => !row.Omitted && row.Metadata.AccountKey is not null && row.Metadata.Period is not null).GroupBy(row => row.Metadata.AccountKey!))
            CheckContinuity(group.OrderBy(row => row.Metadata.Period!.Start).ThenByDescending(row => row.Metadata.Period!.End).ToArray(), decisions);
        if (engagement.Ledgers.Count > 0)
        {
            var movements = EngagementMovements.Read(statements);
            foreach (var ledger in engagement.Ledgers)
                foreach (var finding in LedgerTieOut.Compare(ledger, movements, statements).Where(item => item.Open))
                {
                    var bank = finding.Bank.FirstOrDefault();
                    var lines = string.Join(", ", finding.Books.Select(row => row.Line));
                    var subject = bank is null ? "" : $"{bank.Label} · ";
                    var detail = lines.Length == 0 ? "No candidate ledger line" : $"{ledger.FileName} · CSV line(s) {lines}";
                    decisions.Add(new PacketDecision($"ledger:{ledger.AccountKey}:{ledger.Start}:{bank?.Statement.Document.Id}:{bank?.Entry.Number}:{lines}",
                        "LEDGER", finding.Status, subject + detail, bank?.Statement.Document.Id, bank?.Source));
                }
        }
        if (engagement.HoldingsComparison is { } comparison)
        {
            var forward = HoldingsRollforward.Calculate(engagement, comparison);
            foreach (var row in forward.Rows.Where(row => row.Status != "Ties"))
            {
                var source = row.Evidence.FirstOrDefault();
                // Takes the first piece of evidence from a document other than the primary one, so
                // each decision can link two different sources when both exist.
                var counter = row.Evidence.FirstOrDefault(item => item.DocumentId != source?.DocumentId);
                decisions.Add(new PacketDecision("position:" + row.Symbol, "ROLLFORWARD", $"{row.Symbol} · {row.Status}",
                    $"Opening {row.Opening} · Activity {row.Activity} · Expected {row.Expected} · Reported {row.Reported}.",
                    source?.DocumentId, source?.Source, counter?.DocumentId, counter?.Source));
            }
            // Each note is keyed by its position and points at the first unassigned piece of
            // evidence, if there is any.
            for (var index = 0; index < forward.Notes.Count; index++)
                decisions.Add(new PacketDecision("position-note:" + index, "ROLLFORWARD", "Holdings comparison needs review",
                    forward.Notes[index], forward.UnassignedEvidence.FirstOrDefault()?.DocumentId, forward.UnassignedEvidence.FirstOrDefault()?.Source));
        }
        CashWorkpaper.AddFindings(engagement, statements, decisions);
        // OrderBy is stable, so insertion order is kept within each rank. Transaction-level issues
        // come first (0), then decisions carrying a trailing request text such as missing pages
        // and coverage gaps (1), then all others (2), and exact duplicates last (4).
        return new(statements, decisions.OrderBy(row => row.Issue?.Transaction == null ? row.Request == null ? row.Code == "DUPLICATE_FILE" ? 4 : 2 : 1 : 0).ToArray());
    }

    /// <summary>
    /// Caches the parsed reading on the statement and applies any manual assignment fresh on each
    /// call. The cached printed reading is never overwritten by an assignment. An assigned
    /// statement gets a "review:" key built from the compacted account text and an explicit period,
    /// unless its pages show mixed periods.
    /// </summary>
    public static PacketMetadata Metadata(Statement statement)
    {
        var value = statement.CachedPacketMetadata ?? (statement.CachedPacketMetadata = ReadMetadata(statement));
        if (value.MixedPeriods || statement.PacketAssignment is not { } assignment) return value;
        return value with { AccountKey = "review:" + Key(assignment.Account), AccountLabel = assignment.Account, Period = new(assignment.Start, assignment.End, true) };
    }

    private static PacketMetadata ReadMetadata(Statement statement)
    {
        var accounts = new Dictionary<string, SourceSpan>();
        var pages = new List<(int Number, int Total, SourceSpan Source)>();
        var fingerprints = new List<string>();
        SourceSpan? periodSource = null;
        string? printedInstitution = null;
        PacketPeriod? period = null;
        var discovered = new HashSet<(DateOnly Start, DateOnly End)>();
        // Walks every line of every page once. It collects page markers from the whole page and
        // account, institution and period readings only from lines near the top.
        foreach (var page in statement.Pages)
        {
            var lines = StatementParser.Lines(page);
            // Pages with fewer than 30 words get a null fingerprint, so sparse pages are never
            // reported as repeats. Any other page is hashed with SHA-256 over its line text joined
            // by newlines. List position follows page order.
            fingerprints.Add(page.Words.Count < 30 ? null : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join('\n', lines.Select(line => line.Text))))));
            foreach (var line in lines)
            {
                var text = line.Text;
                var pageCount = PagePattern().Match(text);
                // A marker counts only if the page number is positive and not above the printed
                // total; "page 7 of 5" is ignored.
                if (pageCount.Success && int.TryParse(pageCount.Groups["number"].Value, out var number) &&
                    int.TryParse(pageCount.Groups["total"].Value, out var total) && number > 0 && total >= number)
                    pages.Add((number, total, Slice(line, pageCount)));
                // Page markers are read before this filter. Lines whose box Y exceeds 0.39 are
                // skipped for institution, account and period.
                if (line.Span.Box.Y > 0.39) continue;
                // Only the first qualifying line is kept, between 5 and 93 characters long. Lines
                // mentioning account or statement are rejected so captions are not taken as the
                // institution name.
                if (printedInstitution is null && text.Length is > 4 and < 94 && InstitutionPattern().IsMatch(text) && !text.Contains("account", StringComparison.OrdinalIgnoreCase) && !text.Contains("statement", StringComparison.OrdinalIgnoreCase))
                    printedInstitution = text.Trim();
                // Lines mentioning a transfer are skipped, so account numbers quoted in transfer
                // text are not read as the statement's own account.
                if (!text.Contains("transfer", StringComparison.OrdinalIgnoreCase))
                    foreach (Match match in AccountPattern().Matches(text))
                    {
                        var digits = string.Concat(match.Groups["id"].Value.Where(char.IsAsciiDigit));
                        if (digits.Length < 4) continue;
                        // The first word of the caption picks the kind. "Credit card account"
                        // yields "credit". A bare "Account" falls back to bank or brokerage,
                        // depending on whether brokerage data is present.
                        var label = match.Groups["label"].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLowerInvariant();
                        if (label is not ("checking" or "savings" or "credit" or "brokerage")) label = statement.Brokerage is null ? "bank" : "brokerage";
                        // Keys look like "checking:1234". TryAdd keeps the first source seen for
                        // each key.
                        accounts.TryAdd(label + ":" + digits, Slice(line, match.Groups["id"]));
                    }
                var range = PeriodPattern().Match(text);
                if (range.Success && PacketIntake.ParseDate(range.Groups["start"].Value, out var start) && PacketIntake.ParseDate(range.Groups["end"].Value, out var end) && end >= start && end.DayNumber - start.DayNumber <= 366)
                {
                    // Headers can repeat account activity dates. Prefer the printed period
                    // caption or opening line and record every distinct printed period for review.
                    if (period?.Explicit != true || text.Contains("period", StringComparison.OrdinalIgnoreCase) || range.Index == 0) discovered.Add((start, end));
                    if (period?.Explicit != true)
                    {
                        period = new(start, end, true);
                        periodSource = Slice(line, range);
                    }
                }
                var single = MonthPattern().Match(text);
                // Used only while no period has been found. A line reading a month name and a year
                // becomes day 1 of that month, parsed in full or abbreviated form. A later
                // explicit range still replaces it, because it is not Explicit.
                if (period is null && single.Success && DateOnly.TryParseExact("1 " + single.Groups["month"].Value, new[] { "d MMMM yyyy", "d MMM yyyy" }, Display.Culture, DateTimeStyles.AllowWhiteSpaces, out var month))
                {
                    var year = month.Year;
                    if (year >= 1900 && year <= 2199)
                    {
                        // Covers the first through the last day of the month; adding one month and
                        // subtracting a day handles month length and leap years.
                        period = new(month, month.AddMonths(1).AddDays(-1), false);
                        periodSource = Slice(line, single.Groups["month"]);
                    }
                }
            }
        }
        // Longest key first, so a full number is chosen over a four-digit tail that
        // SamePrintedAccount can match against it.
        var keys = accounts.Keys.OrderByDescending(key => key.Length).ToArray();
        string? chosen = keys.FirstOrDefault();
        // One print can render a long account number in multiple navigation tabs.
        // Different account numbers remain explicit work for the person on duty.
        if ((statement.Brokerage?.MultipleAccounts ?? false) || (chosen is not null && keys.Skip(1).Any(key => !SamePrintedAccount(chosen, key)))) chosen = null;
        var source = chosen is null ? null : accounts[chosen];
        // A printed key needs both an account and an institution name. The label can still be
        // built with "Institution unknown", and since every key holds at least four digits, the
        // last four are always available.
        var accountKey = chosen is null || printedInstitution is null ? null : "printed:" + Key(printedInstitution) + ":" + chosen;
        var accountLabel = chosen is null ? "Account needs assignment" : $"{printedInstitution ?? "Institution unknown"} · {chosen[..chosen.IndexOf(':')]} •{chosen[^4..]}";
        // Two or more distinct recorded ranges clear the period and flag the statement as mixed.
        // Month-only readings are never recorded, so they cannot cause this.
        var mixed = discovered.Count > 1;
        return new(accountKey, accountLabel, mixed ? null : period, source, periodSource, pages, fingerprints.ToArray(), mixed);
    }

    /// <summary>
    /// Same kind, and either identical digits or a second value of exactly four digits that ends
    /// the first. For example, "checking:123456789" and "checking:6789" match, but "savings:6789"
    /// does not match either.
    /// </summary>
    private static bool SamePrintedAccount(string first, string second)
    {
        var firstParts = first.Split(':');
        var secondParts = second.Split(':');
        return firstParts[0] == secondParts[0] && (firstParts[1] == secondParts[1] || secondParts[1].Length == 4 && firstParts[1].EndsWith(secondParts[1], StringComparison.Ordinal));
    }

    /// <summary>
    /// Runs only on files that are neither excluded nor duplicates. With no printed page markers,
    /// totals is empty and no page decision is raised.
    /// </summary>
    private static void CheckPages(Statement statement, PacketMetadata meta, List<PacketDecision> decisions)
    {
        var values = meta.PrintedPages;
        var totals = values.Select(item => item.Total).Distinct().ToArray();
        if (totals.Length > 1)
            decisions.Add(new PacketDecision($"{statement.Id}:numbering", "PAGE_SEQUENCE", "Inconsistent printed page counts",
                $"{statement.Name} contains different printed totals. It may contain more than one statement.", statement.Id, values[0].Source));
        if (totals is { Length: 1 })
        {
            var total = totals[0];
            // True when the number of distinct pages carrying a marker equals the file's page
            // count, meaning every page printed its number.
            var captured = values.Select(item => item.Source.Page).Distinct().Count() == statement.Pages.Count;
            var missing = Enumerable.Range(1, total).Except(values.Select(item => item.Number)).ToArray();
            // With a total of 6 and markers 1, 2, 3 and 5 found on a four-page file, pages 4 and 6
            // are reported missing. If a page lacks a marker, only a file shorter than the total
            // is reported, with a request for the complete statement.
            if (missing.Length > 0 && captured)
            {
                var list = string.Join(", ", missing);
                decisions.Add(new PacketDecision($"{statement.Id}:missing", "MISSING_PAGE", "Missing printed pages",
                    $"{statement.Name} · Printed pages {list} of {total} are missing.", statement.Id, values[0].Source, null, null, null,
                    $"{meta.AccountLabel} · {meta.Period?.Label ?? statement.Name}: pages {list} of {total}."));
            }
            else if (!captured && statement.Pages.Count < total)
                decisions.Add(new PacketDecision($"{statement.Id}:partial", "MISSING_PAGE", "Statement page count is short",
                    $"{statement.Name} · File has {statement.Pages.Count} page(s) and the statement reports {total}.", statement.Id, values[0].Source, null, null, null,
                    $"{meta.AccountLabel} · {meta.Period?.Label ?? statement.Name}: please provide the complete {total}-page statement."));
        }
        // Groups pages whose fingerprints match, numbering them by position from 1. Each group
        // gets one decision anchored on its first two pages.
        foreach (var repeat in meta.PageFingerprints.Select((hash, index) => (hash, page: index + 1)).Where(item => item.hash is not null).GroupBy(item => item.hash!).Where(group => group.Count() > 1))
        {
            var pages = repeat.Select(item => item.page).ToArray();
            decisions.Add(new PacketDecision($"{statement.Id}:pages:{pages[0]}", "DUPLICATE_PAGE", "Possible repeated page",
                $"{statement.Name} · Pages {string.Join(", ", pages)} have the same extracted text. Review before relying on totals.", statement.Id, PageAnchor(statement, pages[0]), statement.Id, PageAnchor(statement, pages[1])));
        }
    }

    /// <summary>
    /// Rows must already be sorted by start and then by descending end. current is the row reaching
    /// furthest so far, so a short statement nested inside a longer one does not cause a false gap
    /// before the next row.
    /// </summary>
    private static void CheckContinuity(PacketStatement[] rows, List<PacketDecision> decisions)
    {
        if (rows.Length == 0) return;
        var current = rows[0];
        for (var index = 1; index < rows.Length; index++)
        {
            var next = rows[index];
            var first = current.Metadata.Period!;
            var second = next.Metadata.Period!;
            var recordId = $"{current.Document.Id}:{next.Document.Id}";
            if (second.Start <= first.End) decisions.Add(new PacketDecision(recordId + ":overlap", "PERIOD_OVERLAP", "Overlapping statement periods", $"{next.Account} · {current.Period} and {next.Period}.", next.Document.Id, next.Metadata.PeriodSource, current.Document.Id, current.Metadata.PeriodSource));
            else if (first.End.DayNumber + 1 < second.Start.DayNumber)
            {
                var gap = $"{first.End.AddDays(1):MMM d, yyyy} to {second.Start.AddDays(-1):MMM d, yyyy}";
                decisions.Add(new PacketDecision(recordId + ":gap", "PERIOD_GAP", "Gap in statement coverage", next.Account + " · " + gap, next.Document.Id, next.Metadata.PeriodSource, current.Document.Id, current.Metadata.PeriodSource, null, next.Account + " · Statement coverage for " + gap + "."));
            }
            else if (first.Explicit && second.Explicit && current.Document.ClosingValue is { } closing && next.Document.OpeningValue is { } opening && closing != opening)
                decisions.Add(new PacketDecision(recordId + ":carry", "BALANCE_CARRY", "Closing balance does not carry forward",
                    $"{next.Account} · Prior closing {Display.Money(closing)}. Next opening {Display.Money(opening)}.", next.Document.Id, next.Document.OpeningOverrideSource ?? next.Document.Opening?.Source, current.Document.Id, current.Document.ClosingOverrideSource ?? current.Document.Closing?.Source));
            if (second.End > first.End) current = next;
        }
    }

    /// <summary>
    /// Maps reconciliation issue codes to decision titles. Unknown codes get a generic title.
    /// </summary>
    private static string CheckName(string code) => code switch
    {
        "RUNNING" => "Running balance discrepancy",
        "ENDING_VARIANCE" => "Statement does not balance",
        "PRINTED_TOTAL" => "Printed total discrepancy",
        "AMOUNT" => "Verify amount or direction",
        "OCR" => "Verify OCR reading",
        "OPENING" => "Opening balance missing",
        "CLOSING" => "Closing balance missing",
        _ => "Verify statement evidence",
    };

    /// <summary>
    /// The input is trimmed first, and the formats are read with Display.Culture. Two-digit years
    /// rely on that culture's calendar rule.
    /// </summary>
    internal static bool ParseDate(string text, out DateOnly date)
        => DateOnly.TryParseExact(text.Trim(), new[] { "yyyy-M-d", "M/d/yyyy", "M/d/yy", "MMM d yyyy", "MMM d, yyyy", "MMMM d yyyy", "MMMM d, yyyy" }, Display.Culture, DateTimeStyles.AllowWhiteSpaces, out date);
    /// <summary>
    /// Points at the page itself with an empty box, or null when the file has no page with that
    /// number.
    /// </summary>
    private static SourceSpan PageAnchor(Statement statement, int number)
        => statement.Pages.Any(page => page.Number == number) ? new SourceSpan(number, new(0, 0, 0, 0), "", null) : null;
    /// <summary>
    /// The offset arithmetic treats the line text as its words joined by one space each. A word is
    /// chosen when its span overlaps the match. For "Account 1234" and a match at 8 of length 4,
    /// only "1234" is chosen. With no overlap, the whole line's span is returned.
    /// </summary>
    private static SourceSpan Slice(SourceLine line, Group range)
    {
        var offset = 0;
        var selected = new List<SourceWord>();
        foreach (var word in line.Words)
        {
            if (offset < range.Index + range.Length && offset + word.Text.Length > range.Index) selected.Add(word);
            offset += word.Text.Length + 1;
        }
        return selected.Count == 0 ? line.Span : line.Trace(selected);
    }
    /// <summary>
    /// Keeps only letters and digits, in upper case. "First Bank · checking •1234" becomes
    /// FIRSTBANKCHECKING1234, so spacing and punctuation differences do not split accounts.
    /// </summary>
    private static string Key(string text) => string.Concat(text.Where(char.IsLetterOrDigit)).ToUpperInvariant();
}
