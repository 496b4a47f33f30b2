/*
 * Derives a per-machine license code from the OS machine identifier: MachineGuid from the registry
 * on Windows, or IOPlatformUUID parsed from ioreg output on macOS. The identifier must parse as a
 * GUID. It is then hashed together with the app name and OS into a 32-character lowercase hex
 * string.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BankStatementsExtractor;

internal static partial class LicenseDevice
{
    internal static string Code()
    {
        var raw = OperatingSystem.IsWindows() ? WindowsId() :
            OperatingSystem.IsMacOS() ? MacId() :
            throw new PlatformNotSupportedException("Syvalix activation supports Windows and macOS.");
        // A missing registry value, an empty regex match and a malformed identifier all fail here
        // with the same message.
        if (!Guid.TryParse(raw, out var id))
            throw new IOException("This computer did not provide its device identity.");
        // Formatting with D normalizes case and layout, so differently cased raw ids produce the
        // same code.
        var material = $"{"bank-statements-extractor"}/{(OperatingSystem.IsWindows() ? "windows" : "macos")}/{id:D}";
        // Only the first 16 of the 32 SHA-256 bytes are kept, which gives 32 hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(material)).AsSpan(..16));
    }

    [SupportedOSPlatform("windows")]
    private static string? WindowsId()
    {
        // The 64-bit view is opened explicitly so a 32-bit process still reads the native key.
        using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = local.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }

    [GeneratedRegex(@"""IOPlatformUUID""\s*=\s*""([A-Fa-f0-9-]{36})""", RegexOptions.CultureInvariant)]
    private static partial Regex PlatformUuid();

    private static string MacId()
    {
        var s = new ProcessStartInfo("/usr/sbin/ioreg") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var a in new[] { "-rd1", "-c", "IOPlatformExpertDevice" })
            s.ArgumentList.Add(a);
        using var process = Process.Start(s) ?? throw new IOException("macOS device identity was unavailable.");
        // One five-second budget covers both reading the output and waiting for exit. On timeout
        // the process is killed and an IOException follows.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token).GetAwaiter().GetResult();
            process.WaitForExitAsync(timeout.Token).GetAwaiter().GetResult();
            // If the output lacks a UUID, Groups[1].Value is empty and Code then fails at
            // TryParse. A nonzero exit code falls through to the throw below.
            if (process.ExitCode == 0) return PlatformUuid().Match(output).Groups[1].Value;
        }
        catch (OperationCanceledException)
        {
            if (!process.HasExited) process.Kill();
        }
        throw new IOException("macOS device identity was unavailable.");
    }
}
