/*
 * Matches processor payout reports to positive bank deposits, records reviewer confirmations, and
 * builds balanced journal drafts from confirmed payouts or open ledger findings, then handles
 * approval and CSV export. Payout results are recomputed on every call from the engagement and
 * statements; stored confirmations and drafts stay valid only while their anchors and hashed
 * signatures still match that recomputed data. AddFindings gathers unresolved payouts, journals,
 * client replies, prior-workpaper differences and recurring-rule variances. Client questions move
 * through NewQuestion, ParseReply, AttachReply and ReviewReply, each of which writes an audit
 * record through engagement.Record.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BankStatementsExtractor;

public static class CashWorkpaper
{
    /// <summary>
    /// Only positive bank amounts are indexed, keyed by account and exact amount, so a payout can
    /// match only a deposit of its exact net in the report's account.
    /// </summary>
    public static PayoutResult[] Payouts(Engagement engagement, IEnumerable<PacketStatement> statements)
    {
        if (engagement.ProcessorReports.Count == 0) return [];
        var movements = EngagementMovements.Read(statements)
            .Where(row => row.Amount > 0)
            .ToLookup(row => (row.Statement.Metadata.AccountKey, row.Amount));
        // Same positive movements regrouped per account alone, used to look for near-miss deposits
        // of a different amount.
        var byAccount = movements.SelectMany(group => group).ToLookup(row => row.Statement.Metadata.AccountKey);
        // ConfirmPayout removes any earlier entry for a key before adding, which keeps keys
        // unique; a duplicate key would make ToDictionary throw.
        var confirmedByKey = engagement.PayoutConfirmations.ToDictionary(item => item.Key, StringComparer.Ordinal);
        // Each report's records are grouped by payout id, and every group becomes one result.
        return engagement.ProcessorReports.SelectMany(report => report.Records.GroupBy(row => row.Payout).Select(group =>
        {
            var rows = group.ToArray();
            var result = new PayoutResult(report, group.Key, rows, [], null, "Processor rows need review", null);
            // Every row must satisfy gross minus fee equals net and share the first row's date,
            // e.g. 100.00 − 3.20 = 96.80; a non-positive net could never match the positive
            // deposits indexed above.
            if (rows.Any(row => row.Gross - row.Fee != row.Net || row.Date != rows[0].Date) || result.Net <= 0)
                return result with { Status = "Processor amounts or payout dates disagree" };
            // Exact-amount deposits dated within five days either side of the payout date.
            var matches = movements[(report.AccountKey, result.Net)].Where(row => WithinFiveDays(row, result.Date)).ToArray();
            // A stored confirmation counts only if its anchor and fingerprint still match a
            // current candidate; an edited report row or bank movement changes the fingerprint,
            // and the payout drops back to needing review.
            var confirmed = matches.FirstOrDefault(row => confirmedByKey.TryGetValue(result.Key, out var item)
                && item.Anchor == BankAnchor.From(row) && item.Fingerprint == result.Fingerprint(row));
            if (confirmed != null) return result with { Confirmed = confirmed, Status = "Verified payout", Candidates = matches };

            // Deposits already anchored to a different payout's confirmation are withheld so one
            // deposit cannot settle two payouts.
            var available = matches.Where(row => !engagement.PayoutConfirmations.Any(item => item.Key != result.Key
                && item.Anchor == BankAnchor.From(row))).ToArray();
            // Looks for any-amount deposits mentioning "stripe" near the date; two are enough to
            // tell "exactly one" from "several".
            var nearby = byAccount[report.AccountKey].Where(row => WithinFiveDays(row, result.Date)
                && row.Entry.Description.Contains("stripe", StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            // Nearby is set only when no exact-amount deposit exists and exactly one "stripe"
            // deposit is near, which also drives the "Possible payout difference" status.
            return result with { Candidates = available, Nearby = matches.Length == 0 && nearby.Length == 1 ? nearby[0] : null,
                Status = available.Length switch { 0 => matches.Length > 0 ? "Deposit already assigned" : nearby.Length == 1 ? "Possible payout difference" : "No matching bank deposit", 1 => "One deposit to confirm", _ => "Several deposits to review" } };
        })).OrderBy(row => row.Date).ThenBy(row => row.Id).ToArray();
    }
    /// <summary>
    /// Confirmation requires a named actor, an unconfirmed result and a deposit taken from its own
    /// candidate list.
    /// </summary>
    public static void ConfirmPayout(Engagement engagement, PayoutResult result, BankMovement candidate, string actor)
    {
        if (string.IsNullOrWhiteSpace(actor) || !result.CanChoose || !result.Candidates.Contains(candidate))
            throw new InvalidDataException("Choose a candidate bank deposit and enter your name.");
        var anchor = BankAnchor.From(candidate);
        if (engagement.PayoutConfirmations.Any(item => item.Key != result.Key && item.Anchor == anchor))
            throw new InvalidDataException("This bank deposit is already assigned to another payout.");
        // Replaces any earlier confirmation for this payout so each payout key has at most one
        // entry.
        engagement.PayoutConfirmations.RemoveAll(item => item.Key == result.Key);
        engagement.PayoutConfirmations.Add(new(result.Key, anchor, result.Fingerprint(candidate), actor.Trim()));
        engagement.Record(anchor.Document, actor, "Confirm payout", result.Id, null, Display.Money(candidate.Amount), $"Reviewed against {result.Report.FileName}.", null, anchor.Source, true);
    }

    /// <summary>
    /// Needs a confirmed deposit; every row must be a charge, refund or fee with the expected
    /// signs, else a manual journal is required. Example: charge gross 100 fee 3 and refund gross
    /// −20 give net 77, so debits bank 77 + refunds 20 + fees 3 equal the 100 credit to gross
    /// charges.
    /// </summary>
    public static JournalDraft BuildPayoutDraft(PayoutResult payout, string editor, string bankAccount,
        string grossAccount, string refundsAccount, string feesAccount)
    {
        var bank = payout.Confirmed ?? throw new InvalidDataException("Verify the bank deposit first.");
        if (payout.Rows.Any(row => row.Category == "charge" ? row.Gross < 0 || row.Fee < 0
            : row.Category == "refund" ? row.Gross > 0 || row.Fee < 0 : row.Category == "fee" ? row.Gross > 0 || row.Fee < 0 : true)
            || payout.Sales <= 0)
            throw new InvalidDataException("This payout contains categories or signs that need a manual journal.");
        var lines = new[]
        {
            new JournalLine(bankAccount.Trim(), bank.Amount, 0, "Bank deposit", []),
            new JournalLine(refundsAccount.Trim(), payout.Refunds, 0, "Refunds",
                payout.Rows.Where(row => row.Category == "refund").Select(row => row.Line).ToArray()),
            new JournalLine(feesAccount.Trim(), payout.Fees, 0, "Processor fees",
                payout.Rows.Where(row => row.Fee != 0 || row.Category == "fee").Select(row => row.Line).ToArray()),
            new JournalLine(grossAccount.Trim(), 0, payout.Sales, "Gross charges",
                payout.Rows.Where(row => row.Category == "charge").Select(row => row.Line).ToArray())
        };
        // Zero lines, such as refunds on a payout without refunds, are dropped; origin and
        // fingerprint are what CurrentJournals later matches against.
        return CreateDraft("payout:" + payout.Key, payout.Fingerprint(bank), bank, "Stripe payout " + payout.Id, editor,
            payout.Report.FileName, [.. lines.Where(line => line.Debit != 0 || line.Credit != 0)]);
    }
    /// <summary>
    /// Builds a two-line entry for the same amount; the finding must still be open and tied to
    /// exactly one bank movement.
    /// </summary>
    public static JournalDraft BuildLedgerDraft(LedgerImport ledger, LedgerFinding finding,
        string editor, decimal amount, string debit, string credit, string memo)
    {
        if (!finding.Open || finding.Bank.Length != 1) throw new InvalidDataException("Choose a ledger finding with one bank source.");
        var bank = finding.Bank[0];
        return CreateDraft(LedgerOrigin(ledger, bank), LedgerSignature(ledger, finding), bank, memo.Trim(), editor, ledger.FileName,
        [
            new(debit.Trim(), amount, 0, memo.Trim(), finding.Books.Select(row => row.Line).ToArray()),
            new(credit.Trim(), 0, amount, memo.Trim(), finding.Books.Select(row => row.Line).ToArray())
        ]);
    }

    /// <summary>
    /// The draft takes its date and anchor from the bank movement and gets a fresh id on every
    /// build.
    /// </summary>
    static JournalDraft CreateDraft(string origin, string signature, BankMovement bank, string description,
        string editor, string file, JournalLine[] lines)
    {
        if (string.IsNullOrWhiteSpace(editor) || string.IsNullOrWhiteSpace(description) || !Balanced(lines))
            throw new InvalidDataException("Enter your name, a memo, and distinct debit and credit accounts for a balanced entry.");
        return new(Guid.NewGuid(), origin, signature, bank.Date, description, editor.Trim(), BankAnchor.From(bank), file, lines, null, null);
    }
    /// <summary>
    /// Each line must carry a named account, exactly one positive side and whole cents; accounts
    /// must differ case-insensitively and totals must agree. Example: 10.005 fails the rounding
    /// test, and "Cash" with "cash" fails the distinct-account test.
    /// </summary>
    internal static bool Balanced(JournalLine[] lines) => lines.Length >= 2
        && lines.All(row => !string.IsNullOrWhiteSpace(row.Account) && row.Debit >= 0 && row.Credit >= 0
        && (row.Debit > 0) != (row.Credit > 0) && row.Debit == decimal.Round(row.Debit, 2) && row.Credit == decimal.Round(row.Credit, 2))
        && lines.Select(row => row.Account).Distinct(StringComparer.OrdinalIgnoreCase).Count() == lines.Length
        && lines.Sum(row => row.Debit) == lines.Sum(row => row.Credit);

    /// <summary>
    /// Collects (origin, signature) pairs from confirmed payouts and open single-bank ledger
    /// findings as they stand now; a saved draft whose pair is absent is stale.
    /// </summary>
    public static JournalDraft[] CurrentJournals(Engagement engagement, IReadOnlyList<PacketStatement> statements)
    {
        if (engagement.JournalDrafts.Count == 0) return [];
        var sources = Payouts(engagement, statements)
            .Where(row => row.Confirmed != null)
            .Select(row => ("payout:" + row.Key, row.Fingerprint(row.Confirmed!))).ToHashSet();
        var cash = EngagementMovements.Read(statements);
        sources.UnionWith(engagement.Ledgers.SelectMany(ledger => LedgerTieOut.Compare(ledger, cash, statements)
            .Where(row => row.Open && row.Bank.Length == 1).Select(row => (LedgerOrigin(ledger, row.Bank[0]), LedgerSignature(ledger, row)))));
        return engagement.JournalDrafts.Where(row => row.Balanced && sources.Contains((row.Origin, row.Signature))).ToArray();
    }

    /// <summary>
    /// The audit record is written first; then any draft with the same origin is replaced, so
    /// re-saving discards an earlier approval.
    /// </summary>
    public static void SaveDraft(Engagement engagement, JournalDraft draft, string reason)
    {
        engagement.Record(draft.Bank.Document, draft.Editor, "Draft journal", draft.Description, null,
            Display.Money(draft.Lines.Sum(line => line.Debit)), reason, null, draft.Bank.Source, true);
        engagement.JournalDrafts.RemoveAll(row => row.Origin == draft.Origin);
        engagement.JournalDrafts.Add(draft);
    }
    /// <summary>
    /// Approval requires a reviewer different from both the draft editor and the engagement
    /// preparer, plus a note.
    /// </summary>
    public static void ApproveDraft(Engagement engagement, JournalDraft draft, string reviewer, string note)
    {
        var name = reviewer.Trim();
        if (name.Length == 0 || name.Equals(draft.Editor, StringComparison.OrdinalIgnoreCase)
            || name.Equals(engagement.Preparer, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(note))
            throw new InvalidDataException("Use a reviewer distinct from the preparer and draft editor, and add a review note.");
        // Contains compares records by value, so the draft must equal a current stored draft field
        // for field.
        if (draft.Reviewer != null || !CurrentJournals(engagement, PacketIntake.Inspect(engagement).Statements).Contains(draft))
            throw new InvalidDataException("Choose a current, unapproved draft.");
        var index = engagement.JournalDrafts.IndexOf(draft);
        engagement.JournalDrafts[index] = draft with { Reviewer = name, ReviewedAt = DateTimeOffset.UtcNow };
        engagement.Record(draft.Bank.Document, name, "Approve journal", draft.Description, "Draft", "Approved", note, null, draft.Bank.Source, true);
    }
    /// <summary>
    /// Only current drafts that carry a reviewer are written; with none, the method throws before
    /// anything is opened.
    /// </summary>
    public static Task ExportJournalsAsync(string path, Engagement engagement, CancellationToken cancellation = default)
    {
        var approved = CurrentJournals(engagement, PacketIntake.Inspect(engagement).Statements).Where(row => row.Reviewer != null).ToArray();
        if (approved.Length == 0) throw new InvalidDataException("There are no current approved journals to export.");
        return EngagementStore.WriteLocalAsync(path, async stream =>
        {
            // UTF8Encoding(true) writes a byte-order mark; leaveOpen leaves closing the stream to
            // WriteLocalAsync.
            using var writer = new StreamWriter(stream, new UTF8Encoding(true), leaveOpen: true);
            await writer.WriteLineAsync("Journal ID,Date,Account,Debit,Credit,Memo,Bank document,Bank page,Bank box,Supporting CSV,CSV lines,Reviewer");
            foreach (var draft in approved) foreach (var line in draft.Lines)
            {
                cancellation.ThrowIfCancellationRequested();
                // The source box is written as four space-separated coordinates with six decimals
                // in one quoted cell.
                var region = draft.Bank.Source.Box;
                string[] cells = [CsvEscape(line.Account), line.Debit.ToString("0.00", CultureInfo.InvariantCulture),
                    line.Credit.ToString("0.00", CultureInfo.InvariantCulture), CsvEscape(line.Memo), draft.Bank.Document.ToString(),
                    draft.Bank.Source.Page.ToString(CultureInfo.InvariantCulture), CsvEscape(FormattableString.Invariant($"{region.X:F6} {region.Y:F6} {region.Width:F6} {region.Height:F6}")),
                    CsvEscape(draft.ProcessorFile ?? ""), CsvEscape(string.Join("; ", line.ProcessorLines)), CsvEscape(draft.Reviewer!)];
                // Each journal line becomes one row, prefixed by the draft id as 32 hex digits
                // without hyphens and the ISO date.
                await writer.WriteLineAsync(FormattableString.Invariant(
                    $"{draft.Id:N},{draft.Date:yyyy-MM-dd},") + string.Join(",", cells));
            }
        }, cancellation);
    }

    /// <summary>
    /// For each account, keeps the statement with the latest end among non-omitted statements with
    /// an explicit period, carrying its end date and closing value forward.
    /// </summary>
    public static PriorSetup SetupFrom(Engagement prior)
    {
        var accounts = PacketIntake.Inspect(prior).Statements.Where(row => !row.Omitted
            && row.Metadata.AccountKey != null && row.Metadata.Period?.Explicit == true)
            .GroupBy(row => row.Metadata.AccountKey!)
            .Select(group => group.MaxBy(item => item.Metadata.Period!.End)!)
            .Select(row => new PriorAccount(row.Metadata.AccountKey!, row.Account, row.Metadata.Period!.End,
                row.Document.ClosingValue)).ToArray();
        return new(prior.Name, accounts);
    }
    public static void AddFindings(Engagement engagement, IReadOnlyList<PacketStatement> statements, List<PacketDecision> findings)
    {
        foreach (var payout in Payouts(engagement, statements).Where(row => row.Confirmed == null))
        {
            // Evidence points at the first candidate deposit or, failing that, the nearby deposit;
            // it is null when neither exists.
            var evidenceMovement = payout.Candidates.FirstOrDefault() ?? payout.Nearby;
            findings.Add(new("payout:" + payout.Key, "PAYOUT", payout.Status,
                $"{payout.Report.Account} · {payout.Id} · expected {Display.Money(payout.Net)} · {payout.Report.FileName}",
                evidenceMovement?.Statement.Document.Id, evidenceMovement?.Source));
        }
        if (engagement.JournalDrafts.Count > 0)
        {
            var current = CurrentJournals(engagement, statements).Select(row => row.Id).ToHashSet();
            // Lists drafts still awaiting approval and approved drafts whose source no longer
            // matches.
            foreach (var draft in engagement.JournalDrafts.Where(row => row.Reviewer == null || !current.Contains(row.Id)))
                findings.Add(new($"journal:{draft.Id}", "JOURNAL", current.Contains(draft.Id) ? "Journal needs review" : "Journal source changed",
                    draft.Description, draft.Bank.Document, draft.Bank.Source));
        }
        // Questions with no responses also qualify, since a missing last response yields a null
        // reviewer.
        foreach (var question in engagement.ClientQuestions.Where(row => row.Responses.LastOrDefault()?.ReviewedBy == null))
            findings.Add(new($"client:{question.Id}", "CLIENT_REPLY", question.Status,
                question.Reference + " · " + question.Finding, question.DocumentId, question.Source));
        if (engagement.PriorCashSetup is { } setup)
        {
            var current = statements.Where(row => !row.Omitted && row.Metadata.AccountKey != null && row.Metadata.Period?.Explicit == true)
                .ToLookup(row => row.Metadata.AccountKey!, StringComparer.Ordinal);
            foreach (var prior in setup.Accounts)
            {
                if (!current.Contains(prior.Key))
                { findings.Add(new("prior:missing:" + prior.Key, "PRIOR_CASH", "Prior account has no current statement", prior.Label)); continue; }
                // Compares against the earliest-starting current statement for the account.
                var next = current[prior.Key].MinBy(row => row.Metadata.Period!.Start)!;
                // The carry-forward check runs only when periods are contiguous, e.g. prior end 31
                // March and next start 1 April, and both values are present.
                if (next.Metadata.Period!.Start.DayNumber == prior.End.DayNumber + 1 && prior.Closing is { } expected
                    && next.Document.OpeningValue is { } opening && opening != expected)
                    findings.Add(new("prior:carry:" + prior.Key, "PRIOR_CASH", "Opening differs from prior workpaper",
                        $"{prior.Label} · {Display.Money(expected)} prior closing → {Display.Money(opening)} opening", next.Document.Id,
                        next.Document.OpeningOverrideSource ?? next.Document.Opening?.Source));
            }
            // Accounts with current statements but no prior entry are reported as new.
            var expectedKeys = setup.Accounts.Select(account => account.Key).ToHashSet(StringComparer.Ordinal);
            foreach (var group in current.Where(group => !expectedKeys.Contains(group.Key)))
            {
                var row = group.First();
                findings.Add(new("prior:new:" + row.Metadata.AccountKey!, "PRIOR_CASH", "New account since prior workpaper",
                    row.Account, row.Document.Id, row.Metadata.AccountSource));
            }
        }
        if (engagement.CashRules.Count == 0) return;
        // Absolute amounts are compared, so direction is settled by the rule key; e.g. expected
        // 500 with tolerance 5 flags 506 but not 504.
        foreach (var (rule, row) in RuleMatches(engagement, statements))
            if (Math.Abs(Math.Abs(row.Amount) - rule.Expected) > rule.Tolerance)
                findings.Add(new($"cash-rule:{row.Statement.Document.Id}:{row.Entry.Number}", "CASH_RULE", "Recurring amount changed",
                    $"{row.Entry.Description} · {Display.Money(Math.Abs(row.Amount))} vs {Display.Money(rule.Expected)} expected · {rule.Category}",
                    row.Statement.Document.Id, row.Source));
    }
    /// <summary>
    /// Rules are keyed by account, normalized payee text and deposit direction; zero amounts count
    /// as withdrawals, and one movement can yield several matches.
    /// </summary>
    public static IEnumerable<(RecurringRule Rule, BankMovement Movement)> RuleMatches(Engagement engagement, IEnumerable<PacketStatement> statements)
    {
        var rules = engagement.CashRules.ToLookup(rule => (rule.AccountKey, rule.Payee, rule.Deposit));
        foreach (var row in EngagementMovements.Read(statements))
            foreach (var rule in rules[(row.Statement.Metadata.AccountKey!, LedgerImport.Normalize(row.Entry.Description), row.Amount > 0)])
                yield return (rule, row);
    }
    /// <summary>
    /// Rejects text outside 5–3,000 characters after trimming, and questions raised on a
    /// client-reply finding itself.
    /// </summary>
    public static ClientQuestion NewQuestion(PacketDecision decision, string text)
    {
        text = text.Trim();
        if (text.Length is < 5 or > 3000 || decision.Code == "CLIENT_REPLY")
            throw new InvalidDataException("Choose an underlying finding and write a question of 5–3,000 characters.");
        return new(Guid.NewGuid(), decision.Key, decision.Title, decision.DocumentId,
            decision.Evidence ?? decision.Issue?.Transaction?.Source, text, []);
    }
    /// <summary>
    /// Maps finding codes to a default question; unlisted codes get a general request.
    /// </summary>
    public static string SuggestQuestion(PacketDecision decision) => decision.Code switch
    {
        "PERIOD_GAP" or "PRIOR_CASH" => "Could you upload the complete statement for the period we're missing?",
        "MISSING_PAGE" => "Could you upload a complete copy of the statement, including all pages?",
        "PAYOUT" => "Could you upload the itemized processor report for this payout and confirm which account received it?",
        "LEDGER" => "Could you confirm how this transaction was recorded and share the relevant supporting record?",
        "CASH_RULE" => "Could you confirm what changed about this recurring transaction and share any updated supporting document?",
        _ => "Could you confirm the purpose of this transaction and upload any supporting document you have?"
    };
    /// <summary>
    /// The first line holds the reference, optionally after "Reference:"; if more than one question
    /// shares the reference, SingleOrDefault throws instead.
    /// </summary>
    public static (ClientQuestion Question, string Reply) ParseReply(IEnumerable<ClientQuestion> questions, string text)
    {
        using var reader = new StringReader(text.Trim());
        var first = reader.ReadLine() ?? "";
        var reference = first.StartsWith("Reference:", StringComparison.OrdinalIgnoreCase) ? first[10..].Trim() : first.Trim();
        var question = questions.SingleOrDefault(item => item.Reference.Equals(reference, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("Put the request reference on the first line of the reply file.");
        var reply = reader.ReadToEnd().Trim();
        // Rejects an empty reply, one over 32,000 characters, and one identical to the question's
        // share text after its first line.
        if (reply.Length is 0 or > 32000 || reply == question.ShareText[(question.ShareText.IndexOf('\n') + 1)..].Trim())
            throw new InvalidDataException("Enter the client's reply after the reference, up to 32,000 characters.");
        return (question, reply);
    }
    /// <summary>
    /// Replies append to the response list; identical text already attached is rejected.
    /// </summary>
    public static void AttachReply(Engagement engagement, ClientQuestion question, string reply, string actor)
    {
        reply = reply.Trim();
        var index = engagement.ClientQuestions.IndexOf(question);
        if (index < 0 || reply.Length is 0 or > 32000 || string.IsNullOrWhiteSpace(actor))
            throw new InvalidDataException("Choose a current request and enter the reply and your name.");
        if (question.Responses.Any(response => response.Text == reply))
            throw new InvalidDataException("This reply is already attached.");
        engagement.ClientQuestions[index] = question with { Responses = [.. question.Responses,
            new ClientResponse(DateTimeOffset.UtcNow, actor.Trim(), reply)] };
        // Guid.Empty stands in when the question has no document.
        engagement.Record(question.DocumentId ?? Guid.Empty, actor, "Attach client reply", question.Reference,
            null, "Reply received", "Client response attached to the original finding.", null, question.Source, true);
    }
    /// <summary>
    /// Only the latest response can be reviewed, and only once; it is replaced in place while
    /// earlier responses stay unchanged.
    /// </summary>
    public static void ReviewReply(Engagement engagement, ClientQuestion question, string reviewer, string note)
    {
        var index = engagement.ClientQuestions.IndexOf(question);
        var response = question.Responses.LastOrDefault();
        if (index < 0 || response == null || response.ReviewedBy != null || string.IsNullOrWhiteSpace(reviewer) || string.IsNullOrWhiteSpace(note))
            throw new InvalidDataException("Choose an unreviewed reply and enter a reviewer and review note.");
        engagement.ClientQuestions[index] = question with { Responses = [.. question.Responses[..^1],
            response with { ReviewedBy = reviewer.Trim(), ReviewNote = note.Trim() }] };
        engagement.Record(question.DocumentId ?? Guid.Empty, reviewer, "Review client reply", question.Reference,
            "Pending", "Reviewed", note, null, question.Source, true);
    }
    /// <summary>
    /// SHA-256 over the JSON form, so any change in property values or order yields a different hex
    /// string.
    /// </summary>
    internal static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    /// <summary>
    /// Culture-invariant text keeps hashed amounts the same regardless of the machine's locale.
    /// </summary>
    internal static string MoneyStamp(decimal value) => value.ToString("G29", CultureInfo.InvariantCulture);
    /// <summary>
    /// Identifies a ledger draft by ledger account and start plus the bank document and entry
    /// number.
    /// </summary>
    static string LedgerOrigin(LedgerImport ledger, BankMovement bank) =>
        FormattableString.Invariant($"ledger:{ledger.AccountKey}:{ledger.Start:yyyy-MM-dd}:{bank.Statement.Document.Id}:{bank.Entry.Number}");
    /// <summary>
    /// Changes whenever the ledger file, finding status, book rows or bank movement change, making
    /// earlier drafts stale.
    /// </summary>
    static string LedgerSignature(LedgerImport ledger, LedgerFinding finding) => Hash(new
    {
        ledger.FileName, finding.Status,
        Books = finding.Books.Select(row => new { row.Line, row.Date, Amount = MoneyStamp(row.Amount), row.Description, row.Reference }),
        Bank = BankAnchor.From(finding.Bank[0]), Amount = MoneyStamp(finding.Bank[0].Amount), finding.Bank[0].Date
    });
    /// <summary>
    /// Inclusive: a movement on the 6th is within five days of the 1st.
    /// </summary>
    internal static bool WithinFiveDays(BankMovement movement, DateOnly date) => Math.Abs(movement.Date.DayNumber - date.DayNumber) <= 5;
    /// <summary>
    /// Cells beginning with a formula character get a leading apostrophe so spreadsheets read them
    /// as text; embedded quotes are doubled, e.g. -5 becomes "'-5".
    /// </summary>
    internal static string CsvEscape(string value)
    {
        if (value.Length > 0 && "=+-@\t\r\n".Contains(value[0]))
            value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
