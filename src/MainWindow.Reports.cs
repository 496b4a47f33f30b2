/*
 * This part of the main window guards closing and replacing an engagement with unsaved changes,
 * runs reviewer sign-off and the review-history report, picks files and folders, gates saving and
 * export behind the licence, gathers import files from folders, and switches to the packet
 * workspace. Most handlers return at once while `operation` is non-null, so only one long task
 * runs at a time. Exports go through `PickDestinationAsync`, which checks
 * `RequireExportAccessAsync` both before and after the save picker.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Runtime.InteropServices;

namespace BankStatementsExtractor;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns true when the caller may go on and replace the engagement: at once if nothing is
    /// dirty, after "Continue without saving", or after "save" only if `SaveEngagementAsync(false)`
    /// succeeds. Cancel or closing the dialog yields null, which returns false.
    /// </summary>
    async Task<bool> ConfirmReplacementAsync()
    {
        if (!engagementDirty) return true;
        var dialog = Dialog("Unsaved engagement", 430);
        // Only the wording depends on the licence; both labels close the dialog with "save".
        var save = new Button { Content = licenseMonitor?.CanExport == true ? "Save first" : "Activate and save", IsDefault = true };
        var discard = new Button { Content = "Continue without saving" };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        save.Click += (_, _) => dialog.Close("save"); discard.Click += (_, _) => dialog.Close("discard"); cancel.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel { Margin = new(21), Spacing = 14, Children =
        { new TextBlock { Text = "This engagement has unsaved changes.", TextWrapping = Avalonia.Media.TextWrapping.Wrap }, new WrapPanel { Children = { save, discard, cancel } } } };
        var answer = await dialog.ShowDialog<string?>(this);
        // The `&&` short-circuit means a save is attempted only when the answer is "save".
        return answer == "discard" || (answer == "save" && await SaveEngagementAsync(false));
    }

    /// <summary>
    /// The close is allowed only when `allowClose` is set, or when nothing is dirty and no
    /// operation is running. Otherwise it is cancelled before any await, because an async void
    /// handler hands control back to the caller at its first await. A running operation is
    /// cancelled and the window stays open.
    /// </summary>
    async void ConfirmEngagementClose(object? sender, WindowClosingEventArgs e)
    {
        if (allowClose || (!engagementDirty && operation is null)) return;
        e.Cancel = true;
        // A second close request while the dialog is open is simply refused, so only one
        // confirmation dialog appears.
        if (confirmingClose) return;
        if (operation is not null) { operation.Cancel(); return; }
        confirmingClose = true;
        // `allowClose` is set before `Close()` so the handler, entered again, lets this close
        // through.
        try { if (await ConfirmReplacementAsync()) { allowClose = true; Close(); } }
        finally { confirmingClose = false; }
    }

    async void SignOffClick(object? sender, RoutedEventArgs e)
    {
        if (operation is not null) return;
        // The preparer field starts from the stored preparer. The reviewer and note fields start
        // empty.
        var preparer = Input(engagement.Preparer); var reviewer = Input(null);
        var note = Input(null, "Dispositions or context for the next reviewer");
        int openExceptions = engagement.Exceptions().Count;
        // The acknowledgement box is shown only when there are open exceptions to acknowledge.
        var acknowledge = new CheckBox { Content = $"Acknowledge {openExceptions} open exception(s)", IsVisible = openExceptions > 0 };
        await ShowEditorAsync("Reviewer sign-off",
            openExceptions == 0 ? "The current engagement has no open exceptions." :
            $"This engagement has {openExceptions} open exception(s). See Review history and exceptions for details.",
            [Labeled("Preparer", preparer), Labeled("Reviewer", reviewer), Labeled("Review note", note), acknowledge], () =>
            {
                // The preparer is assigned before `Sign` runs and is put back if `Sign` returns an
                // error, so a rejected sign-off leaves the preparer unchanged.
                string original = engagement.Preparer; engagement.Preparer = preparer.Text?.Trim() ?? "";
                var error = engagement.Sign(reviewer.Text ?? "", note.Text ?? "", acknowledge.IsChecked == true);
                if (error is not null) { engagement.Preparer = original; return error; }
                EngagementChanged(); SetActivity("Signed off by " + engagement.Review!.Reviewer + "."); return null;
            }, 430, "Sign off");
    }

    async void ReviewHistoryClick(object? sender, RoutedEventArgs e)
    {
        if (operation is not null) return;
        // Maps statement ids to display names so that each history entry can name its document.
        var names = engagement.Statements.ToDictionary(item => item.Id, item => item.Name);
        // The history is reversed so the newest entries come first.
        var history = engagement.History.AsEnumerable().Reverse().Select(item =>
        {
            var evidence = new List<PositionEvidence>();
            if (item.OriginalEvidence is { } original) evidence.Add(new(item.DocumentId, "Original evidence", original));
            // Updated evidence is added only when it differs from the original, so an unchanged
            // value is not listed twice.
            if (item.UpdatedEvidence is { } updated && updated != item.OriginalEvidence)
                evidence.Add(new(item.DocumentId, "Updated evidence", updated));
            // The before/after line is left out when the values are equal. A null side is shown as
            // "—".
            string changed = item.Before == item.After ? "" : $"{item.Before ?? "—"} → {item.After ?? "—"}\n";
            // An entry whose document id matches no statement falls back to the engagement name.
            return new ReportItem($"{item.Action} · {item.Field}", $"{names.GetValueOrDefault(item.DocumentId) ?? engagement.Name} · {item.Actor} · {item.Time.ToLocalTime():g}\n{changed}{item.Reason}", evidence);
        }).ToArray();
        // In packet review, the open exceptions are the intake decisions that need attention.
        // Otherwise they are each statement's reconciler issues, and each issue's position in that
        // statement's issue list is passed with its evidence.
        var current = engagement.PacketReviewEnabled ?
            PacketIntake.Inspect(engagement).Decisions.Where(item => item.RequiresAttention)
                .Select(item => new ReportItem(item.Title, item.Detail, CollectEvidence(item))).ToList() :
            engagement.Statements.SelectMany(doc => Reconciler.Check(doc).Issues.Select((issue, index) => new ReportItem(
            $"{issue.Code} · {doc.Name}", issue.Message,
            issue.Source is { } source ? [new(doc.Id, issue.Location, source, index)] : [])))
            .ToList();
        // Holdings roll-forward items are added only outside packet review. Each note carries the
        // report's unassigned evidence, and rows with status "Ties" are left out.
        if (!engagement.PacketReviewEnabled && engagement.HoldingsComparison is { } holdings)
        {
            var report = HoldingsRollforward.Calculate(engagement, holdings);
            current.AddRange(report.Notes.Select(note => new ReportItem("Holdings roll-forward", note, report.UnassignedEvidence)));
            current.AddRange(report.Rows.Where(row => row.Status != "Ties").Select(PositionItem));
        }
        // A review record that exists but is not signed off means the engagement changed after an
        // earlier sign-off.
        string status = engagement.SignedOff ? "Reviewed by " + engagement.Review!.Reviewer :
            engagement.Review is null ? "Awaiting sign-off" : "Changes since the last sign-off";
        await ShowReportAsync("Review history and exceptions", $"{status} · {current.Count} open exception(s)",
            ("Open exceptions", [.. current]), ("Change history", history));
    }

    async Task ShowReportAsync(string title, string subtitle, (string Tab, ReportItem[] Items) first,
        (string Tab, ReportItem[] Items)? second = null)
    {
        var dialog = Dialog(title, 740);
        var panel = new StackPanel { Margin = new(21), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 21, FontWeight = Avalonia.Media.FontWeight.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = subtitle,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = Avalonia.Media.Brush.Parse("#655F74")
        });
        var builder = new ReportDialogBuilder { dialog = dialog, window = this };
        Control ReportList((string Tab, ReportItem[] Items) report) => builder.BuildReportList(report.Items);
        // With two sections, each goes on its own tab. With one, the list is placed directly
        // without tabs.
        if (second is { } extra)
        {
            var tabs = new TabControl();
            tabs.Items.Add(new TabItem { Header = first.Tab, FontSize = 14, Content = ReportList(first) });
            tabs.Items.Add(new TabItem { Header = extra.Tab, FontSize = 14, Content = ReportList(extra) });
            panel.Children.Add(tabs);
        }
        else panel.Children.Add(ReportList(first));
        var close = new Button { Content = "Close", IsCancel = true };
        close.Click += builder.CloseOnClick;
        panel.Children.Add(close);
        dialog.Content = panel;
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Does nothing when no loaded document matches the evidence. Evidence with an exception index
    /// inside the list's range selects that exception. Any other evidence shows its source in the
    /// evidence view.
    /// </summary>
    void OpenEvidence(PositionEvidence evidence)
    {
        var item = documents.FirstOrDefault(item => item.Statement.Id == evidence.DocumentId);
        if (item is null) return;
        Documents.SelectedItem = item;
        if (evidence.ExceptionIndex is { } index && index < ExceptionList.ItemCount)
        {
            SetTab(ReviewTab.Exceptions);
            // The selection is reset to -1 first, so choosing the same index again still raises a
            // selection change.
            ExceptionList.SelectedIndex = -1;
            ExceptionList.SelectedIndex = index;
            ExceptionList.ScrollIntoView(index);
        }
        else SetEvidence(evidence.Label, evidence.Source);
    }

    /// <summary>
    /// Returns null when the picker is cancelled or the chosen item has no local file-system path.
    /// </summary>
    async Task<string?> PickLocalAsync(string title, FilePickerFileType filter)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new()
        { Title = title, FileTypeFilter = [filter], AllowMultiple = false });
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>
    /// Returns null if access is refused before or after the picker, or if the picker is cancelled.
    /// A path with the wrong extension throws `InvalidDataException` instead, so callers must catch
    /// it. For example, extension "xlsx" with a chosen "report.csv" throws "Use the .xlsx
    /// extension."
    /// </summary>
    async Task<string?> PickDestinationAsync(string title, FilePickerFileType filter, string extension, string name)
    {
        if (!await RequireExportAccessAsync()) return null;
        var file = await StorageProvider.SaveFilePickerAsync(new()
        { Title = title, FileTypeChoices = [filter], DefaultExtension = extension, SuggestedFileName = name,
          ShowOverwritePrompt = true });
        string? path = file?.TryGetLocalPath();
        if (path is not null && !Path.GetExtension(path).Equals("." + extension, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Use the .{extension} extension.");
        if (path is not null) path = await RequireExportAccessAsync() ? path : null;
        return path;
    }

    static string SuggestedName(string title)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character not allowed in file names becomes '_'; for example "Q1/Q2" becomes
        // "Q1_Q2".
        return new([.. title.Select(ch => invalid.Contains(ch) ? '_' : ch)]);
    }

    /// <summary>
    /// Each call replaces any earlier monitor.
    /// </summary>
    internal void AttachLicense(IAppLicense license) => licenseMonitor = new LicenseMonitor(this, license);

    async void LicenseClick(object? sender, RoutedEventArgs e) { if (licenseMonitor is not null && operation is null) await licenseMonitor.ShowAsync(); }
    internal void ShowTrialOptions(bool trial)
    {
        TrialBar.IsVisible = trial;
    }

    /// <summary>
    /// Access is checked, then the licence dialog is shown once and access is checked again. With
    /// no monitor attached, this always returns false.
    /// </summary>
    async Task<bool> RequireExportAccessAsync()
    {
        if (licenseMonitor?.CanExport == true) return true;
        if (licenseMonitor is not null) await licenseMonitor.ShowAsync();
        if (licenseMonitor?.CanExport == true) return true;
        SetActivity("Review is free. Activate Syvalix to save or export your work.");
        return false;
    }
    void SampleWorkbookClick(object? sender, RoutedEventArgs e)
    {
        // The sample is looked up beside the application binaries, and a failure is reported in
        // the activity text instead of being thrown.
        string sample = Path.Combine(AppContext.BaseDirectory, "Samples", "Sample workpaper.xlsx");
        try { OpenLocalDocument(sample); }
        catch (Exception exception) { SetActivity("Could not open the sample workbook. " + exception.Message); }
    }

    async void ImportFolderClick(object? sender, RoutedEventArgs e)
    {
        if (operation is not null) return;
        try
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new()
            { Title = "Choose a client statement folder", AllowMultiple = true });
            // Any exception from the picker or the import is caught below and shown as activity
            // text.
            await ImportAsync(folders, null);
        }
        catch (Exception exception) { SetActivity("Folder import could not start. " + exception.Message); }
    }

    /// <summary>
    /// Walks the chosen folders depth-first with an explicit stack instead of recursion. Folders
    /// and files that are reparse points are skipped, so links are not followed and cannot cause
    /// loops. On Windows the set compares paths case-insensitively, so a file both picked directly
    /// and found in a folder is kept once. An unreadable folder is recorded in `failures` under its
    /// display label and the walk continues; cancellation throws. The result is sorted with the
    /// same comparer.
    /// </summary>
    internal static string[] FindImportFiles(
        string[] files, string[] folders,
        Dictionary<string, string> failures,
        CancellationToken cancellation)
    {
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        // Files picked directly are filtered by `SupportsPath` and turned into full paths, so they
        // match paths found inside the folders.
        var accepted = new HashSet<string>(files.Where(DocumentReader.SupportsPath).Select(Path.GetFullPath), comparer);
        var pending = new Stack<string>(folders.Select(Path.GetFullPath));
        while (pending.TryPop(out string? current))
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) continue;
                foreach (string candidate in Directory.EnumerateFiles(current))
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (DocumentReader.SupportsPath(candidate) && (File.GetAttributes(candidate) & FileAttributes.ReparsePoint) == 0)
                        _ = accepted.Add(candidate);
                }
                foreach (string child in Directory.EnumerateDirectories(current)) pending.Push(child);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { failures[IntakeFileLabel(current, folders)] = "Folder could not be fully read."; }
        }
        return accepted.OrderBy(file => file, comparer).ToArray();
    }

    /// <summary>
    /// Folders are tried longest first, so with nested selections the label is relative to the
    /// innermost folder that contains the path. For example, folder "C:\Clients\Acme" and path
    /// "C:\Clients\Acme\Bank\jan.pdf" give "Acme\Bank\jan.pdf". A rooted or ".."-prefixed relative
    /// path means the path lies outside that folder.
    /// </summary>
    static string IntakeFileLabel(string path, string[] folders)
    {
        foreach (string folder in folders.OrderByDescending(item => item.Length))
        {
            string relative = Path.GetRelativePath(folder, path);
            if (!Path.IsPathRooted(relative) && relative != ".." &&
                !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                string root = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
                // The folder itself gets its own name. A drive root such as "C:\" has no file
                // name, so it gets "Selected folder".
                return relative == "." ? (root.Length == 0 ? "Selected folder" : root) :
                    root.Length == 0 ? relative : Path.Combine(root, relative);
            }
        }
        // When no selected folder contains the path, the label is the parent folder's name plus
        // the file name.
        return Path.Combine(Path.GetFileName(Path.GetDirectoryName(path)) ?? "", Path.GetFileName(path));
    }

    void EnablePacketReview()
    {
        // Does nothing if packet review is already on, so `Touch` and the change notification
        // happen only the first time it is enabled.
        if (engagement.PacketReviewEnabled) return;
        engagement.PacketReviewEnabled = true;
        engagement.Touch();
        EngagementChanged();
    }

    void PacketOverviewClick(object? sender, RoutedEventArgs e)
    {
        if (operation is not null) return;
        // Packet review is turned on only when the engagement has statements, but the overview is
        // shown either way.
        if (engagement.Statements.Count > 0) EnablePacketReview();
        ShowPacketOverview();
    }

    void ShowPacketOverview()
    {
        EmptyWorkspace.IsVisible = false;
        // The other two workspaces are hidden so that only the packet view is visible.
        ReviewWorkspace.IsVisible = false;
        PacketWorkspace.IsVisible = true;
        ExportButtonLabel.Text = "Export engagement";
        RefreshPacket();
    }

}
