/*
 * Manages a per-computer license on Windows. It derives a machine identifier from the registry's
 * MachineGuid and calls a remote licensing endpoint to activate, refresh or release a seat. It
 * keeps the server's signed token in a file under local application data. Every token, whether
 * read from disk in the constructor or returned by the server, must pass Verify before it becomes
 * Current. Snapshot turns Current and the online flag into a standing, and CheckAsync sets online
 * again only after a successful refresh.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace BankStatementsExtractor;

[SupportedOSPlatform("windows")]
sealed class WindowsPurchaseLicense : IAppLicense
{
    const string Product = "bank-statements-extractor";
    static readonly string Version = typeof(WindowsPurchaseLicense).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// For the "buy" edition, IsUsable requires UpdatesThrough to reach this value, so a perpetual
    /// receipt covers this release only if its update period extends to it.
    /// </summary>
    static readonly long ReleaseDate = new DateTimeOffset(2026, 12, 10, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(5) };
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly string machine;
    readonly string path;
    public const string StoreUrl = "https://vendor.example/bank-statements-extractor/#pricing";

    /// <summary>
    /// Starts false, so a receipt loaded from disk reports Offline until CheckAsync or
    /// ActivateAsync succeeds in this process.
    /// </summary>
    bool online;

    public WindowsPurchaseLicense()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("This release supports Windows.");
        if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                              "MachineGuid", null) is not string id || string.IsNullOrWhiteSpace(id))
            throw new InvalidDataException("Windows could not identify this computer.");
        // The product prefix makes the hash specific to this product. The 64-character hex digest
        // is cut to its first 32 characters, and Verify compares that value with the receipt's
        // Machine.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("bank-statements-extractor:" + id));
        machine = Convert.ToHexStringLower(bytes)[..32];
        path = ReceiptFile;
        // This size cap matches Verify's 8192 limit. A larger or invalid file leaves Current null,
        // so Snapshot reports ActivationRequired.
        if (File.Exists(path) && new FileInfo(path).Length <= 8192) Current = Verify(File.ReadAllText(path));
    }

    static string ReceiptFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Harbor Labs", "Bank Statements Extractor", "live", "license.txt");
    public static bool HasStoredReceipt => File.Exists(ReceiptFile);
    public bool HasReceipt => Current is not null;
    public void ObserveClock() { }
    public void Dispose() { }

    public LicenseSnapshot Snapshot()
    {
        var receipt = Current;
        if (receipt is null) return new(LicenseStanding.ActivationRequired, null);
        if (receipt.Status != "active") return new(LicenseStanding.Inactive, null);
        // Failing the edition rules, for example an annual receipt whose Expires has passed, gives
        // CheckRequired rather than Inactive.
        if (!receipt.IsUsable(DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
            return new(LicenseStanding.CheckRequired, null);
        // Buy receipts carry Expires == 0, so their snapshot has no expiry date.
        return new(online ? LicenseStanding.Active : LicenseStanding.Offline,
                   receipt.Expires > 0 ? DateTimeOffset.FromUnixTimeSeconds(receipt.Expires) : null);
    }

    public Receipt? Current { get; private set; }

    public async Task<LicenseSnapshot> CheckAsync(CancellationToken cancellation)
    {
        var receipt = Current;
        if (receipt is null) return Snapshot();
        // Cleared before the request, so every failure caught below ends with an Offline standing
        // while the stored receipt is kept.
        online = false;
        try
        {
            var reply = await SendAsync("refresh", new { product = Product, machine, license = receipt.Lic,
                                                         appVersion = Version }, cancellation);
            // Only these two error codes delete the receipt. Any other server error leaves it in
            // place.
            if (reply.Ok) { Store(reply.Token!); online = true; }
            else if (reply.Error is "machine_removed" or "unknown_license") Clear();
        }
        catch (HttpRequestException) { /* unreachable: offline grace */ }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { /* network timed out */ }
        catch (JsonException) { /* malformed reply */ }
        catch (InvalidDataException) { /* rejected reply */ }
        return Snapshot();
    }

    public async Task ActivateAsync(string key, CancellationToken cancellation)
    {
        var reply = await SendAsync("activate", new
        {
            product = Product,
            machine,
            key = key.Trim(),
            machineName = "Windows PC",
            appVersion = Version
        }, cancellation);
        if (!reply.Ok) throw new InvalidDataException(reply.Message ?? "Activation is temporarily unavailable.");
        // Checked here to give a specific message about coverage. Store verifies the token again
        // before saving it.
        var receipt = Verify(reply.Token!);
        if (receipt is null || !receipt.IsUsable(DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
            throw new InvalidDataException("This key does not cover the current version or its paid term has ended.");
        Store(reply.Token!);
        online = true;
    }

    public async Task DeactivateAsync()
    {
        var receipt = Current ?? throw new InvalidDataException("This computer is not activated.");
        var reply = await SendAsync("deactivate", new { product = Product, machine, license = receipt.Lic });
        if (!reply.Ok) throw new InvalidDataException(reply.Message ?? "The seat could not be released.");
        Clear();
    }

    static async Task<Reply> SendAsync(string action, object body, CancellationToken cancellation = default)
    {
        // The HTTP status is not checked: the body is parsed as a Reply regardless, and a JSON
        // null body raises InvalidDataException.
        using var response = await Client.PostAsJsonAsync(
            "https://vendor.example/licensing/api.php?action=" + action, body, cancellation);
        return await response.Content.ReadFromJsonAsync<Reply>(Json)
            ?? throw new InvalidDataException("No response from the license server.");
    }

    void Store(string token)
    {
        var receipt = Verify(token) ?? throw new InvalidDataException("The license server returned an invalid signature.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a unique temporary file and then moving it over the target means the receipt
        // path never holds a partly written token. After a successful move the finally step finds
        // no temporary file, because File.Delete ignores missing files.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, token); File.Move(temporary, path, true); }
        finally { File.Delete(temporary); }
        // Current changes only after the file write succeeds.
        Current = receipt;
    }

    void Clear()
    {
        File.Delete(path);
        Current = null;
    }

    Receipt? Verify(string? token)
    {
        // A token is two base64url segments, the JSON body and a signature, joined by a single
        // dot.
        if (token is null || token.Length > 8192) return null;
        var parts = token.Split('.');
        if (parts.Length != 2) return null;
        try
        {
            var body = Decode(parts[0]);
            using var key = ECDsa.Create();
            key.ImportFromPem("""
                -----BEGIN PUBLIC KEY-----
                MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMLpJF8gy8oy9z0mJ3F+h9AoeisxT
                B9QjpgEkn6g0/cZUCLX2ktU7WhTdaAxhNUWodbJoJwk7xkbxIj/YUufpwA==
                -----END PUBLIC KEY-----
                """);
            // The signature is DER-encoded ECDSA over SHA-256 of the decoded body bytes.
            if (!key.VerifyData(body, Decode(parts[1]), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return null;
            var receipt = JsonSerializer.Deserialize<Receipt>(body, Json);
            // The environment must be "live", which matches the folder the receipt is stored in.
            return receipt is not null && receipt.Product == Product && receipt.Machine == machine &&
                   receipt.Environment == "live" ? receipt : null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }

    static byte[] Decode(string encoded)
        => Convert.FromBase64String(encoded.Replace('-', '+').Replace('_', '/').PadRight((encoded.Length + 3) / 4 * 4, '='));

    public sealed record Receipt(string Lic, string Product, string Machine, string Environment,
        string Status, string Edition, int MaxMachines, long RefreshAfter, long Expires, long UpdatesThrough)
    {
        /// <summary>
        /// A buy receipt needs one machine, update coverage reaching ReleaseDate and no expiry.
        /// Annual and firm receipts need one and five machines respectively and an Expires later
        /// than now. Any other edition is never usable.
        /// </summary>
        public bool IsUsable(long now) => Status == "active" && Edition switch
        {
            "buy"      => MaxMachines == 1 && UpdatesThrough >= ReleaseDate && Expires == 0,
            "annual"   => MaxMachines == 1 && Expires > now,
            "firm"     => MaxMachines == 5 && Expires > now,
            _          => false,
        };
    }

    /// <summary>
    /// When Ok is true, callers read Token with the null-forgiving operator and pass it to Verify
    /// or Store.
    /// </summary>
    sealed record Reply(bool Ok, string? Token, string? Error, string? Message);
}
