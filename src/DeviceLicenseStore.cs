/*
 * Persists a LicenseState as UTF-8 JSON in per-user storage chosen by the running OS. On Windows
 * the JSON is DPAPI-encrypted for the current user and written to a file under local application
 * data. On macOS it is kept as a generic password item in the default keychain. Both Read methods
 * return the empty state ("", "", 0, false) when nothing is stored and reject payloads larger than
 * StorageLimit. Both pass the bytes to the shared Decode, which wipes them after deserializing,
 * and both Write methods wipe the serialized JSON once it has been handed to the platform.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace BankStatementsExtractor;

internal static class DeviceLicenseStore
{
    /// <summary>
    /// A 32 KiB cap on the stored payload: the file size on Windows, the item length on macOS.
    /// Anything larger is reported as unreadable instead of being decoded.
    /// </summary>
    private const int StorageLimit = 32 * 1024;
    private const string KeychainService = "com.rivetssoftware.bank-statements-extractor";
    private const string KeychainAccount = "Syvalix licensing";

    /// <summary>
    /// Any platform other than Windows or macOS gets an exception here instead of a store.
    /// </summary>
    internal static ILicenseStore Open()
    {
        if (OperatingSystem.IsWindows()) return new WindowsStore();
        if (OperatingSystem.IsMacOS()) return new MacStore();
        throw new PlatformNotSupportedException("Syvalix activation supports Windows and macOS.");
    }

    [SupportedOSPlatform("windows")]
    private sealed class WindowsStore : ILicenseStore
    {
        private readonly string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Syvalix Software", "Bank Statements Extractor", "license.dat");

        public LicenseState Read()
        {
            if (!File.Exists(path)) return new LicenseState("", "", 0, false);
            // The size is checked before reading, so an oversized file is never loaded. The limit
            // applies to the encrypted size.
            if (new FileInfo(path).Length > StorageLimit) throw new IOException("The stored Syvalix license is unreadable.");
            // CurrentUser scope ties decryption to the Windows user account that wrote the file.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return Decode(bytes);
        }

        public void Write(LicenseState state)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(state);
            try
            {
                var protectedData = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
                var directory = Path.GetDirectoryName(path)!;
                Directory.CreateDirectory(directory);
                // The protected bytes go to a uniquely named temp file in the same directory,
                // which is then moved over license.dat. The license file is therefore replaced in
                // one move instead of being rewritten in place.
                var temporary = Path.Combine(directory, $"{Guid.NewGuid():N}.tmp");
                try
                {
                    File.WriteAllBytes(temporary, protectedData);
                    File.Move(temporary, path, overwrite: true);
                }
                finally
                {
                    // This also runs after a successful move, when the temp file no longer exists.
                    // It only deletes something when the write or the move failed and left the
                    // file behind.
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(json);
            }
        }
    }

    [SupportedOSPlatform("macos")]
    private sealed class MacStore : ILicenseStore
    {
        private const string SecurityFramework = "/System/Library/Frameworks/Security.framework/Security";
        private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        /// <summary>
        /// These statuses are compared by value. ItemNotFound makes Read return the empty state,
        /// and DuplicateItem makes Write switch to updating the existing item.
        /// </summary>
        private const int ItemNotFound = -25300;
        private const int DuplicateItem = -25299;

        [DllImport(SecurityFramework)]
        private static extern int SecKeychainFindGenericPassword(IntPtr keychain, uint serviceLength,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string service, uint accountLength,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string account, out uint length, out IntPtr data, out IntPtr item);

        [DllImport(SecurityFramework)]
        private static extern int SecKeychainAddGenericPassword(IntPtr keychain, uint serviceLength,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string service, uint accountLength,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string account, uint length, byte[] data, IntPtr item);

        [DllImport(SecurityFramework)]
        private static extern int SecKeychainItemModifyAttributesAndData(IntPtr item, IntPtr attributes, uint length, byte[] data);

        [DllImport(SecurityFramework)]
        private static extern int SecKeychainItemFreeContent(IntPtr attributes, IntPtr data);

        [DllImport(CoreFoundation)]
        private static extern void CFRelease(IntPtr value);

        public LicenseState Read()
        {
            // Find is called before the try so the finally can release the data and item pointers
            // on every path, including not-found.
            var status = Find(out var length, out var data, out var item);
            try
            {
                if (status == ItemNotFound) return new LicenseState("", "", 0, false);
                Ensure(status);
                // The length check also keeps the int cast below within range, since length is at
                // most 32768 at that point.
                if (length > StorageLimit || data == IntPtr.Zero) throw new IOException("The stored Syvalix license is unreadable.");
                var bytes = new byte[(int)length];
                Marshal.Copy(data, bytes, 0, bytes.Length);
                return Decode(bytes);
            }
            finally
            {
                // Release skips zero pointers.
                Release(data, item);
            }
        }

        public void Write(LicenseState state)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(state);
            try
            {
                // Adding is tried first. IntPtr.Zero selects the default keychain and requests no
                // item reference. Passing string Length as the byte count matches the UTF-8 length
                // only because both constants are ASCII.
                var status = SecKeychainAddGenericPassword(IntPtr.Zero,
                    (uint)KeychainService.Length, KeychainService,
                    (uint)KeychainAccount.Length, KeychainAccount,
                    (uint)json.Length, json, IntPtr.Zero);
                if (status != DuplicateItem)
                {
                    Ensure(status);
                    return;
                }

                // This is reached only when an item already exists. The item is looked up again to
                // get its reference, and its data is overwritten in place; the null attribute list
                // leaves its attributes unchanged.
                status = Find(out _, out var data, out var item);
                try
                {
                    Ensure(status);
                    Ensure(SecKeychainItemModifyAttributesAndData(item, IntPtr.Zero, (uint)json.Length, json));
                }
                finally
                {
                    Release(data, item);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(json);
            }
        }

        private static int Find(out uint length, out IntPtr data, out IntPtr item) =>
            SecKeychainFindGenericPassword(IntPtr.Zero, (uint)KeychainService.Length, KeychainService,
                (uint)KeychainAccount.Length, KeychainAccount, out length, out data, out item);

        private static void Ensure(int status)
        {
            // Every nonzero status becomes this same IOException, whatever the underlying cause.
            if (status != 0) throw new IOException("Unlock the macOS login Keychain and allow access to the Syvalix license.");
        }

        private static void Release(IntPtr data, IntPtr item)
        {
            // The content buffer from the find call is freed through the Security API, and the
            // item reference through CFRelease.
            if (data != IntPtr.Zero) SecKeychainItemFreeContent(IntPtr.Zero, data);
            if (item != IntPtr.Zero) CFRelease(item);
        }
    }

    /// <summary>
    /// A JSON null document decodes to the empty state. The input buffer is zeroed even when
    /// deserialization throws.
    /// </summary>
    private static LicenseState Decode(byte[] bytes)
    {
        try { return JsonSerializer.Deserialize<LicenseState>(bytes) ?? new LicenseState("", "", 0, false); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
