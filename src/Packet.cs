/*
 * Classifies packet review decisions by code and turns those carrying a request into a bulleted
 * client message.
 */
namespace BankStatementsExtractor;

public sealed record PacketDecision(string Key, string Code, string Title, string Detail, Guid? DocumentId = null, SourceSpan? Evidence = null, Guid? RelatedDocumentId = null, SourceSpan? RelatedEvidence = null, ReviewIssue? Issue = null, string? Request = null)
{
    /// <summary>
    /// Only duplicate and excluded files need no attention; any other code, even an unrecognised
    /// one, does.
    /// </summary>
    public bool RequiresAttention => Code is not ("DUPLICATE_FILE" or "EXCLUDED_FILE");
    /// <summary>
    /// An attached Issue outranks the code, so a LEDGER decision with an Issue is filed under
    /// Statement review; unmatched codes fall to Intake.
    /// </summary>
    public string Category => Issue is not null ? "Statement review" : Code == "SOURCE_ROW" ? "Row coverage" : Code == "LEDGER" ? "Books tie-out" :
        Code is "PAYOUT" or "JOURNAL" or "PRIOR_CASH" or "CASH_RULE" ? "Cash workpaper" : Code == "CLIENT_REPLY" ? "Client question" :
        Code is "PERIOD_GAP" or "MISSING_PAGE" ? "Missing evidence" : Code == "ROLLFORWARD" ? "Holdings" : "Intake";
}

public sealed record PacketInspection(IReadOnlyList<PacketStatement> Statements, IReadOnlyList<PacketDecision> Decisions)
{
    /// <summary>
    /// Omitted statements and those without an account key are skipped, so two statements for one
    /// account count once.
    /// </summary>
    public int AccountCount => Statements.Where(row => !row.Omitted && row.Metadata.AccountKey is not null).Select(row => row.Metadata.AccountKey!).Distinct().Count();
    public int MissingCount => Decisions.Count(row => row.Request is not null);
    /// <summary>
    /// Requests keep decision order, one bullet per line after a blank line.
    /// </summary>
    public string RequestText => MissingCount == 0
        ? "No missing items were identified within the available statement coverage."
        : "Please send the following items so we can complete the statement review:" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, Decisions.Select(row => row.Request).OfType<string>().Select(text => "• " + text));
}
