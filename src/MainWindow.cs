/*
 * Builds the main window and routes every way of bringing in statements into one import path. The
 * file picker, drag and drop, and sample buttons all lead to ImportAsync or OpenSampleAsync. Both
 * guard on the shared operation token and bracket their work with BeginOperation and EndOperation.
 * Files are read on the thread pool, and paths already open are skipped when their content hash is
 * unchanged. Per-file failures and before/after intake inspections are stored in the engagement.
 * AddDocument keeps the sidebar list, the engagement's statement list and the count label in step.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace BankStatementsExtractor;

public sealed partial class MainWindow
{
    /// <summary>
    /// Bound to the Documents list in the constructor; AddDocument appends here and to
    /// engagement.Statements together.
    /// </summary>
    readonly ObservableCollection<DocumentItem> documents = [];
    int page = 1;
    double zoom = 1;
    Engagement engagement = new();
    /// <summary>
    /// Starts as an empty inspection until a real one is computed.
    /// </summary>
    PacketInspection packetInspection = new([], []);
    string packetActor = "";

    public MainWindow()
    {
        InitializeComponent();
        WireTemplates();
        Documents.ItemsSource = documents;
        // Both Direct and Bubble routing are registered so drags over child controls still reach
        // the window's handlers.
        AddHandler(DragDrop.DragOverEvent, DragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, Dropped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Closing += ConfirmEngagementClose;
        // Tunnel routing lets the window see key presses before the focused control handles them.
        AddHandler(KeyDownEvent, ReviewKeyDown, RoutingStrategies.Tunnel);
        SizeChanged += (_, _) => PositionPreview();
        // Closing the window cancels any running import, preview or packet read and releases the
        // current page bitmap.
        Closed += (_, _) =>
        {
            operation?.Cancel();
            previewOperation?.Cancel();
            packetRead?.Cancel();
            bitmap?.Dispose();
        };
        // The flags are checked in this order, so only the first match opens a sample, and only
        // after the window has opened.
        if (Environment.GetCommandLineArgs()
            .Contains("--packet-sample", StringComparer.Ordinal))
        {
            Opened += (_, _) => PacketSampleClick(this, new RoutedEventArgs());
        }
        else if (Environment.GetCommandLineArgs()
                 .Contains("--brokerage-sample", StringComparer.Ordinal))
        {
            Opened += (_, _) => BrokerageSampleClick(this, new RoutedEventArgs());
        }
        else if (Environment.GetCommandLineArgs()
                 .Contains("--sample", StringComparer.Ordinal))
        {
            Opened += (_, _) => SampleClick(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Picker or import errors are shown in the status line, because an exception escaping an async
    /// void handler would not reach a caller.
    /// </summary>
    async void ImportClick(object? _, RoutedEventArgs e)
    {
        if (operation is not null) return;
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import statements",
                AllowMultiple = true,
                FileTypeFilter = [StatementFiles]
            });
            await ImportAsync(files);
        }
        catch (Exception error)
        {
            SetActivity("Import could not start. " + error.Message);
        }
    }

    async Task ImportAsync(IEnumerable<IStorageItem> items, StatementLayout? profile = null)
    {
        if (operation is not null) return;
        var selected = items.ToArray();
        if (selected.Length == 0) return;
        // Any import of more than one item, or of a folder, is treated as a packet. A single file
        // is not.
        var packet = selected.Length > 1 || selected.Any(item => item is IStorageFolder);
        var beforeIds = engagement.Statements.Select(doc => doc.Id).ToHashSet();
        // For an engagement with no statements this stays null. A first single-file import then
        // records no intake update and reports failures in a notice instead of storing them.
        PacketInspection? before = beforeIds.Count == 0
            ? null
            : PacketIntake.Inspect(engagement);
        // The using disposes the token source when the method exits; EndOperation in the finally
        // block clears the busy state on every path.
        using var cancellation = BeginOperation("Importing statements…");
        var failures = new Dictionary<string, string>();
        var added = 0;
        try
        {
            var files = selected.OfType<IStorageFile>()
                .Select(file => file.TryGetLocalPath())
                .OfType<string>()
                .ToArray();
            var folders = selected.OfType<IStorageFolder>()
                .Select(folder => folder.TryGetLocalPath())
                .OfType<string>()
                .ToArray();

            // Resolving files and folders to importable paths runs off the UI thread with the same
            // cancellation token and receives the failures dictionary.
            var paths = await Task.Run(() => FindImportFiles(files, folders, failures, cancellation.Token), cancellation.Token);
            if (paths.Length == 0 && failures.Count == 0)
            {
                SetActivity("No supported statements were found.");
                return;
            }
            if (packet) EnablePacketReview();
            for (var index = 0; index < paths.Length; index++)
            {
                // Checked before each file, so a cancel stops between files and is handled by the
                // outer catch.
                cancellation.Token.ThrowIfCancellationRequested();
                var path = paths[index];
                var name = Path.GetFileName(path);
                var sourceLabel = IntakeFileLabel(path, folders);
                // For packets the label carries the position, for example "2 of 5 · " followed by
                // the file's label; single imports show only the file name.
                var label = packet ? $"{index + 1} of {paths.Length} · {sourceLabel}" : name;
                var progress = new Progress<string>(value => SetActivity(label + " · " + value));
                try
                {
                    // Path matching ignores case on Windows and is exact elsewhere.
                    var earlier = documents.Where(item => string.Equals(item.Statement.OriginalPath, path,
                        OperatingSystem.IsWindows()
                            ? StringComparison.OrdinalIgnoreCase
                            : StringComparison.Ordinal)).ToArray();
                    // The hash is computed only when the same path is already open. A matching
                    // hash skips the file; a different hash means the file changed, and it is read
                    // as a new document.
                    if (earlier.Length > 0)
                    {
                        string hash;
                        await using (var stream = File.OpenRead(path))
                            hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation.Token));
                        var match = earlier.FirstOrDefault(item => item.Statement.ContentHash == hash);
                        if (match is not null)
                        {
                            // A single-file import selects the copy already open, while a packet
                            // leaves the current selection alone.
                            if (!packet) Documents.SelectedItem = match;
                            continue;
                        }
                    }
                    var statement = await Task.Run(() => DocumentReader.ReadFileAsync(path, progress,
                        cancellation.Token, profile), cancellation.Token);
                    AddDocument(new DocumentItem(statement), !packet);
                    // A successful read clears any earlier failure stored under the same label and
                    // marks the engagement changed.
                    if (engagement.IntakeFailures.Remove(sourceLabel))
                    {
                        engagement.Touch();
                        EngagementChanged();
                    }
                    added++;
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    failures[sourceLabel] = error.Message;
                }
            }
            SetActivity(failures.Count == 0
                ? (added == 0 ? "Selected statements are already open." : $"Imported {added} {(added == 1 ? "statement" : "statements")}.")
                : $"Imported {added}. Failed {failures.Count}.");
            // The notice dialog appears only for a non-packet import into an empty engagement; in
            // every other case the failures are kept in the engagement.
            if (failures.Count > 0 && !packet && before is null)
            {
                await ShowNoticeAsync("Some files could not be imported",
                    string.Join(Environment.NewLine, failures.Select(failure => failure.Key + " · " + failure.Value)));
            }
        }
        catch (OperationCanceledException)
        {
            SetActivity($"Import canceled. {added} {(added == 1 ? "statement" : "statements")} imported.");
        }
        finally
        {
            // For packets or imports into a non-empty engagement, failures are written into
            // IntakeFailures, replacing any earlier message for the same label.
            if (packet || before is not null)
            {
                if (failures.Count > 0)
                {
                    EnablePacketReview();
                    foreach (var (source, message) in failures) engagement.IntakeFailures[source] = message;
                    engagement.Touch();
                    EngagementChanged();
                }
            }
            // The busy state is cleared before the intake update is recorded and the packet
            // overview is shown.
            EndOperation();
            // An update is recorded only when this import added a statement or hit a failure.
            if (before is not null && (added > 0 || failures.Count > 0))
            {
                EnablePacketReview();
                RecordIntakeUpdate(before, beforeIds);
            }
            if ((packet || before is not null) && engagement.PacketReviewEnabled) ShowPacketOverview();
        }
    }

    void DragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered only while no operation runs and the drag carries files; otherwise the
        // drop is refused.
        e.DragEffects = operation is null && e.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    async void Dropped(object? sender, DragEventArgs e)
    {
        try
        {
            // A drop without files becomes an empty list, on which ImportAsync returns
            // immediately.
            await ImportAsync(e.DataTransfer.TryGetFiles() ?? []);
        }
        catch (Exception error)
        {
            SetActivity("Import failed. " + error.Message);
        }
    }

    async void SampleClick(object? _, RoutedEventArgs e) => await OpenSampleAsync(SampleName);
    async void BrokerageSampleClick(object? _, RoutedEventArgs e) => await OpenSampleAsync(BrokerageSampleName);

    async Task OpenSampleAsync(string name)
    {
        if (operation is not null) return;
        // A sample already open under the same name is selected instead of being read again.
        var existing = documents.FirstOrDefault(x => x.Sample && x.Statement.Name == name);
        if (existing is not null)
        {
            Documents.SelectedItem = existing;
            return;
        }
        using var cancellation = BeginOperation("Reading sample…");
        try
        {
            // The name is escaped because the sample file names contain spaces.
            using var stream = AssetLoader.Open(new Uri("avares://BankStatementsExtractor/Assets/" + Uri.EscapeDataString(name)));
            using var data = new MemoryStream();
            await stream.CopyToAsync(data, cancellation.Token);
            // The asset is copied into memory first so the reader gets a byte array, and parsing
            // runs on the thread pool.
            var statement = await Task.Run(() => DocumentReader.ReadAsync(name, data.ToArray(),
                cancellation: cancellation.Token), cancellation.Token);
            AddDocument(new DocumentItem(statement, true));
            SetActivity("Sample loaded. Select a field to see its source.");
        }
        catch (OperationCanceledException)
        {
            SetActivity("Sample import canceled.");
        }
        catch (Exception error)
        {
            SetActivity("Sample could not be loaded. " + error.Message);
        }
        finally
        {
            EndOperation();
        }
    }

    void AddDocument(DocumentItem item, bool select = true)
    {
        // The engagement is updated and marked changed before the item is added to the sidebar
        // list and the count label is refreshed.
        engagement.Statements.Add(item.Statement);
        engagement.Touch();
        EngagementChanged();
        documents.Add(item);
        DocumentCount.Text = documents.Count.ToString();
        if (select) Documents.SelectedItem = item;
    }
}
