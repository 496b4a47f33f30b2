using Avalonia;
using Avalonia.Headless;

namespace BankStatementsExtractor.Tests;

/// <summary>One headless Avalonia session, with the program's own App, shared by the window tests.</summary>
public static class Headless
{
    static readonly Lazy<HeadlessUnitTestSession> session = new(() => HeadlessUnitTestSession.StartNew(typeof(Headless)));

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static Task<T> Run<T>(Func<Task<T>> action) => session.Value.Dispatch(action, CancellationToken.None);

    /// <summary>Waits on the UI thread until the condition holds, then asserts it.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 240)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition() && DateTime.UtcNow < end;) await Task.Delay(25);
        Assert.True(condition());
    }

    public static Task Run(Func<Task> action) => session.Value.Dispatch(async () => { await action(); return true; }, CancellationToken.None);
}
