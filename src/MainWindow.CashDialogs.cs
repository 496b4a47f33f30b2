/*
 * Supplies parts of two cash dialogs: a menu section whose buttons record a chosen action and
 * close the dialog, and a recurring-rule dialog that filters cash movements, pre-fills the
 * expected amount from the picked one and turns the inputs into a rule. Both keep their outcome in
 * fields (chosen, rule) for reading after the dialog closes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BankStatementsExtractor;

public sealed partial class MainWindow : Window
{
    private sealed partial class CashMenuDialog {
        internal void AddChoiceSection(string title, params (string Text, Func<Task> Run)[] items) {
            WrapPanel wrap = new() { ItemWidth = 223, ItemHeight = 37 };
            // A click only stores the item's action in chosen and closes the dialog; the task is
            // not started or awaited here.
            foreach (var item in items) { Button button = new() { Content = item.Text, Margin = new(0, 1, 7, 3), HorizontalAlignment = HorizontalAlignment.Left }; button.Click += (_, _) => { chosen = item.Run; dialog.Close(); }; wrap.Children.Add(button); }
            content.Children.Add(new StackPanel { Spacing = 5, Children = { new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap }, wrap } });
        }
    }

    private sealed class RecurringRuleDialog { public ComboBox pick; public TextBox expected; public BankMovement[] choices; public TextBox category; public TextBox actor; public TextBox tolerance; public BankMovement chosen; public RecurringRule rule; public TextBox filter; public BankMovement[] cash; public MainWindow Owner;
        internal void OnFilterChanged(object? sender, TextChangedEventArgs e) { RefreshChoices(); }
        /// <summary>
        /// Shows the magnitude, so an amount of -45.5 appears as 45.50 in the display culture.
        /// </summary>
        internal void OnPickChanged(object? sender, SelectionChangedEventArgs e) { if (pick.SelectedIndex >= 0) expected.Text = Math.Abs(choices[pick.SelectedIndex].Amount).ToString("0.00", Display.Culture); }
        /// <summary>
        /// Returns null on success, otherwise a message; chosen and rule are set only on success.
        /// Expected must be above zero, tolerance may be zero, and the amount's sign sets the
        /// deposit flag.
        /// </summary>
        internal string ValidateAndBuildRule() { decimal? expectedAmount = null, toleranceAmount = null; if (pick.SelectedIndex < 0 || string.IsNullOrWhiteSpace(category.Text) || string.IsNullOrWhiteSpace(actor.Text) || !Display.TryReviewAmount(expected.Text ?? "", out expectedAmount) || expectedAmount is not { } value || value <= 0 || !Display.TryReviewAmount(tolerance.Text ?? "", out toleranceAmount) || toleranceAmount is null || toleranceAmount < 0) return "Choose a transaction, category, positive expected amount, variation, and reviewer name."; chosen = choices[pick.SelectedIndex]; rule = new(chosen.Statement.Metadata.AccountKey, LedgerImport.Normalize(chosen.Entry.Description), chosen.Amount > 0, value, toleranceAmount.Value, category.Text.Trim(), actor.Text.Trim()); return null; }
        /// <summary>
        /// Ignores amounts and category, so a rule counts as the same when account, normalized
        /// payee and direction agree.
        /// </summary>
        internal bool MatchesRule(RecurringRule item) { return item.AccountKey == rule.AccountKey && item.Payee == rule.Payee && item.Deposit == rule.Deposit; }
        /// <summary>
        /// An empty query matches every row. The window's selected row sorts first, the list is
        /// capped at 500, and the first entry is picked, or -1 when none match.
        /// </summary>
        internal void RefreshChoices() { string query = filter.Text?.Trim() ?? ""; choices = cash.Where(row => (row.Label + " " + row.Entry.Description).Contains(query, StringComparison.OrdinalIgnoreCase)).OrderByDescending(row => (object)row.Entry == (object)Owner.selectedRow).Take(500).ToArray(); pick.ItemsSource = choices.Select(row => row.Label + " · " + row.Entry.Description).ToArray(); pick.SelectedIndex = choices.Length > 0 ? 0 : -1; }
    }
}
