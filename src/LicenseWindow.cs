/*
 * A license dialog that either gates entry to the workspace (gate true, with Exit and Try free) or
 * shows and manages the license from inside the app. The constructor builds all controls in code
 * and wires their events. Every network or store action goes through RunAsync, which runs one
 * action at a time using the busy flag, opens a license on first use when none was passed in,
 * refreshes the status text and may close the window. Closing the window cancels the lifetime
 * token, which aborts pending calls, and SetButtons keeps control enablement in step with busy,
 * the key text and the receipt.
 */
using System.ComponentModel;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace BankStatementsExtractor;

internal sealed class LicenseWindow : Window
{
    private readonly bool gate, closeOnActivation;
    private readonly Button trial = new() { Content = "Try free" };
    private readonly CancellationTokenSource lifetime = new();
    private readonly TextBlock state = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBox key = new() { PlaceholderText = "Syvalix purchase key", PasswordChar = '•', MaxLength = 64 };
    private readonly Button activate = new() { Content = "Activate online", IsDefault = true };
    private readonly Button check = new() { Content = "Check license" };
    private readonly Button close = new();
    private IAppLicense? license;
    private bool busy;
    internal IAppLicense License => license!;
    internal event Action<IAppLicense>? EnterWorkspace;

    internal LicenseWindow(bool gate, IAppLicense? license = null)
    {
        this.gate = gate;
        this.license = license;
        // Decides whether reaching an allowed standing closes the window. It is false only for a
        // non-gate window opened with an already allowed license, so a Check there just refreshes
        // the text and the window stays open.
        closeOnActivation = gate || license?.Snapshot().Allowed != true;
        Title = "Bank Statements Extractor · Syvalix license";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Background = Brush.Parse("#F8F5FC");
        WindowStartupLocation = gate ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        activate.Background = Brush.Parse("#593FA8");
        activate.Foreground = Brushes.White;
        close.Content = gate ? "Exit" : "Done";
        close.IsCancel = true;
        trial.IsVisible = gate;
        StackPanel root = new() { Margin = new Avalonia.Thickness(28), Spacing = 12 };
        root.Children.Add(new TextBlock { Text = "Bank Statements Extractor", FontSize = 24, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new TextBlock { Text = "Syvalix license", FontSize = 15, Foreground = Brush.Parse("#5C4A75") });
        root.Children.Add(state);
        root.Children.Add(key);
        var buttonRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        buttonRow.Children.Add(activate);
        buttonRow.Children.Add(trial);
        buttonRow.Children.Add(check);
        buttonRow.Children.Add(close);
        root.Children.Add(buttonRow);
        root.Children.Add(message);
        root.Children.Add(new TextBlock { Text = "Review your own statements for free on this computer. Activate Syvalix to save or export your work.", TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#625B70"), FontSize = 12 });
        Content = root;
        // The release button exists only outside gate mode for a purchase license with a receipt.
        // Re-testing HasReceipt inside the handler ignores later clicks, and the window closes
        // only once deactivation has actually removed the receipt.
        if (!gate && license is WindowsPurchaseLicense purchase && purchase.HasReceipt) { var release = new Button { Content = "Release this PC" }; release.Click += async (_, _) => { if (!busy && purchase.HasReceipt) { await RunAsync(async _ => await purchase.DeactivateAsync()); if (!purchase.HasReceipt) Close(); } }; ((StackPanel)Content!).Children.Add(release); }
        key.TextChanged += (_, _) => SetButtons();
        // The key is cleared only when ActivateAsync returns without throwing, so a failed attempt
        // keeps the typed key for another try.
        activate.Click += async (_, _) => await RunAsync(async current => { await current.ActivateAsync(key.Text ?? "", lifetime.Token); key.Text = ""; });
        check.Click += async (_, _) => await RunAsync(current => current.CheckAsync(lifetime.Token));
        close.Click += (_, _) => Close();
        trial.Click += (_, _) => { EnterWorkspace?.Invoke(license!); Close(); };
        // Refusing to close while busy is why RunAsync clears busy before its own Close call.
        // Without that, its Close would be cancelled here.
        Closing += (_, args) => { if (busy) args.Cancel = true; };
        // Cancelling here ends in-flight calls. RunAsync's first catch then drops the resulting
        // cancellation without a message.
        Closed += (_, _) => lifetime.Cancel();
        // A supplied license is only displayed. Without one, the window opens the license store
        // and checks it as soon as it appears.
        Opened += async (_, _) => { if (license != null) UpdateStanding(); else await RunAsync(current => current.CheckAsync(lifetime.Token)); };
        SetButtons();
    }
    /// <summary>
    /// Only one operation runs at a time. A cancellation caused by the window closing is swallowed
    /// silently. Any other cancellation, such as a timeout, is reported as Syvalix being
    /// unreachable, so the filtered catch has to come first.
    /// </summary>
    private async Task RunAsync(Func<IAppLicense, Task> action)
    {
        if (busy) return;
        busy = true;
        message.Text = "";
        state.Text = "Checking with Syvalix…";
        SetButtons();
        try
        {
            // The license is opened on the thread pool so the UI stays responsive. It is opened at
            // most once, because later runs reuse the field.
            license ??= await Task.Run(SyvalixLicense.Open, lifetime.Token);
            await action(license);
            UpdateStanding();
            // In a gated window, only this path (or Try free) raises EnterWorkspace.
            if (closeOnActivation && license.Snapshot().Allowed)
            {
                busy = false;
                if (gate) EnterWorkspace?.Invoke(license);
                Close();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException) { UpdateStanding(); message.Text = "Syvalix could not be reached. Check your connection and try again."; }
        catch (InvalidDataException exception) { UpdateStanding(); message.Text = exception.Message; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or System.Security.SecurityException or PlatformNotSupportedException or Win32Exception) { UpdateStanding(); message.Text = "Could not access the local license store. Check that your OS account or login Keychain is available."; }
        finally { busy = false; SetButtons(); }
    }
    private void UpdateStanding()
    {
        var snapshot = license?.Snapshot();
        state.Text = snapshot?.Standing switch
        {
            LicenseStanding.Active => "License active",
            LicenseStanding.Offline => "License valid offline",
            LicenseStanding.Inactive => "Syvalix reports that this license is inactive",
            LicenseStanding.CheckRequired => "An online license check is required",
            _ => "Activate this computer with your purchase key"
        };
        // An expiry date takes precedence over the standing-specific hints. For Active or unknown
        // standings without expiry, message keeps whatever it held, which is empty after
        // RunAsync's reset.
        if (snapshot?.Expires is { } expires) message.Text = $"Offline use is available until {expires.ToLocalTime():g} local time.";
        else if (snapshot?.Standing == LicenseStanding.CheckRequired) message.Text = "Connect to the internet and check again. If the system clock changed, correct it first.";
        else if (snapshot?.Standing == LicenseStanding.Inactive) message.Text = "Check your Syvalix account, enter a new purchase key, or contact support@vendor.example.";
    }
    private void SetButtons()
    {
        activate.IsEnabled = !busy && !string.IsNullOrWhiteSpace(key.Text);
        // Before any license is loaded, Check stays available so the user can trigger the first
        // open. Afterwards it needs a stored receipt.
        check.IsEnabled = !busy && (license == null || license.HasReceipt);
        close.IsEnabled = trial.IsEnabled = !busy;
        key.IsEnabled = !busy;
    }
}
internal sealed record LicenseSnapshot(LicenseStanding Standing, DateTimeOffset? Expires = null) {
    /// <summary>
    /// Only Active and Offline standings permit use. Inactive, CheckRequired and any other value
    /// are not allowed.
    /// </summary>
    public bool Allowed => Standing is LicenseStanding.Active or LicenseStanding.Offline; }
/// <summary>
/// The defaults describe a state with no receipt, no lease, a LastSeen of zero and no denial.
/// </summary>
internal sealed record LicenseState(string Receipt = "", string Lease = "", long LastSeen = 0, bool Denied = false);
