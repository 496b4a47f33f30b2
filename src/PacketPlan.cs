namespace BankStatementsExtractor;

/// <summary>
/// An account-period the reviewer has declared or confirmed about a packet.
/// </summary>
public sealed record PacketAssignment(string Account, DateOnly Start, DateOnly End);

/// <summary>
/// A statement period: an explicitly printed span, or a span taken from a
/// month label.
/// </summary>
public sealed record PacketPeriod(DateOnly Start, DateOnly End, bool Explicit)
{
    /// <summary>
    /// Month-label periods show only the start's month and year; End is not printed.
    /// </summary>
    public string Label
        => Explicit
            ? $"{Start:MMM d, yyyy} – {End:MMM d, yyyy}"
            : $"{Start:MMMM yyyy} (month label)";
}

/// <summary>Packet-level facts one PDF contributes.</summary>
public sealed record PacketMetadata(
    string AccountKey,
    string AccountLabel,
    PacketPeriod Period,
    SourceSpan AccountSource,
    SourceSpan PeriodSource,
    IReadOnlyList<(int Number, int Total, SourceSpan Source)> PrintedPages,
    string[] PageFingerprints,
    bool MixedPeriods = false);

/// <summary>One PDF packet: the document it holds and what the packet layer knows.</summary>
public sealed record PacketStatement(
    Statement Document,
    PacketMetadata Metadata,
    Reconciliation Review,
    bool Duplicate)
{
    public string Account
        => Metadata.AccountLabel;

    /// <summary>
    /// Period can be null, so this falls back to a prompt for the reviewer to assign one.
    /// </summary>
    public string Period
        => Metadata.Period?.Label ?? "Period needs assignment";

    /// <summary>
    /// True for exact copies as well as reviewer-excluded statements.
    /// </summary>
    public bool Omitted
        => Duplicate || Document.PacketExclusion != null;

    public string Status
    {
        get
        {
            // Reviewer exclusion is checked before the duplicate flag, so a statement that is both
            // shows as excluded by the reviewer.
            if (Document.PacketExclusion != null) return "Excluded by reviewer";
            if (Duplicate) return "Exact copy · excluded from totals";
            return Review.Issues.Count == 0 ? "Balances tie" : Review.Status;
        }
    }

    public string Name
        => Document.Name;
}
