/*
 * Drives the statement review pane. Choosing a statement resets the view state, relabels the
 * totals and tabs for bank or brokerage statements, and reloads the reconciliation. Clicks on
 * rows, cells, holdings and balances all end in SetEvidence, usually with a RegionCorrection that
 * describes which value a redrawn region would replace. RefreshReconciliation reruns
 * Reconciler.Check and rebuilds the lists, counts and colored variance from its result. Fields
 * such as statement, selectedRow, page and zoom are written here and shared with the page and
 * evidence code.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace BankStatementsExtractor;

public sealed partial class MainWindow
{
    void StatementSelected(object? _, SelectionChangedEventArgs e)
    {
        // A cleared selection leaves the current statement displayed.
        if (Documents.SelectedItem is not DocumentItem selected) return;
        // Any region selection still in progress is canceled before the statement field changes.
        CancelRegion();
        statement = selected.Statement;
        var brokerage = statement.Brokerage;
        StatementTitle.Text = selected.Title;
        // The distinct extraction methods of the pages are each listed once and joined with
        // slashes, and the layout is appended only when one was applied.
        StatementDetail.Text = selected.Detail + " · " +
                               string.Join(" / ", statement.Pages.Select(x => x.Method).Distinct()) +
                               (statement.AppliedLayout is null ? "" : " · Layout " + statement.AppliedLayout);
        EmptyWorkspace.IsVisible = false;
        // With preservePacketView set, the packet workspace stays visible, its read keeps running,
        // and the export label is left unchanged.
        if (!preservePacketView)
        {
            packetRead?.Cancel();
            PacketWorkspace.IsVisible = false;
            ReviewWorkspace.IsVisible = true;
            ExportButtonLabel.Text = "Export Excel";
        }
        OpenOriginalButton.IsVisible = statement.OriginalPath is not null;
        selectedRow = null;
        activeSource = null;
        evidenceTarget = null;
        RereadButton.IsVisible = false;
        // displayedPage is reset to 0, which no page number takes because pages start at 1.
        page = 1;
        displayedPage = 0;
        zoom = 1;

        TransactionsTab.Content = brokerage is null ? "Transactions" : "Activity";
        HoldingsTab.IsVisible = brokerage is not null;
        HoldingsTab.Content = $"Holdings ({brokerage?.Holdings.Count ?? 0})";
        HoldingsList.ItemsSource = brokerage?.Holdings;
        // For a bank statement, null == 0 is false, so the empty-holdings notice stays hidden.
        NoHoldings.IsVisible = brokerage?.Holdings.Count == 0;
        OpeningLabel.Text = brokerage is null ? "Opening balance" : "Opening cash";
        CalculatedLabel.Text = brokerage is null ? "Calculated closing" : "Calculated cash";
        ClosingLabel.Text = brokerage is null ? "Reported closing" : "Reported cash";
        SetTab(ReviewTab.Transactions);
        RefreshReconciliation();
        EvidenceTitle.Text = "Source evidence";
        EvidenceText.Text = "Select a field to highlight its source.";
        // Called without await, so this handler returns before the page has been drawn.
        ShowPageAsync();
    }

    void RefreshReconciliation()
    {
        if (statement is null) return;
        var result = Reconciler.Check(statement);
        // A fresh array is bound on each refresh, so the list gets a new source even when the
        // collection object is the same.
        TransactionList.ItemsSource = statement.Transactions.ToArray();
        // Rebinding drops the selection, so the remembered row is selected again.
        if (selectedRow is not null) TransactionList.SelectedItem = selectedRow;
        ExceptionList.ItemsSource = result.Issues;
        NoRows.IsVisible = statement.Transactions.Count == 0;
        NoExceptions.IsVisible = result.Issues.Count == 0;
        PreviousExceptionButton.IsEnabled = NextExceptionButton.IsEnabled = result.Issues.Count > 0;
        // Row editing is enabled only when a row is selected and no operation is running.
        EditRowButton.IsEnabled = selectedRow is not null && operation is null;
        EditExceptionButton.IsEnabled = false;
        var hasIssues = result.Issues.Count > 0;
        StatementStatus.Text = result.Status;
        // Amber when the check reports issues, green otherwise.
        StatusPill.Background = Brush.Parse(hasIssues ? "#FAECDE" : "#E7F5EB");
        StatementStatus.Foreground = Brush.Parse(hasIssues ? "#8A4926" : "#2C674D");
        OpeningValue.Text = Display.Money(statement.OpeningValue);
        CalculatedValue.Text = Display.Money(result.ComputedEnding);
        ClosingValue.Text = Display.Money(statement.ClosingValue);
        VarianceValue.Text = Display.Money(result.Variance);
        // The variance is drawn red only when it is known and nonzero; null or zero uses the
        // normal text color.
        VarianceValue.Foreground = Brush.Parse(result.Variance is not null && result.Variance != 0 ? "#AA4637" : "#241D35");
        ExceptionsTab.Content = $"Exceptions ({result.Issues.Count})";
        LedgerTotals.Text = $"{statement.Transactions.Count} rows   ·   Credits {Display.Money(result.Credits)}   ·   Debits {Display.Money(result.Debits)}";
    }

    void TransactionsClick(object? _, RoutedEventArgs e) => SetTab(ReviewTab.Transactions);
    void HoldingsClick(object? _, RoutedEventArgs e) => SetTab(ReviewTab.Holdings);
    void ExceptionsClick(object? _, RoutedEventArgs e) => SetTab(ReviewTab.Exceptions);

    void SetTab(ReviewTab tab)
    {
        TransactionsView.IsVisible = tab == ReviewTab.Transactions;
        HoldingsView.IsVisible = tab == ReviewTab.Holdings;
        ExceptionsView.IsVisible = tab == ReviewTab.Exceptions;
        TransactionsTab.Classes.Set("active", TransactionsView.IsVisible);
        HoldingsTab.Classes.Set("active", HoldingsView.IsVisible);
        ExceptionsTab.Classes.Set("active", ExceptionsView.IsVisible);
        // Beyond switching views, this picks the brokerage field panel: the selected activity row
        // on Transactions, the selected holding on Holdings, or account-level values otherwise.
        if (TransactionsView.IsVisible && selectedRow?.Brokerage is { } row)
            ShowBrokerageFields("Activity " + selectedRow.Number, row);
        else if (HoldingsView.IsVisible && HoldingsList.SelectedItem is BrokerageRecord holding)
            ShowBrokerageFields(holding.Title, holding);
        else ShowAccountValues();
    }

    void TransactionSelected(object? _, SelectionChangedEventArgs e)
    {
        // A cleared selection keeps the previous selectedRow.
        if (TransactionList.SelectedItem is not Transaction transaction) return;
        selectedRow = transaction;
        EditRowButton.IsEnabled = operation is null;
        if (TransactionsView.IsVisible && transaction.Brokerage is { } record)
            ShowBrokerageFields("Activity " + transaction.Number, record);
        // For edited rows, the note marks the region as the original row.
        SetEvidence("Transaction " + transaction.Number, transaction.Source,
            transaction.Edited ? "Original row" : null);
    }

    void FieldClick(object? sender, RoutedEventArgs e)
    {
        // Only buttons bound to a transaction whose Tag names a Field are handled; any other tag
        // is ignored.
        if (sender is not Button { DataContext: Transaction
                transaction, Tag: string tag } || !Enum.TryParse(tag, out Field field)) return;
        TransactionList.SelectedItem = transaction;
        selectedRow = transaction;
        if (transaction.Brokerage is { } record)
            ShowBrokerageFields("Activity " + transaction.Number, record);
        // When the field has no stored evidence, the whole row's source is shown with a note. A
        // located field on an edited row is labeled as captured evidence, and on an unedited row
        // gets no note.
        var located = transaction.Evidence.TryGetValue(field, out var source);
        SetEvidence((field == Field.Balance ? "Printed balance" : tag) + " · Transaction " +
                    transaction.Number,
            source ?? transaction.Source,
            located ? transaction.Edited ? "Captured evidence" : null
                : "No source value for this cell. Showing the row.",
            statement is null ? null : new RegionCorrection(statement, transaction, field));
    }

    void HoldingSelected(object? _, SelectionChangedEventArgs e)
    {
        if (HoldingsList.SelectedItem is not BrokerageRecord row) return;
        ShowBrokerageFields(row.Title, row);
        SetEvidence(row.Title, row.Source, null);
    }

    void HoldingFieldClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: BrokerageRecord record,
                Tag: string tag } || !Enum.TryParse(tag, out BrokerageField field)) return;
        HoldingsList.SelectedItem = record;
        ShowBrokerageFields(record.Title, record);
        // A correction is offered only when the holding has a value for that field; otherwise the
        // holding's row is shown with a note.
        if (record.Values.TryGetValue(field, out var value))
            SetEvidence(value.Label, value.Source, null,
                statement is null ? null : new RegionCorrection(statement, record, field));
        else SetEvidence(record.Title, record.Source, "No source value for this cell. Showing the row.");
    }

    void BrokerageFieldClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: BrokerageValue value } ||
            statement?.Brokerage is not { } brokerage) return;
        // A value counts as account-level when it equals the account's value for the same field.
        var accountLevel = brokerage.AccountValues.GetValueOrDefault(value.Field) == value;
        // A transaction row is attached only to non-account values clicked while Transactions is
        // showing. Otherwise the record comes from the selected holding, or is null for
        // account-level values.
        var row = !accountLevel && TransactionsView.IsVisible ? selectedRow : null;
        var record = accountLevel ? null :
            !HoldingsView.IsVisible ? row?.Brokerage : HoldingsList.SelectedItem as BrokerageRecord;
        SetEvidence(value.Label, value.Source, null,
            new RegionCorrection(statement, record, value.Field, row));
    }

    void CashEvidenceClick(object? sender, RoutedEventArgs e)
    {
        if (statement is null || sender is not Button { Tag: string label }) return;
        // A Tag of "Opening" selects the opening balance, and any other tag selects the closing
        // balance.
        var opening = label == "Opening";
        var total = opening ? statement.Opening : statement.Closing;
        var replacement = opening ? statement.OpeningOverride : statement.ClosingOverride;
        var replacementSource = opening
            ? statement.OpeningOverrideSource : statement.ClosingOverrideSource;
        var title = (opening ? "Opening" : "Reported closing") +
            (statement.Brokerage is null ? "" : " cash") + " balance";
        // The source of a review override takes precedence over the extracted total's source, and
        // the note appears only when an override exists.
        SetEvidence(title, replacementSource ?? total?.Source,
            replacement is null ? null : "The displayed balance was entered during review.",
            new RegionCorrection(statement, opening));
    }

    /// <summary>
    /// Brings back the account-level brokerage values after a row or holding was shown.
    /// </summary>
    void AccountValuesClick(object? _, RoutedEventArgs e) => ShowAccountValues();

}
