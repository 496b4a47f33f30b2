/*
 * Keeps the main window's trial options in step with the license. A 15-second timer and every
 * window activation run Tick. Tick checks the license when a receipt exists and nextCheck has
 * passed, and otherwise only calls ObserveClock. The checking and showing flags stop a check and
 * the license dialog from overlapping. Closing the window stops the timer, cancels pending work
 * and disposes the license.
 */
using Avalonia.Threading;

namespace BankStatementsExtractor;

internal sealed class LicenseMonitor
{
    private readonly MainWindow main;
    private readonly CancellationTokenSource lifetime = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(15) };
    private IAppLicense? license;
    private DateTimeOffset nextCheck;
    private bool checking;
    private bool showing;

    internal bool CanExport => license?.Snapshot().Allowed == true;

    internal LicenseMonitor(MainWindow main, IAppLicense license)
    {
        this.main = main;
        this.license = license;
        main.ShowTrialOptions(!CanExport);
        ScheduleNext();
        timer.Tick += (_, _) => Tick();
        main.Activated += (_, _) => Tick();
        main.Closed += (_, _) =>
        {
            timer.Stop();
            lifetime.Cancel();
            license?.Dispose();
        };
        timer.Start();
    }

    private async void Tick()
    {
        // Ticks are also skipped while the window is hidden. The timer keeps running, so a due
        // check happens once the window is visible again.
        if (checking || showing || lifetime.IsCancellationRequested || !main.IsVisible) return;
        checking = true;
        try
        {
            if (license?.HasReceipt == true && DateTimeOffset.UtcNow >= nextCheck)
            {
                await license.CheckAsync(lifetime.Token);
                ScheduleNext();
            }
            else license?.ObserveClock();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                   System.Security.Cryptography.CryptographicException)
        {
            // A storage or crypto failure retries in five minutes instead of taking the
            // ScheduleNext interval.
            nextCheck = DateTimeOffset.UtcNow.AddMinutes(5);
        }
        finally { checking = false; }
        if (!lifetime.IsCancellationRequested) main.ShowTrialOptions(!CanExport);
    }

    internal async Task ShowAsync()
    {
        if (showing || checking || lifetime.IsCancellationRequested) return;
        showing = true;
        var dialog = new LicenseWindow(false, license);
        var owner = (Avalonia.Controls.Window)main;
        // Walks down to the most recently owned visible window, so the dialog opens above any
        // child dialog that is already showing.
        while (owner.OwnedWindows.LastOrDefault(child => child.IsVisible) is { } child)
            owner = child;
        try { await dialog.ShowDialog(owner); }
        finally
        {
            // The license is taken from the dialog even when ShowDialog throws.
            license = dialog.License;
            showing = false;
        }
        if (!lifetime.IsCancellationRequested)
        {
            ScheduleNext();
            main.ShowTrialOptions(!CanExport);
        }
    }

    private void ScheduleNext()
    {
        var now = DateTimeOffset.UtcNow;
        var refresh = license?.Snapshot();
        // Example: at 10:00 an Active license falls back to 14:00, and any other standing, or no
        // license, falls back to 10:05. An expiry of 11:30 would move the check to 11:30, while
        // expiries already past or after the fallback are ignored.
        var fallback = now + (refresh?.Standing == LicenseStanding.Active
            ? TimeSpan.FromHours(4) : TimeSpan.FromMinutes(5));
        nextCheck = refresh?.Expires is { } expires && expires > now && expires < fallback
            ? expires : fallback;
    }
}
