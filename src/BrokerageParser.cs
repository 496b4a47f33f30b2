/*
 * Reads brokerage and investment statements from positioned OCR text lines and fills a Statement
 * with cash activity rows, holdings records, reported balances and review issues. TryParse walks
 * every line of every page in order and keeps the current section and column layout as state.
 * Summary lines feed balances, section headings switch the section, and header lines set the
 * layout; a header is found by phrase and word position, or supplied by a mapping. Later rows are
 * cut into cells by column position and captured as activity or holdings. TryNumber parses every
 * amount, and its sign rules, together with keywords in the activity text, decide cash direction.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BankStatementsExtractor;

internal static partial class BrokerageParser
{
    /// <summary>
    /// A printed column: the field it holds and the region spanned by its header words. The edges
    /// of that region later decide which row words fall into the column.
    /// </summary>
    private sealed record Column(BrokerageField Field, Region Box);
    /// <summary>
    /// The table layout in force: its section and its columns. ReadCells draws boundaries between
    /// neighbouring columns, so the array is read in its given left-to-right order.
    /// </summary>
    private sealed record Layout(Section Section, Column[] Columns);
    /// <summary>
    /// Other marks summary and disclosure areas. Pending rows are captured like activity but marked
    /// Excluded.
    /// </summary>
    private enum Section { Other, Activity, Pending, Holdings }
    /// <summary>
    /// Credit is cash into the account and Debit is cash out. TryNumber also uses this type to
    /// report an explicit printed sign.
    /// </summary>
    private enum Direction { Credit, Debit }

    /// <summary>
    /// Matches a line that opens with a brokerage account or portfolio title. It serves both to
    /// detect a brokerage statement and to skip such titles as page furniture.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:brokerage|investment)\s+(?:account|statement|report)\b|(?:individual|joint|retirement)\s+brokerage\b|portfolio\s+(?:holdings|positions|statement)\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BrokerageHeading();
    /// <summary>
    /// The start group tells opening from closing, and the kind group tells a cash balance from an
    /// account or market value. TrySummary relies on both group names.
    /// </summary>
    [GeneratedRegex(@"^(?<start>beginning|opening|starting|prior|previous|ending|closing|end of period)\s+(?<kind>cash(?:\s+(?:and|&)\s+cash equivalents)?(?:\s+balance)?|(?:total\s+)?(?:account|portfolio|market)\s+value)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BalanceLabel();
    /// <summary>
    /// TrySummary tries this only where BalanceLabel fails at the same word position, and treats a
    /// match as a holdings total.
    /// </summary>
    [GeneratedRegex(@"^(?:total\s+holdings(?:\s+(?:market\s+)?value)?|total market value of holdings)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HoldingsTotalLabel();
    /// <summary>
    /// Captures an identifier of at least four digits, masks or hyphens after 'account', optionally
    /// preceded by number, no., # or ending in. Masked forms such as XXXX1234 are kept so that
    /// SameAccount can compare them.
    /// </summary>
    [GeneratedRegex(@"\baccount\s+(?:(?:number\s*:?|no\.?\s*:?|#|ending(?:\s+in)?)\s*)?(?<id>[0-9Xx*•-]{4,})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AccountNumber();
    /// <summary>
    /// Accepts exactly one amount per string. It allows optional parentheses, USD and dollar marks,
    /// a leading or trailing sign, CR or DR, comma-grouped digits or up to twelve plain digits, and
    /// up to eight decimals. TryNumber then checks that the parentheses pair up.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<open>\()?\s*(?:USD\s*)?\$?\s*(?<leading>[+-])?\s*\$?\s*(?<digits>(?:\d{1,3}(?:,\d{3})+|\d{1,12})(?:\.\d{1,8})?|\.\d{1,8})\s*(?:USD\s*)?(?<trailing>CR|DR|[+-])?\s*(?<close>\))?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NumberPattern();
    /// <summary>
    /// Closes spaces around dots and commas, so an OCR split such as '1 , 250 . 00' becomes
    /// '1,250.00' before matching.
    /// </summary>
    [GeneratedRegex(@"\s*([.,])\s*", RegexOptions.CultureInvariant)]
    private static partial Regex NumberPunctuation();

    /// <summary>
    /// Header vocabulary per field. After HeaderToken, each name must equal a full phrase of header
    /// words. GuessHeader returns the first field whose list holds the text, so the order matters
    /// wherever a name could fit two fields.
    /// </summary>
    private static readonly (BrokerageField, string[])[] Headers =
    [
        (BrokerageField.Date, ["trade date", "transaction date", "posting date", "run date", "date"]),
        (BrokerageField.SettlementDate, ["settlement date", "settle date", "settlement", "settle"]),
        (BrokerageField.Activity, ["transaction description", "transaction type", "activity type", "action", "activity", "type"]),
        (BrokerageField.Symbol, ["symbol / cusip", "symbol/cusip", "ticker symbol", "symbol", "ticker", "cusip"]),
        (BrokerageField.Description, ["security description", "security name", "investment name", "description", "security", "investment"]),
        (BrokerageField.Quantity, ["number of shares", "shares held", "share quantity", "quantity", "shares", "qty"]),
        (BrokerageField.UnitPrice, ["price per share", "price per unit", "unit price", "market price", "share price", "price"]),
        (BrokerageField.Fees, ["commissions and fees", "commission and fees", "transaction costs", "transaction cost", "fees", "commission"]),
        (BrokerageField.NetAmount, ["net cash amount", "transaction total", "net proceeds", "net amount", "net cash", "total amount", "amount"]),
        (BrokerageField.Credit, ["cash in", "cash credit", "credits", "credit"]),
        (BrokerageField.Debit, ["cash out", "cash debit", "debits", "debit"]),
        (BrokerageField.CashBalance, ["running cash balance", "cash balance", "running balance", "balance"]),
        (BrokerageField.MarketValue, ["ending market value", "total market value", "market value", "current value"]),
        (BrokerageField.CostBasis, ["cost basis of close", "total cost basis", "adjusted cost basis", "cost basis"]),
        (BrokerageField.GainLoss, ["unrealized gain/loss", "unrealized gain / loss", "realized gain/loss", "gain/loss", "gain / loss", "gain loss", "unrealized gain", "unrealized p/l"])
    ];

    /// <summary>
    /// Flattens Headers into word arrays sorted longest first, so at one position Columns prefers
    /// 'net cash amount' over 'net cash' or 'amount'. The sort is stable, so phrases of equal
    /// length keep their Headers order.
    /// </summary>
    private static readonly (BrokerageField Field, string[] Tokens)[] HeaderPhrases =
        [.. Headers.SelectMany(header => header.Item2.Select(name => (header.Item1, name.Split(' ')))).OrderByDescending(item => item.Item2.Length)];

    /// <summary>
    /// Returns false and leaves the statement untouched when nothing looks brokerage-like;
    /// otherwise it attaches BrokerageData and always returns true. The mapping names lines whose
    /// columns are already known, and profile.Kind decides whether those columns are holdings or
    /// activity. Each line stops at its first match, in this order: furniture or summary, mapped
    /// header, section heading, detected header, unrecognised header, data row.
    /// </summary>
    public static bool TryParse(Statement statement, (SourcePage Page, IReadOnlyList<SourceLine> Lines)[] pages, StatementLayout profile = null, Dictionary<SourceLine, LayoutColumn[]> mapping = null)
    {
        // Without a mapping, at least one line must be a brokerage title, or a header that by
        // itself infers an activity or holdings table. Section headings alone are not enough.
        if (mapping is not { Count: > 0 } && !pages.SelectMany(page => page.Lines).Any(line =>
            BrokerageHeading().IsMatch(line.Text) || InferLayout(Columns(line)) is Section.Activity or Section.Holdings))
            return false;
        // A page that reported a problem may be missing cash lines, so the ledger starts out
        // marked incomplete.
        var data = new BrokerageData { CashLedgerIncomplete = pages.Any(page => page.Page.Problem is not null) };
        statement.Brokerage = data;
        var section = Section.Other;
        Layout layout = null;
        // True while the current layout came from the mapping. Such layouts end at the next page,
        // while detected layouts carry over to continuation pages.
        var mappedLayout = false;
        var accounts = new HashSet<string>(StringComparer.Ordinal);
        // sawActivity records that any activity table was found. activityHeading keeps the first
        // activity heading seen before one, for the issue raised after the loop.
        var sawActivity = false;
        var accountConflict = false;
        SourceSpan activityHeading = null;

        foreach (var (_, lines) in pages)
        {
            if (mappedLayout) layout = null;
            mappedLayout = false;
            for (var index = 0; index < lines.Count; index++)
            {
                var line = lines[index];
                // Account numbers are checked on every line, including lines later skipped as
                // furniture or summaries.
                var account = AccountNumber().Match(line.Text);
                if (account.Success)
                {
                    // Dropping hyphens and uppercasing lets '1234-5678' equal '12345678', and an
                    // 'xxxx' mask equal 'XXXX'.
                    var identifier = account.Groups["id"].Value.Replace("-", "").ToUpperInvariant();
                    // The issue is raised only once, by an identifier that has four digits, is
                    // new, and fails SameAccount against an earlier identifier. For example,
                    // 'XXXX1234' after '98761234' is the same account, while '55551234' after
                    // '98761234' is a conflict.
                    if (identifier.Count(char.IsDigit) >= 4 && accounts.Add(identifier) && !accountConflict &&
                        accounts.Where(previous => previous != identifier).Any(previous => !SameAccount(previous, identifier)))
                    {
                        statement.ExtractionIssues.Add(new ReviewIssue("BROKERAGE_ACCOUNTS", "More than one brokerage account was detected. Review each account separately before reconciling cash.", line.Span));
                        // Once two accounts are seen, cash cannot be reconciled as one ledger, and
                        // AccountId is later left null.
                        accountConflict = data.CashLedgerIncomplete = true;
                    }
                }
                // A summary line is consumed whole, even when its amount can't be read, so it
                // never becomes a table row.
                if (IsPageFurniture(line) || TrySummary(statement, data, line)) continue;
                if (profile is not null && mapping is not null && mapping.TryGetValue(line, out var mappedColumns))
                {
                    // A mapped header keeps rows pending inside a pending section, unless the
                    // profile is a holdings layout.
                    var mapped = profile.Kind == LayoutKind.BrokerageHoldings ? Section.Holdings :
                        section == Section.Pending ? Section.Pending : Section.Activity;
                    layout = new Layout(mapped, [.. mappedColumns.Select(column => new Column(column.Field, column.Position))]);
                    mappedLayout = true;
                    sawActivity |= mapped == Section.Activity;
                    // Clearing activityHeading means that a heading before a mapped table is not
                    // cited in the issue raised after the loop.
                    activityHeading = null;
                    continue;
                }
                var heading = SectionHeading(line.Text);
                if (heading is not null)
                {
                    section = heading.Value;
                    // A layout survives a heading for its own section, such as 'Activity
                    // (continued)' on a later page. Any other heading ends the layout.
                    if (layout?.Section != heading) layout = null;
                    // Only the first activity heading that appears before any activity table is
                    // kept.
                    activityHeading = !sawActivity && section == Section.Activity ? line.Span : activityHeading;
                    continue;
                }

                var columns = Columns(line);
                // A header printed on two lines is joined when the next line sits just below it
                // and holds no date or number. The join is kept only if it adds columns and gives
                // a usable layout; index++ then skips the second header line.
                if (columns.Length > 0 && index + 1 < lines.Count && IsAdjacentHeader(line, lines[index + 1]))
                {
                    var merged = MergeHeader(columns, Columns(lines[index + 1]));
                    if (merged.Length > columns.Length && LayoutFor(merged, section) is not null)
                    {
                        columns = merged;
                        index++;
                    }
                }
                var candidate = LayoutFor(columns, section);
                // A recognised header replaces the layout and is not itself read as data.
                if (candidate is not null) { layout = candidate; mappedLayout = false; sawActivity |= candidate.Section == Section.Activity; continue; }
                // A line with three or more header names but no numbers is taken as the header of
                // an unsupported table. The current layout is dropped so that the rows below are
                // not read with the wrong columns.
                if (columns.Length >= 3 && !line.Words.Any(word => TryNumber(word.Text, out _, out _)))
                {
                    if (section == Section.Activity)
                    {
                        data.CashLedgerIncomplete = true;
                        statement.ExtractionIssues.Add(new ReviewIssue("BROKERAGE_ACTIVITY", "Could not identify columns in an activity table.", line.Span));
                    }
                    layout = null;
                    continue;
                }
                // Rows before any header, and total or subtotal rows, are ignored.
                if (layout is null || IsTableTotal(line.Text)) continue;
                var cells = ReadCells(line, layout.Columns);
                if (layout.Section == Section.Holdings) CaptureHolding(statement, data, line, cells, layout);
                else CaptureActivity(statement, line, cells, layout);
            }
        }

        // The statement showed signs of cash activity, through an activity heading or a reported
        // cash balance, but no activity table was read. The ledger is therefore marked incomplete.
        if (!sawActivity && (activityHeading is not null || statement.Opening is not null || statement.Closing is not null))
        {
            data.CashLedgerIncomplete = true;
            statement.ExtractionIssues.Add(new ReviewIssue("BROKERAGE_ACTIVITY", "No supported settled activity table was identified. Review the statement for cash movements.", activityHeading));
        }
        // With one account, or several that SameAccount treats as the same, the identifier with
        // the most digits is kept. An unmasked number thus wins over its masked form, and the
        // first one seen wins a tie.
        data.AccountId = accountConflict ? null : accounts.OrderByDescending(id => id.Count(char.IsDigit)).FirstOrDefault();
        data.MultipleAccounts = accountConflict;
        return true;
    }

    /// <summary>
    /// Compares two normalised identifiers, each at least four characters long as the last-four
    /// slice requires. The last four must match. A bare four-character identifier then matches any
    /// longer one, and two longer ones match unless both are all digits. For example, '1234'
    /// matches 'XXXX1234', while '00001234' differs from '99991234'.
    /// </summary>
    internal static bool SameAccount(string first, string second)
    {
        if (first == second) return true;
        if (first[^4..] != second[^4..]) return false;
        if (first.Length == 4 || second.Length == 4) return true;

        var firstUnmasked = first.All(char.IsDigit);
        var secondUnmasked = second.All(char.IsDigit);
        return !(firstUnmasked && secondUnmasked);
    }

    /// <summary>
    /// Skips page numbers, account-number or account-statement lines, and brokerage titles that are
    /// not also known section headings. These repeat on each page and would otherwise end the
    /// current table.
    /// </summary>
    private static bool IsPageFurniture(SourceLine line) =>
        line.Text.StartsWith("page ", StringComparison.OrdinalIgnoreCase) ||
        line.Text.StartsWith("account ", StringComparison.OrdinalIgnoreCase) && (AccountNumber().IsMatch(line.Text) || line.Text.StartsWith("account statement", StringComparison.OrdinalIgnoreCase)) ||
        BrokerageHeading().IsMatch(line.Text) && SectionHeading(line.Text) is null;

    /// <summary>
    /// Returns null for a line that is not a heading. The whole line, lowercased and without a
    /// trailing colon or continued marker, must equal a known name. 'Activity (continued):' gives
    /// Activity, while a sentence that merely contains 'activity' gives null. Summary and
    /// disclosure headings return Other, which ends the current table section.
    /// </summary>
    private static Section? SectionHeading(string text)
    {
        var normalized = text.Trim().TrimEnd(':').ToLowerInvariant();
        foreach (var suffix in new[] { " (continued)", " continued", " (cont.)" })
            if (normalized.EndsWith(suffix, StringComparison.Ordinal)) normalized = normalized[..^suffix.Length];
        return normalized switch
        {
            "holdings" or "positions" or "portfolio holdings" or "investment holdings" or "portfolio positions" or "holdings detail" => Section.Holdings,
            "pending settlements" or "pending activity" or "unsettled trades" or "trades pending" or "trades pending settlement" => Section.Pending,
            "activity" or "brokerage activity" or "transaction detail" or "investment activity" or "transactions detail" or "income activity" or "account activity" or "fees and charges" or "trade activity" or "transaction activity" or "dividends & interest" or "cash activity" or "transactions" or "securities bought & sold" or "deposits and withdrawals" or "securities bought and sold" or "dividends and interest" => Section.Activity,
            "account summary" or "end of statement" or "account value" or "cash summary" or "realized gain/loss summary" or "portfolio summary" or "disclosures" or "important information" => Section.Other,
            _ => null
        };
    }

    /// <summary>
    /// The trailing space means only lines that open with the word Total or Subtotal match.
    /// </summary>
    private static bool IsTableTotal(string text) => text.StartsWith("total ", StringComparison.OrdinalIgnoreCase) ||
        text.StartsWith("subtotal ", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Normalises one header word by removing trailing colons, asterisks, daggers and dots and
    /// lowering case, so 'Qty.' and 'Price*' match the vocabulary.
    /// </summary>
    private static string HeaderToken(string text) => text.Trim().TrimEnd(':', '*', '†', '.').ToLowerInvariant();

    /// <summary>
    /// Maps a whole header text to a field by exact match against Headers, so 'Trade Date:' gives
    /// Date. Partial phrases or extra words give null.
    /// </summary>
    internal static BrokerageField? GuessHeader(string text)
    {
        var tokens = string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(HeaderToken));
        foreach (var (field, names) in Headers)
            if (names.Contains(tokens, StringComparer.Ordinal)) return field;
        return null;
    }

    /// <summary>
    /// Scans the words left to right. At each position it takes the longest header phrase whose
    /// words are printed close together, then skips past the matched words. Each field is kept
    /// once, at its first occurrence, and its box spans every word of the phrase.
    /// </summary>
    private static Column[] Columns(SourceLine line)
    {
        var normalized = line.Words.Select(word => HeaderToken(word.Text)).ToArray();
        var columns = new List<Column>();
        for (int index = 0; index < normalized.Length; index++)
        {
            foreach (var (field, names) in HeaderPhrases)
                if (index + names.Length <= normalized.Length && normalized.AsSpan(index, names.Length).SequenceEqual(names) &&
                    // A printed column name is a visual header, not a
                    // vocabulary lookup. Words in an activity or holdings
                    // sentence must not define a table by themselves.
                    AreAdjacent(line.Words, index, names.Length))
                {
                    // A repeated field still consumes its words, so they are not matched again as
                    // the start of another phrase.
                    if (columns.All(column => column.Field != field))
                        columns.Add(new Column(field, Region.Around(line.Words.Skip(index).Take(names.Length).Select(word => word.ReadingBox))));
                    index += names.Length - 1;
                    break;
                }
        }
        return [.. columns];
    }

    /// <summary>
    /// Each gap between consecutive words in the range must be at most 0.027, on the same scale as
    /// the 1.0 right edge in ReadCells. A single word always passes.
    /// </summary>
    private static bool AreAdjacent(IReadOnlyList<SourceWord> words, int start, int length)
    {
        for (int index = start + 1; index < start + length; index++)
            if (words[index].ReadingBox.X - words[index - 1].ReadingBox.Right > 0.027) return false;
        return true;
    }

    /// <summary>
    /// The second line's first word must have a vertical centre greater by more than 0 and less
    /// than 0.024. The line must also hold no date or number, so a first data row is never taken as
    /// part of the header.
    /// </summary>
    private static bool IsAdjacentHeader(SourceLine first, SourceLine second)
    {
        var gap = second.Words[0].ReadingBox.CenterY - first.Words[0].ReadingBox.CenterY;
        return gap is > 0 and < 0.024 && !second.Words.Any(word =>
            StatementParser.IsTransactionDate(word.Text) || TryNumber(word.Text, out _, out _));
    }

    /// <summary>
    /// A second-line column is added only when its field is new and its left edge is more than 0.02
    /// from every first-line column. The result is then sorted by X. 'Date' printed under
    /// 'Settlement' is thus treated as part of that header, not as a new column.
    /// </summary>
    private static Column[] MergeHeader(Column[] first, Column[] second) =>
        first.Concat(second.Where(next => first.All(previous => previous.Field != next.Field &&
            Math.Abs(previous.Box.X - next.Box.X) > 0.02))).OrderBy(column => column.Box.X).ToArray();

    /// <summary>
    /// Decides a table kind from header fields alone. Holdings need quantity, market value and a
    /// symbol or description, with no date column. Activity needs a date, a symbol or quantity, an
    /// activity or security column, and a net, credit or debit column. Anything else gives null.
    /// </summary>
    private static Section? InferLayout(Column[] columns)
    {
        var fields = columns.Select(column => column.Field).ToHashSet();
        var identifiesSecurity = fields.Contains(BrokerageField.Symbol) || fields.Contains(BrokerageField.Description);
        var datedActivity = fields.Contains(BrokerageField.Date) || fields.Contains(BrokerageField.SettlementDate);
        var sizedSecurity = fields.Contains(BrokerageField.Quantity);
        if (!datedActivity && sizedSecurity && identifiesSecurity && fields.Contains(BrokerageField.MarketValue)) return Section.Holdings;

        // A dated securities table without any cash column gives null rather than falling through
        // to holdings.
        if (datedActivity && (fields.Contains(BrokerageField.Symbol) || sizedSecurity) &&
            (fields.Contains(BrokerageField.Activity) || identifiesSecurity))
            return fields.Contains(BrokerageField.NetAmount) ||
                fields.Contains(BrokerageField.Credit) || fields.Contains(BrokerageField.Debit) ? Section.Activity : null;
        return null;
    }

    /// <summary>
    /// Header fields that infer a kind win over the current section, except that an activity header
    /// inside a pending section stays pending. Inside an activity or pending section, a looser test
    /// then accepts three or more columns that include a date, a describing column and a cash
    /// column.
    /// </summary>
    private static Layout LayoutFor(Column[] columns, Section section)
    {
        var structural = InferLayout(columns);
        if (structural == Section.Holdings) return new Layout(Section.Holdings, columns);
        if (structural == Section.Activity) return new Layout(section == Section.Pending ? Section.Pending : Section.Activity, columns);
        if (section is not (Section.Activity or Section.Pending) || columns.Length < 3) return null;

        if (!columns.Any(static c => c.Field is BrokerageField.Date or BrokerageField.SettlementDate) ||
            !columns.Any(static c => c.Field is BrokerageField.Symbol or BrokerageField.Description or BrokerageField.Activity) ||
            !columns.Any(static c => c.Field is BrokerageField.NetAmount or BrokerageField.Credit or BrokerageField.Debit)) return null;
        return new Layout(section, columns);
    }

    /// <summary>
    /// Splits a row into fields by horizontal position, giving each word to the column whose range
    /// holds its box centre. ColumnEdge sets the inner edges. The first range starts 0.065 left of
    /// its header and the last runs to 1.0. Columns that are empty or hold only a dash or N/A are
    /// left out.
    /// </summary>
    private static Dictionary<BrokerageField, SourceSpan> ReadCells(SourceLine line, Column[] columns)
    {
        var boundaries = columns.Zip(columns.Skip(1), ColumnEdge).ToArray();
        var result = new Dictionary<BrokerageField, SourceSpan>();
        for (int index = 0; index < columns.Length; index++)
        {
            var left = index == 0 ? Math.Max(0, columns[0].Box.X - 0.065) : boundaries[index - 1];
            var right = index == columns.Length - 1 ? 1.0 : boundaries[index];
            var words = line.Words.Where(word => { var box = word.ReadingBox; var center = box.X + box.Width / 2; return center >= left && center < right; }).ToArray();
            if (words.Length == 0) continue;
            var span = line.Trace(words);
            var text = span.Text.Trim().ToUpperInvariant();
            if (text is not ("-" or "–" or "—" or "N/A" or "NA" or "--")) result.Add(columns[index].Field, span);
        }
        return result;
    }

    /// <summary>
    /// Reads a row against columns supplied by a mapping, using the same edge rules as detected
    /// headers.
    /// </summary>
    internal static Dictionary<BrokerageField, SourceSpan> MappedCells(SourceLine line, LayoutColumn[] columns) =>
        ReadCells(line, [.. columns.Select(column => new Column(column.Field, column.Position))]);

    /// <summary>
    /// Sets the boundary between neighbouring columns. A numeric right column is bounded from its
    /// right edge: midway between the two right edges when both columns are numeric, or up to 0.085
    /// left of that edge after a text column. A text right column starts 0.009 before its header.
    /// The clamp keeps the edge between the two header centres. For example, numeric headers
    /// spanning 0.50–0.58 and 0.62–0.70 give an edge of 0.64.
    /// </summary>
    private static double ColumnEdge(Column left, Column right)
    {
        var leftCenter = (left.Box.X + left.Box.Right) / 2;
        var rightCenter = (right.Box.X + right.Box.Right) / 2;
        var edge = IsNumeric(right.Field) ? IsNumeric(left.Field) ? (left.Box.Right + right.Box.Right) / 2 : Math.Max(left.Box.Right + .004, right.Box.Right - .085) : right.Box.X - .009;
        return Math.Clamp(edge, leftCenter, Math.Max(leftCenter, rightCenter - .001));
    }

    /// <summary>
    /// Every field except dates, activity, symbol and description is numeric, so any new field
    /// counts as numeric unless it is listed here.
    /// </summary>
    private static bool IsNumeric(BrokerageField field) => field is not BrokerageField.Date and not BrokerageField.SettlementDate and
        not BrokerageField.Activity and not BrokerageField.Symbol and not BrokerageField.Description;

    /// <summary>
    /// Turns a table row into a numbered Transaction that carries a BrokerageRecord. The date
    /// prefers the trade date column, and the text prefers description, then activity, then symbol.
    /// Cash cells that fail to parse become row notes, and other bad cells become statement issues.
    /// AddCash then sets the credit or debit.
    /// </summary>
    private static void CaptureActivity(Statement statement, SourceLine line, Dictionary<BrokerageField, SourceSpan> cells, Layout layout)
    {
        var date = cells.GetValueOrDefault(BrokerageField.Date) ?? cells.GetValueOrDefault(BrokerageField.SettlementDate);
        var transactionDate = date is not null && StatementParser.IsTransactionDate(date.Text);
        var action = cells.GetValueOrDefault(BrokerageField.Description) ?? cells.GetValueOrDefault(BrokerageField.Activity) ?? cells.GetValueOrDefault(BrokerageField.Symbol);
        var activityData = cells.ContainsKey(BrokerageField.NetAmount) || cells.ContainsKey(BrokerageField.Credit) || cells.ContainsKey(BrokerageField.Debit);
        // Without a readable date, a row counts only if it has a cash column and a describing
        // cell, plus either a date-like cell or a parsed cash amount. Text-only lines under a
        // table are dropped, while rows whose date cell is present but unreadable are kept.
        if (!transactionDate && (!activityData || action is null ||
            !HasRowDateShape(date) &&
            !cells.Where(cell => cell.Key is BrokerageField.Credit or BrokerageField.Debit or BrokerageField.NetAmount).Any(cell => TryNumber(cell.Value.Text, out _, out _))))
            return;
        // A row with a valid date still needs a describing cell, a cash column or a quantity.
        if (action is null && !activityData && !cells.ContainsKey(BrokerageField.Quantity)) return;

        var record = new BrokerageRecord(line.Span) { PendingSettlement = layout.Section == Section.Pending };
        // Rows are numbered from 1 in capture order across the whole statement, and pending rows
        // are marked Excluded.
        var row = new Transaction(statement.Transactions.Count + 1, line.Span)
            { Brokerage = record, Date = date?.Text ?? "", Description = action?.Text ?? "", Excluded = record.PendingSettlement };
        statement.Transactions.Add(row);
        if (date is not null) row.Evidence.Add(Field.Date, date);
        if (action is not null) row.Evidence.Add(Field.Description, action);
        var values = ReadValues(cells, record);
        if (!transactionDate) row.ExtractionNotes.Add("The activity date could not be read.");
        foreach (var value in values)
            if (value.Field is BrokerageField.NetAmount or BrokerageField.Credit or BrokerageField.Debit)
                row.ExtractionNotes.Add("The " + value.Label.ToLowerInvariant() + " needs correction.");
            else statement.ExtractionIssues.Add(new ReviewIssue("BROKERAGE_FIELD", $"Activity {row.Number}. Check {value.Label.ToLowerInvariant()}.", value.Source, row));
        // Cash direction is judged from the Activity column text when present, otherwise from the
        // cell used for the description.
        var activity = record.Values.GetValueOrDefault(BrokerageField.Activity)?.Source.Text ?? action?.Text;
        AddCash(row, record, activity);
        SetAmount(row, Field.Balance, record.Values.GetValueOrDefault(BrokerageField.CashBalance));
        // Only values not already attached to the row as evidence are checked for low confidence
        // here.
        FlagConfidence(statement, $"Activity {row.Number}", row, record.Values.Values.Where(value => !row.Evidence.Values.Contains(value.Source)));
    }

    /// <summary>
    /// A short cell with a dash, dot or slash, such as '01/15' or '2-Mar', still counts as a row
    /// date even when IsTransactionDate rejects it.
    /// </summary>
    private static bool HasRowDateShape(SourceSpan date) => date is not null && date.Text.Length <= 14 &&
        date.Text.Any(static c => c is '-' or '.' or '/');

    /// <summary>
    /// Adds a holdings record when the row names a security and has at least one numeric cell
    /// containing a digit; rows that begin with 'account ' are skipped. Unparsed values raise
    /// numbered review issues. So do a missing quantity or market value, when the layout has those
    /// columns.
    /// </summary>
    private static void CaptureHolding(Statement statement, BrokerageData data, SourceLine line, Dictionary<BrokerageField, SourceSpan> cells, Layout layout)
    {
        var identifiesSecurity = cells.ContainsKey(BrokerageField.Symbol) || cells.ContainsKey(BrokerageField.Description);
        var values = cells.Where(pair => IsNumeric(pair.Key) && pair.Value.Text.Any(char.IsDigit)).ToArray();
        if (!identifiesSecurity || values.Length == 0 || line.Text.TrimStart().StartsWith("account ", StringComparison.OrdinalIgnoreCase)) return;
        var record = new BrokerageRecord(line.Span);
        var extractionIssues = ReadValues(cells, record);
        data.Holdings.Add(record);
        foreach (var value in extractionIssues)
            statement.ExtractionIssues.Add(new ReviewIssue("BROKERAGE_FIELD", $"Holding {data.Holdings.Count}. Check {value.Label.ToLowerInvariant()}.", value.Source));
        foreach (var field in new[] { BrokerageField.Quantity, BrokerageField.MarketValue })
            if (layout.Columns.Any(column => column.Field == field) && !record.Values.ContainsKey(field))
                statement.ExtractionIssues.Add(new ReviewIssue("BROKERAGE_HOLDING", $"Holding {data.Holdings.Count}. {FieldLabel(field)} is missing.", line.Span));
        FlagConfidence(statement, $"Holding {data.Holdings.Count}", null, record.Values.Values);
    }

    /// <summary>
    /// Stores every cell in the record but attaches a Number only when the cell parses. Quantity
    /// and unit price may have any number of decimals, while other numeric fields allow at most
    /// two. '12.3456' is therefore a valid quantity but an unreadable market value. Unparsed
    /// numbers and invalid dates are returned for the caller to report.
    /// </summary>
    private static List<BrokerageValue> ReadValues(Dictionary<BrokerageField, SourceSpan> cells, BrokerageRecord record)
    {
        var extractionIssues = new List<BrokerageValue>();
        foreach (var (field, source) in cells)
        {
            var value = new BrokerageValue(field, source);
            if (IsNumeric(field))
                if (TryNumber(source.Text, out var number, out _) && (field is BrokerageField.Quantity or BrokerageField.UnitPrice || decimal.Round(number, 2) == number)) value = value with { Number = number };
                else extractionIssues.Add(value);
            else if (field is BrokerageField.Date or BrokerageField.SettlementDate && !StatementParser.IsTransactionDate(source.Text)) extractionIssues.Add(value);
            record.Values.Add(field, value);
        }
        return extractionIssues;
    }

    /// <summary>
    /// Sets the row's credit or debit. Separate credit and debit columns take precedence and are
    /// checked against net. A negative credit, an explicitly positive debit, a net of different
    /// size, or an explicitly signed net that disagrees each add a note. With only a net amount, an
    /// explicit sign wins, and otherwise the activity wording decides.
    /// </summary>
    private static void AddCash(Transaction row, BrokerageRecord record, string action)
    {
        var credit = record.Values.GetValueOrDefault(BrokerageField.Credit);
        var debit = record.Values.GetValueOrDefault(BrokerageField.Debit);
        var net = record.Values.GetValueOrDefault(BrokerageField.NetAmount);
        if (credit?.Number is not null || debit?.Number is not null)
        {
            SetAmount(row, Field.Credit, credit);
            SetAmount(row, Field.Debit, debit);
            var effective = (row.Credit ?? 0m) - (row.Debit ?? 0m);
            // For example, credit 100.00 with net '(100.00)' gives an effective 100 against a
            // signed net of -100, so the conflict note is added.
            if (credit?.Number < 0 || debit?.Number > 0 && TryNumber(debit!.Source.Text, out _, out var debitSign) && debitSign == Direction.Credit ||
                net?.Number is not null && (Math.Abs(effective) != Math.Abs(net.Number.Value) ||
                TryNumber(net.Source.Text, out _, out var strictSign) && strictSign is not null && effective != net.Number.Value))
                row.ExtractionNotes.Add("The printed credit, debit, or net amounts conflict.");
            return;
        }
        if (net?.Number is null) return;
        var amount = net.Number.Value;
        TryNumber(net.Source.Text, out _, out var sign);
        var actionDirection = CashDirection(action);
        // A zero amount with no known direction is booked as a zero credit rather than left
        // unclassified.
        if (amount == 0) actionDirection ??= Direction.Credit;
        // For example, net '-50.00' beside 'Dividend' is signed Debit but worded Credit, so the
        // amount is left unclassified.
        if (amount != 0 && sign is not null && actionDirection is not null && sign != actionDirection)
        {
            row.ExtractionNotes.Add("The printed amount sign conflicts with the activity type.");
            actionDirection = null;
        }
        else actionDirection = sign ?? actionDirection;
        if (actionDirection is null)
        {
            // An unclassified amount is kept together with its source so that it can be assigned
            // by hand.
            row.UnclassifiedAmount = amount;
            row.UnclassifiedSource = net.Source;
            row.ExtractionNotes.Add("Cash direction is unclear. Check the activity and assign the amount.");
            return;
        }
        SetAmount(row, actionDirection == Direction.Credit ? Field.Credit : Field.Debit, net);
    }

    /// <summary>
    /// Judges direction from the opening words of the activity text, after a leading 'you '.
    /// Reversal, adjustment, return or interest paid anywhere in the text gives null, which leaves
    /// the decision to the printed sign. Debit terms are tried before credit terms, and a term must
    /// end the text or be followed by a non-alphanumeric character. 'buyback' matches nothing,
    /// while 'buy 10 shares' is a debit.
    /// </summary>
    private static Direction? CashDirection(string action)
    {
        var normalized = action?.Trim().ToLowerInvariant() ?? "";
        if (normalized.StartsWith("you ", StringComparison.Ordinal)) normalized = normalized[4..];
        if (normalized.Contains("reversal", StringComparison.Ordinal) || normalized.Contains("adjustment", StringComparison.Ordinal) ||
            normalized.Contains("return", StringComparison.Ordinal) || normalized.Contains("interest paid", StringComparison.Ordinal)) return null;
        string[] debits = ["buy", "bought", "purchase", "reinvestment", "reinvest", "withdrawal", "withholding", "fee", "fees", "commission", "margin interest", "transfer out", "journal out", "cash out", "debit"];
        if (debits.Any(value => StartsWithTerm(normalized, value))) return Direction.Debit;
        string[] credits = ["sell", "sold", "sale", "dividend", "dividends", "interest", "deposit", "redemption", "transfer in", "journal in", "cash in", "credit", "capital gain distribution"];
        return credits.Any(value => StartsWithTerm(normalized, value)) ? Direction.Credit : null;
    }

    private static bool StartsWithTerm(string text, string term) =>
        text.StartsWith(term, StringComparison.Ordinal) && (text.Length == term.Length || !char.IsLetterOrDigit(text[term.Length]));

    /// <summary>
    /// Does nothing when the value has no parsed number. Credit and debit are stored as magnitudes,
    /// because the field itself carries the direction, while a balance keeps its sign. Evidence for
    /// the field is overwritten.
    /// </summary>
    private static void SetAmount(Transaction row, Field field, BrokerageValue value)
    {
        if (value?.Number is not { } amount) return;
        row.Evidence[field] = value.Source;
        if (field == Field.Credit) row.Credit = Math.Abs(amount);
        if (field == Field.Debit) row.Debit = Math.Abs(amount);
        if (field == Field.Balance) row.Balance = amount;
    }

    /// <summary>
    /// Handles lines that begin with a balance or holdings-total label and returns false for any
    /// other line. Further labels are found by retrying the match at each later word, and each
    /// label's amount comes from the words up to the next label. Cash balances go to Opening or
    /// Closing; other values and holdings totals go to AccountValues.
    /// </summary>
    private static bool TrySummary(Statement statement, BrokerageData data, SourceLine line)
    {
        var labels = new List<(int Start, int EndExclusive, Match Label)>();
        for (int index = 0; index < line.Words.Count; index++)
        {
            // Position 0 is matched against the full line text, and later positions against the
            // words joined by single spaces.
            var candidate = index == 0 ? line.Text : string.Join(' ', line.Words.Skip(index).Select(word => word.Text));
            var balance = BalanceLabel().Match(candidate);
            var label = balance.Success ? balance : HoldingsTotalLabel().Match(candidate);
            if (!label.Success)
            {
                if (index == 0) return false;
                continue;
            }
            // The label's word count sets where its amount begins. 'Beginning cash balance
            // $1,200.00 Ending cash balance $1,350.00' yields labels at words 0 and 4, each
            // followed by one amount.
            var width = label.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            // The match stored is BalanceLabel's, so when it failed the entry later stands for a
            // holdings total.
            labels.Add((index, index + width, balance));
            index += width - 1;
        }
        for (int index = 0; index < labels.Count; index++)
        {
            var (_, end, label) = labels[index];
            var next = index + 1 < labels.Count ? labels[index + 1].Start : line.Words.Count;
            var amount = SummaryAmount(line, line.Words.Skip(end).Take(next - end).ToArray());
            if (amount is null)
            {
                statement.ExtractionIssues.Add(new ReviewIssue("BROKERAGE_CONTROL", "A reported brokerage balance or total could not be read.", line.Span));
                continue;
            }
            if (!label.Success)
            {
                SaveValue(statement, data, BrokerageField.TotalHoldings, amount);
                continue;
            }
            var kind = label.Groups["kind"].Value;
            // Beginning-type words mark an opening value, while ending, closing and end of period
            // mark a closing one.
            var start = label.Groups["start"].Value.ToLowerInvariant() is "opening" or "beginning" or "starting" or "prior" or "previous";
            if (!kind.StartsWith("cash", StringComparison.OrdinalIgnoreCase))
            {
                SaveValue(statement, data, start ? BrokerageField.OpeningAccountValue : BrokerageField.ClosingAccountValue, amount);
                continue;
            }
            var existing = start ? statement.Opening : statement.Closing;
            // A second, different reading of the same cash balance flags the ledger. The first
            // reading is kept, and an equal later one is ignored.
            if (existing is not null && existing.Value != amount.Value)
            {
                data.CashLedgerIncomplete = true;
                statement.ExtractionIssues.Add(new ReviewIssue("BROKERAGE_CASH", "Different values were found for the same reported cash balance.", amount.Source));
            }
            else if (start) statement.Opening ??= amount;
            else statement.Closing ??= amount;
        }
        // Returning true consumes the line even when some of its amounts were unreadable.
        return true;
    }

    /// <summary>
    /// Finds the single amount among the words after a label. From each word it tries runs of up to
    /// five adjacent words and keeps the longest run that parses with at most two decimals. That
    /// run must also show a dollar sign, dot or comma, or span every word. A bare '3' beside
    /// '$5,000.00' is skipped, and two amounts give null.
    /// </summary>
    private static SourceTotal SummaryAmount(SourceLine line, SourceWord[] words)
    {
        var results = new List<SourceTotal>();
        for (int index = 0; index < words.Length; index++)
        {
            SourceTotal best = null;
            var consumed = 0;
            for (int length = 1; length <= Math.Min(5, words.Length - index); length++)
            {
                if (!AreAdjacent(words, index, length)) break;
                var span = line.Trace(words.Skip(index).Take(length));
                if (!TryNumber(span.Text, out var amount, out _) || decimal.Round(amount, 2) != amount) continue;
                if (span.Text.IndexOfAny(['$', '.', ',']) >= 0 || words.Length == length)
                {
                    best = new SourceTotal(amount, span);
                    consumed = length;
                }
            }
            if (best is not null)
            {
                results.Add(best);
                index += consumed - 1;
            }
        }
        return results.Count == 1 ? results[0] : null;
    }

    /// <summary>
    /// Keeps the first value for each field. A later different number raises an issue, and an equal
    /// one is ignored.
    /// </summary>
    private static void SaveValue(Statement statement, BrokerageData data, BrokerageField field, SourceTotal amount)
    {
        var value = new BrokerageValue(field, amount.Source, amount.Value);
        if (!data.AccountValues.TryAdd(field, value) && data.AccountValues[field].Number != value.Number)
            statement.ExtractionIssues.Add(new ReviewIssue("BROKERAGE_VALUE", "Different values were found for " + value.Label.ToLowerInvariant() + ".", value.Source));
    }

    /// <summary>
    /// Raises an OCR issue for each value whose source confidence is below 75. The issue is linked
    /// to the transaction when one is given.
    /// </summary>
    private static void FlagConfidence(Statement statement, string rowLabel, Transaction transaction, IEnumerable<BrokerageValue> fields) =>
        statement.ExtractionIssues.AddRange(fields.Where(value => value.Source.Confidence is < 75).Select(value =>
            new ReviewIssue("OCR", rowLabel + ". Low OCR confidence in " + value.Label.ToLowerInvariant() + ".", value.Source, transaction)));

    private static string FieldLabel(BrokerageField field) => field is BrokerageField.MarketValue ? "Market value" : field.ToString();

    /// <summary>
    /// Parses one amount and reports its explicit sign. Parentheses, a minus or DR make it
    /// negative, a plus or CR make it explicitly positive, and both at once fail. sign is Debit
    /// when negative, Credit when explicitly positive, and null when unsigned. '(1,234.50)' gives
    /// -1234.50 and Debit, '250.00 CR' gives 250 and Credit, and '75' gives 75 and null.
    /// </summary>
    private static bool TryNumber(string text, out decimal number, out Direction? sign)
    {
        number = 0;
        sign = null;
        // Unicode minus and en dash become hyphens, and spaces around separators are closed before
        // matching.
        text = NumberPunctuation().Replace(text.Replace('−', '-').Replace('–', '-'), "$1");
        var match = NumberPattern().Match(text);
        // Unpaired parentheses, as in '(75.00', are rejected.
        if (!match.Success || match.Groups["open"].Success != match.Groups["close"].Success)
            return false;
        var leading = match.Groups["leading"].Value;
        var trailing = match.Groups["trailing"].Value.ToUpperInvariant();
        bool negative = match.Groups["open"].Success || leading == "-" || trailing is "-" or "DR";
        bool positive = leading == "+" || trailing is "+" or "CR";
        // The digit group is parsed with Display.Culture, so its separators must suit that
        // culture.
        if (negative && positive || !decimal.TryParse(match.Groups["digits"].Value, NumberStyles.Number, Display.Culture, out number)) return false;
        if (negative) number = -number;
        sign = negative ? Direction.Debit : positive ? Direction.Credit : null;
        return true;
    }

    /// <summary>
    /// Applies the same parse-and-decimals rule as ReadValues to a single field.
    /// </summary>
    internal static bool TryFieldNumber(BrokerageField field, string text, out decimal number) =>
        TryNumber(text, out number, out _) && (field is BrokerageField.Quantity or BrokerageField.UnitPrice ||
            decimal.Round(number, 2) == number);

    /// <summary>
    /// True only when the text parses and carries an explicit sign; debit then tells whether that
    /// sign was negative. An unsigned amount returns false with debit false.
    /// </summary>
    internal static bool TryExplicitCashSign(string text, out bool debit)
    {
        var parsed = TryNumber(text, out _, out var sign);
        debit = sign == Direction.Debit;
        return parsed && sign is not null;
    }
}
