/*
 * Configures Avalonia with App and runs it under the classic desktop lifetime, passing in the
 * command-line arguments.
 */
using System;
using Avalonia;

namespace BankStatementsExtractor;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Detects the platform backend, adds the Inter font and sends logs to trace output.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
