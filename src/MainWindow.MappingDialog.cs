/*
 * Holds the small display records the main window shows in its lists, plus the state and event
 * handlers of a dialog that maps schedules to cell ranges in a workpaper template. The dialog's
 * controls and fields are public and assigned from outside this class. The handlers read those
 * controls and keep at most one WorkpaperRange per schedule name in mapped, then refresh the
 * summary line. Choosing a schedule reloads its saved mapping into the inputs, and Apply closes
 * the dialog with apply set only once a mapping exists.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using Avalonia.Threading;

namespace BankStatementsExtractor;

public sealed partial class MainWindow : Window
{
    sealed record DocumentItem(Statement Statement, bool Sample = false)
    {
        public string Title => Path.GetFileNameWithoutExtension(Statement.Name);
        /// <summary>
        /// A one-page sample gives "1 page · Sample", and a three-page ".pdf" statement gives "3
        /// pages · PDF", with the leading dot trimmed and the extension uppercased.
        /// </summary>
        public string Detail => $"{Statement.Pages.Count} {(Statement.Pages.Count == 1 ? "page" : "pages")}" +
            (Sample ? " · Sample" : " · " + Statement.Extension.TrimStart('.').ToUpperInvariant());
    }

    sealed record ReportItem(string Title, string Body, IReadOnlyList<PositionEvidence> Links);

    sealed record CandidateChoice(PacketSuggestion Item)
    {
        /// <summary>
        /// Lists fall back to ToString for display, so the label is what the user sees.
        /// </summary>
        public override string ToString() => Item.Label;
    }

    sealed record PacketChange(AuditEntry Entry, string Document)
    {
        public string Title => Entry.Action + " · " + Entry.Field;
        /// <summary>
        /// When Before equals After only the reason is shown; otherwise null values read as
        /// "blank", e.g. "Doc · blank → 100 · reason".
        /// </summary>
        public string Detail => Document + " · " + (Entry.Before != Entry.After
            ? (Entry.Before ?? "blank") + " → " + (Entry.After ?? "blank") + " · " + Entry.Reason
            : Entry.Reason);
    }

    sealed record FieldChoice(BrokerageField? Field, string Label)
    {
        public override string ToString() => Label;
    }

    sealed partial class MappingDialog
    {
        public string source = "";
        public TextBox address = null!;
        public TextBlock error = null!;
        public string[] scheduleNames = Array.Empty<string>();
        public ComboBox schedule = null!;
        public TextBox fields = null!;
        public Dictionary<string, WorkpaperRange> mapped = new();
        public TemplatePreview preview = null!;
        public ComboBox sheet = null!;
        public bool apply;
        public Window dialog = null!;
        public string destination = "";
        public CancellationTokenSource token = null!;
        public TextBlock summary = null!;
        public TextBlock availableFields = null!;
        public TemplateCell corner = null!;
        public Grid grid = null!;

        internal TemplatePreview ReadPreview() => FirmWorkpaper.ReadTemplate(source);

        internal void OnAddMappingClick(object? sender, RoutedEventArgs e)
        {
            var range = address.Text?.Trim() ?? "";
            if (range.Length == 0)
            {
                error.Text = "Enter a range that includes the heading row and blank or clearable data rows.";
                return;
            }
            // Needs a selected schedule and sheet, since the indexes are used directly on the
            // arrays.
            var name = scheduleNames[schedule.SelectedIndex];
            // "Date, Amount" becomes ["Date", "Amount"], while blank text gives null, meaning no
            // explicit column list.
            var columns = string.IsNullOrWhiteSpace(fields.Text)
                ? null
                : fields.Text.Split(',').Select(item => item.Trim()).ToArray();
            // Keying by schedule name replaces any earlier range for that schedule instead of
            // adding a second one.
            mapped[name] = new WorkpaperRange(name, preview.Sheets[sheet.SelectedIndex].Name, range, Array.Empty<string>(), columns);
            error.Text = "";
            RefreshSummary();
        }

        internal void OnRemoveMappingClick(object? sender, RoutedEventArgs e)
        {
            // Removing an unmapped schedule does nothing, and reloading afterwards clears only the
            // fields box.
            mapped.Remove(scheduleNames[schedule.SelectedIndex]);
            RefreshSummary();
            LoadScheduleSelection();
        }

        internal void OnApplyClick(object? sender, RoutedEventArgs e)
        {
            if (mapped.Count == 0)
            {
                error.Text = "Add a schedule mapping first.";
                return;
            }
            // Lets the code that opened the dialog tell Apply apart from Cancel or closing the
            // window.
            apply = true;
            dialog.Close();
        }

        internal void OnCancelClick(object? sender, RoutedEventArgs e) => dialog.Close();

        internal void OnSourceSelectionChanged(object? sender, SelectionChangedEventArgs e) => RebuildGrid();

        internal void OnScheduleSelectionChanged(object? sender, SelectionChangedEventArgs e) => LoadScheduleSelection();

        internal void OnAddressTextChanged(object? sender, TextChangedEventArgs e) => HighlightRange();

        internal void RefreshSummary()
        {
            summary.Text = mapped.Count == 0
                ? "No ranges mapped yet."
                : string.Join("    ·    ", mapped.Values.Select(item => $"{item.Schedule} → {item.Sheet}!{item.Address}"));
        }

        internal void LoadScheduleSelection()
        {
            // A selection change can leave no schedule chosen, and the index -1 would fail on the
            // array.
            if (schedule.SelectedIndex < 0)
                return;
            var name = scheduleNames[schedule.SelectedIndex];
            availableFields.Text = string.Join("  ·  ", FirmWorkpaper.ScheduleColumns(name));
            if (mapped.TryGetValue(name, out var map))
            {
                // FindIndex gives -1 when the saved sheet name is no longer in the preview, which
                // leaves no sheet selected.
                sheet.SelectedIndex = Array.FindIndex(preview.Sheets, item => item.Name == map.Sheet);
                address.Text = map.Address;
                fields.Text = map.Fields == null ? "" : string.Join(", ", map.Fields);
                return;
            }
            // For an unmapped schedule only the fields box is cleared, so the sheet and address
            // remain ready to reuse.
            fields.Text = "";
        }
    }
}
