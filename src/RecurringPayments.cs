namespace BankStatementsExtractor;

// RECURRING PAYMENT PROFILES — persisted regular payments that carry their
// own rising amount over time, so each month's statement is checked against
// "what we expect now" instead of nagging as an unrelated large charge.
//
// This exists because real gym (and similar subscription) debits are
// genuinely rising. Once the accountant confirms "this is the gym, I expect
// this amount now", that answer is worth keeping — keyed to the account +
// payee so it survives into next year's system without re-asking.

public sealed record RecurringRule(
    string AccountKey, string Payee, bool Deposit, decimal Expected, decimal Tolerance,
    string Category, string ApprovedBy);

// PRIOR SETUP (VERSION-TO-VERSION HISTORY) — when a practice moves to a new
// year's memory, nobody should have to re-key last year's account mappings.
// This holds the accounts a previous setup knew about, under a label.
public sealed record PriorSetup(string Label, PriorAccount[] Accounts);

// ONE round trip on a question: our message back to the client, the reply
// they sent, and (optionally) the review we applied to it.
public sealed record ClientResponse(
    DateTimeOffset Time,
    string Actor,       // who at THIS end logged it (a reviewer's initial)
    string Text,
    string? ReviewedBy = null,
    string? ReviewNote = null);

// CLIENT QUESTIONS — when a figure genuinely can't be explained from the
// documents in hand, don't make someone guess; send the client a precise
// question with a reference to quote back, and keep the thread going from
// there — client replies, then the reviewer's acknowledgement, any follow-up
// question — while the rest of the run carries on.
//
// Stored as records (one per question, with its Responses thread), not
// anonymous tuples, so the thread persists and changing its shape later is a
// named-field edit.
public sealed record ClientQuestion(
    Guid Id,
    string DecisionKey,          // the decision the question is about, so its answer lands
    string Finding,              // in the right place when it comes back
    Guid? DocumentId,            // null = workbook-level question
    SourceSpan? Source,          // where on the statement, when it's about a line
    string Question,             // the client-facing text
    ClientResponse[] Responses)
{
    /// <summary>
    /// "N" formats the Guid as 32 lowercase hex digits with no hyphens, so taking the first 12
    /// never runs short, and the reference is always 16 characters. For example, Id
    /// 0f8fad5b-d9cb-469f-a165-70867728950e gives "BSE-0F8FAD5BD9CB". Uppercasing with the
    /// invariant culture keeps the text the same on every machine, so a client quoting it back
    /// matches what was sent. The reference holds only 48 of the Id's 128 bits, so it is the short
    /// form clients quote, not a full copy of the Id.
    /// </summary>
    public string Reference => "BSE-" + Id.ToString("N")[..12].ToUpperInvariant();

    // The client sent something and nobody has reviewed it yet — the point at
    // which the question stops being "waiting" and starts needing a second
    // pair of eyes.
    public string Status =>
        Responses.LastOrDefault() is { ReviewedBy: null } ? "Reply needs review"
        : Responses.LastOrDefault() is null ? "Waiting for reply"
        : "Reply reviewed";

    // The ready-to-send client message, including the reference to quote back
    // when they reply.
    public string ShareText =>
        $"Reference: {Reference}{Environment.NewLine}{Environment.NewLine}{Question}" +
        $"{Environment.NewLine}{Environment.NewLine}" +
        "Please include the reference with your reply through our usual secure channel.";
}
