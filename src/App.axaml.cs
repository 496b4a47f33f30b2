/*
 * Starts the desktop app behind a license gate: a license window is shown first, and only when it
 * raises EnterWorkspace with a license is the main window created, made the lifetime's main
 * window, handed that license and shown.
 */
namespace BankStatementsExtractor
{
    public sealed partial class App : global::Avalonia.Application 
    {
        
        public override void Initialize()
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        
        public override void OnFrameworkInitializationCompleted()
        {
            var lifetime = ApplicationLifetime;
            // Lifetimes other than the classic desktop one get no window from here.
            if (lifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                // This window shows the license before launching main UI
                var licenseWindow = new LicenseWindow(gate: true);
                licenseWindow.EnterWorkspace += license =>
                {
                    var mainWindow = new MainWindow();
                    desktop.MainWindow = mainWindow;
                    mainWindow.AttachLicense(license);
                    mainWindow.Show();
                };
                desktop.MainWindow = licenseWindow;
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
    
}
