/*
 * Holds the window's shared state for the open statement, the preview, the engagement and region
 * editing, and records what each import changed. After an import, RecordIntakeUpdate inspects the
 * engagement again, compares it with the inspection taken before the import, and stores the result
 * in the engagement unless the import produced no new files and no findings. IntakeUpdatesClick
 * turns those stored updates into a report, newest first. Each update becomes a summary row
 * followed by one row per finding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;

namespace BankStatementsExtractor;

public sealed partial class MainWindow : Window
{
    private bool showCoverage;
    const string SampleName = "Northline Checking - October 2026.pdf";
    const string BrokerageSampleName = "Cedar Ridge Brokerage - Scanned.pdf";
    private Statement? statement;
    private Transaction? selectedRow;
    private SourceSpan? activeSource;
    /// <summary>
    /// Non-null while a long-running operation is in progress; import and report handlers check it
    /// and return early so only one operation runs at a time.
    /// </summary>
    private CancellationTokenSource? operation;
    private CancellationTokenSource? previewOperation;
    private Bitmap? bitmap;
    private int displayedPage;
    private string? engagementPath;
    private bool engagementDirty;
    private bool confirmingClose;
    private bool allowClose;
    private LicenseMonitor? licenseMonitor;
    private bool preservePacketView;
    private bool refreshingPacket;
    private bool packetCoverage;
    private bool packetChanges;
    private bool showingRelated;
    private CancellationTokenSource? packetRead;
    private RegionCorrection? evidenceTarget;
    private Func<Region, Task>? regionAction;
    private Region? existingBox;
    private Point? regionStart;
    private IPointer? regionPointer;
    private static Action<object>? ErrorCallback;

    const string PriorBrokerageSampleName =
        "Cedar Ridge Brokerage - September Sample.pdf";

    private void RecordIntakeUpdate(
        PacketInspection before,
        IReadOnlySet<Guid> ids)
    {
        // The ids passed in are the statement ids that existed before the import, so Compare can
        // tell added documents from earlier ones.
        var after = PacketIntake.Inspect(engagement);
        var update = IntakeUpdate.Compare(before, after, ids);
        // An import that added no files and produced no findings leaves no entry, so the
        // engagement is not marked changed for it.
        if (update.AddedFiles.Length == 0 && update.Findings.Length == 0)
            return;
        engagement.IntakeUpdates.Add(update);
        engagement.Touch();
        EngagementChanged();
        // Findings are split by their State text: those equal to "Cleared" are counted as cleared,
        // and every other state counts as new or changed.
        SetActivity(
            $"{update.AddedFiles.Length} new file(s) · {update.Findings.Count(row => row.State == "Cleared")} cleared · {update.Findings.Count(row => row.State != "Cleared")} new or changed findings.");
    }

    private async void IntakeUpdatesClick(
        object? sender,
        RoutedEventArgs e)
    {
        // The report is not opened while an import or other operation is running.
        if (operation is not null)
            return;
        // Updates are reversed so the latest import appears first. Each update yields one summary
        // item with the added file names, then one item per finding. A finding gets a source link
        // only when both its DocumentId and its Evidence are present; otherwise it gets an empty
        // evidence array.
        ReportItem[] items = engagement.IntakeUpdates
            .AsEnumerable()
            .Reverse()
            .ToArray()
            .SelectMany(update
                => new[]
                {
                    new ReportItem(
                        $"Import · {update.Time.ToLocalTime():g}",
                        update.AddedFiles.Length
                        + " file(s) added · "
                        + update.Unchanged
                        + " findings unchanged.\n"
                        + string.Join(", ", update.AddedFiles),
                        Array.Empty<PositionEvidence>())
                }.Concat(update.Findings.Select(item
                    => new ReportItem(
                        item.State + " · " + item.Title,
                        item.Detail,
                        item.DocumentId is { } documentId
                        && item.Evidence is not null
                            ? [new PositionEvidence(
                                documentId,
                                "Source",
                                item.Evidence)]
                            : Array.Empty<PositionEvidence>()))))
            .ToArray();
        await ShowReportAsync(
            "What changed after import",
            "Each update compares the queue before and after the new files arrived.",
            ("Updates", items));
    }
}
