/*
 * Turns rows of page words into traceable evidence and holds one extracted transaction with its
 * editable fields. SourceLine joins word text and merges word boxes and confidences into a
 * SourceSpan. Transaction keeps such spans per field in Evidence, alongside flags that combine
 * into one status label.
 */
using System.Globalization;

namespace BankStatementsExtractor;

/// <summary>A visual row of words on one page.</summary>
public sealed class SourceLine(int page, IReadOnlyList<SourceWord> words)
{
    public IReadOnlyList<SourceWord> Words { get; } = words;
    public string Text => string.Join(' ', Words.Select(x => x.Text));
    public SourceSpan Span => Trace(Words);

    public SourceSpan Trace(IEnumerable<SourceWord> words)
    {
        var items = words.ToArray();
        // The span takes the lowest known confidence; if no word has one, DefaultIfEmpty yields
        // null and Min returns null. An empty word list still fails in Region.Around.
        double? confidence = items.Select(w => w.Confidence)
            .Where(x => x is not null).DefaultIfEmpty().Min();
        return new SourceSpan(page, Region.Around(items.Select(w => w.Box)),
            string.Join(' ', items.Select(w => w.Text)), confidence);
    }
}

/// <summary>One editable transaction plus evidence for every editable field.</summary>
public sealed class Transaction(int number, SourceSpan source)
{
    public int Number { get; } = number;
    public SourceSpan Source { get; } = source;
    public string Date { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal? Credit { get; set; }
    public decimal? Debit { get; set; }
    public decimal? Balance { get; set; }
    public decimal? UnclassifiedAmount { get; set; }
    public bool ExpectsBalance { get; set; }
    public SourceSpan? UnclassifiedSource { get; set; }
    public Dictionary<Field, SourceSpan> Evidence { get; } = [];
    public List<string> ExtractionNotes { get; } = [];
    public bool Edited { get; set; }
    public bool SourceReviewed { get; set; }
    public bool Excluded { get; set; }
    public BrokerageRecord? Brokerage { get; set; }
    public bool NeedsReview { get; set; }

    public string CreditText => Display.Amount(Credit);
    public string DebitText => Display.Amount(Debit);
    public string BalanceText => Display.Amount(Balance);
    public string PageText => Source.Page.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Exclusion outranks every other flag: an excluded row whose brokerage is pending settlement
    /// reads Pending, otherwise Excluded. A kept row reads Review before Edited before Captured.
    /// </summary>
    public string StatusText => Excluded
        ? Brokerage?.PendingSettlement == true ? "Pending" : "Excluded"
        : NeedsReview ? "Review" : Edited ? "Edited" : "Captured";
}
