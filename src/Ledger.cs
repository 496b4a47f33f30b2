/*
 * Reads a bank-account ledger exported as CSV into signed entries for a date range, then ties
 * those entries out against bank movements. Read finds columns by normalized heading aliases,
 * converts each row's amount (or debit minus credit), and keeps only nonzero rows inside the
 * range. Compare pairs each bank movement with ledger entries of the same amount dated within
 * three days. For movements left unpaired it falls back to matching by description, and it then
 * reports leftover ledger entries.
 */
using System.Threading;
using Microsoft.VisualBasic.FileIO;

namespace BankStatementsExtractor;

public sealed record LedgerEntry(int Line, DateOnly Date, decimal Amount, string Description, string Reference);

public sealed record LedgerImport(string FileName, string AccountKey, string Account, DateOnly Start, DateOnly End, LedgerEntry[] Entries)
{
    public static LedgerImport Read(string path, string accountKey, string account, DateOnly start, DateOnly end, bool reverse, CancellationToken cancellation = default)
    {
        using var stream = File.OpenRead(path);
        return Read(stream, Path.GetFileName(path), accountKey, account, start, end, reverse, cancellation);
    }

    public static LedgerImport Read(Stream stream, string fileName, string accountKey, string account, DateOnly start, DateOnly end, bool reverse, CancellationToken cancellation = default)
    {
        using var parser = new TextFieldParser(stream) { HasFieldsEnclosedInQuotes = true };
        parser.SetDelimiters(",");
        // Headings are normalized, so "Posting Date" and "posting_date" both become "postingdate";
        // an empty file has no headings and fails the column check below.
        var headings = (parser.ReadFields() ?? []).Select(Normalize).ToArray();
        var dateColumn = FirstColumn(["date", "transactiondate", "postingdate", "posteddate"]);
        var amountColumn = FirstColumn(["amount", "signedamount", "netamount"]);
        var debitColumn = FirstColumn(["debit", "debits"]);
        var creditColumn = FirstColumn(["credit", "credits"]);
        var descriptionColumn = FirstColumn(["description", "memo", "payee", "details"]);
        var referenceColumn = FirstColumn(["reference", "ref", "checknumber", "transactionid"]);
        // When an amount column exists, debit and credit columns are ignored.
        if (dateColumn < 0 || amountColumn < 0 && (debitColumn < 0 || creditColumn < 0))
            throw new InvalidDataException("Use a Date and Amount column, or Date with Debit and Credit columns.");
        // A blank cell counts as zero only for debit and credit columns; a blank signed amount is
        // rejected with the CSV line number.
        decimal ReadMoney(string token, int line, bool blank)
        {
            return Display.TryReviewAmount(token, out var amount) && (amount.HasValue || blank) ? amount.GetValueOrDefault() : throw new InvalidDataException($"CSV line {line} has an unreadable amount.");
        }
        var rows = new List<LedgerEntry>();
        while (!parser.EndOfData)
        {
            cancellation.ThrowIfCancellationRequested();
            // Read before ReadFields, so errors and entries carry the line this record starts on.
            var line = checked((int)parser.LineNumber);
            var fields = parser.ReadFields() ?? [];
            if (fields.Length != headings.Length || !PacketIntake.ParseDate(fields[dateColumn], out var date))
                throw new InvalidDataException($"CSV line {line} has an unreadable date or unexpected column count.");
            // Debit 120.00 with blank credit gives 120.00; credit 75.00 with blank debit gives
            // -75.00.
            var amount = amountColumn >= 0 ? ReadMoney(fields[amountColumn], line, false) : ReadMoney(fields[debitColumn], line, true) - ReadMoney(fields[creditColumn], line, true);
            // Zero rows and rows outside the inclusive start..end range are skipped only after
            // their date and amount pass validation.
            if (date < start || date > end || amount == 0m) continue;
            // With reverse set, 40.00 is stored as -40.00; missing description or reference
            // columns give empty strings.
            rows.Add(new(line, date, reverse ? -amount : amount, descriptionColumn < 0 ? "" : fields[descriptionColumn], referenceColumn < 0 ? "" : fields[referenceColumn]));
        }

        return new LedgerImport(fileName, accountKey, account, start, end, rows.ToArray());

        int FirstColumn(string[] aliases)
        {
            return Array.FindIndex(headings, heading => aliases.Contains(heading));
        }
    }

    /// <summary>
    /// "Ref #12-A" becomes "ref12a".
    /// </summary>
    internal static string Normalize(string value) => new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
}

public sealed record LedgerFinding(string Status, BankMovement[] Bank, LedgerEntry[] Books)
{
    public bool Open => Status != "Matched";
}

public static class LedgerTieOut
{
    public static IReadOnlyList<LedgerFinding> Compare(LedgerImport ledger, IEnumerable<BankMovement> movements, IEnumerable<PacketStatement>? statements = null)
    {
        var bank = movements.Where(item => item.Statement.Metadata.AccountKey == ledger.AccountKey && item.Date >= ledger.Start && item.Date <= ledger.End).ToArray();
        var byAmount = ledger.Entries.ToLookup(row => row.Amount);
        // A -50.00 movement on day 10 pairs with a -50.00 entry on day 8 but not one on day 14.
        var matches = bank.ToDictionary(row => row, row => byAmount[row.Amount].Where(item => Math.Abs(row.Date.DayNumber - item.Date.DayNumber) <= 3).ToArray());
        // For each ledger entry, every movement that lists it as a candidate.
        var reverse = matches.SelectMany(pair => pair.Value.Select(entry => (entry, pair.Key))).ToLookup(item => item.entry, item => item.Key);
        var used = new HashSet<LedgerEntry>();
        var findings = new List<LedgerFinding>();
        // Only movements with no same-amount candidate and a description of at least five
        // normalized characters, grouped by that description.
        var sourceByMemo = bank.Where(source => matches[source].Length == 0 && LedgerImport.Normalize(source.Entry.Description).Length >= 5).ToLookup(source => LedgerImport.Normalize(source.Entry.Description));
        foreach (var source in bank)
        {
            var candidates = matches[source];
            // Matched needs a single candidate that no other movement also claims.
            if (candidates.Length == 1 && reverse[candidates[0]].Count() == 1)
            {
                findings.Add(new("Matched", [source], candidates));
                used.Add(candidates[0]);
            }
            else if (candidates.Length > 0)
            {
                // Possible duplicate when candidates repeat on date, amount, description and
                // reference, and none is claimed by another movement.
                var duplicate = candidates.Length > 1 && candidates.Select(row => (row.Date, row.Amount, LedgerImport.Normalize(row.Description), LedgerImport.Normalize(row.Reference))).Distinct().Count() < candidates.Length && candidates.All(row => reverse[row].Count() == 1);
                findings.Add(new(duplicate ? "Possible duplicate in books" : "Ambiguous match", [source], candidates));
                used.UnionWith(candidates);
            }
            else
            {
                var memo = LedgerImport.Normalize(source.Entry.Description);
                // Entries claimed by no movement, within three days, same sign and same
                // description, so a 49.00 entry can pair with a 50.00 movement.
                var different = memo.Length < 5 ? [] : ledger.Entries.Where(row => !reverse.Contains(row) && Math.Abs(row.Date.DayNumber - source.Date.DayNumber) <= 3 && Math.Sign(row.Amount) == Math.Sign(source.Amount) && LedgerImport.Normalize(row.Description) == memo).ToArray();
                // The count includes source itself, so 1 means no other unpaired movement shares
                // this description near the entry's date.
                var unambiguous = different.Length == 1 && sourceByMemo[memo].Count(row => Math.Abs(row.Date.DayNumber - different[0].Date.DayNumber) <= 3 && Math.Sign(row.Amount) == Math.Sign(source.Amount)) == 1;
                findings.Add(new(unambiguous ? "Possible amount difference" : different.Length > 0 ? "Ambiguous amount difference" : "Missing from books", [source], different));
                used.UnionWith(different);
            }
        }

        // Null when no statements are passed, which turns off the coverage status.
        var coverage = statements?.Where(item => !item.Omitted && item.Metadata.AccountKey == ledger.AccountKey && (item.Metadata.Period?.Explicit ?? false)).Select(item => item.Metadata.Period).ToArray();
        // An empty coverage list marks every unused entry as coverage missing.
        findings.AddRange(ledger.Entries.Where(row => !used.Contains(row)).Select(row => new LedgerFinding(coverage != null && !coverage.Any(period => period.Start <= row.Date && period.End >= row.Date) ? "Bank coverage missing" : "Ledger only", [], [row])));
        // Open findings come first; the stable sort keeps the original order within each group.
        return findings.OrderByDescending(item => item.Open).ToArray();
    }
}
