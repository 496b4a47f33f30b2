/*
 * Models brokerage positions and account-level figures read from a statement, each value tied to
 * the source span that produced it. BrokerageData gathers the holding records and account values;
 * each BrokerageRecord keys its values by field, and BrokerageValue turns a parsed number,
 * corrected text or raw source text into the display string.
 */
namespace BankStatementsExtractor;

/// <summary>A normalized position/account value with the source text span that produced it.</summary>
public sealed record BrokerageValue(
    BrokerageField Field,
    SourceSpan Source,
    decimal? Number = null,
    string? CorrectedText = null)
{
    public string Label => LabelFor(Field);
    public static string LabelFor(BrokerageField field) => field switch
    {
        BrokerageField.SettlementDate => "Settlement date",
        BrokerageField.UnitPrice => "Unit price",
        BrokerageField.NetAmount => "Net amount",
        BrokerageField.CashBalance => "Cash balance",
        BrokerageField.MarketValue => "Market value",
        BrokerageField.CostBasis => "Cost basis",
        BrokerageField.GainLoss => "Gain / loss",
        BrokerageField.OpeningAccountValue => "Opening account value",
        BrokerageField.ClosingAccountValue => "Closing account value",
        BrokerageField.TotalHoldings => "Reported total holdings",
        _ => field.ToString()
    };
    /// <summary>
    /// The decimal's scale sits in bits 16–23 of its fourth element, so 1.250m gives 3 and shows as
    /// N3; other fields and missing numbers yield null, which displays with two decimals.
    /// </summary>
    public int? ReportedPrecision => Number is not null && Field is BrokerageField.Quantity or BrokerageField.UnitPrice or BrokerageField.CostBasis or BrokerageField.GainLoss
        ? (decimal.GetBits(Number.Value)[3] >> 16) & 0xFF
        : null;
    /// <summary>
    /// Without a number, corrected text wins over the raw source text.
    /// </summary>
    public string DisplayValue => Number.HasValue ? Number.Value.ToString($"N{ReportedPrecision ?? 2}", Display.Culture) : CorrectedText ?? Source.Text;
}

public sealed class BrokerageRecord(SourceSpan source)
{
    public SourceSpan Source { get; } = source;
    public Dictionary<BrokerageField, BrokerageValue> Values { get; } = [];
    public BrokerageValue[] Fields => Values.Values.OrderBy(x => x.Field).ToArray();
    public bool PendingSettlement { get; set; }
    public string Symbol => Text(BrokerageField.Symbol);
    /// <summary>
    /// Falls back from description to symbol, then to the fixed word Position.
    /// </summary>
    public string Title => Text(BrokerageField.Description) is { Length: > 0 } description ? description : Symbol is { Length: > 0 } symbol ? symbol : "Position";
    public string Quantity => Text(BrokerageField.Quantity);
    public string MarketValue => Text(BrokerageField.MarketValue);
    /// <summary>
    /// A field never captured yields an empty string.
    /// </summary>
    public string Text(BrokerageField field) => Values.GetValueOrDefault(field)?.DisplayValue ?? "";
}

public sealed class BrokerageData
{
    public List<BrokerageRecord> Holdings { get; } = [];
    public Dictionary<BrokerageField, BrokerageValue> AccountValues { get; } = [];
    public bool CashLedgerIncomplete { get; set; }
    public string? AccountId { get; set; }
    public bool MultipleAccounts { get; set; }
}
