/*
 * Holds the state of one engagement: imported statements, ledgers, reports, drafts and questions,
 * plus an audit trail and a revision counter. Edits pass through Record, which appends an
 * AuditEntry and by default advances Revision through Touch. Sign checks reviewer independence and
 * open exceptions, then stores a SignOff stamped with the current revision. SignedOff compares
 * that stamp with the live revision, so a later counted edit voids the sign-off without clearing
 * Review.
 */
namespace BankStatementsExtractor;

public sealed record AuditEntry(DateTimeOffset Time, Guid DocumentId, string Actor, string Action, string Field, string Before, string After, string Reason, SourceSpan? OriginalEvidence, SourceSpan? UpdatedEvidence);

/// <summary>
/// OpenExceptions is the exception count at the moment of signing, kept alongside the reviewer's
/// note.
/// </summary>
public sealed record SignOff(int Revision, string Reviewer, DateTimeOffset Time, string Note, int OpenExceptions);

public sealed class Engagement
{
    public string Name { get; set; } = "Untitled engagement";
    public string Preparer { get; set; } = "";
    public int Revision { get; internal set; }
    public SignOff? Review { get; internal set; }
    /// <summary>
    /// Signed at revision 3, one more Record call makes Revision 4 and this turns false.
    /// </summary>
    public bool SignedOff => Review?.Revision == Revision;
    public List<Statement> Statements { get; } = [];
    public List<AuditEntry> History { get; } = [];
    public Dictionary<string, string> IntakeFailures { get; } = [];
    public List<LedgerImport> Ledgers { get; } = [];
    public RollforwardRequest? HoldingsComparison { get; set; }
    public List<IntakeUpdate> IntakeUpdates { get; } = [];
    public HashSet<string> ReviewedSourceRows { get; } = [];
    public List<ProcessorReport> ProcessorReports { get; } = [];
    public bool PacketReviewEnabled { get; set; }
    public List<PayoutConfirmation> PayoutConfirmations { get; } = [];
    public List<JournalDraft> JournalDrafts { get; } = [];
    public PriorSetup? PriorCashSetup { get; set; }
    public List<RecurringRule> CashRules { get; } = [];
    public WorkpaperSnapshot? CashWorkpaperSnapshot { get; set; }
    public List<ClientQuestion> ClientQuestions { get; } = [];

    public void Touch() => Revision++;
    public void Record(Guid document, string actor, string action, string field, string before, string after, string reason, SourceSpan? original = null, SourceSpan? updated = null, bool affectsEngagement = true)
    {
        var editor = actor.Trim();
        // Rejects a blank trimmed actor or reason with ArgumentException before anything is
        // stored; the first accepted editor becomes Preparer when none is set.
        if (editor.Length == 0 || string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("Enter an editor name and reason.");
        if (Preparer.Length == 0) Preparer = editor;
        History.Add(new(DateTimeOffset.UtcNow, document, editor, action, field, before, after, reason.Trim(), original, updated));
        // Passing false logs the change without moving Revision, leaving an existing sign-off
        // valid.
        if (affectsEngagement) Touch();
    }

    public IReadOnlyList<string> Exceptions()
    {
        // Once any packet data exists or packet review is on, exceptions come only from
        // PacketIntake decisions needing attention; statement reconciliation and the holdings
        // comparison are then skipped.
        if (PacketReviewEnabled || Ledgers.Count > 0 || ProcessorReports.Count > 0 || ClientQuestions.Count > 0 || PriorCashSetup is not null || CashRules.Count > 0 || JournalDrafts.Count > 0)
            return PacketIntake.Inspect(this).Decisions.Where(item => item.RequiresAttention).Select(item => item.Detail).ToArray();
        var statementExceptions = Statements.SelectMany(statement => Reconciler.Check(statement).Issues.Select(issue => $"{statement.Name} · {issue.Location} · {issue.Message}")).ToList();
        if (HoldingsComparison is not null)
        {
            var report = HoldingsRollforward.Calculate(this, HoldingsComparison);
            statementExceptions.AddRange(report.Notes);
            // Every holdings row whose status is not "Ties" counts as one exception.
            statementExceptions.AddRange(report.Rows.Where(row => row.Status != "Ties").Select(row => row.Symbol + " · " + row.Status));
        }
        return statementExceptions;
    }

    public string? Sign(string reviewer, string note, bool acknowledgeExceptions)
    {
        reviewer = reviewer.Trim();
        if (Statements.Count == 0) return "Import a statement before signing off.";
        if (Preparer.Length == 0) return "Enter the preparer's name first.";
        // Names are compared ignoring case; actors who only signed off, approved, or reviewed a
        // client reply may still sign, but anyone who made other recorded edits may not.
        if (reviewer.Length == 0 || reviewer.Equals(Preparer, StringComparison.OrdinalIgnoreCase) ||
            History.Any(change => change.Action is not ("Sign-off" or "Approve journal" or "Approve workpaper schedule" or "Review client reply") && change.Actor.Equals(reviewer, StringComparison.OrdinalIgnoreCase)))
            return "Use a reviewer name distinct from the preparer and editors.";
        var exceptions = Exceptions().Count;
        // Open exceptions do not block signing; they need both the acknowledgement flag and a
        // non-blank note.
        if (exceptions > 0 && (!acknowledgeExceptions || string.IsNullOrWhiteSpace(note))) return "Acknowledge the open exceptions and add a review note.";
        // Sign does not call Touch, so SignedOff is true right after this assignment.
        Review = new(Revision, reviewer, DateTimeOffset.UtcNow, note.Trim(), exceptions);
        History.Add(new(Review.Time, Guid.Empty, reviewer, "Sign-off", "Engagement", null, null, $"{exceptions} open exception(s). {Review.Note}".Trim(), null, null));
        return null;
    }
}
