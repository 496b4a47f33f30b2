/*
 * A saved layout describes a statement table by the header text of each mapped field and its
 * horizontal position, in page coordinates from 0 to 1. Validate checks the layout before it is
 * saved, after it is loaded and before it is matched; every failure throws InvalidDataException.
 * Groups turns a region the user picked into header candidates by clustering words on a single
 * text line. Match finds the lines whose headers sit near their saved positions, and any shift or
 * near-miss header cancels the layout for the whole statement.
 */
using System.IO;
using System.Text.Json;

namespace BankStatementsExtractor;

public sealed record StatementLayout(string Name, LayoutKind Kind, LayoutColumn[] Columns, int Version = 1)
{
    /// <summary>
    /// Any kind other than Bank or BrokerageHoldings gets the activity field list.
    /// </summary>
    public static BrokerageField[] AvailableFields(LayoutKind kind) => kind switch
    {
        LayoutKind.Bank => [BrokerageField.Date, BrokerageField.Description, BrokerageField.Credit, BrokerageField.Debit, BrokerageField.NetAmount, BrokerageField.CashBalance],
        LayoutKind.BrokerageHoldings => [BrokerageField.Symbol, BrokerageField.Description, BrokerageField.Quantity, BrokerageField.UnitPrice, BrokerageField.MarketValue, BrokerageField.CostBasis, BrokerageField.GainLoss],
        _ => [BrokerageField.Date, BrokerageField.SettlementDate, BrokerageField.Activity, BrokerageField.Symbol, BrokerageField.Description, BrokerageField.Quantity, BrokerageField.UnitPrice, BrokerageField.Fees, BrokerageField.NetAmount, BrokerageField.Credit, BrokerageField.Debit, BrokerageField.CashBalance, BrokerageField.CostBasis, BrokerageField.GainLoss]
    };

    public string? Validate()
    {
        // These structural checks share one generic message: version 1, a name, a defined kind, at
        // least three columns, no repeated field, only fields allowed for the kind, a non-blank
        // header, and a finite, positive-width position lying within 0 to 1.
        if (Version != 1 || string.IsNullOrWhiteSpace(Name) || !Enum.IsDefined(Kind) || Columns == null || Columns.Length < 3 ||
            Columns.Select(column => column.Field).Distinct().Count() != Columns.Length ||
            Columns.Any(column => !AvailableFields(Kind).Contains(column.Field) ||
                string.IsNullOrWhiteSpace(column.Header) ||
                !double.IsFinite(column.Position.X + column.Position.Width) || column.Position.Width <= 0 || column.Position.X < 0 || column.Position.Right > 1))
            return "Map at least three different fields from one header row.";
        // Headers are compared in normalized form, so "Net Amount" and "net-amount" collide. A
        // header made only of punctuation normalizes to empty and could never be found by Match.
        if (Columns.Any(column => Normalize(column.Header).Length == 0) || Columns.Select(column => Normalize(column.Header)).Distinct().Count() != Columns.Length)
            return "Mapped column headers must have distinct names.";
        var fields = Columns.Select(column => column.Field).ToHashSet();
        bool amount = fields.Contains(BrokerageField.Credit) || fields.Contains(BrokerageField.Debit) || fields.Contains(BrokerageField.NetAmount);
        bool named = fields.Contains(BrokerageField.Description) || fields.Contains(BrokerageField.Symbol);
        // The arms are tested in order, so a bank layout lacking Date reports the first message
        // even if it also mixes NetAmount with Credit.
        return Kind switch
        {
            LayoutKind.Bank when !fields.Contains(BrokerageField.Date) || !fields.Contains(BrokerageField.Description) || !amount
                => "Map Date, Description and at least one cash amount column.",
            LayoutKind.Bank when fields.Contains(BrokerageField.NetAmount) && (fields.Contains(BrokerageField.Credit) || fields.Contains(BrokerageField.Debit))
                => "Map separate credits and debits or map one signed net amount column.",
            LayoutKind.BrokerageHoldings when !named || !fields.Contains(BrokerageField.Quantity) || !fields.Contains(BrokerageField.MarketValue)
                => "Map a security name or symbol, Quantity and Market value.",
            LayoutKind.BrokerageActivity when !(fields.Contains(BrokerageField.Date) || fields.Contains(BrokerageField.SettlementDate)) || (!named && !fields.Contains(BrokerageField.Activity)) || !amount
                => "Map a date, security or activity, and a cash amount column.",
            _ => null
        };
    }

    public static HeaderGroup[] Groups(SourcePage page, Region picked)
    {
        // A word belongs to the region when its center falls inside it. Words are kept per text
        // line, and lines with no such word are dropped.
        var bands = StatementParser.Lines(page)
            .Select(line => line.Words.Where(word => word.Box.CenterY >= picked.Y && word.Box.CenterY <= picked.Bottom &&
                word.Box.X + word.Box.Width / 2 >= picked.X && word.Box.X + word.Box.Width / 2 <= picked.Right).ToArray())
            .Where(matches => matches.Length != 0).ToArray();
        // The picked region must cover exactly one text line; zero or several lines give no
        // groups.
        if (bands.Length != 1) return [];
        var groups = new List<List<SourceWord>>();
        foreach (var word in bands[0])
        {
            // A word joins the current group when the gap from the previous word's right edge is
            // at most 0.018. For example, a previous right edge of 0.300 and a next X of 0.315
            // give a gap of 0.015, so the word joins; a next X of 0.330 starts a new group.
            if (groups.Count != 0 && word.ReadingBox.X - groups[^1][^1].ReadingBox.Right <= 0.018) groups[^1].Add(word);
            else groups.Add([word]);
        }
        return groups.Select(group => new HeaderGroup(string.Join(' ', group.Select(word => word.Text)), Region.Around(group.Select(word => word.ReadingBox)))).ToArray();
    }

    internal Dictionary<SourceLine, LayoutColumn[]> Match(Statement statement, (SourcePage Page, IReadOnlyList<SourceLine> Lines)[] pages)
    {
        if (Validate() is { } problem)
            throw new InvalidDataException(problem);
        var matches = new Dictionary<SourceLine, LayoutColumn[]>();
        var unreadable = new List<SourceLine>();
        foreach (var line in pages.SelectMany(page => page.Lines))
        {
            var columns = new List<LayoutColumn>();
            foreach (var column in Columns)
            {
                string wanted = Normalize(column.Header);
                // The search window spans as many words as the header has space-separated parts,
                // so "Market Value" is compared against every pair of adjacent words.
                int width = column.Header.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
                var headers = new List<Region>();
                for (int start = 0; start + width <= line.Words.Count; start++)
                {
                    var parts = line.Words.Skip(start).Take(width).ToArray();
                    if (Normalize(string.Join(' ', parts.Select(word => word.Text))) == wanted)
                        headers.Add(Region.Around(parts.Select(word => word.ReadingBox)));
                }
                if (headers.Count > 0)
                    columns.Add(column with { Position = headers.MinBy(box => Math.Abs(box.X - column.Position.X)) });
            }
            if (columns.Count == Columns.Length)
            {
                if (columns.Any(actual =>
                {
                    var expected = Columns.Single(column => column.Field == actual.Field).Position;
                    // The left edge may move up to 0.023 and the right edge up to 0.04. One moved
                    // column discards the whole layout, including lines already matched.
                    return Math.Abs(actual.Position.X - expected.X) > 0.023 || Math.Abs(actual.Position.Right - expected.Right) > 0.04;
                }))
                {
                    statement.ExtractionIssues.Add(new ReviewIssue("LAYOUT_SHIFT", "The columns for layout “" + Name + "” shifted. The layout was skipped.", line.Span));
                    return [];
                }
                // Columns are returned left to right rather than in the saved order.
                matches.Add(line, [.. columns.OrderBy(column => column.Position.X)]);
            }
            else if (columns.Count >= Math.Max(2, Columns.Length - 1) && columns.Count * 2 >= line.Words.Count / 2 &&
                !line.Words.Any(word => StatementParser.IsTransactionDate(word.Text) || BrokerageParser.TryFieldNumber(BrokerageField.CashBalance, word.Text, out _)))
            {
                // This line looks like the header but misses one column. It has at least two found
                // columns, and twice the found count is at least half the word count under integer
                // division, so four of ten words with three found gives 6 ≥ 5. It also contains no
                // date or balance-like number.
                unreadable.Add(line);
            }
        }
        // A single near-miss header blocks the layout even when other lines matched fully.
        if (matches.Count == 0 || unreadable.Count != 0)
        {
            statement.ExtractionIssues.Add(new ReviewIssue("LAYOUT_HEADER", "Layout “" + Name + "” did not pass its header check. The layout was skipped.", unreadable.FirstOrDefault()?.Span));
            return [];
        }
        // AppliedLayout is set only on success.
        statement.AppliedLayout = Name;
        return matches;
    }

    public static Task SaveAsync(string path, StatementLayout value, CancellationToken cancellation = default)
    {
        if (value.Validate() is { } problem)
            throw new InvalidDataException(problem);
        return EngagementStore.WriteLocalAsync(path, stream => JsonSerializer.SerializeAsync(stream, value, cancellationToken: cancellation), cancellation);
    }

    public static async Task<StatementLayout> OpenAsync(string path, CancellationToken cancellation = default)
    {
        await using var file = File.OpenRead(path);
        // Files over 256 KiB are rejected before any JSON is parsed.
        if (file.Length > 256 * 1024)
            throw new InvalidDataException("The stored layout is too large.");
        // A file holding the JSON literal null deserializes to null and is reported here.
        if (await JsonSerializer.DeserializeAsync<StatementLayout>(file, cancellationToken: cancellation) is not { } value)
            throw new InvalidDataException("This file does not contain a layout.");
        if (value.Validate() is { } problem)
            throw new InvalidDataException(problem);
        return value;
    }

    /// <summary>
    /// Only letters and digits are kept, then uppercased, so "Qty." becomes "QTY".
    /// </summary>
    private static string Normalize(string value) => new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
