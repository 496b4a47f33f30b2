/*
 * Applies one reviewed correction to a statement and records it for audit. The correction can
 * target a transaction field, a brokerage table value, or the statement's opening or closing cash
 * total. Which constructor was used decides which of these it is. Label, Source and Current read
 * the target's present state. Apply validates the input, writes the new value together with its
 * new source region, removes extraction issues tied to the old region, and then passes the before
 * and after values to the engagement's record.
 */
using System.Globalization;

namespace BankStatementsExtractor;

/// <summary>One explicit field update—core transaction, brokerage table, or statement total—tied to its source.</summary>
public sealed class RegionCorrection
{
    private readonly Statement statement;
    private readonly Transaction? row;
    private readonly Field? coreField;
    private readonly BrokerageRecord? brokerage;
    private readonly BrokerageField? brokerageField;
    /// <summary>
    /// Null unless this targets a statement total. True means the opening total and false means the
    /// closing total.
    /// </summary>
    private readonly bool? opening;

    /// <summary>Target a transaction-row field.</summary>
    public RegionCorrection(Statement statement, Transaction row, Field field)
    {
        this.statement = statement;
        this.row = row;
        coreField = field;
    }

    /// <summary>Target a brokerage-table cell. A row anchor keeps the transaction, details, and evidence in step.</summary>
    public RegionCorrection(Statement statement, BrokerageRecord? record, BrokerageField field, Transaction? transaction = null)
    {
        this.statement = statement;
        brokerage = record;
        brokerageField = field;
        row = transaction;
    }

    /// <summary>Target a brokerage opening/closing cash total. This does not change individual transactions.</summary>
    public RegionCorrection(Statement statement, bool opening)
    {
        this.statement = statement;
        this.opening = opening;
    }

    public Statement Statement => statement;

    /// <summary>
    /// A record's own values take precedence. With no record, the statement-level brokerage account
    /// values are used.
    /// </summary>
    private Dictionary<BrokerageField, BrokerageValue>? Values => brokerage?.Values ?? statement.Brokerage?.AccountValues;

    private BrokerageValue? BrokerValue => brokerageField is { } field ? Values?.GetValueOrDefault(field) : null;

    /// <summary>
    /// Checked in this order: transaction field, brokerage value label, opening or closing total,
    /// and then a generic fallback.
    /// </summary>
    public string Label => coreField is { } field ? $"Transaction {row!.Number} · {field}" : BrokerValue?.Label ?? (opening == true ? "Opening balance" : opening == false ? "Closing balance" : "Source field");

    /// <summary>
    /// A Debit or Credit field with no evidence falls back to the row's unclassified source. For
    /// totals, a manual override's source takes precedence over the extracted source.
    /// </summary>
    public SourceSpan? Source => coreField is { } field ? row!.Evidence.GetValueOrDefault(field) ?? (field is Field.Debit or Field.Credit ? row.UnclassifiedSource : null) : opening == true ? (statement.OpeningOverrideSource ?? statement.Opening?.Source) : opening == false ? (statement.ClosingOverrideSource ?? statement.Closing?.Source) : BrokerValue?.Source;

    /// <summary>
    /// A brokerage value shows its number in invariant format when it has one, and its display text
    /// otherwise.
    /// </summary>
    public string? Current => coreField is { } field ? RowValue(row!, field) : opening is not null ? Format(opening.GetValueOrDefault() ? statement.OpeningValue : statement.ClosingValue) : BrokerValue is not { } value ? null : Format(value.Number) ?? value.DisplayValue;

    public string? Apply(Engagement engagement, string? actor, string reason, string text, SourceSpan source)
    {
        if (string.IsNullOrWhiteSpace(actor) || string.IsNullOrWhiteSpace(reason)) return "Enter your name and a reason.";
        if (!engagement.Statements.Contains(statement)) return "This document is no longer open in the engagement.";
        if (source.Page < 1 || source.Page > statement.Pages.Count || source.Box.Width <= 0 || source.Box.Height <= 0) return "Choose a source field with a valid page and region.";
        // These are captured before anything changes. The audit entry needs the old values, and
        // issue cleanup needs the old source.
        var original = Source;
        var previous = Current;
        var label = Label;
        text = text.Trim();
        if (text.Length == 0) return "Enter the value you verified against the source.";
        if (coreField is { } coreSelected && row is not null)
        {
            if (SetRowValue(row, coreSelected, text, source) is { } message) return message;
        }
        else if (opening is { } isOpening)
        {
            if (!BrokerageParser.TryFieldNumber(BrokerageField.CashBalance, text, out var value)) return "Enter a valid amount with up to two decimals.";
            if (isOpening) { statement.OpeningOverride = value; statement.OpeningOverrideSource = source; }
            else { statement.ClosingOverride = value; statement.ClosingOverrideSource = source; }
        }
        else if (brokerageField is { } id && BrokerValue is { } selected)
        {
            // Finds the transaction field whose evidence is the same region as this brokerage
            // cell. Correcting the cell then also corrects that linked row field.
            var core = row?.Evidence.Where(pair => pair.Value == original).Select(pair => (Field?)pair.Key).FirstOrDefault();
            if ((id is BrokerageField.Date or BrokerageField.SettlementDate) && !StatementParser.IsTransactionDate(text)) return "Enter a recognizable transaction date.";
            if (id is BrokerageField.Date or BrokerageField.Description or BrokerageField.Activity or BrokerageField.Symbol or BrokerageField.SettlementDate)
            {
                // For text cells, the linked row field is changed only when it is the Date or the
                // Description.
                if (core is Field.Date or Field.Description && row is not null && SetRowValue(row, core!.Value, text, source) is { } message) return message;
                Values![id] = selected with { Source = source, CorrectedText = text };
            }
            else
            {
                if (!BrokerageParser.TryFieldNumber(id, text, out var value)) return "Enter a valid number for this field.";
                // The sign of a net amount decides whether it is a debit or a credit. For example,
                // changing -50 to 50 is rejected here, because moving the amount between columns
                // needs a column assignment.
                if (core is Field.Debit or Field.Credit && id == BrokerageField.NetAmount && selected.Number is { } oldValue && oldValue != 0 && value != 0 && Math.Sign(oldValue) != Math.Sign(value)) return "The sign changed. Assign the correct cash column using Edit selected row.";
                if (core is { } updated && row is not null && SetRowValue(row, updated, text, source) is { } message) return message;
                Values![id] = selected with { Source = source, Number = value };
            }
        }
        else return "Choose an extracted field before re-reading.";
        // Only BROKERAGE_FIELD and OCR issues that point at the replaced region are removed.
        if (original is not null) statement.ExtractionIssues.RemoveAll(issue => issue.Source == original && issue.Code is "BROKERAGE_FIELD" or "OCR");
        // Current is read again after the change, so the entry records both the before and the
        // after value.
        engagement.Record(statement.Id, actor, "Regional OCR", label, previous, Current, reason, original, source, true);
        return null;
    }

    /// <summary>
    /// Returns an error message, or null on success. Every validation runs before the row is
    /// changed, so a rejected value leaves the row untouched.
    /// </summary>
    public static string? SetRowValue(Transaction row, Field field, string text, SourceSpan source)
    {
        if (field == Field.Date)
        {
            if (!StatementParser.IsTransactionDate(text)) return "Enter a recognizable transaction date.";
            row.Date = text;
        }
        else if (field == Field.Description) row.Description = text;
        else
        {
            if (!BrokerageParser.TryFieldNumber(BrokerageField.CashBalance, text, out var value)) return "Enter a valid amount with up to two decimals.";
            // Debit and Credit are stored as absolute values, so "-12.50" becomes 12.50. Balance
            // keeps its sign, and any field other than these four is written to Balance.
            if (field == Field.Credit) row.Credit = Math.Abs(value);
            else if (field == Field.Debit) row.Debit = Math.Abs(value);
            else row.Balance = value;
        }
        row.Evidence[field] = source; row.Edited = true;
        if (field == Field.Date)
        {
            // Clears notes about the date, but keeps any note that also mentions the amount.
            row.ExtractionNotes.RemoveAll(note => note.Contains("date", StringComparison.OrdinalIgnoreCase) && !note.Contains("amount", StringComparison.OrdinalIgnoreCase));
        }
        else if (field is Field.Credit or Field.Debit && row.ExtractionNotes.Count == 1)
        {
            var note = row.ExtractionNotes[0];
            // Only when the row's single note is one of these cash-direction messages does
            // correcting the amount resolve it. In that case the unclassified amount and its
            // source are also cleared.
            if (note.StartsWith("Cash direction is unclear", StringComparison.Ordinal) || note.EndsWith("needs a column assignment.", StringComparison.Ordinal) || note.StartsWith("The positive net amount", StringComparison.Ordinal) || note == "No readable transaction amount was found." || note == "The net amount needs correction.")
            {
                row.ExtractionNotes.Clear(); row.UnclassifiedAmount = null; row.UnclassifiedSource = null;
            }
        }
        return null;
    }

    /// <summary>
    /// Any field that is not Date, Description, Credit or Debit reads the balance.
    /// </summary>
    public static string? RowValue(Transaction row, Field field) => field switch { Field.Date => row.Date, Field.Description => row.Description, Field.Credit => Format(row.Credit), Field.Debit => Format(row.Debit), _ => Format(row.Balance) };
    /// <summary>
    /// A null value stays null. The invariant culture keeps a period as the decimal separator.
    /// </summary>
    public static string? Format(decimal? value) => value?.ToString(CultureInfo.InvariantCulture);
}
