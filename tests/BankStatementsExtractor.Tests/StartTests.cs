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
        gate.EnterWorkspace += license => { main = new MainWindow(); main.AttachLicense(license); main.Show(); };
        gate.Show();
        var texts = gate.GetVisualDescendants().OfType<TextBlock>();
        for (var wait = 0; wait < 100 && !texts.Any(text => text.Text?.Contains("local license store") == true); wait++) await Task.Delay(50);
        Assert.Contains(texts, text => text.Text?.Contains("Could not access the local license store") == true);
        var tryFree = gate.GetVisualDescendants().OfType<Button>().Single(button => (string?)button.Content == "Try free");
        tryFree.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.NotNull(main);
        Assert.True(main!.FindControl<Control>("TrialBar")!.IsVisible);
        Assert.True(main.FindControl<Control>("EmptyWorkspace")!.IsVisible);
        main.Close();
    });
}
