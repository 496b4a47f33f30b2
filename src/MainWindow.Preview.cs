/*
 * Drives the page preview and the review editors for the loaded statement. Selecting an exception
 * or a brokerage record calls SetEvidence, which stores the active source span and then either
 * renders a different page through ShowPageAsync or repositions the highlight on the current one.
 * ShowPageAsync renders off the UI thread and cancels any earlier render through previewOperation.
 * It keeps a result only if the statement and page are still the same, and then hands off to
 * PositionPreview, which sizes the canvas from zoom and viewport and places the highlight and
 * evidence crop. The balance and transaction editors use ShowEditorAsync, whose save callback
 * validates the input, writes audit entries for each change and refreshes reconciliation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ClosedXML.Excel;
using BankStatementsExtractor;

namespace BankStatementsExtractor;

public sealed partial class MainWindow
{
    /// <summary>
    /// Values are sorted by Field. The strip stays hidden while the exceptions view is showing or
    /// when there are no values, including when statement or Brokerage is null. The button is
    /// hidden because these values are already on screen.
    /// </summary>
    private void ShowAccountValues()
    {
        var fields = statement?.Brokerage?.AccountValues.Values.OrderBy(value => value.Field).ToArray();
        BrokerageFieldStrip.IsVisible = !ExceptionsView.IsVisible && fields is { Length: > 0 };
        BrokerageDetailTitle.Text = "Reported account values";
        BrokerageFieldList.ItemsSource = fields;
        AccountValuesButton.IsVisible = false;
    }

    /// <summary>
    /// Unlike ShowAccountValues, this shows the strip even while the exceptions view is visible.
    /// The lifted comparison on Count is false when statement or Brokerage is null, so the way back
    /// to account values is offered only when some exist.
    /// </summary>
    private void ShowBrokerageFields(string title, BrokerageRecord record)
    {
        BrokerageDetailTitle.Text = record.PendingSettlement ? title + " · Pending settlement" : title;
        BrokerageFieldList.ItemsSource = record.Fields;
        BrokerageFieldStrip.IsVisible = true;
        AccountValuesButton.IsVisible = statement?.Brokerage?.AccountValues.Count > 0;
    }

    private void ExceptionSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Any other selection, including a cleared one, leaves the current evidence untouched.
        if (ExceptionList.SelectedItem is not ReviewIssue issue)
        {
            return;
        }

        // Editing needs a linked transaction and no background operation running.
        EditExceptionButton.IsEnabled = issue.Transaction is not null && operation is null;
        SetEvidence(
            issue.Transaction is null ? "Statement exception" : $"Exception · Transaction {issue.Transaction.Number}",
            issue.Source,
            issue.Message,
            ExceptionTarget(issue));
        // SetEvidence sets this button's visibility from the correction target alone. The OR keeps
        // it visible for any transaction-backed issue, even if ExceptionTarget returned null.
        RereadButton.IsVisible |= issue.Transaction is not null;
    }

    /// <summary>
    /// The text joins the note and the page location, dropping whichever is null. For example, note
    /// "Missing balance" with a span on page 3 reading "Balance 10.00" gives two lines: the note,
    /// then "Page 3 · Balance 10.00". A span with blank text adds no location line.
    /// </summary>
    private void SetEvidence(string title, SourceSpan? span, string? note = null, RegionCorrection? target = null)
    {
        CancelRegion();
        evidenceTarget = target;
        RereadButton.IsVisible = target is not null;
        EvidenceTitle.Text = title;
        var location = span is not null && !string.IsNullOrWhiteSpace(span.Text) ? $"Page {span.Page} · {span.Text}" : null;
        EvidenceText.Text = string.Join(
            Environment.NewLine,
            new[] { note, location }.OfType<string>());
        if (string.IsNullOrEmpty(EvidenceText.Text))
        {
            EvidenceText.Text = "No source region captured.";
        }

        // activeSource must be set before rendering or repositioning, because both read it.
        // Changing pages starts a render without waiting for it, and that render positions the
        // preview once the bitmap loads. A null span keeps the current page and lets
        // PositionPreview hide the highlight.
        activeSource = span;
        if (span is not null && page != span.Page)
        {
            page = span.Page;
            _ = ShowPageAsync();
        }
        else
        {
            PositionPreview(scrollToSource: true);
        }
    }

    private async Task ShowPageAsync()
    {
        // The statement is captured so that, after the await, the code can detect that another
        // statement was loaded meanwhile.
        var statement = this.statement;
        if (statement is null)
        {
            return;
        }

        // Any render still in flight is cancelled. This render's token source replaces it, so only
        // the newest render can publish a bitmap.
        previewOperation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        previewOperation = cancellation;
        // The page number is captured because navigation can change the page field while the
        // render is awaited.
        var renderedPage = page;
        PageTools.IsEnabled = true;
        PrevPage.IsEnabled = page > 1;
        NextPage.IsEnabled = page < statement.Pages.Count;
        PageLabel.Text = $"Page {page} / {statement.Pages.Count}";
        SourceMethod.Text = statement.Pages.FirstOrDefault(x => x.Number == page)?.Method;

        // The page is already on screen, so no render is needed and only the highlight and scroll
        // are refreshed. A cancelled render may have hidden the canvas, so it is shown again.
        if (displayedPage == renderedPage)
        {
            previewOperation = null;
            PreviewMessage.IsVisible = false;
            PageCanvas.IsVisible = true;
            PositionPreview(scrollToSource: true);
            return;
        }

        // The old page and crop are hidden while rendering, so a stale highlight never appears
        // over the wrong page.
        PageCanvas.IsVisible = false;
        EvidenceImage.Source = null;
        EvidenceCrop.IsVisible = false;
        PreviewMessage.IsVisible = true;
        PreviewMessage.Text = "Rendering page…";
        try
        {
            var bytes = await Task.Run(() => DocumentReader.RenderPageAsync(statement, renderedPage, cancellation.Token), cancellation.Token);
            // The result is discarded if this render was superseded, the statement changed, or the
            // page moved on. The newer render owns the display in that case.
            if (cancellation.IsCancellationRequested || this.statement != statement || page != renderedPage)
            {
                return;
            }

            using var stream = new MemoryStream(bytes);
            // The new bitmap is attached to PageImage before the old one is disposed, so the image
            // never points at a disposed bitmap.
            var loaded = new Bitmap(stream);
            PageImage.Source = loaded;
            bitmap?.Dispose();
            bitmap = loaded;
            displayedPage = renderedPage;
            PreviewMessage.IsVisible = false;
            PageCanvas.IsVisible = true;
            // Scroll resets to the origin for a new page; PositionPreview then schedules the
            // scroll toward the source box.
            PageScroll.Offset = default;
            PositionPreview(scrollToSource: true);
            UpdatePacketActions();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Render errors replace the "Rendering page…" text with the error message. The canvas
            // stays hidden, so no half-loaded page shows.
            if (!cancellation.IsCancellationRequested)
            {
                PreviewMessage.Text = ex.Message;
            }
        }
        finally
        {
            // The field is cleared only if it still holds this render's source. A newer render has
            // already stored its own, which must survive this one's disposal.
            if (ReferenceEquals(previewOperation, cancellation))
            {
                previewOperation = null;
            }
        }
    }

    /// <summary>
    /// Nothing is done while no bitmap exists or while a render has hidden the canvas. Width is the
    /// scroll area's width less 30, with a floor of 180, times zoom, and height keeps the bitmap's
    /// aspect. For example, a scroll width of 830 at zoom 1.35 gives 1080, and a 1700×2200 bitmap
    /// then gives a height of about 1397.6.
    /// </summary>
    private void PositionPreview(bool scrollToSource = false)
    {
        if (bitmap is null || !PageCanvas.IsVisible)
        {
            return;
        }
        const double minimumWidth = 180d;

        var viewportWidth = Math.Max(minimumWidth, PageScroll.Bounds.Width - 30d);
        var width = viewportWidth * zoom;
        var height = width * bitmap.PixelSize.Height / bitmap.PixelSize.Width;
        PageCanvas.Width = PageImage.Width = width;
        PageCanvas.Height = PageImage.Height = height;
        RefreshCoverageOverlay(width, height);
        ZoomLabel.Content = zoom == 1 ? "Fit" : $"{Math.Round(zoom * 100)}%";

        var source = activeSource;
        // The highlight and crop are hidden when there is no source, when the source is on another
        // page than the one displayed, or when the box has no width.
        if (source is null || source.Page != displayedPage || source.Box.Width <= 0)
        {
            Highlight.IsVisible = false;
            EvidenceImage.Source = null;
            EvidenceCrop.IsVisible = false;
            return;
        }

        var box = source.Box;
        // Box coordinates are fractions of the page, scaled to the canvas, and the highlight is
        // padded by 1 pixel on every side. For example, X 0.1 and width 0.5 on a 1000-wide canvas
        // give left 99 and width 502.
        Canvas.SetLeft(Highlight, box.X * width - 1);
        Canvas.SetTop(Highlight, box.Y * height - 1);
        Highlight.Width = box.Width * width + 2;
        Highlight.Height = box.Height * height + 2;
        Highlight.IsVisible = true;
        ShowEvidenceCrop(box);

        if (scrollToSource)
        {
            // Loaded priority runs this after layout has applied the new canvas size, so Extent is
            // current. The check skips the scroll if another source or page took over meanwhile.
            Dispatcher.UIThread.Post(() =>
            {
                if (activeSource != source || displayedPage != source.Page)
                {
                    return;
                }

                // The box lands about a quarter of the way in from the left and 40% down the
                // viewport. The offsets are clamped to the scrollable range, which is 0 when the
                // page fits entirely.
                var x = box.X * width + 11 - PageScroll.Viewport.Width * 0.25;
                var y = box.Y * height + 11 - PageScroll.Viewport.Height * 0.40;
                PageScroll.Offset = new Vector(
                    Math.Clamp(x, 0, Math.Max(0, PageScroll.Extent.Width - PageScroll.Viewport.Width)),
                    Math.Clamp(y, 0, Math.Max(0, PageScroll.Extent.Height - PageScroll.Viewport.Height)));
            }, DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// The fractional box is turned into pixels by flooring left and top and taking the ceiling of
    /// right and bottom. Clamping keeps the rectangle inside the bitmap and at least 1 pixel wide
    /// and tall. For example, on a 1700-wide bitmap, X 0.1 and Right 0.35 give left 170 and width
    /// 425.
    /// </summary>
    private void ShowEvidenceCrop(Region box)
    {
        if (bitmap is null)
        {
            return;
        }

        var size = bitmap.PixelSize;
        var left = Math.Clamp((int)Math.Floor(box.X * size.Width), 0, size.Width - 1);
        var top = Math.Clamp((int)Math.Floor(box.Y * size.Height), 0, size.Height - 1);
        var right = Math.Clamp((int)Math.Ceiling(box.Right * size.Width), left + 1, size.Width);
        var bottom = Math.Clamp((int)Math.Ceiling(box.Bottom * size.Height), top + 1, size.Height);
        EvidenceImage.Source = new CroppedBitmap
        {
            Source = bitmap,
            SourceRect = new PixelRect(left, top, right - left, bottom - top)
        };
        EvidenceCrop.IsVisible = true;
    }

    private void PreviousClick(object? sender, RoutedEventArgs e) => NavigatePage(page - 1);
    private void NextClick(object? sender, RoutedEventArgs e) => NavigatePage(page + 1);

    private void NavigatePage(int number)
    {
        // Out-of-range targets are ignored, so Previous on page 1 and Next on the last page do
        // nothing.
        if (statement is null || number < 1 || number > statement.Pages.Count)
        {
            return;
        }

        // Any region selection in progress is dropped before the page changes under it.
        CancelRegion();
        page = number;
        _ = ShowPageAsync();
    }

    /// <summary>
    /// Zoom moves in 0.35 steps, bounded between 0.65 and 3.0. From Fit (1.0), zooming in gives
    /// 1.35, 1.7 and so on, capped at 3.0.
    /// </summary>
    private void ZoomInClick(object? sender, RoutedEventArgs e) => SetZoom(Math.Min(3.0, zoom + 0.35));
    private void ZoomOutClick(object? sender, RoutedEventArgs e) => SetZoom(Math.Max(0.65, zoom - 0.35));
    private void ZoomFitClick(object? sender, RoutedEventArgs e) => SetZoom(1.0);

    private void SetZoom(double value)
    {
        zoom = value;
        PositionPreview(scrollToSource: true);
    }

    private void OpenOriginalClick(object? sender, RoutedEventArgs e)
    {
        // The statement's OriginalPath is read here; with no statement or no path, the click does
        // nothing.
        var path = statement?.OriginalPath;
        if (path is null)
        {
            return;
        }

        try
        {
            OpenLocalDocument(path);
        }
        catch (Exception ex)
        {
            // Failures, including a missing file, are reported on the activity line rather than
            // thrown.
            SetActivity("Could not open the original. " + ex.Message);
        }
    }

    /// <summary>
    /// This throws FileNotFoundException when the file is absent, and the caller catches it.
    /// Windows opens the file through the shell. Other systems start open or xdg-open with the path
    /// as a single argument, so spaces in it need no quoting.
    /// </summary>
    private static void OpenLocalDocument(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The file is unavailable.", path);
        }

        if (OperatingSystem.IsWindows())
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        else
        {
            var opener = OperatingSystem.IsMacOS() ? "open" : "xdg-open";
            Process.Start(new ProcessStartInfo(opener) { ArgumentList = { path } });
        }
    }

    private async void ExportClick(object? sender, RoutedEventArgs e)
    {
        // In the packet workspace, the whole packet is exported instead of the current statement.
        if (PacketWorkspace.IsVisible)
        {
            await ExportWholePacketAsync();
            return;
        }

        if (statement is null || operation is not null)
        {
            return;
        }

        // The statement is captured so the export uses the document chosen at click time, even if
        // the selection changes during the dialog or the save.
        var document = statement;
        try
        {
            // The destination is picked before BeginOperation, so dismissing the picker leaves no
            // operation running.
            var path = await PickDestinationAsync("Export Excel workpaper", FirmXlsx, "xlsx", Path.GetFileNameWithoutExtension(document.Name) + " - Workpaper");
            if (path is null)
            {
                return;
            }

            using var cancellation = BeginOperation("Exporting Excel workpaper…");
            try
            {
                await Task.Run(() => Workpaper.SaveAsync(path, document, cancellation.Token, engagement), cancellation.Token);
                SetActivity("Exported " + Path.GetFileName(path));
            }
            catch (OperationCanceledException)
            {
                SetActivity("Export canceled.");
            }
            finally
            {
                // EndOperation runs whether the save succeeded, was cancelled or failed.
                EndOperation();
            }
        }
        catch (Exception ex)
        {
            // As an async void handler, this must not let exceptions escape. Picker errors and
            // save failures both end up here.
            SetActivity("Export failed. " + ex.Message);
        }
    }

    private async void BalancesClick(object? sender, RoutedEventArgs e)
    {
        var document = statement;
        if (document is null || operation is not null)
        {
            return;
        }

        // The boxes are prefilled with the current overrides, and the placeholder shows the
        // printed balance, if any.
        var opening = Input(EntryAmount(document.OpeningOverride), document.Opening is null ? "No printed balance" : Display.Amount(document.Opening.Value));
        var closing = Input(EntryAmount(document.ClosingOverride), document.Closing is null ? "No printed balance" : Display.Amount(document.Closing.Value));
        var (actor, reason) = AuditInputs();
        await ShowEditorAsync(
            "Review statement balances",
            "Leave a field blank to use the captured amount.",
            new Control[]
            {
                Labeled("Opening balance override", opening),
                Labeled("Closing balance override", closing),
                Labeled("Your name", actor),
                Labeled("Reason", reason)
            },
            () =>
            {
                // Returning a string keeps the dialog open with that message; returning null
                // closes it.
                if (!Display.TryReviewAmount(opening.Text, out var nextOpening) ||
                    !Display.TryReviewAmount(closing.Text, out var nextClosing))
                {
                    return "Enter amounts with up to two decimal places.";
                }

                // If neither balance changed, the dialog closes without requiring a name or
                // reason.
                if (nextOpening == document.OpeningOverride && nextClosing == document.ClosingOverride)
                {
                    return null;
                }

                var error = AuditError(actor, reason);
                if (error is not null)
                {
                    return error;
                }

                // Each changed balance gets its own edit record, written before the overrides are
                // replaced.
                if (nextOpening != document.OpeningOverride)
                {
                    RecordBalanceEdit(document, true, nextOpening, actor.Text!, reason.Text!);
                }
                if (nextClosing != document.ClosingOverride)
                {
                    RecordBalanceEdit(document, false, nextClosing, actor.Text!, reason.Text!);
                }
                document.OpeningOverride = nextOpening;
                document.ClosingOverride = nextClosing;
                EngagementChanged();
                RefreshReconciliation();
                SetActivity("Statement balances updated.");
                return null;
            });
    }

    private async void EditRowClick(object? sender, RoutedEventArgs e)
    {
        // In the exceptions view, the row comes from the selected issue's transaction; otherwise
        // it is the selected grid row.
        var row = ExceptionsView.IsVisible
            ? (ExceptionList.SelectedItem as ReviewIssue)?.Transaction
            : selectedRow;
        if (row is null || statement is null || operation is not null)
        {
            return;
        }

        var document = statement;
        var (actor, reason) = AuditInputs();
        var date = Input(row.Date);
        var description = Input(row.Description);
        var credit = Input(EntryAmount(row.Credit));
        var debit = Input(EntryAmount(row.Debit));
        var balance = Input(EntryAmount(row.Balance));
        var reviewed = new CheckBox
        {
            Content = "I checked the extracted fields against the source",
            IsChecked = row.SourceReviewed,
            FontSize = 12
        };
        var exclude = new CheckBox { Content = "Exclude this row from reconciliation", IsChecked = row.Excluded, FontSize = 12 };
        // The unassigned amount is shown only until the row is marked as checked against its
        // source.
        var instruction = row.UnclassifiedAmount.HasValue && !row.SourceReviewed
            ? "Unassigned amount from the source · " + Display.Amount(row.UnclassifiedAmount)
            : "Original source text stays linked to the workpaper.";
        await ShowEditorAsync(
            $"Review transaction {row.Number}",
            instruction,
            new Control[]
            {
                Labeled("Date", date),
                Labeled("Description", description),
                Labeled("Credit", credit),
                Labeled("Debit", debit),
                Labeled("Printed balance", balance),
                reviewed,
                exclude,
                Labeled("Your name", actor),
                Labeled("Reason", reason)
            },
            () =>
            {
                // Credits and debits must be zero or positive, while the printed balance may be
                // negative.
                if (!Display.TryReviewAmount(credit.Text, out var nextCredit) ||
                    (nextCredit.HasValue && nextCredit.Value < 0) ||
                    !Display.TryReviewAmount(debit.Text, out var nextDebit) ||
                    (nextDebit.HasValue && nextDebit.Value < 0) ||
                    !Display.TryReviewAmount(balance.Text, out var nextBalance))
                {
                    return "Enter amounts with up to two decimal places. Credits and debits must be positive or zero.";
                }

                // Date and description are required only for rows that stay in reconciliation. An
                // excluded row may keep any values.
                if (exclude.IsChecked != true)
                {
                    if (!StatementParser.IsTransactionDate(date.Text?.Trim() ?? "") ||
                        string.IsNullOrWhiteSpace(description.Text))
                    {
                        return "Enter a valid date (such as 10/31) and a description before including this row.";
                    }
                }

                // An included row can be confirmed only if it carries a credit or a debit.
                if (exclude.IsChecked != true && reviewed.IsChecked == true && nextCredit is null && nextDebit is null)
                {
                    return "Enter a credit or debit before confirming this row.";
                }

                var editedDate = date.Text?.Trim() ?? "";
                var editedDescription = description.Text?.Trim() ?? "";
                // Date and description are compared after trimming, so text that differs only by
                // surrounding spaces from the stored value still counts as a change.
                var changed = row.Date != editedDate || row.Description != editedDescription ||
                              row.Credit != nextCredit || row.Debit != nextDebit || row.Balance != nextBalance;
                var excluded = exclude.IsChecked == true;
                var confirmed = reviewed.IsChecked == true;
                // With no change, the dialog closes and nothing is audited.
                if (!changed && excluded == row.Excluded && confirmed == row.SourceReviewed)
                {
                    return null;
                }

                var error = AuditError(actor, reason);
                if (error is not null)
                {
                    return error;
                }

                // Every field value and the evidence map are snapshotted before the row is
                // mutated, so the audit can compare old and new values and evidence for each
                // field.
                var oldValues = Enum.GetValues<Field>().ToDictionary(field => field, field => RegionCorrection.RowValue(row, field));
                var oldEvidence = new Dictionary<Field, SourceSpan>(row.Evidence);
                var oldExcluded = row.Excluded;
                var oldConfirmed = row.SourceReviewed;
                // Toggling only the source-checked box does not set Edited, and the OR keeps an
                // earlier Edited flag.
                row.Edited |= changed || excluded != oldExcluded;
                row.Date = editedDate;
                row.Description = editedDescription;
                row.Credit = nextCredit;
                row.Debit = nextDebit;
                row.Balance = nextBalance;
                row.Excluded = excluded;
                row.SourceReviewed = confirmed;
                // If the user puts the unassigned amount's magnitude on exactly one side, that
                // side is linked to the unassigned source. TryAdd keeps any existing evidence. For
                // example, an unassigned -42.50 entered as credit 42.50 with a blank debit links
                // Credit.
                if (row.UnclassifiedSource is { } source && row.UnclassifiedAmount is { } unclassified)
                {
                    var magnitude = Math.Abs(unclassified);
                    if (nextCredit == magnitude && nextDebit != magnitude)
                    {
                        row.Evidence.TryAdd(Field.Credit, source);
                    }
                    else if (nextDebit == magnitude && nextCredit != magnitude)
                    {
                        row.Evidence.TryAdd(Field.Debit, source);
                    }
                }
                // One audit entry is written for each field whose value actually changed.
                foreach (var (field, oldValue) in oldValues)
                {
                    var newValue = RegionCorrection.RowValue(row, field);
                    if (oldValue != newValue)
                    {
                        engagement.Record(document.Id, actor.Text!, "Edit", $"Transaction {row.Number} · {field}", oldValue, newValue, reason.Text!, oldEvidence.GetValueOrDefault(field), row.Evidence.GetValueOrDefault(field), true);
                    }
                }
                // Inclusion and source checking are audited separately, with the row's own source
                // as evidence.
                if (excluded != oldExcluded)
                {
                    engagement.Record(document.Id, actor.Text!, "Edit", $"Transaction {row.Number} · inclusion", oldExcluded ? "Excluded" : "Included", excluded ? "Excluded" : "Included", reason.Text!, row.Source, row.Source, true);
                }
                if (confirmed != oldConfirmed)
                {
                    engagement.Record(document.Id, actor.Text!, "Edit", $"Transaction {row.Number} · source checked", oldConfirmed ? "Yes" : "No", confirmed ? "Yes" : "No", reason.Text!, row.Source, row.Source, true);
                }
                EngagementChanged();
                RefreshReconciliation();
                SetActivity($"Transaction {row.Number} updated.");
                return null;
            });
    }

    /// <summary>
    /// Amounts use two decimals, with the decimal separator taken from Display.Culture, and no
    /// group separators. For example, 1234.5 becomes "1234.50", and null stays null so the box is
    /// empty.
    /// </summary>
    private static string? EntryAmount(decimal? amount) =>
        amount?.ToString("0.00", Display.Culture);

    private static TextBox Input(string? text, string? placeholder = null) =>
        new()
        {
            Text = text,
            PlaceholderText = placeholder,
            FontSize = 13,
            MinHeight = 34
        };

    private static Control Labeled(string label, Control field) =>
        new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock { Text = label, FontWeight = FontWeight.Medium, FontSize = 11 },
                field
            }
        };

    /// <summary>
    /// The form area's height is the window height less 200, clamped between 190 and 520; a
    /// 600-high window gives 400. The task completes when the modal dialog closes.
    /// </summary>
    private async Task ShowEditorAsync(string title, string subtitle, Control[] fields, Func<string?> save, int width = 430, string commit = "Save changes")
    {
        var dialog = Dialog(title, width);
        var content = new StackPanel { Margin = new Thickness(21), Spacing = 10 };
        content.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold });
        content.Children.Add(new TextBlock { Text = subtitle, Foreground = Brush.Parse("#655F74"), TextWrapping = TextWrapping.Wrap });
        var form = new StackPanel { Spacing = 9 };
        foreach (var field in fields)
        {
            form.Children.Add(field);
        }
        content.Children.Add(new ScrollViewer
        {
            Content = form,
            MaxHeight = Math.Max(190, Math.Min(520, Bounds.Height - 200)),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        });

        var error = new TextBlock { Foreground = Brush.Parse("#A03D31"), TextWrapping = TextWrapping.Wrap, IsVisible = false };
        content.Children.Add(error);

        var cancel = new Button { Content = "Cancel", IsCancel = true };
        var saveButton = new Button { Content = commit, IsDefault = true, Background = Brush.Parse("#593FAD"), Foreground = Brushes.White };
        // Cancel closes the dialog without calling save, so nothing is validated or recorded.
        cancel.Click += (_, _) => dialog.Close();
        saveButton.Click += (_, _) =>
        {
            // The same null-means-success rule as the editors' callbacks applies. A message keeps
            // the dialog open and makes the error line visible.
            error.Text = save();
            if (error.Text is null)
            {
                dialog.Close();
            }
            else
            {
                error.IsVisible = true;
            }
        };
        content.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancel, saveButton }
        });

        dialog.Content = content;
        await dialog.ShowDialog(this);
    }
}
