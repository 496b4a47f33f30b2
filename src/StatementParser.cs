/*
 * Turns the words extracted from statement pages into transactions and into four statement-level
 * control values: the opening balance, the closing balance and the printed credit and debit
 * totals. Parse groups each page's words into lines and records page problems. It then tries, in
 * order, a layout profile mapping, BrokerageParser, one of several fixed-layout readers chosen by
 * TryStructuredStatement, and finally a generic line-by-line scan. The generic scan carries state
 * from line to line: column anchors taken from header rows, the current credit or debit section,
 * whether a balance column is expected, and a pending row that one following line can extend.
 * Money cuts a line's amounts into signed tokens that carry their horizontal position, and
 * FillAmounts places each token in the credit, debit or balance field by nearest anchor, by sign
 * or by section.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BankStatementsExtractor;

/// <summary>Splits PDF text into statement lines and converts money/date text into records.</summary>
public static partial class StatementParser
{
    /// <summary>
    /// Value is already signed: parentheses, a minus, or a DR suffix make it negative. Sign is
    /// Debit for a negative value, Credit for an explicit plus or CR, and null otherwise. LayoutX
    /// is the horizontal center of the amount's words. First is the index in the line of the first
    /// word that belongs to the amount, including any absorbed leading "$", sign or "(".
    /// </summary>
    private sealed record MoneyToken(decimal Value, Column? Sign, SourceSpan Source, double LayoutX, int First);
    /// <summary>
    /// A header column kind paired with the horizontal center of its header word or words;
    /// FillAmounts matches money tokens against these centers.
    /// </summary>
    private sealed record Anchor(Column Column, double X);
    /// <summary>
    /// Amount stands for a single amount column with no direction; FillAmounts resolves it to
    /// Credit or Debit from the token's sign or from the current section.
    /// </summary>
    private enum Column { Credit, Debit, Amount, Balance }
    /// <summary>
    /// Selects which of the four statement totals a label sets; SaveControl maps each one to a
    /// Statement property.
    /// </summary>
    private enum Control { Opening, Closing, Credits, Debits }
    /// <summary>
    /// Checks the shape of a whole word or phrase only: a year-first date, a numeric day and month
    /// with an optional year using "/", "." or "-", or a month word with a day and an optional
    /// year, such as "Mar 5, 2024". IsTransactionDate checks whether the value is real.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:\d{4}-\d{1,2}-\d{1,2})|(?:\d{1,2}[/.-]\d{1,2}(?:[/.-]\d{2,4})?)|(?:[A-Za-z]{3,9}\s+\d{1,2},?(?:\s+\d{4})?))$", RegexOptions.CultureInvariant)]
    private static partial Regex DatePattern();

    /// <summary>
    /// The amount body must end in exactly two decimals and is either comma-grouped thousands or up
    /// to twelve plain digits. For example, "(1,234.50)" gives open "(", body "1,234.50" and close
    /// ")". Money rejects a match when only one of the two parentheses is present.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<open>\()?\s*(?<lead>[+-])?\s*\$?\s*(?<body>(?:\d{1,3}(?:,\d{3})+|\d{1,12})\.\d{2})\s*(?<tail>CR|DR|[+-])?\s*(?<close>\))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MoneyPattern();

    /// <summary>
    /// Anchored at the start and closed by a word boundary, so a label such as "Beginning balance
    /// on 03/01" still matches. FindControl tests opening, closing, credit-total and debit-total
    /// patterns in that order.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:beginning|opening|previous|prior|starting)\s+(?:ledger\s+)?balance|balance\s+(?:forward|brought\s+forward)|balance\s+at\s+(?:beginning|start))\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OpeningPattern();
    [GeneratedRegex(@"^(?:(?:ending|closing|new)\s+(?:ledger\s+)?balance|balance\s+at\s+(?:end|close))\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ClosingPattern();
    /// <summary>
    /// Only labels that begin with "total" count as printed credit totals, such as "Total deposits
    /// and other additions".
    /// </summary>
    [GeneratedRegex(@"^total\s+(?:credits?|deposits?(?:\s+and\s+(?:other\s+)?(?:credits?|additions?))?|additions?|money\s+in)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CreditTotalPattern();
    [GeneratedRegex(@"^total\s+(?:debits?|withdrawals?(?:\s+and\s+(?:other\s+)?(?:debits?|deductions?))?|deductions?|money\s+out)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DebitTotalPattern();
    /// <summary>
    /// A section heading must fill the whole line, apart from an optional "activity" or "continued"
    /// suffix and a colon. A description that only starts with "Deposit" and carries more text
    /// therefore does not switch the section.
    /// </summary>
    [GeneratedRegex(@"^(?:deposits?(?:\s+and\s+(?:other\s+)?(?:credits?|additions?))?|additions?|credits?|money\s+in)(?:\s+activity|\s+\(continued\)|\s+continued)?\s*:?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CreditSectionPattern();
    [GeneratedRegex(@"^(?:withdrawals?(?:\s+and\s+(?:other\s+)?(?:debits?|deductions?))?|checks?\s+paid|deductions?|debits?|money\s+out|service\s+fees)(?:\s+activity|\s+\(continued\)|\s+continued)?\s*:?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DebitSectionPattern();
    /// <summary>
    /// Fills the statement in place. A successful BrokerageParser or fixed-layout reader returns
    /// early, and the generic scan does not run.
    /// </summary>
    public static void Parse(Statement statement, StatementLayout? profile = null)
    {
        // Each page is split into lines once, and every reader that follows uses these same lines.
        var pages = statement.Pages.Select(page => (page, lines: Lines(page))).ToArray();
        // Each page that reports a Problem gets a PAGE issue whose source box is empty.
        foreach (var page in statement.Pages.Where(page => page.Problem is not null)) statement.ExtractionIssues.Add(new ReviewIssue("PAGE", $"Page {page.Number}. {page.Problem}", new(page.Number, new(0, 0, 0, 0), "", null)));
        // A lookup from SourceLine to profile columns, or null when no profile is given. A line
        // found here acts as a header row for the lines that follow it.
        var mapped = profile?.Match(statement, pages);
        // BrokerageParser gets a chance when there is no profile, when the profile's Kind is not
        // the default, or when the profile matched no lines.
        if ((profile is null || profile.Kind != default || mapped?.Count == 0) &&
            BrokerageParser.TryParse(statement, pages, profile, mapped))
            return;
        // The fixed-layout readers are tried only when the profile mapped no lines.
        if (mapped is not { Count: > 0 } && TryStructuredStatement(statement, pages)) return;
        // anchors and section live outside the page loop, so a table header or section heading
        // still applies on the pages that follow. columns, expectingBalance and pending are reset
        // for each page.
        var anchors = Array.Empty<Anchor>();
        Column? section = null;
        foreach (var (page, lines) in pages)
        {
            LayoutColumn[]? columns = null;
            var expectingBalance = false;
            Transaction? pending = null;
            foreach (var line in lines)
            {
                // A mapped header line switches to profile capture until a control line, section
                // line or generic header clears columns.
                if (mapped is not null && mapped.TryGetValue(line, out var mappedColumns))
                {
                    columns = mappedColumns;
                    pending = null;
                    continue;
                }
                // The amount search starts after the date words, so a numeric date is never read
                // as money.
                var dates = FindDate(line);
                var money = Money(line, dates.Length);
                var date = dates.Length == 0 ? "" : string.Join(' ', dates.Select(w => w.Text)).TrimEnd(',');
                // The label leaves out the leading date words, so a line such as "03/31 Ending
                // balance 1,234.00" can still be recognised as a control line.
                var labelText = dates.Length == 0 ? line.Text : string.Join(' ', line.Words.Skip(dates.Length).Select(w => w.Text));
                // A line such as "Total credits 500.00 Total debits 320.10" sets both totals here
                // and is not treated as a row.
                if (dates.Length == 0 && TryPairedTotals(statement, line)) continue;
                if (FindControl(labelText) is { } control)
                {
                    // A control label with exactly one amount saves that amount and ends any table
                    // or mapped capture in progress.
                    if (money is [var amount])
                    {
                        SaveControl(statement, control, amount);
                        expectingBalance = false;
                        pending = null;
                        columns = null;
                        continue;
                    }
                    // With zero or several amounts and no date, the control line is reported and
                    // skipped. With a date, it falls through and may become a transaction row.
                    if (dates.Length == 0)
                    {
                        statement.ExtractionIssues.Add(new("CONTROL", "Could not identify one amount for " + ControlName(control) + ".", line.Span));
                        continue;
                    }
                }
                if (CreditSectionPattern().IsMatch(line.Text) || DebitSectionPattern().IsMatch(line.Text))
                {
                    // The pattern is tested again to tell a credit heading from a debit heading;
                    // every other case counts as Debit.
                    section = CreditSectionPattern().IsMatch(line.Text) ? Column.Credit : Column.Debit;
                    anchors = Array.Empty<Anchor>();
                    expectingBalance = false;
                    pending = null;
                    columns = null;
                    continue;
                }
                // Heads gives anchors only for lines that contain a "date" or "description" word.
                // Only undated lines are tested, so a dated row that mentions those words is not
                // taken for a header.
                if (dates.Length == 0 && Heads(line) is { Length: > 0 } heads)
                {
                    anchors = heads;
                    // Explicit credit or debit columns make the section unnecessary. A header with
                    // only Amount and Balance columns keeps the section, so unsigned amounts can
                    // still be placed.
                    if (heads.Any(a => a.Column is Column.Credit or Column.Debit)) section = null;
                    expectingBalance = true;
                    pending = null;
                    columns = null;
                    continue;
                }
                // While profile columns are active, they take the place of every rule below.
                if (columns is not null)
                {
                    CaptureMappedRow(statement, line, columns);
                    continue;
                }

                if (dates.Length == 0)
                {
                    // The line counts as columned only when its first word starts left of the
                    // leftmost anchor minus .035, so the line has a label before the amount
                    // columns.
                    var amountsAreColumned = anchors.Length > 0 && line.Words[0].ReadingBox.X < anchors[0].X - .035;
                    if (expectingBalance && money.Count > 0 && amountsAreColumned)
                    {
                        // Inside a table, an undated line with columned amounts still becomes a
                        // row, and it carries a note about the missing date.
                        pending = AddRow(statement, line, dates, "", money, anchors, section);
                        pending.ExtractionNotes.Add("A line in the transaction table has an amount and no recognizable date.");
                    }
                    else if (expectingBalance && money.Count == 0 && pending is not null && IsContinuation(pending, line))
                    {
                        var previous = pending.Evidence[Field.Description];
                        pending.Description += " " + line.Text;
                        pending.Evidence[Field.Description] = new(
                            page.Number, Region.Around([previous.Box, line.Span.Box]),
                            previous.Text + " " + line.Text, MinConfidence(previous.Confidence, line.Span.Confidence));
                        pending = null;
                    }
                    continue;
                }

                // A date-shaped value that is not a real date, such as "13/45", still gives a row
                // with a note when the line has money or sits inside a table.
                if (!IsTransactionDate(date))
                {
                    if (money.Count > 0 || expectingBalance)
                    {
                        pending = AddRow(statement, line, dates, date, money, anchors, section);
                        pending.ExtractionNotes.Add("Unrecognized transaction date “" + date + "”.");
                    }
                    continue;
                }
                // A real date on a line with no money, outside any table or section, is ignored.
                if (money.Count == 0 && !expectingBalance && section is null) continue;
                // After the first accepted dated row, later undated lines can become amount rows
                // or continuations.
                expectingBalance = true;
                pending = AddRow(statement, line, dates, date, money, anchors, section);
            }
        }
    }
    /// <summary>
    /// Builds one transaction from the profile's cells. Lines starting with "total " are skipped.
    /// </summary>
    private static void CaptureMappedRow(Statement statement, SourceLine line, LayoutColumn[] columns)
    {
        if (line.Text.StartsWith("total ", StringComparison.OrdinalIgnoreCase)) return;
        var values = BrokerageParser.MappedCells(line, columns);
        var mappedDate = values.GetValueOrDefault(BrokerageField.Date);
        var description = values.GetValueOrDefault(BrokerageField.Description);
        var date = mappedDate is not null && IsTransactionDate(mappedDate.Text);
        var amounts = values.Keys.Any(key => key is BrokerageField.NetAmount or BrokerageField.Credit or BrokerageField.Debit);
        // A row needs a real mapped date, or else a description plus at least one amount-type cell
        // whose number can be read.
        if (!date && (description is null || !amounts || !values.Where(pair => pair.Key is BrokerageField.NetAmount or BrokerageField.Credit or BrokerageField.Debit).Any(pair => BrokerageParser.TryFieldNumber(pair.Key, pair.Value.Text, out _)))) return;
        // Transactions are numbered by their position, counting from one.
        var added = new Transaction(statement.Transactions.Count + 1, line.Span) { Date = mappedDate?.Text ?? "", Description = description?.Text ?? "" };
        statement.Transactions.Add(added);
        if (mappedDate is not null) added.Evidence[Field.Date] = mappedDate;
        if (description is not null) added.Evidence[Field.Description] = description;
        if (!date) added.ExtractionNotes.Add("The mapped date needs review.");
        // Every cell other than the date and the description is treated as a number. A cell that
        // cannot be read adds a note and is skipped.
        foreach (var (field, value) in values.Where(pair => pair.Key is not (BrokerageField.Date or BrokerageField.Description)))
        {
            if (!BrokerageParser.TryFieldNumber(field, value.Text, out var amount))
            {
                added.ExtractionNotes.Add($"The mapped {field} amount could not be read.");
                continue;
            }
            // A positive net amount without a CR, DR or sign has no known direction, so it is kept
            // as unclassified instead of being guessed.
            if (field == BrokerageField.NetAmount && amount > 0 && !BrokerageParser.TryExplicitCashSign(value.Text, out _))
            {
                added.UnclassifiedAmount = amount;
                added.UnclassifiedSource = value;
                added.ExtractionNotes.Add("The positive net amount has no explicit credit or debit sign.");
                continue;
            }
            // A negative net amount goes to Debit, a CashBalance cell goes to Balance, and
            // anything else, including Credit cells and positive signed net amounts, goes to
            // Credit.
            var destination = field switch
            {
                BrokerageField.NetAmount when amount < 0 => Field.Debit,
                BrokerageField.Debit => Field.Debit,
                BrokerageField.CashBalance => Field.Balance,
                _ => Field.Credit
            };
            // A second value for the same field, or a negative credit, is noted as a conflict, and
            // the first value stays.
            if (added.Evidence.ContainsKey(destination) || destination == Field.Credit && amount < 0)
            {
                added.ExtractionNotes.Add("The mapped cash columns conflict.");
                continue;
            }
            RegionCorrection.SetRowValue(added, destination, value.Text, value);
            // Edited is set back to false after each SetRowValue call, so the captured row leaves
            // here with Edited false.
            added.Edited = false;
        }
    }
    /// <summary>
    /// Appends the row before filling its amounts, so its number is the count plus one.
    /// ExpectsBalance is set only when the header had a Balance column.
    /// </summary>
    private static Transaction AddRow(Statement statement, SourceLine line, SourceWord[] dateWords, string date, IReadOnlyList<MoneyToken> money, Anchor[] anchors, Column? section)
    {
        var row = new Transaction(statement.Transactions.Count + 1, line.Span) { Date = date, ExpectsBalance = anchors.Any(a => a.Column == Column.Balance) };
        if (dateWords.Length > 0) row.Evidence[Field.Date] = line.Trace(dateWords);
        statement.Transactions.Add(row);
        var descriptionWords = line.Words.Skip(dateWords.Length);
        // The description stops at the first money word. For example, with "03/02 Coffee Shop
        // 4.50", First is 3, Take(3 − 1) keeps two words, and the description is "Coffee Shop".
        // With no money, it stops before the first anchor column instead.
        if (money.Count > 0) descriptionWords = descriptionWords.Take(Math.Max(0, money[0].First - dateWords.Length));
        else if (anchors.Length > 0) descriptionWords = descriptionWords.TakeWhile(w => w.ReadingBox.Right < anchors[0].X - .035);
        var description = descriptionWords.ToArray();
        if (description.Length > 0) { var source = line.Trace(description); row.Description = source.Text; row.Evidence[Field.Description] = source; }
        if (money.Count == 0) row.ExtractionNotes.Add("No readable transaction amount was found.");
        else FillAmounts(row, money, anchors, section);
        return row;
    }
    /// <summary>
    /// Gives null only when both values are null, the non-null value when one is missing, and
    /// otherwise the smaller one.
    /// </summary>
    private static double? MinConfidence(double? a, double? b) => a is null || b is null ? a ?? b : Math.Min(a.Value, b.Value);
    /// <summary>
    /// A line continues a description when its left edge lines up with that description within
    /// .013, its bottom lies below the description's bottom by less than .022, it ends left of .75,
    /// and it does not end with a colon.
    /// </summary>
    private static bool IsContinuation(Transaction row, SourceLine line)
    {
        if (!row.Evidence.TryGetValue(Field.Description, out var description) || line.Words.Count == 0) return false;
        var x = line.Span.Box.X; var bottom = line.Span.Box.Bottom;
        return Math.Abs(x - description.Box.X) < .013 && bottom - description.Box.Bottom is > 0 and < .022 && line.Span.Box.Right < .75 && !line.Text.EndsWith(':');
    }
    public static bool IsTransactionDate(string text)
    {
        if (DateTime.TryParseExact(text, ["M/d/yyyy", "M/d/yy", "M/d", "yyyy-M-d", "MMM d", "MMMM d", "MMM d yyyy", "MMM d, yyyy", "MMMM d yyyy", "MMMM d, yyyy"],
            Display.Culture, DateTimeStyles.AllowWhiteSpaces, out _)) return true;
        // A written date with no year is also tried in leap year 2000, so "Feb 29" reads in any year.
        if (DateTime.TryParseExact(text + " 2000", ["MMM d yyyy", "MMMM d yyyy"], Display.Culture, DateTimeStyles.AllowWhiteSpaces, out _)) return true;
        // Yearless numeric dates are checked against year 2000. Because 2000 is a leap year,
        // "2.29" becomes "2/29", which passes, while "13/01" fails on the month.
        var normalized = text.Replace('.', '/').Replace('-', '/');
        var parts = normalized.Split('/');
        if (parts.Length == 2 && int.TryParse(parts[0], out var month) && int.TryParse(parts[1], out var day))
            return month is >= 1 and <= 12 && day > 0 && day <= DateTime.DaysInMonth(2000, month);
        return parts.Length == 3 && DateTime.TryParseExact(normalized, ["M/d/yyyy", "M/d/yy"], Display.Culture, DateTimeStyles.None, out _);
    }

    /// <summary>
    /// Accepts the first word alone when it matches DatePattern. Otherwise it accepts a month name
    /// and a day, and adds a third word as the year only when that word is four digits from 1900 to
    /// 2199 and sits within .013 of the day word.
    /// </summary>
    private static SourceWord[] FindDate(SourceLine line)
    {
        if (DatePattern().IsMatch(line.Words[0].Text)) return [line.Words[0]];
        if (line.Words.Count >= 2 && line.Words[0].Text.All(char.IsLetter) && Months.Contains(line.Words[0].Text, StringComparer.OrdinalIgnoreCase))
        {
            var length = line.Words.Count >= 3 && line.Words[2].Text.Length == 4 && int.TryParse(line.Words[2].Text, out var year)
                && year is >= 1900 and <= 2199 && line.Words[2].ReadingBox.X - line.Words[1].ReadingBox.Right < .013 ? 3 : 2;
            var words = line.Words.Take(length).ToArray();
            if (DatePattern().IsMatch(string.Join(' ', words.Select(w => w.Text)))) return words;
        }
        return Array.Empty<SourceWord>();
    }
    /// <summary>
    /// For each recognised column word, it places an anchor at the center of the span from its left
    /// edge to the right edge of its last word. "money in" and "money out" cover two words. Only
    /// the first occurrence of each column is kept, and the result is sorted so anchors[0] is the
    /// leftmost column.
    /// </summary>
    private static Anchor[] Heads(SourceLine line)
    {
        var words = line.Words;
        if (!words.Any(w => w.Text.Trim(':').Equals("date", StringComparison.OrdinalIgnoreCase)) &&
            !words.Any(w => w.Text.Trim(':').Equals("description", StringComparison.OrdinalIgnoreCase))) return Array.Empty<Anchor>();
        var result = new List<Anchor>();
        for (var i = 0; i < words.Count; i++)
        {
            var text = words[i].Text.Trim(':').ToLowerInvariant();
            var next = i;
            Column? column = text switch
            {
                "credit" or "credits" or "deposit" or "deposits" or "additions" => Column.Credit,
                "debit" or "debits" or "withdrawal" or "withdrawals" or "deductions" => Column.Debit,
                "amount" => Column.Amount,
                "balance" => Column.Balance,
                _ => null
            };
            if (text == "money" && i + 1 < words.Count)
            {
                column = words[i + 1].Text.Trim(':').ToLowerInvariant() switch { "in" => Column.Credit, "out" => Column.Debit, _ => null };
                if (column is not null) next = i + 1;
            }
            if (column is not null && result.All(a => a.Column != column.Value)) result.Add(new(column.Value, (words[i].ReadingBox.X + words[next].ReadingBox.Right) / 2));
            i = next;
        }
        return result.OrderBy(a => a.X).ToArray();
    }
    /// <summary>
    /// Reads amounts from firstWord onward and skips past the words each amount uses.
    /// </summary>
    private static List<MoneyToken> Money(SourceLine line, int firstWord)
    {
        var result = new List<MoneyToken>();
        for (var i = firstWord; i < line.Words.Count; i++)
        {
            var word = line.Words[i];
            var first = i;
            var last = i;
            var raw = word.Text;
            // Rejoins an amount that was split at a thousands comma. Up to four close-set words
            // are joined while the text so far holds only digits, signs, "$" and commas, so "1,"
            // followed by "234.56" becomes "1,234.56".
            while (last + 1 < line.Words.Count && last - first < 3 &&
                   line.Words[last + 1].ReadingBox.X - line.Words[last].ReadingBox.Right < .009 &&
                   (raw.EndsWith(',') || line.Words[last + 1].Text.StartsWith(',')) &&
                   Regex.IsMatch(raw, @"^[-+$\d,]+$")) raw += line.Words[++last].Text;
            var match = MoneyPattern().Match(NormalizeMoney(raw, word.Confidence.HasValue));
            if (!match.Success) continue;
            // A "$", "(", plus or minus sign set just before the amount, and a CR, DR, ")" or
            // minus just after it, are taken in as part of the amount. The combined text is then
            // matched again.
            if (i > firstWord && line.Words[i - 1].Text is "$" or "-" or "−" or "+" or "(" &&
                word.ReadingBox.X - line.Words[i - 1].ReadingBox.Right < .016) first--;
            if (last + 1 < line.Words.Count && line.Words[last + 1].Text.ToUpperInvariant() is "CR" or "DR" or ")" or "-" or "−" &&
                line.Words[last + 1].ReadingBox.X - line.Words[last].ReadingBox.Right < .018) last++;
            var amountWords = line.Words.Skip(first).Take(last - first + 1).ToArray();
            var source = line.Trace(amountWords);
            match = MoneyPattern().Match(NormalizeMoney(string.Concat(amountWords.Select(w => w.Text)), word.Confidence.HasValue));
            if (!match.Success || match.Groups["open"].Success != match.Groups["close"].Success) continue;
            var negative = match.Groups["open"].Success || match.Groups["lead"].Value == "-" || match.Groups["tail"].Value.ToUpperInvariant() is "-" or "DR";
            var positive = match.Groups["lead"].Value == "+" || match.Groups["tail"].Value.ToUpperInvariant() is "+" or "CR";
            // An amount marked both negative and positive, such as "-5.00 CR", is dropped.
            if (negative && positive || !decimal.TryParse(match.Groups["body"].Value, NumberStyles.Number, Display.Culture, out var amount)) continue;
            var region = Region.Around(amountWords.Select(w => w.ReadingBox));
            result.Add(new(negative ? -amount : amount, negative ? Column.Debit : positive ? Column.Credit : null, source, region.X + region.Width / 2, first));
            i = last;
        }
        return result;
    }
    /// <summary>
    /// Only words that have an OCR confidence get the decimal-comma fix, so "12,50" becomes
    /// "12.50". A Unicode minus becomes a hyphen, and "oo" right after "digit." at the end or
    /// before ")" becomes "00", so "5.oo" reads as "5.00".
    /// </summary>
    private static string NormalizeMoney(string raw, bool scoredOcr)
    {
        if (scoredOcr && Regex.IsMatch(raw, @"^\d+,\d{2}$")) raw = raw.Replace(',', '.');
        return Regex.Replace(raw.Replace('−', '-'), @"(?<=\d\.)[oO]{2}(?=$|[)])", "00");
    }
    private static bool TryPairedTotals(Statement statement, SourceLine line)
    {
        // Works only when "total" occurs exactly twice and the first one is the line's first word.
        // The line is split at the second "total".
        var parts = line.Words.Select((word, i) => (word, i)).Where(p => p.word.Text.Equals("total", StringComparison.OrdinalIgnoreCase)).Select(p => p.i).ToArray();
        if (parts.Length != 2 || parts[0] != 0) return false;
        var resolved = parts.Select((start, i) =>
        {
            var part = new SourceLine(line.Span.Page, line.Words.Skip(start).Take((i == 0 ? parts[1] : line.Words.Count) - start).ToArray());
            return (Control: FindControl(part.Text), Amounts: Money(part, 0));
        }).ToArray();
        // Both halves must be credit or debit totals with exactly one amount each. If either
        // fails, nothing is saved and the line goes on to the normal rules.
        if (resolved.Any(p => p.Control is not (Control.Credits or Control.Debits) || p.Amounts.Count != 1)) return false;
        foreach (var part in resolved) SaveControl(statement, part.Control.Value, part.Amounts[0]);
        return true;
    }
    private static void FillAmounts(Transaction row, IReadOnlyList<MoneyToken> money, Anchor[] anchors, Column? section)
    {
        foreach (var token in money)
        {
            // A token takes the nearest anchor only when that anchor is within .068 and is more
            // than .008 closer than the next one. Tokens between two columns stay unassigned.
            var nearby = anchors.Select(anchor => (anchor.Column, distance: Math.Abs(anchor.X - token.LayoutX))).OrderBy(anchor => anchor.distance).ToArray();
            Column? column = null;
            if (nearby.Length > 0 && nearby[0].distance <= .068 && (nearby.Length == 1 || nearby[1].distance - nearby[0].distance > .008)) column = nearby[0].Column;
            // With no header, a line with a single amount treats it as Amount, which is then
            // resolved by the token's sign or the current section.
            if (anchors.Length == 0 && money.Count == 1) column = Column.Amount;
            if (column == Column.Amount) column = token.Sign ?? section;
            if (column is Column.Credit or Column.Debit && token.Sign is { } sign && sign != column)
            {
                row.ExtractionNotes.Add("The amount sign conflicts with its column or section.");
                column = null;
            }
            Field? field = column switch { Column.Credit => Field.Credit, Column.Debit => Field.Debit, Column.Balance => Field.Balance, _ => null };
            // A token with no column, or one aimed at a field that is already filled, becomes
            // unclassified. Only the first such token is kept in UnclassifiedAmount, but each one
            // adds a note.
            if (field is null || row.Evidence.ContainsKey(field.Value))
            {
                row.UnclassifiedAmount ??= token.Value;
                row.UnclassifiedSource ??= token.Source;
                row.ExtractionNotes.Add("Amount " + Display.Amount(token.Value) + " needs a column assignment.");
            }
            else
            {
                row.Evidence[field.Value] = token.Source;
                // Credit and debit are stored as absolute values; the balance keeps its sign.
                if (field == Field.Credit) row.Credit = Math.Abs(token.Value);
                else if (field == Field.Debit) row.Debit = Math.Abs(token.Value);
                else if (field == Field.Balance) row.Balance = token.Value;
            }
        }
    }
    private static Control? FindControl(string label)
    {
        if (OpeningPattern().IsMatch(label)) return Control.Opening;
        if (ClosingPattern().IsMatch(label)) return Control.Closing;
        if (CreditTotalPattern().IsMatch(label)) return Control.Credits;
        if (DebitTotalPattern().IsMatch(label)) return Control.Debits;
        return null;
    }
    private static string ControlName(Control control) => control switch
    {
        Control.Opening => "opening balance",
        Control.Closing => "closing balance",
        Control.Credits => "printed credits",
        _ => "printed debits"
    };
    /// <summary>
    /// Credit and debit totals are stored as absolute values, while balances keep their sign. The
    /// first value wins. A later different value adds CONTROL_CONFLICT, and an equal repeat is
    /// ignored.
    /// </summary>
    private static void SaveControl(Statement statement, Control control, MoneyToken token)
    {
        var amount = control is Control.Credits or Control.Debits ? Math.Abs(token.Value) : token.Value;
        var value = new SourceTotal(amount, token.Source);
        var existing = control switch { Control.Opening => statement.Opening, Control.Closing => statement.Closing, Control.Credits => statement.PrintedCredits, _ => statement.PrintedDebits };
        if (existing is not null)
        {
            if (existing.Value != amount) statement.ExtractionIssues.Add(new("CONTROL_CONFLICT", "Two different values were found for " + ControlName(control) + ".", token.Source));
            return;
        }
        switch (control)
        {
            case Control.Opening: statement.Opening = value; break;
            case Control.Closing: statement.Closing = value; break;
            case Control.Credits: statement.PrintedCredits = value; break;
            case Control.Debits: statement.PrintedDebits = value; break;
        }
    }

    /// <summary>
    /// Sorts words by vertical center and then by x. A word starts a new row when its center is
    /// farther from the row's first word than .38 of the two heights added together, limited to
    /// between .0023 and .009. Comparing with the first word keeps a row from drifting downward.
    /// </summary>
    public static IReadOnlyList<SourceLine> Lines(SourcePage page)
    {
        var rows = new List<List<SourceWord>>();
        foreach (var word in page.Words.OrderBy(word => word.ReadingBox.CenterY).ThenBy(word => word.ReadingBox.X))
        {
            var current = rows.LastOrDefault();
            if (current is null || Math.Abs(current[0].ReadingBox.CenterY - word.ReadingBox.CenterY) >
                Math.Clamp((word.ReadingBox.Height + current[0].ReadingBox.Height) * .38, .0023, .009)) rows.Add([word]);
            else if (!current.Any(other => other.Text == word.Text && Math.Abs(other.ReadingBox.X - word.ReadingBox.X) < .001)) current.Add(word);
        }
        return rows.Select(row => new SourceLine(page.Number, row.OrderBy(word => word.ReadingBox.X).ToArray())).ToArray();
    }

    /// <summary>
    /// Identifies the layout from letter-only line keys, tested in a fixed order. The first reader
    /// that matches handles the whole statement and returns true.
    /// </summary>
    private static bool TryStructuredStatement(Statement doc, (SourcePage page, IReadOnlyList<SourceLine> lines)[] pages)
    {
        var lines = pages.SelectMany(p => p.lines).ToArray();
        if (lines.Any(l => Key(l).Contains("minimumpaymentdue")) && lines.Any(l => Key(l).Contains("transdatepostdatedescriptionamount")))
        {
            ReadCard(doc, pages); return true;
        }
        if (lines.Any(l => Key(l) == "datedepositswithdrawalsactivitydescription"))
        {
            ReadCheckingTables(doc, pages); return true;
        }
        if (lines.Any(l => Key(l).Contains("openingbalancedeposit")) && lines.Any(l => Key(l).Contains("withdrchecks")) &&
            lines.Any(l => Key(l).Contains("clearedchecks"))) { ReadSignedActivity(doc, lines); return true; }
        if (lines.Any(l => Key(l) == "checks") && lines.Any(RegisterHeader) && lines.Any(l => Key(l).Contains("balanceinformation")))
        {
            ReadCheckRegister(doc, pages); return true;
        }
        return false;
    }

    /// <summary>
    /// Reads one page at a time. The section switches on the register header, a "checks" line and a
    /// "balance information" line, and ends on a line with "denotes missing" or starting with
    /// "other bank".
    /// </summary>
    private static void ReadCheckRegister(Statement doc, (SourcePage page, IReadOnlyList<SourceLine> lines)[] pages)
    {
        foreach (var (_, lines) in pages)
        {
            var section = "";
            double? checkDateX = null;
            var balances = new List<(string Date, MoneyToken Amount)>();
            foreach (var line in lines)
            {
                var key = Key(line);
                if (RegisterHeader(line)) { section = "activity"; continue; }
                if (key == "checks") { section = "checks"; continue; }
                if (key.Contains("balanceinformation")) { section = "balances"; continue; }
                if (key.Contains("denotesmissing") || key.StartsWith("otherbank", StringComparison.Ordinal)) { section = ""; continue; }
                if (section is "") continue;
                var words = line.Words;
                if (section == "balances")
                {
                    // In the balances section, each date word followed by a word holding one
                    // amount is recorded as a date and balance pair.
                    for (var i = 0; i + 1 < words.Count; i++)
                        if (DateWord(words[i]) && Money(Slice(line, [words[i + 1]]), 0) is [var amount]) balances.Add((words[i].Text, amount));
                }
                else if (section == "checks" && key.Contains("amount") && !words.Any(DateWord))
                {
                    // Header words starting with DATE or OATE are collected. The second one marks
                    // where a right-hand column of checks begins, so each printed line can hold
                    // two checks.
                    var headers = words.Where(w => Regex.IsMatch(w.Text, @"^[DO]ATE", RegexOptions.IgnoreCase)).ToArray();
                    if (headers.Length >= 2) checkDateX = headers[1].ReadingBox.X - .013;
                }
                else if (words.Any(DateWord))
                {
                    var groups = section == "checks" && checkDateX is { } split
                        ? words.GroupBy(w => w.ReadingBox.X >= split).Select(g => g.ToArray()).ToArray()
                        : [words.ToArray()];
                    foreach (var group in groups)
                    {
                        var dateAt = Array.FindIndex(group, DateWord);
                        if (dateAt < 0) { doc.ExtractionIssues.Add(new("CHECK_DATE", "Review the unreadable check entry.", line.Trace(group))); continue; }
                        var part = Slice(line, group.Skip(dateAt));
                        var dateWord = part.Words[0];
                        var row = new Transaction(doc.Transactions.Count + 1, part.Span) { Date = dateWord.Text.TrimEnd('_', '-', '.') };
                        doc.Transactions.Add(row);
                        row.Evidence[Field.Date] = part.Trace([dateWord]);
                        var money = Money(part, 1);
                        if (money is [var amount])
                        {
                            // For a check, the description lies between the date and the amount.
                            // For an activity entry, the description follows the amount.
                            var columns = section == "checks" ? part.Words.Skip(1).Take(amount.First - 1).ToArray() : part.Words.Skip(amount.First + 1).ToArray();
                            SetDescription(row, part, columns);
                            // Checks are debits. Activity counts as a credit only when the
                            // description names a deposit, interest earned or social security; any
                            // other entry is left without a direction and gets a note.
                            if (section == "checks") SetAmount(row, Field.Debit, amount);
                            else if (Regex.IsMatch(row.Description, "deposit|interest earned|social security", RegexOptions.IgnoreCase))
                                SetAmount(row, Field.Credit, amount);
                            else row.ExtractionNotes.Add("Verify the direction of this unsigned entry.");
                        }
                        else row.ExtractionNotes.Add("Review the printed amount in this entry.");
                    }
                }
            }
            // Only lines above the page's first register header are searched. The first and last
            // balance entries become the opening and closing values when those lines mention that
            // date in MM/dd form or the same amount. For example, "3/31/24" becomes "03/31", which
            // must equal the entry text.
            var active = lines.TakeWhile(l => !RegisterHeader(l)).ToArray();
            if (balances.Count > 0)
                foreach (var (control, entry) in new[] { (Control.Opening, balances[0]), (Control.Closing, balances[^1]) })
                    if (active.Any(l => l.Words.Any(w => DateTime.TryParseExact(w.Text, ["M/d/yy", "M/d/yyyy"], Display.Culture, DateTimeStyles.None, out var d) && d.ToString("MM/dd", Display.Culture) == entry.Date) ||
                        Money(l, 0).Any(m => m.Value == entry.Amount.Value))) SaveControl(doc, control, entry.Amount);

            // A register date must contain a slash and be a real date once trailing underscores,
            // hyphens and dots are removed.
            bool DateWord(SourceWord w) => StatementParser.IsTransactionDate(w.Text.TrimEnd('_', '-', '.')) && w.Text.Contains('/');
        }
    }

    /// <summary>
    /// Keeps only letters and lowercases them, so "Date: Amount Description" becomes
    /// "dateamountdescription", whatever the spacing, digits or punctuation.
    /// </summary>
    private static string Key(SourceLine line) => new string(line.Text.Where(char.IsLetter).ToArray()).ToLowerInvariant();
    private static bool RegisterHeader(SourceLine line) => Regex.IsMatch(Key(line), @"^[do]ateamount[do]escription");
    private static SourceLine Slice(SourceLine line, IEnumerable<SourceWord> words) => new(line.Span.Page, words.ToArray());

    /// <summary>
    /// Opening and closing values come only from the first page. They use two-word labels such as
    /// "Previous Balance" followed by exactly one amount, with no words containing letters in
    /// between.
    /// </summary>
    private static void ReadCard(Statement doc, (SourcePage page, IReadOnlyList<SourceLine> lines)[] pages)
    {
        doc.IsCreditCard = true;
        foreach (var line in pages[0].lines)
            for (var i = 0; i + 1 < line.Words.Count; i++)
                if (FindControl(line.Words[i].Text + " " + line.Words[i + 1].Text) is { } control and (Control.Opening or Control.Closing) &&
                    Money(line, i + 2) is [var amount] &&
                    !line.Words.Skip(i + 2).Take(amount.First - i - 2).Any(w => w.Text.Any(char.IsLetter))) SaveControl(doc, control, amount);
        foreach (var (_, lines) in pages)
        {
            var inActivity = false;
            var inInterest = false;
            foreach (var line in lines)
            {
                var key = Key(line);
                // Activity lies between the trans/post-date header and the year-to-date totals
                // line, which stops reading the rest of that page.
                if (key == "totalsyeartodate") break;
                if (key == "transdatepostdatedescriptionamount") { inActivity = true; inInterest = false; continue; }
                if (key == "interestcharged") { inInterest = true; inActivity = false; continue; }
                if (!inActivity && !inInterest) continue;
                var dates = FindDate(line);
                bool zeroInterest = inInterest && key.StartsWith("interestchargeon", StringComparison.Ordinal);
                // In the activity section only dated lines count. In the interest section only
                // lines starting with "interest charge on" count, and those with a zero amount are
                // dropped.
                if (!zeroInterest && (dates.Length == 0 || !inActivity)) continue;
                var rest = line.Words.Skip(dates.Length).ToArray();
                // A second date right after the first is read as the post date. It is left out of
                // the description, and the row's Date keeps only the first date.
                var postDates = dates.Length > 0 && rest.Length > 0 ? FindDate(Slice(line, rest)) : [];
                var common = dates.Length + postDates.Length;
                var money = Money(line, common);
                if (zeroInterest && money is [{ Value: 0 }]) continue;
                var row = new Transaction(doc.Transactions.Count + 1, line.Span) { Date = string.Join(' ', dates.Select(w => w.Text)) };
                doc.Transactions.Add(row);
                if (dates.Length > 0) row.Evidence[Field.Date] = line.Trace(dates);
                var words = line.Words.Skip(common).Take((money.FirstOrDefault()?.First ?? line.Words.Count) - common).ToArray();
                SetDescription(row, line, words);
                // A negative card amount becomes a credit, and any other amount becomes a debit.
                // Zero or several amounts leave the row with a note.
                if (money.Count != 1) row.ExtractionNotes.Add("Review the card activity amount.");
                else SetAmount(row, money[0].Value < 0 ? Field.Credit : Field.Debit, money[0]);
            }
        }
    }
    /// <summary>
    /// Any field other than Credit is written to Debit, always as an absolute value.
    /// </summary>
    private static void SetAmount(Transaction row, Field field, MoneyToken amount)
    {
        row.Evidence[field] = amount.Source;
        if (field == Field.Credit) row.Credit = Math.Abs(amount.Value);
        else row.Debit = Math.Abs(amount.Value);
    }
    /// <summary>
    /// Appends to a description that already exists, merging the boxes and keeping the lower
    /// confidence. An empty word list leaves the row unchanged.
    /// </summary>
    private static void SetDescription(Transaction row, SourceLine line, IReadOnlyList<SourceWord> words)
    {
        if (words.Count == 0) return;
        var source = line.Trace(words);
        if (row.Evidence.TryGetValue(Field.Description, out var earlier)) source = new(source.Page, Region.Around([earlier.Box, source.Box]),
            earlier.Text + " " + source.Text, MinConfidence(earlier.Confidence, source.Confidence));
        row.Description = source.Text;
        row.Evidence[Field.Description] = source;
    }

    /// <summary>
    /// FindDate needs the first word to be all letters and equal to one of these, ignoring case.
    /// </summary>
    private static readonly string[] Months =
    [
        "Jan", "January", "Feb", "February", "Mar", "March", "Apr", "April", "May", "Jun", "June",
        "Jul", "July", "Aug", "August", "Sep", "Sept", "September", "Oct", "October", "Nov", "November", "Dec", "December"
    ];

    /// <summary>
    /// balanceDate is shared across pages. It is set from the ending-balance summary line and used
    /// later in the daily balance summary to find the closing amount.
    /// </summary>
    private static void ReadCheckingTables(Statement doc, (SourcePage page, IReadOnlyList<SourceLine> lines)[] pages)
    {
        string? balanceDate = null;
        foreach (var (_, lines) in pages)
        {
            var anchors = Array.Empty<Anchor>();
            var descriptionX = 0d;
            var checkStarts = Array.Empty<double>();
            var balances = false;
            Transaction? pending = null;
            foreach (var line in lines)
            {
                var key = Key(line); var words = line.Words;
                if (key == "datedepositswithdrawalsactivitydescription")
                {
                    anchors = Heads(line);
                    // With the five header words Date Deposits Withdrawals Activity Description,
                    // this is the midpoint between Withdrawals and Activity. Words left of it are
                    // the date and amount columns, and words right of it are the description.
                    descriptionX = (words[^3].ReadingBox.Right + words[^2].ReadingBox.X) / 2;
                    checkStarts = [];
                    pending = null;
                    balances = false;
                }
                else if (key.StartsWith("datechecknoamount", StringComparison.Ordinal))
                {
                    // Each check column starts just left of its "Date" header. Every cell is read
                    // on its own and defaults to the debit section.
                    checkStarts = words.Where(w => w.Text.Equals("Date", StringComparison.OrdinalIgnoreCase)).Select(w => w.ReadingBox.X - .023).ToArray();
                    anchors = [];
                }
                else if (key is "paidchecks" or "dailybalancesummary" or "miscellaneouscredits" or "miscellaneousdebits" or "atmpostransactionsummary")
                {
                    anchors = [];
                    checkStarts = [];
                    pending = null;
                    balances = key == "dailybalancesummary";
                }
                else if (balances)
                {
                    // In the daily balance summary, the amount right after the saved month/day
                    // becomes the closing balance, read only up to the next date word.
                    for (var i = 0; balanceDate is not null && i + 1 < words.Count; i++)
                        if (words[i].Text == balanceDate && Money(Slice(line, words.Skip(i + 1).TakeWhile(w => !IsTransactionDate(w.Text))), 0) is [var amount])
                            SaveControl(doc, Control.Closing, amount);
                }
                else if (checkStarts.Length > 0)
                {
                    for (var i = 0; i < checkStarts.Length; i++)
                    {
                        // The last cell extends to the right edge, x = 1.
                        var right = i + 1 < checkStarts.Length ? checkStarts[i + 1] : 1;
                        var cell = words.Where(w => w.ReadingBox.X >= checkStarts[i] && w.ReadingBox.X < right).ToArray();
                        if (cell.Length < 2) continue;
                        var part = Slice(line, cell);
                        var dates = FindDate(part);
                        var money = Money(part, dates.Length);
                        if (dates.Length == 0 && money.Count == 0) continue;
                        var row = AddRow(doc, part, dates, string.Join(' ', dates.Select(w => w.Text)), money, [], Column.Debit);
                        if (dates.Length == 0) row.ExtractionNotes.Add("Check the paid check date.");
                    }
                }
                else if (anchors.Length > 0)
                {
                    var dates = FindDate(line);
                    // A line with words left of descriptionX starts a new row with the date and
                    // amounts found there. A line made only of description text adds to the
                    // pending row.
                    var dateWords = words.TakeWhile(w => w.ReadingBox.X < descriptionX).ToArray();
                    if (dateWords.Length > 0)
                    {
                        var money = Money(Slice(line, dateWords), dates.Length);
                        if (dates.Length == 0 && money.Count == 0) { pending = null; continue; }
                        pending = new Transaction(doc.Transactions.Count + 1, line.Span) { Date = string.Join(' ', dates.Select(w => w.Text)) };
                        doc.Transactions.Add(pending);
                        if (dates.Length > 0) pending.Evidence[Field.Date] = line.Trace(dates);
                        else pending.ExtractionNotes.Add("Check the activity date.");
                        FillAmounts(pending, money, anchors, null);
                    }
                    if (pending is null || dateWords.Length == 0 && words[0].ReadingBox.X < descriptionX) continue;
                    SetDescription(pending, line, words.Skip(dateWords.Length).ToArray());
                }
                else
                {
                    // Outside the tables, summary lines set the controls by their exact
                    // letter-only key.
                    Control? control = key switch
                    {
                        "beginningbalance" => Control.Opening,
                        "endingbalance" => Control.Closing,
                        "depositsmisccredits" => Control.Credits,
                        "withdrawalsmiscdebits" => Control.Debits,
                        _ => null
                    };
                    if (control is not null)
                    {
                        var values = Money(line, 0);
                        if (values is [var value]) SaveControl(doc, control.Value, value);
                        if (control == Control.Closing)
                        {
                            var date = words.FirstOrDefault(w => IsTransactionDate(w.Text));
                            // Keeps the month and day of the ending-balance date, so "03/31/2024"
                            // becomes "03/31".
                            if (date is not null) balanceDate = string.Join('/', date.Text.Split('/').Take(2));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads dated rows from the opening-balance and deposit header up to the "cleared checks"
    /// line.
    /// </summary>
    private static void ReadSignedActivity(Statement doc, SourceLine[] lines)
    {
        var reading = false;
        foreach (var line in lines)
        {
            var key = Key(line);
            if (key == "clearedchecks") reading = false;
            if (key.Contains("openingbalancedeposit")) reading = true;
            if (!reading) continue;
            var dates = FindDate(line);
            if (dates is not { Length: > 0 }) continue;
            var money = Money(line, dates.Length);
            // A header line with two equal amounts carries the opening balance, not a transaction.
            if (key.Contains("openingbalancedeposit") && money is [{ Value: var opening }, { Value: var closing }] && opening == closing)
            {
                SaveControl(doc, Control.Opening, money[1]);
                continue;
            }
            // With two amounts, the first becomes Amount and the second Balance, each anchored at
            // its own position. Passing Credit as the section makes unsigned amounts credits,
            // while negative ones become debits through their sign.
            var anchors = money.Count == 2 ? new[] { new Anchor(Column.Amount, money[0].LayoutX), new Anchor(Column.Balance, money[1].LayoutX) } : [];
            AddRow(doc, line, dates, string.Join(' ', dates.Select(w => w.Text)), money, anchors, Column.Credit).ExpectsBalance = true;
        }
        // A line with "withdr checks" and two "Balance" headers is followed by a line whose
        // amounts are matched to the headers by x within .025. The left one becomes the opening
        // balance and the right one the closing balance.
        for (var i = 0; i + 1 < lines.Length; i++)
        {
            var headers = lines[i].Words.Where(w => w.Text.Equals("Balance", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (headers.Length != 2 || !Key(lines[i]).Contains("withdrchecks")) continue;
            var amounts = Money(lines[i + 1], 0);
            foreach (var (header, control) in new[] { (headers[0], Control.Opening), (headers[1], Control.Closing) })
            {
                var matching = amounts.Where(a => Math.Abs(a.Source.Box.X - header.Box.X) < .025).ToArray();
                if (matching is [var amount]) SaveControl(doc, control, amount);
            }
        }
    }
}
