/*
 * Fills a firm's mapped Excel workbook from the current engagement, or saves a blank starter
 * workbook. Filling asks for the mapped template, then for a destination. It then runs
 * FirmWorkpaper.FillAsync off the UI thread under a cancelable operation and stores the returned
 * snapshot on the engagement as the review baseline. The starter path writes its workbook
 * directly, without starting an operation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace BankStatementsExtractor;

public sealed partial class MainWindow
{
    async Task FillFirmWorkbookAsync()
    {
        // Refuses to start while another operation is running, or when no statements have been
        // imported to write.
        if (operation is not null || engagement.Statements.Count == 0)
        {
            SetActivity("Import statements before filling a workpaper.");
            return;
        }
        try
        {
            var template = await PickLocalAsync("Choose the firm's mapped workbook", FirmXlsx);
            // Closing either picker returns quietly, with no message.
            if (template is null) return;
            var path = await PickDestinationAsync("Save the filled firm workpaper", FirmXlsx, "xlsx",
                SuggestedName(engagement.Name) + " - Firm workpaper");
            if (path is null) return;
            // The operation begins only after both files are chosen, so a dismissed picker never
            // leaves one open.
            using var cancel = BeginOperation("Filling the workpaper and source evidence…");
            try
            {
                var snapshot = await Task.Run(() => FirmWorkpaper.FillAsync(template, path, engagement, cancel.Token), cancel.Token);
                // The snapshot is stored only when the fill finishes without throwing.
                engagement.CashWorkpaperSnapshot = snapshot;
                CashChanged("Filled " + Path.GetFileName(path) + ". The review baseline is saved with the engagement.");
            }
            finally
            {
                // The finally block runs before the outer catch blocks, so the operation is ended
                // on success, failure and cancellation alike.
                EndOperation();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation only updates the status line, while other errors open a notice.
            SetActivity("Firm workpaper export canceled.");
        }
        catch (Exception error)
        {
            await ShowNoticeAsync("Could not fill the workpaper", error.Message);
        }
    }

    async void StarterFirmWorkpaperClick(object? _, RoutedEventArgs e)
    {
        if (operation is not null) return;
        try
        {
            var path = await PickDestinationAsync("Save a starter firm workpaper", FirmXlsx, "xlsx", "Firm workpaper starter");
            if (path is null) return;
            // Passes a default token, so this write cannot be canceled and needs no operation.
            await FirmWorkpaper.StarterAsync(path, default);
            SetActivity("Saved " + Path.GetFileName(path) + ".");
        }
        catch (Exception error)
        {
            await ShowNoticeAsync("Could not save the starter workbook", error.Message);
        }
    }
}
