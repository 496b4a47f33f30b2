/*
 * Drives the licence gate and the main window's licence handling headlessly, using a scripted HTTP
 * handler and an in-memory store so that each test can count network requests and store writes.
 * The helpers build a license from those two parts and from the program's own public key, which is
 * read by reflection. They also flatten a window's text so tests can wait on it and assert against
 * it. Activation refusals, stored receipts that do not verify, the owner of the licence dialog
 * while another dialog is open, and the monitor's recheck schedule are all checked through the
 * visible text and those two counters.
 */
using System.Net;
using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BankStatementsExtractor.Tests;

public class LicenseTests
{
    /// <summary>The licence server's stand-in: every request is refused, or never answered.</summary>
    sealed class RefusingServer(string? code) : HttpMessageHandler
    {
        /// <summary>
        /// Counts every call, including calls that then throw, so a test can tell whether a refusal
        /// happened before any network traffic or after one request.
        /// </summary>
        internal int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            Requests++;
            // With no code, every request fails as if the host could not be reached. Otherwise the
            // reply is a 200 whose JSON body denies activation with that code, so the refusal
            // comes from the content and not from the HTTP status.
            if (code is null) throw new HttpRequestException("No route to the licence server.");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            { Content = new StringContent($$"""{"kind":"Denied","code":"{{code}}"}""", Encoding.UTF8, "application/json") });
        }
    }

    sealed class MemoryStore(LicenseState state) : ILicenseStore
    {
        /// <summary>
        /// Counts writes so a test can assert that a refused or unverified licence stores nothing.
        /// Write replaces the state that the next Read returns.
        /// </summary>
        internal int Writes;
        public LicenseState Read() => state;
        public void Write(LicenseState next) { Writes++; state = next; }
    }

    /// <summary>
    /// Read from the license type's private static PublicKey field, so stored receipts are checked
    /// against the exact key the program carries. If that field is renamed, the lookup fails with a
    /// null dereference.
    /// </summary>
    static readonly byte[] ProgramKey = (byte[])typeof(SyvalixLicense).GetField("PublicKey", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    /// <summary>
    /// Each call builds a fresh license over the given handler and store, with the system clock.
    /// </summary>
    static SyvalixLicense License(RefusingServer server, MemoryStore store) =>
        new(store, "device-code", "Linux test", server, TimeProvider.System, ProgramKey);

    /// <summary>
    /// Joins the text of every text block with newlines, so a message can be found anywhere in the
    /// window.
    /// </summary>
    static string Text(Window window) => string.Join("\n", Workspace.Find<TextBlock>(window).Select(text => text.Text));

    [Fact]
    public Task L1ExitLeavesTheGateWithoutAWorkspace() => Headless.Run(async () =>
    {
        // The static opener is expected to throw in this environment. The gate, built without a
        // license, must then report the unreadable store and close through Exit without ever
        // raising EnterWorkspace.
        Assert.Throws<PlatformNotSupportedException>(SyvalixLicense.Open);
        var gate = new LicenseWindow(gate: true);
        var entered = false;
        gate.EnterWorkspace += _ => entered = true;
        gate.Show();
        await Workspace.WaitAsync(() => Text(gate).Contains("Could not access the local license store"));
        Workspace.Click(gate, "Exit");
        Assert.False(gate.IsVisible);
        Assert.False(entered);
    });

    /// <summary>Activation against the refusing stand-in shows the code's message, stores nothing, and keeps the workspace closed.</summary>
    [Theory]
    [InlineData("ABCD-1234-EFGH", "invalid", "Corvane did not recognize this purchase key or activation for Bank Statements Extractor.", 1)]
    [InlineData("ABCD-1234-EFGH", "limit", "All seats for this purchase are assigned. Contact Corvane support to move a seat.", 1)]
    [InlineData("ABCD-1234-EFGH", "revoked", "This Corvane license is inactive. Check your account or enter another purchase key.", 1)]
    [InlineData("ABCD-1234-EFGH", null, "Syvalix could not be reached. Check your connection and try again.", 1)]
    [InlineData("ключ-1234", "invalid", "Enter the purchase key from your Corvane email.", 0)]
    public Task L2ActivationIsRefusedWithTheCodesMessage(string key, string? code, string message, int requests) => Headless.Run(async () =>
    {
        var server = new RefusingServer(code);
        var store = new MemoryStore(new LicenseState());
        var gate = new LicenseWindow(gate: true, License(server, store));
        var entered = false;
        gate.EnterWorkspace += _ => entered = true;
        gate.Show();
        // The key is typed into the gate's only text box before Activate is pressed.
        Workspace.Find<TextBox>(gate).Single().Text = key;
        Workspace.Click(gate, "Activate online");
        await Workspace.WaitAsync(() => Text(gate).Contains(message));
        // For the row with non-Latin letters the expected request count is 0, because the key is
        // refused before any HTTP call. Well-formed keys make exactly one request, even when the
        // handler throws. In every case nothing is written, the workspace is not entered and the
        // gate stays open.
        Assert.Equal((requests, 0, false, true), (server.Requests, store.Writes, entered, gate.IsVisible));
        // The typed key must still be in the box after the refusal, so the user can correct it.
        Assert.Equal(key, Workspace.Find<TextBox>(gate).Single().Text);
        gate.Close();
    });

    /// <summary>A stored receipt or lease that does not verify against the program's key asks for activation, and no check is sent.</summary>
    [Theory]
    [InlineData("BSE1.eyJ2IjoxLCJwdXJwb3NlIjoicGVycGV0dWFsLXNlYXQiLCJwcm9kdWN0IjoiYmFuay1zdGF0ZW1lbnRzLWV4dHJhY3RvciIsImRldmljZSI6ImRldmljZS1jb2RlIiwibGljZW5zZSI6IkwxIn0.MEUCIQ", "BSEL1.e30.AAAA")]
    [InlineData("not a receipt", "BSEL1.e30.AAAA")]
    public Task L3UnverifiedReceiptAsksForActivation(string receipt, string lease) => Headless.Run(async () =>
    {
        var server = new RefusingServer("invalid");
        // The stored state holds the given receipt and lease, the current Unix time in seconds,
        // and false. Neither data row carries a receipt that verifies against ProgramKey.
        var store = new MemoryStore(new LicenseState(receipt, lease, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), false));
        var license = License(server, store);
        Assert.Equal(LicenseStanding.ActivationRequired, (await license.CheckAsync(CancellationToken.None)).Standing);
        var gate = new LicenseWindow(gate: true, license);
        gate.Show();
        await Workspace.WaitAsync(() => Text(gate).Contains("Activate this computer with your purchase key"));
        // Check license stays disabled because no verified receipt exists to check.
        Assert.False(Workspace.Find<Button>(gate).Single(button => (string?)button.Content == "Check license").IsEnabled);
        Assert.Equal((0, 0), (server.Requests, store.Writes));
        gate.Close();
    });

    [Fact]
    public Task L6LicenseDialogOpensOverTheTopmostWindowAndTheMonitorTakesItsLicenseBack() => Headless.Run(async () =>
    {
        var main = await Workspace.OpenAsync(withStatement: false);
        var license = License(new RefusingServer("invalid"), new MemoryStore(new LicenseState()));
        main.AttachLicense(license);
        // The notice task is discarded so the test can continue while that dialog stays open.
        // DialogAsync then returns the notice window.
        _ = Workspace.Call(main, "ShowNoticeAsync", "Notice", "An open dialog");
        var notice = await Workspace.DialogAsync(main);
        Workspace.Call(main, "LicenseClick", main, new RoutedEventArgs());
        // The licence dialog must be owned by the notice, which is the topmost window, and not by
        // main.
        var dialog = await Workspace.DialogAsync(notice, window => window is LicenseWindow);
        Assert.Contains("Activate this computer with your purchase key", Text(dialog));
        Workspace.Click(dialog, "Done");
        var monitor = Workspace.Get<LicenseMonitor>(main, "licenseMonitor");
        // After Done the monitor must still hold the very instance that was attached, not a
        // replacement.
        Assert.Same(license, Workspace.Get<IAppLicense>(monitor, "license"));
        Assert.True(main.FindControl<Control>("TrialBar")!.IsVisible);
        notice.Close();
        main.Close();
    });

    [Fact]
    public Task L7WithoutAnActiveLicenseTheMonitorRechecksInFiveMinutesAndKeepsTheTrialBar() => Headless.Run(async () =>
    {
        var main = await Workspace.OpenAsync(withStatement: false);
        var server = new RefusingServer("invalid");
        main.AttachLicense(License(server, new MemoryStore(new LicenseState())));
        var monitor = Workspace.Get<LicenseMonitor>(main, "licenseMonitor");
        var due = Workspace.Get<DateTimeOffset>(monitor, "nextCheck") - DateTimeOffset.UtcNow;
        // The 4.9 to 5 minute window allows for the time that passes between AttachLicense and
        // reading nextCheck.
        Assert.InRange(due, TimeSpan.FromMinutes(4.9), TimeSpan.FromMinutes(5));
        // Tick is invoked long before nextCheck. No request is expected, export stays off and the
        // trial bar stays visible.
        Workspace.Call(monitor, "Tick");
        Assert.Equal((false, 0), (monitor.CanExport, server.Requests));
        Assert.True(main.FindControl<Control>("TrialBar")!.IsVisible);
        main.Close();
    });
}
