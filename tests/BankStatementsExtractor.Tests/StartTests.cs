/*
 * Drives start-up in a headless UI. The licence gate is expected to report that its local store is
 * unreachable, and "Try free" hands the result to a new MainWindow through EnterWorkspace. The
 * main window's empty state is then checked on its own. Private members are reached by reflection,
 * so renaming RequireExportAccessAsync or the documents field breaks these tests.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace BankStatementsExtractor.Tests;

public class StartTests
{
    [Fact]
    public Task LicenseGateReportsTheUnavailableStoreAndTryFreeOpensTheTrialWorkspace() => Headless.Run(async () =>
    {
        var gate = new LicenseWindow(gate: true);
        MainWindow? main = null;
        // main stays null until a choice is made, so the NotNull assertion after the click needs
        // this handler to have run by the time RaiseEvent returns.
        gate.EnterWorkspace += license => { main = new MainWindow(); main.AttachLicense(license); main.Show(); };
        gate.Show();
        var texts = gate.GetVisualDescendants().OfType<TextBlock>();
        // The query is lazy, so each poll walks the visual tree again and sees text added after
        // the store check.
        await Headless.Until(() => texts.Any(text => text.Text?.Contains("Could not access the local license store") == true));
        var tryFree = gate.GetVisualDescendants().OfType<Button>().Single(button => (string?)button.Content == "Try free");
        tryFree.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.NotNull(main);
        Assert.True(main!.FindControl<Control>("TrialBar")!.IsVisible);

        // A save in trial opens the licence dialog over the workspace and, once it closes, refuses.
        var access = (Task<bool>)typeof(MainWindow).GetMethod("RequireExportAccessAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(main, null)!;
        // The gated call is started but not awaited. It must first open a LicenseWindow owned by
        // main.
        await Headless.Until(() => main.OwnedWindows.OfType<LicenseWindow>().Any());
        var dialog = main.OwnedWindows.OfType<LicenseWindow>().Single();
        // The dialog is closed only once its Done button is enabled.
        await Headless.Until(() => dialog.GetVisualDescendants().OfType<Button>().Single(button => (string?)button.Content == "Done").IsEnabled);
        dialog.Close();
        // Closing without activating lets the pending call finish with false and write the refusal
        // to the activity line.
        Assert.False(await access);
        Assert.Equal("Review is free. Activate Syvalix to save or export your work.", main.FindControl<TextBlock>("Activity")!.Text);
        main.Close();
    });

    [Fact]
    public Task MainWindowOpensOnItsEmptyState() => Headless.Run(async () =>
    {
        var main = new MainWindow();
        main.Show();
        // Reference equality: the list box must be bound to the window's own collection, so
        // additions to that field appear without rebinding.
        Assert.Same(typeof(MainWindow).GetField("documents", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(main),
            main.FindControl<ListBox>("Documents")!.ItemsSource);
        Assert.True(main.FindControl<Control>("EmptyWorkspace")!.IsVisible);
        Assert.False(main.FindControl<Control>("ReviewWorkspace")!.IsVisible);
        Assert.False(main.FindControl<Control>("PacketWorkspace")!.IsVisible);
        Assert.False(main.FindControl<Control>("PageTools")!.IsEnabled);
        Assert.False(main.FindControl<Control>("ExportButton")!.IsEnabled);
        Assert.Equal("Import a statement to see its source pages.", main.FindControl<TextBlock>("PreviewMessage")!.Text);
        main.Close();
        // Gives the async lambda an await, so it fits the same Headless.Run shape as the first
        // test.
        await Task.CompletedTask;
    });
}
