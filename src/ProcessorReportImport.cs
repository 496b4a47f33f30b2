/*
 * Reads a comma-separated payout export into validated `PayoutRecord` rows, stopping at the first
 * bad header or row with an `InvalidDataException`. `Read` first maps the eight required columns
 * by normalized header name. It then checks each row's cell count, IDs, date, currency and amounts
 * before collecting it. `BankAnchor` and `PayoutConfirmation` are small records that point back to
 * a bank row without holding the parsed source.
 */
using System.Globalization;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace BankStatementsExtractor;

/// <summary>A transaction-level payout row from a processor report.</summary>
public sealed record PayoutRecord(
  int Line,
  string Payout,
  string Transaction,
  DateOnly Date,
  string Category,
  decimal Gross,
  decimal Fee,
  decimal Net
);

/// <summary>A decimal-clean list of itemized payout activity from a CSV export.</summary>
public sealed record ProcessorReport(string FileName, string Account, string AccountKey, PayoutRecord[] Records)
{
  /// <summary>Parses transaction rows and rejects an ambiguous or partial export before review.</summary>
  public static ProcessorReport Read(Stream input, string name, string account, string key,
    CancellationToken cancellation = default)
  {
    using var reader = new TextFieldParser(input);
    reader.SetDelimiters(",");
    reader.HasFieldsEnclosedInQuotes = true;
    // Without a header line this is an empty array, so every column lookup returns -1 and the
    // missing-column error is thrown.
    var headers = reader.ReadFields()?.Select(LedgerImport.Normalize).ToArray() ?? [];
    var wanted = new[]
    {
      new[] { "automatic_payout_id" }, new[] { "balance_transaction_id" },
      new[] { "automatic_payout_effective_at", "automatic_payout_effective_at_utc" },
      new[] { "reporting_category" }, new[] { "currency" }, new[] { "gross" }, new[] { "fee" }, new[] { "net" }
    };
    // Positions follow `wanted`: 0 payout, 1 transaction, 2 effective date, 3 category, 4
    // currency, 5 gross, 6 fee, 7 net; `ReadCell` calls below rely on this order.
    var fields = wanted.Select(FindColumn).ToArray();

    if (fields.Any(index => index < 0))
      throw new InvalidDataException("Choose a Stripe itemized payout reconciliation CSV "
        + "with payout ID, transaction ID, payout effective date, category, currency, gross, fee, and net.");

    var records = new List<PayoutRecord>();
    var seen = new HashSet<string>(StringComparer.Ordinal);
    while (!reader.EndOfData)
    {
      cancellation.ThrowIfCancellationRequested();
      // Read before `ReadFields` so it names the line where the record starts, even when a quoted
      // field spans several lines; the checked cast throws rather than wrapping.
      var line = checked((int)reader.LineNumber);
      var cells = reader.ReadFields();
      if (cells is null || cells.Length != headers.Length)
        throw new InvalidDataException($"Unexpected column count at CSV record starting on line {line}.");

      string ReadCell(int field) => cells[fields[field]].Trim();
      decimal ReadAmount(int field)
      {
        // Only a sign and a decimal point are allowed, so thousands separators and exponents fail.
        // A value with more than two significant decimals fails the rounding test: 1.234 is
        // rejected, while 1.230 equals 1.23 and passes.
        if (!decimal.TryParse(ReadCell(field), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
              CultureInfo.InvariantCulture, out var value)
            || Math.Abs(value) > 999999999999m || value != decimal.Round(value, 2))
          throw new InvalidDataException($"Invalid {headers[fields[field]]} on CSV line {line}. "
            + "Use USD amounts in dollars and cents.");
        return value;
      }

      var payout = ReadCell(0);
      var transaction = ReadCell(1);
      var effective = ReadCell(2);
      // `seen.Add` returns false for a repeated transaction ID; the ordinal comparer treats IDs
      // differing only in case as distinct.
      if (payout.Length == 0 || transaction.Length == 0 || !seen.Add(transaction))
        throw new InvalidDataException($"Missing payout ID or missing/repeated transaction ID on CSV line {line}.");
      // Only the first ten characters are parsed, so any time part after the date is ignored.
      if (effective.Length < 10 || !DateOnly.TryParseExact(effective[..10], "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        throw new InvalidDataException($"Invalid payout effective date on CSV line {line}.");
      if (!ReadCell(4).Equals("usd", StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException($"Only USD payout reports are supported. Check CSV line {line}.");

      // Category is lowercased so later comparisons need not care about case.
      records.Add(new(line, payout, transaction, date, ReadCell(3).ToLowerInvariant(),
        ReadAmount(5), ReadAmount(6), ReadAmount(7)));
    }

    if (records.Count == 0) throw new InvalidDataException("There are no itemized payout rows in this file.");
    return new(name, account, key, [.. records]);

    // Takes the first alias found, in the order given, and throws if that header name occurs more
    // than once.
    int FindColumn(params string[] names)
    {
      var matches = names.Select(LedgerImport.Normalize)
        .Select(value => Array.FindIndex(headers, item => item == value))
        .Where(index => index >= 0).ToArray();
      if (matches.Length == 0) return -1;
      if (headers.Count(value => value == headers[matches[0]]) != 1)
        throw new InvalidDataException($"The CSV repeats the {names[0]} column.");
      return matches[0];
    }
  }
}

/// <summary>A stable, tiny pointer to the same source bank row, free of retained PDF/CSV objects.</summary>
public sealed record BankAnchor(Guid Document, int Row, SourceSpan Source)
{
  /// <summary>Creates an anchor for a bank row.</summary>
  public static BankAnchor From(BankMovement row)
    => new(row.Statement.Document.Id, row.Entry.Number, row.Source);
}

/// <summary>A transient human confirmation for one potential or partial payout group.</summary>
public sealed record PayoutConfirmation(string Key, BankAnchor Anchor, string Fingerprint, string Actor);
