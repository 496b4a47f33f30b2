/*
 * Records for payout matching and journal drafts: PayoutResult derives totals from processor rows
 * and hashes them with a bank deposit, and JournalDraft checks its lines through
 * CashWorkpaper.Balanced.
 */
using System.Security.Cryptography;

namespace BankStatementsExtractor;

public sealed record PayoutResult(ProcessorReport Report, string Id, PayoutRecord[] Rows, BankMovement[] Candidates, BankMovement? Confirmed, string Status, BankMovement? Nearby = null) {
    /// <summary>
    /// Prefixed by account key, so the same payout id under two accounts gives two keys.
    /// </summary>
    public string Key => Report.AccountKey + ":" + Id;
    public decimal Gross => Rows.Sum(row => row.Gross);
    public decimal Sales => Rows.Where(row => row.Category == "charge").Sum(row => row.Gross);
    public decimal Refunds => -Rows.Where(row => row.Category == "refund").Sum(row => row.Gross);
    /// <summary>
    /// Fee-category rows carry negative gross, so subtracting their sum adds them; e.g. fee 3 plus
    /// a −5 fee row gives 8.
    /// </summary>
    public decimal Fees => Rows.Sum(row => row.Fee) - Rows.Where(row => row.Category == "fee").Sum(row => row.Gross);
    public decimal Net => Rows.Sum(row => row.Net);
    public DateOnly Date => Rows[0].Date;
    public bool CanChoose => Candidates.Length != 0 && Confirmed is null;

    /// <summary>
    /// Any change to report rows or the bank deposit changes this hash and invalidates stored
    /// confirmations and drafts.
    /// </summary>
    public string Fingerprint(BankMovement bank) => CashWorkpaper.Hash(new {
        Report.FileName,
        Report.AccountKey,
        Rows = Rows.Select(row => new {
            row.Line, row.Payout, row.Transaction, row.Date, row.Category,
            Gross = CashWorkpaper.MoneyStamp(row.Gross), Fee = CashWorkpaper.MoneyStamp(row.Fee), Net = CashWorkpaper.MoneyStamp(row.Net)
        }),
        Bank = BankAnchor.From(bank), Amount = CashWorkpaper.MoneyStamp(bank.Amount), bank.Date
    });
}

public sealed record JournalLine(string Account, decimal Debit, decimal Credit, string Memo, int[] ProcessorLines);

/// <summary>
/// Reviewer and ReviewedAt stay null until ApproveDraft sets them.
/// </summary>
public sealed record JournalDraft(Guid Id, string Origin, string Signature, DateOnly Date, string Description, string Editor, BankAnchor Bank, string ProcessorFile, JournalLine[] Lines, string? Reviewer = null, DateTimeOffset? ReviewedAt = null) {
    public bool Balanced => CashWorkpaper.Balanced(Lines);
}

public sealed record PriorAccount(string Key, string Label, DateOnly End, decimal? Closing);
