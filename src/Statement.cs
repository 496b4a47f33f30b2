/*
 * Holds one imported statement: its raw file bytes, the pages, transactions and issues extracted
 * from it, and the printed totals, with user overrides layered over the opening and closing
 * balances. Reconciliation carries the computed credits, debits and ending balance, and its status
 * depends only on its issues. Display formats amounts in US English and parses amounts typed
 * during review, so amounts are shown and read back in the same culture.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace BankStatementsExtractor
{
    public sealed class Statement
    {
        /// <summary>
        /// Backing cache for ContentHash, filled on first read and never recomputed afterwards.
        /// </summary>
        string? contentHash;

        public Statement(string name, byte[] sourceBytes, string extension, string? originalPath)
        {
            // Each instance gets a fresh identifier, and init lets a loader replace it with a
            // stored one.
            Id = Guid.NewGuid();
            Name = name;
            SourceBytes = sourceBytes;
            Extension = extension;
            OriginalPath = originalPath;
        }

        public Guid Id { get; init; }
        public string Name { get; }
        public byte[] SourceBytes { get; }
        public string Extension { get; }
        public string? OriginalPath { get; }
        /// <summary>
        /// Uppercase hex SHA-256 of the file bytes, so statements with identical bytes share a hash
        /// whatever their names.
        /// </summary>
        public string ContentHash => contentHash ??= Convert.ToHexString(SHA256.HashData(SourceBytes));
        public PacketAssignment? PacketAssignment { get; set; }
        public string? PacketExclusion { get; set; }
        internal PacketMetadata? CachedPacketMetadata { get; set; }
        public List<SourcePage> Pages { get; } = [];
        public List<Transaction> Transactions { get; } = [];
        public List<ReviewIssue> ExtractionIssues { get; } = [];
        public BrokerageData? Brokerage { get; set; }
        public bool IsCreditCard { get; set; }
        public string? AppliedLayout { get; set; }
        public SourceSpan? OpeningOverrideSource { get; set; }
        public SourceSpan? ClosingOverrideSource { get; set; }
        public SourceTotal? Opening { get; set; }
        public SourceTotal? Closing { get; set; }
        public SourceTotal? PrintedCredits { get; set; }
        public SourceTotal? PrintedDebits { get; set; }
        public decimal? OpeningOverride { get; set; }
        public decimal? ClosingOverride { get; set; }
        /// <summary>
        /// A set override wins over the value read from the document, and if both are null the
        /// result is null.
        /// </summary>
        public decimal? OpeningValue => OpeningOverride ?? Opening?.Value;
        public decimal? ClosingValue => ClosingOverride ?? Closing?.Value;
        public Dictionary<int, byte[]> PageImages { get; } = [];
    }

    public sealed record SourceTotal(decimal Value, SourceSpan Source);

    public sealed record Reconciliation(decimal Credits, decimal Debits, decimal? ComputedEnding,
        decimal? Variance, IReadOnlyList<ReviewIssue> Issues)
    {
        /// <summary>
        /// Any issue at all gives Review needed.
        /// </summary>
        public string Status => Issues.Count == 0 ? "Reconciled" : "Review needed";
    }

    public static class Display
    {
        public static CultureInfo Culture { get; } = CultureInfo.GetCultureInfo("en-US");
        /// <summary>
        /// Negatives print with a Unicode minus sign, zero prints as 0.00, and null prints as an em
        /// dash.
        /// </summary>
        public static string Amount(decimal? amount) => amount?.ToString("#,##0.00;−#,##0.00;0.00", Culture) ?? "—";
        public static string Money(decimal? amount) => amount?.ToString("$#,##0.00;−$#,##0.00;$0.00", Culture) ?? "—";

        public static bool TryReviewAmount(string? text, out decimal? value)
        {
            value = null;
            // Blank text counts as success with a null value, so clearing a field is accepted.
            if (string.IsNullOrWhiteSpace(text)) return true;
            if (!decimal.TryParse(text.Trim(), NumberStyles.Currency, Culture, out var amount)) return false;
            // 12.345 rounds to 12.34, which differs, so it is rejected, while 1,234.50 passes
            // because trailing zeros do not affect decimal equality.
            if (decimal.Round(amount, 2) != amount
                || Math.Abs(amount) > 999_999_999_999.99m) return false;
            value = amount;
            return true;
        }
    }
}
