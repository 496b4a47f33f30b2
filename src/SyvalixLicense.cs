/*
 * Tracks whether this app may run by checking signed receipt and lease tokens against an embedded
 * public key and keeping them in a device store. ActivateAsync trades a purchase key for a
 * receipt, then immediately obtains a lease, and saves both only when both verify. CheckAsync
 * renews the lease for the stored receipt. Snapshot works out the standing offline from the stored
 * receipt, the lease, the last observed time and the denial flag. ObserveClock keeps that last
 * observed time moving forward. The requests semaphore serializes the two network operations.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BankStatementsExtractor;

internal sealed class SyvalixLicense : IAppLicense, IDisposable
{
    internal const string Product = "bank-statements-extractor";
    internal const string ReceiptPrefix = "BSE1";
    internal const string LeasePrefix = "BSEL1";
    /// <summary>
    /// 3 days, or 259200 seconds; ReadLease rejects any lease whose issued-to-expires span is
    /// longer.
    /// </summary>
    internal const long GraceSeconds = 3 * 24 * 60 * 60;
    /// <summary>
    /// 300 seconds of allowed skew, both against server issue times and against the stored
    /// LastSeen.
    /// </summary>
    private const long ClockTolerance = 5 * 60;
    /// <summary>
    /// Largest token ReadSigned accepts and largest string ReadText returns.
    /// </summary>
    private const int TokenLimit = 4096;
    /// <summary>
    /// 16384-byte cap on a server reply body; larger replies count as Unavailable.
    /// </summary>
    private const int ReplyLimit = 16 * 1024;
    private static readonly byte[] PublicKey = Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMLpJF8gy8oy9z0mJ3F+h9AoeisxTB9QjpgEkn6g0/cZUCLX2ktU7WhTdaAxhNUWodbJoJwk7xkbxIj/YUufpwA==");
    private static readonly Uri BaseAddress = new("https://licensing.example/bank-statements-extractor/");
    private readonly ILicenseStore store;
    private readonly HttpClient client;
    private readonly TimeProvider clock;
    private readonly byte[] publicKey;
    private readonly string device;
    private readonly string version;
    /// <summary>
    /// Only ActivateAsync and CheckAsync take this; Snapshot and ObserveClock read and write state
    /// without it.
    /// </summary>
    private readonly SemaphoreSlim requests = new(1);
    /// <summary>
    /// Stored receipt, lease, LastSeen and Denied; Persist writes a new value to the store before
    /// replacing this field.
    /// </summary>
    private LicenseState state;
    /// <summary>
    /// This is not persisted, so after a restart a valid lease reports Offline until a
    /// check succeeds.
    /// </summary>
    private bool verifiedOnline;

    internal static IAppLicense Open()
    {
        // On Windows, the purchase-based license wins whenever it has a stored receipt or the
        // device store has none.
        if (OperatingSystem.IsWindows() && (WindowsPurchaseLicense.HasStoredReceipt ||
                                            string.IsNullOrEmpty(DeviceLicenseStore.Open().Read().Receipt)))
            return new WindowsPurchaseLicense();
        var platform = OperatingSystem.IsWindows() ? "Windows" : "macOS";
        // ToString(3) yields major.minor.build, falling back to "1.0.0" when no version is
        // present.
        var appVersion = typeof(SyvalixLicense).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        // Redirects and cookies are off; PostAsync treats any 3xx status as Unavailable.
        return new SyvalixLicense(DeviceLicenseStore.Open(), LicenseDevice.Code(),
            platform + " " + appVersion,
            new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, TimeProvider.System, PublicKey);
    }

    internal SyvalixLicense(ILicenseStore store, string device, string version, HttpMessageHandler handler,
        TimeProvider clock, byte[] publicKey)
    {
        this.store = store;
        this.device = device;
        this.version = version;
        this.clock = clock;
        this.publicKey = publicKey;
        state = store.Read();
        // No client-wide timeout, because PostAsync cancels each request itself after 20 seconds.
        client = new HttpClient(handler) { BaseAddress = BaseAddress, Timeout = Timeout.InfiniteTimeSpan };
    }

    private long Now => clock.GetUtcNow().ToUnixTimeSeconds();

    /// <summary>
    /// The signature and device binding are re-verified on every read, so a stored receipt that
    /// fails verification counts as absent.
    /// </summary>
    public bool HasReceipt => ReadReceipt(state.Receipt) is not null;

    public LicenseSnapshot Snapshot()
    {
        if (!HasReceipt)
            return new LicenseSnapshot(LicenseStanding.ActivationRequired, null);
        if (state.Denied)
            return new LicenseSnapshot(LicenseStanding.Inactive, null);
        var now = Now;
        var lease = ReadLease(state.Receipt, state.Lease);
        // Example: with Issued 1000 and Expires 260200, a now of 700 passes (1000 - 300), while
        // 699 or 260200 fails.
        var valid = lease is not null &&
                    now >= lease.Issued - ClockTolerance &&
                    now < lease.Expires &&
                    state.LastSeen < lease.Expires;
        // A clock set more than 5 minutes behind LastSeen forces a check. LastSeen must also stay
        // below Expires, so once a time past expiry has been observed, moving the clock back does
        // not revive the lease.
        if (now < state.LastSeen - ClockTolerance || !valid)
            return new LicenseSnapshot(LicenseStanding.CheckRequired, null);
        // Active only after a successful check in this process; otherwise a valid lease reports
        // Offline.
        return new LicenseSnapshot(verifiedOnline
                ? LicenseStanding.Active
                : LicenseStanding.Offline,
            DateTimeOffset.FromUnixTimeSeconds(lease!.Expires));
    }

    public void ObserveClock()
    {
        var now = Now;
        // Writes at most once per 60 seconds of forward progress, and LastSeen never moves
        // backwards.
        if (HasReceipt && now - state.LastSeen >= 60)
            Persist(state with { LastSeen = now });
    }

    public async Task ActivateAsync(string purchaseKey, CancellationToken cancellation)
    {
        var key = purchaseKey.Trim();
        // After trimming, only 1 to 64 ASCII letters, digits or hyphens are accepted.
        if (key.Length is < 1 or > 64 || key.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character != '-'))
            throw new InvalidDataException("Enter the purchase key from your Corvane email.");
        await requests.WaitAsync(cancellation);
        try
        {
            var activation = await PostAsync("activate.php", "receipt", cancellation,
                new("key", key), new("device", device), new("format", "json"));
            if (activation.Kind != ReplyKind.Accepted)
                throw new InvalidDataException(activation.Kind == ReplyKind.Denied
                    ? DenialMessage(activation.Code)
                    : "Corvane activation is unavailable. Check your connection and try again.");
            // The receipt must verify for this device before it is sent back for a lease.
            if (ReadReceipt(activation.Value) is null)
                throw new InvalidDataException("Corvane returned an activation receipt that could not be verified.");
            // Nothing has been persisted yet, so a failed check leaves the previous state
            // untouched.
            var check = await CheckReceiptAsync(activation.Value, cancellation);
            if (check.Kind != ReplyKind.Accepted)
                throw new InvalidDataException(check.Kind == ReplyKind.Denied
                    ? DenialMessage(check.Code)
                    : "Corvane could not complete the license check. Try activation again.");
            // A fresh state with Denied false replaces any earlier receipt and denial.
            Persist(new LicenseState(activation.Value, check.Value, Now, false));
            verifiedOnline = true;
        }
        finally { requests.Release(); }
    }

    public async Task<LicenseSnapshot> CheckAsync(CancellationToken cancellation)
    {
        await requests.WaitAsync(cancellation);
        try
        {
            // Without a verifiable receipt there is nothing to send, so no request is made.
            if (!HasReceipt)
                return Snapshot();
            var check = await CheckReceiptAsync(state.Receipt, cancellation);
            if (check.Kind == ReplyKind.Accepted)
            {
                Persist(state with { Lease = check.Value, LastSeen = Now, Denied = false });
                verifiedOnline = true;
            }
            else if (check.Kind == ReplyKind.Denied)
            {
                // Clearing the lease and setting Denied makes Snapshot report Inactive until a
                // later accepted check or a new activation resets it.
                state = state with { Lease = "", Denied = true };
                store.Write(state);
                verifiedOnline = false;
            }
            else
            {
                // An unavailable server keeps the stored lease, so offline use continues until it
                // expires, while ObserveClock still advances LastSeen.
                verifiedOnline = false;
                ObserveClock();
            }
            return Snapshot();
        }
        finally { requests.Release(); }
    }

    /// <summary>
    /// A receipt that fails verification is reported as a denial with code "invalid", without any
    /// request.
    /// </summary>
    private async Task<Reply> CheckReceiptAsync(string receipt, CancellationToken cancellation)
    {
        var claims = ReadReceipt(receipt);
        if (claims is null)
            return new Reply(ReplyKind.Denied, "", "invalid");
        var reply = await PostAsync("check.php", "lease", cancellation,
            new("receipt", receipt), new("license", claims.License), new("device", device), new("version", version));
        if (reply.Kind != ReplyKind.Accepted)
            return reply;
        var lease = ReadLease(receipt, reply.Value);
        var now = Now;
        // An accepted lease must be issued within 300 seconds of now and not yet expired. For
        // example, with now 10000, issued 9650 fails because it is below 9700. A failing lease
        // comes back as Unavailable, not Denied, so CheckAsync keeps the stored lease.
        return lease is not null && lease.Issued >= now - ClockTolerance &&
               lease.Issued <= now + ClockTolerance && lease.Expires > now
            ? reply : new Reply(ReplyKind.Unavailable);
    }

    private async Task<Reply> PostAsync(string endpoint, string resultField,
        CancellationToken cancellation, params KeyValuePair<string, string>[] fields)
    {
        // The linked source ends on the caller's cancellation or after 20 seconds, whichever comes
        // first.
        using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        requestCancellation.CancelAfter(TimeSpan.FromSeconds(20));
        using var content = new FormUrlEncodedContent(fields);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = content };
        // Reading only the headers first lets an oversized declared length be rejected before any
        // body is read.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            requestCancellation.Token);
        if (response.Content.Headers.ContentLength is > ReplyLimit ||
            (int)response.StatusCode is >= 300 and < 400)
            return new Reply(ReplyKind.Unavailable);
        await using var stream = await response.Content.ReadAsStreamAsync(requestCancellation.Token);
        // One spare byte makes an over-limit body detectable: the loop stops once length passes
        // 16384.
        var buffer = new byte[ReplyLimit + 1];
        var length = 0;
        while (length <= ReplyLimit)
        {
            // Each read asks for at most 4096 bytes and never past the buffer's end.
            var read = await stream.ReadAsync(buffer.AsMemory(length,
                Math.Min(4096, buffer.Length - length)), requestCancellation.Token);
            if (read == 0) break;
            length += read;
        }
        if (length > ReplyLimit) return new Reply(ReplyKind.Unavailable);
        using var json = JsonDocument.Parse(buffer.AsMemory(0, length));
        var root = json.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !ReadText(root, "kind", out var kind))
            return new Reply(ReplyKind.Unavailable);
        // The kind text must spell an enum name with exact case, such as "Accepted".
        if (!Enum.TryParse<ReplyKind>(kind, ignoreCase: false, out var parsed))
            return new Reply(ReplyKind.Unavailable);
        // Accepted needs a non-empty result field ("receipt" or "lease"); any other kind needs a
        // non-empty "code".
        if (parsed == ReplyKind.Accepted)
            return ReadText(root, resultField, out var value) ? new Reply(parsed, value) : new Reply(ReplyKind.Unavailable);
        return ReadText(root, "code", out var code) ? new Reply(parsed, "", code) : new Reply(ReplyKind.Unavailable);
    }

    /// <summary>
    /// Receipts use the BSE1 prefix and the "perpetual-seat" purpose, and yield their license
    /// identifier.
    /// </summary>
    private ReceiptClaims? ReadReceipt(string token)
    {
        using var json = ReadSigned(token, ReceiptPrefix, "perpetual-seat");
        if (json is null || !ReadText(json.RootElement, "license", out var license))
            return null;
        // The optional "lic" claim, when present, must be a non-empty string equal to "license".
        if (!json.RootElement.TryGetProperty("lic", out _))
            return new ReceiptClaims(license);
        return ReadText(json.RootElement, "lic", out var binding) && binding == license
            ? new ReceiptClaims(binding) : null;
    }

    /// <summary>
    /// A lease only counts if its receipt verifies and both carry the same license.
    /// </summary>
    private LeaseClaims? ReadLease(string receipt, string token)
    {
        var receiptClaims = ReadReceipt(receipt);
        using var json = ReadSigned(token, LeasePrefix, "lease");
        if (receiptClaims is null || json is null)
            return null;
        // The checks require a positive issue time, expiry after issue, a span of at most 259200
        // seconds, and an expiry that DateTimeOffset can hold, so FromUnixTimeSeconds in Snapshot
        // cannot overflow.
        if (!ReadText(json.RootElement, "license", out var license) || license != receiptClaims.License ||
            !ReadLong(json.RootElement, "issued", out var issued) ||
            !ReadLong(json.RootElement, "expires", out var expires) || issued <= 0 ||
            expires > DateTimeOffset.MaxValue.ToUnixTimeSeconds() ||
            expires <= issued || expires - issued > GraceSeconds)
            return null;
        return new LeaseClaims(license, issued, expires);
    }

    /// <summary>
    /// Tokens are prefix.payload.signature with base64url segments; the signature is a DER-encoded
    /// ECDSA signature over the SHA-256 hash of the payload bytes.
    /// </summary>
    private JsonDocument? ReadSigned(string token, string prefix, string purpose)
    {
        if (string.IsNullOrEmpty(token) || token.Length > TokenLimit)
            return null;
        var parts = token.Split('.');
        if (parts.Length != 3 || parts[0] != prefix)
            return null;
        try
        {
            var payload = Decode(parts[1]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out var read);
            // The key import must consume every byte of the key.
            if (read != publicKey.Length ||
                !ecdsa.VerifyData(payload, Decode(parts[2]), HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence)) return null;
            var json = JsonDocument.Parse(payload);
            var root = json.RootElement;
            // The payload must also state version 1, the expected purpose, this product and this
            // device, which ties each token to one machine and one token kind.
            if (root.ValueKind == JsonValueKind.Object && ReadLong(root, "v", out var version) &&
                version == 1 && ReadText(root, "purpose", out var actual) && actual == purpose &&
                ReadText(root, "product", out var product) && product == Product &&
                ReadText(root, "device", out var reply) && reply == device) return json;
            // The caller only disposes a returned document, so a rejected one is disposed here.
            json.Dispose();
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or
            System.Text.Json.JsonException or ArgumentException) { }
        // Failures in decoding, key import, verification or parsing all end up here as null.
        return null;
    }

    private static byte[] Decode(string value)
    {
        // Turns base64url into padded base64. For example, 6 characters get 2 '=' and 8 get none;
        // a length of 4n+1 still fails, raising FormatException, which ReadSigned catches.
        var padded = value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4);
        return Convert.FromBase64String(padded);
    }

    private static bool ReadText(JsonElement element, string key, out string value)
    {
        value = "";
        // Empty strings and strings over 4096 characters count as missing.
        if (!element.TryGetProperty(key, out var property) || property.ValueKind != JsonValueKind.String ||
            property.GetString() is not { Length: > 0 and <= TokenLimit } actual)
            return false;
        value = actual;
        return true;
    }

    private static bool ReadLong(JsonElement element, string key, out long value)
    {
        value = 0;
        // TryGetInt64 fails for fractional numbers or numbers outside the long range.
        return element.TryGetProperty(key, out var property) && property.ValueKind == JsonValueKind.Number &&
               property.TryGetInt64(out value);
    }

    private void Persist(LicenseState next)
    {
        // Writing first means an exception from the store leaves the in-memory state as it was.
        store.Write(next);
        state = next;
    }

    /// <summary>
    /// Unknown codes, including the local "invalid", get the generic message.
    /// </summary>
    private static string DenialMessage(string code) => code switch
    {
        "limit" => "All seats for this purchase are assigned. Contact Corvane support to move a seat.",
        "inactive" or "expired" or "revoked" => "This Corvane license is inactive. Check your account or enter another purchase key.",
        _ => "Corvane did not recognize this purchase key or activation for Bank Statements Extractor."
    };

    private enum ReplyKind
    {
        Accepted,
        Denied,
        Unavailable
    }

    /// <summary>
    /// Value is filled only for Accepted replies, and Code only for other kinds parsed from the
    /// server.
    /// </summary>
    private sealed record Reply(ReplyKind Kind, string Value = "", string Code = "");
    private sealed record ReceiptClaims(string License);
    private sealed record LeaseClaims(string License, long Issued, long Expires);
    /// <summary>
    /// The client was built over the handler with the default disposal, so disposing it also
    /// disposes the handler.
    /// </summary>
    public void Dispose() => client.Dispose();
}
