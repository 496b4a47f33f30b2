/*
 * Diffs two inspections of a statement packet to report one refresh. Attention-requiring decisions
 * are keyed by DecisionKey and labelled New, Changed or Cleared, and statements whose document ids
 * are not in the existing set are listed as added.
 */
using System.Security.Cryptography;

namespace BankStatementsExtractor;

/// <summary>Finding-level changes produced by one evidence-folder refresh.</summary>
public sealed record FindingChange(
    string State,
    string Title,
    string Detail,
    Guid? DocumentId,
    SourceSpan Evidence);

/// <summary>Compact result of one refresh pass.</summary>
public sealed record IntakeUpdate(
    DateTimeOffset Time,
    string[] AddedFiles,
    int Unchanged,
    FindingChange[] Findings)
{
    public static IntakeUpdate Compare(PacketInspection before, PacketInspection after, IReadOnlySet<Guid> existing)
    {
        // DistinctBy keeps the first decision per key, so ToDictionary cannot throw on duplicate
        // keys.
        var old = before.Decisions.Where(item => item.RequiresAttention).DistinctBy(DecisionKey).ToDictionary(DecisionKey);
        var now = after.Decisions.Where(item => item.RequiresAttention).DistinctBy(DecisionKey).ToDictionary(DecisionKey);
        var changes = new List<FindingChange>();
        int unchanged = 0;
        foreach (var (key, item) in now)
        {
            // A key found in both inspections counts as Changed only when Detail differs;
            // otherwise it is unchanged.
            if (!old.TryGetValue(key, out var previous)) Add("New", item);
            else if (previous.Detail != item.Detail) Add("Changed", item);
            else unchanged++;
        }

        // Keys present before but absent now are reported as Cleared, using the old decision's
        // fields.
        foreach (var (key, item) in old)
        {
            if (!now.ContainsKey(key)) Add("Cleared", item);
        }

        return new IntakeUpdate(DateTimeOffset.UtcNow,
            after.Statements.Where(row => !existing.Contains(row.Document.Id)).Select(row => row.Name).ToArray(), unchanged, changes.ToArray());

        void Add(string state, PacketDecision item) => changes.Add(new FindingChange(state, item.Title, item.Detail, item.DocumentId, item.Evidence));
    }

    /// <summary>
    /// LEDGER and IMPORT decisions use their own Key; others join fields in invariant culture, with
    /// Y formatted to five decimals, so Y values that match to five decimals give the same key.
    /// </summary>
    internal static string DecisionKey(PacketDecision item) => item.Code is "LEDGER" or "IMPORT"
        ? item.Key
        : FormattableString.Invariant($"{item.Code}:{item.DocumentId}:{item.RelatedDocumentId}:{item.Issue?.Transaction?.Number}:{item.Evidence?.Page}:{item.Evidence?.Box.Y:F5}:{item.Title}");
}
