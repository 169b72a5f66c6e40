/*
 * Persists launcher state under one per-user root folder: settings and branding as indented JSON
 * files, and the login session either in the macOS keychain or in session.bin. LoadConfig reads
 * launcher.json from beside the executable or, if it is absent, from an embedded resource. Every
 * file write goes through Write, which writes a .tmp sibling and renames it over the target. On
 * Windows the session bytes are DPAPI-encrypted for the current user; elsewhere session.bin is
 * limited to owner read and write. MacKeychain wraps the Security.framework generic-password
 * calls, keyed by service and account.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Launcher.Core.Api;

namespace Launcher.Core.Storage;

public sealed record UserSettings(int RamMb = 3072, string? GameRoot = null, string? JavaPath = null,
    string? LastPack = null, int? Width = null, int? Height = null, bool Fullscreen = false,
    bool MinimizeOnLaunch = true, bool RememberMe = true, bool DiscordStatus = true);

public sealed class AppStorage
{
    /// <summary>
    /// Web defaults mean camelCase names on write and case-insensitive names on read; the same
    /// options serve the config, settings, branding and session, so changing them changes how
    /// existing files are read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    // entropy против кражи session.bin из чужого процесса 
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("platform-launcher-session-v1");

    /// <summary>
    /// The keychain item is looked up by this service name plus the fixed account, so instances
    /// with different dataDirName values keep separate keychain sessions.
    /// </summary>
    private readonly string _keychainService;
    /// <summary>
    /// True only on macOS without an override root; callers still test OperatingSystem.IsMacOS()
    /// beside it, which is the guard the platform analyzer recognises for MacKeychain calls.
    /// </summary>
    private readonly bool _keychain;
    private const string KeychainAccount = "session";

    public string Root { get; }

    public AppStorage(string dataDirName, string? overrideRoot = null)
    {
        // на macOS данные живут в Application Support, на остальных ОС — в AppData
        var appData = OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // An override is used as the root itself, without dataDirName appended; CreateDirectory
        // leaves an existing folder untouched.
        Root = overrideRoot ?? Path.Combine(appData, dataDirName);
        Directory.CreateDirectory(Root);
        _keychainService = dataDirName;
        // override = portable/тестовый режим, там всегда файл
        _keychain = overrideRoot is null && OperatingSystem.IsMacOS();
    }

    // сначала файл рядом с exe, затем встроенный ресурс сборки
    public static LauncherConfig LoadConfig(string? path = null, Func<Stream?>? embedded = null)
    {
        path ??= Path.Combine(AppContext.BaseDirectory, "launcher.json");
        // The embedded fallback is a manifest resource named exactly launcher.json in the entry
        // assembly; callers can pass their own stream factory instead.
        embedded ??= () => System.Reflection.Assembly.GetEntryAssembly()?.GetManifestResourceStream("launcher.json");
        string json;
        if (File.Exists(path)) json = File.ReadAllText(path);
        else
        {
            // A null stream means neither source exists, so the error carries the file path that
            // was tried.
            using var s = embedded() ?? throw new FileNotFoundException("Не найден launcher.json с адресом API", path);
            using var reader = new StreamReader(s);
            json = reader.ReadToEnd();
        }
        // A document that is literally null deserializes to null and is reported as empty;
        // malformed JSON throws from the serializer and is not caught here.
        return JsonSerializer.Deserialize<LauncherConfig>(json, Json) ?? throw new InvalidDataException("launcher.json пуст");
    }

    /// <summary>
    /// Game files go into GameRoot or this folder, plus the pack code; for example, Root /data and
    /// pack abc give /data/game/abc when GameRoot is null.
    /// </summary>
    public string DefaultGameRoot => Path.Combine(Root, "game");
    // своя папка на сборку: сборки не перезаписывают файлы друг друга
    public string GameDir(UserSettings s, string packCode) =>
        Path.Combine(s.GameRoot ?? DefaultGameRoot, packCode);

    public UserSettings LoadSettings() => Read<UserSettings>("settings.json") ?? new();
    public void SaveSettings(UserSettings s) => Write("settings.json", JsonSerializer.SerializeToUtf8Bytes(s, Json));

    public Branding? LoadBranding() => Read<Branding>("branding.json");
    public void SaveBranding(Branding b) => Write("branding.json", JsonSerializer.SerializeToUtf8Bytes(b, Json));

    /// <summary>
    /// Any failure, from a keychain error to a DPAPI or JSON error, is swallowed and reported as no
    /// session.
    /// </summary>
    public Session? LoadSession()
    {
        try
        {
            var p = Path.Combine(Root, "session.bin");
            // session.bin exists beside the keychain only when the last keychain write failed, so it is newer.
            if (OperatingSystem.IsMacOS() && _keychain && !File.Exists(p))
            {
                // MacKeychain.Read returns null only when the item is missing; other keychain
                // errors throw and end up as null through the catch below.
                var macRaw = MacKeychain.Read(_keychainService, KeychainAccount);
                return macRaw is null ? null : JsonSerializer.Deserialize<Session>(macRaw, Json);
            }
            if (!File.Exists(p)) return null;
            var raw = File.ReadAllBytes(p);
            // Only Windows files are encrypted; on other systems, including the macOS file
            // fallback, session.bin holds plain JSON.
            if (OperatingSystem.IsWindows())
                raw = ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Session>(raw, Json);
        }
        catch { return null; }
    }
    public void SaveSession(Session s)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(s, Json);
        if (OperatingSystem.IsMacOS() && _keychain)
        {
            // A failed keychain write falls through to the file path below; a successful one removes
            // an older fallback file, which LoadSession would otherwise prefer.
            try { MacKeychain.Write(_keychainService, KeychainAccount, bytes); File.Delete(Path.Combine(Root, "session.bin")); return; }
            catch { /* запасной канал — файл, иначе сессия не сохранится вообще */ }
        }
        // Reached on setups without the keychain and after a failed keychain write; on macOS the
        // file written here is what LoadSession then prefers.
        if (OperatingSystem.IsWindows())
            bytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        Write("session.bin", bytes, privateFile: true);
    }
    public void ClearSession()
    {
        // Keychain deletion errors are ignored so the file below is still removed; File.Delete
        // does not throw when the file is absent.
        if (OperatingSystem.IsMacOS() && _keychain)
            try { MacKeychain.Delete(_keychainService, KeychainAccount); } catch { }
        File.Delete(Path.Combine(Root, "session.bin"));
    }

    /// <summary>
    /// Returns default, which is null for the record types used here, when the file is missing,
    /// unreadable or not valid JSON for T.
    /// </summary>
    private T? Read<T>(string name)
    {
        try
        {
            var p = Path.Combine(Root, name);
            return File.Exists(p) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(p), Json) : default;
        }
        catch { return default; }
    }
    private void Write(string name, byte[] data, bool privateFile = false)
    {
        // атомарно: обрыв на полуслове не должен портить файл
        var path = Path.Combine(Root, name);
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, data);
        // mode задаётся до rename: иначе на момент существования файла он в umask-овой ширине
        if (privateFile && !OperatingSystem.IsWindows())
            File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(tmp, path, overwrite: true);
    }
}

// SecKeychain вместо MAUI SecureStorage — Security.framework есть в любом процессе, не нужен ни .app-бандл, ни HostApp
[SupportedOSPlatform("macos")]
public static class MacKeychain
{
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// Status code the Security framework returns when no item matches service and account; every
    /// other non-zero code is treated as an error.
    /// </summary>
    private const int ErrSecItemNotFound = -25300;

    [System.Runtime.InteropServices.DllImport(Security)]
    private static extern int SecKeychainFindGenericPassword(IntPtr keychain, uint serviceLength, byte[] service,
        uint accountLength, byte[] account, out uint passwordLength, out IntPtr passwordData, out IntPtr itemRef);
    [System.Runtime.InteropServices.DllImport(Security)]
    private static extern int SecKeychainAddGenericPassword(IntPtr keychain, uint serviceLength, byte[] service,
        uint accountLength, byte[] account, uint passwordLength, byte[] passwordData, IntPtr itemRef);
    [System.Runtime.InteropServices.DllImport(Security)]
    private static extern int SecKeychainItemModifyAttributesAndData(IntPtr itemRef, IntPtr attrList, uint length, byte[] data);
    [System.Runtime.InteropServices.DllImport(Security)]
    private static extern int SecKeychainItemFreeContent(IntPtr attrList, IntPtr data);
    [System.Runtime.InteropServices.DllImport(Security)]
    private static extern int SecKeychainItemDelete(IntPtr itemRef);
    [System.Runtime.InteropServices.DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr cf);

    /// <summary>
    /// Returns null only for a missing item and throws on any other error; the found bytes are
    /// copied into a managed array before the framework buffer and item reference are released.
    /// </summary>
    public static byte[]? Read(string service, string account)
    {
        var (s, a) = (Encoding.UTF8.GetBytes(service), Encoding.UTF8.GetBytes(account));
        var rc = SecKeychainFindGenericPassword(IntPtr.Zero, (uint)s.Length, s, (uint)a.Length, a,
            out var len, out var data, out var item);
        if (rc == ErrSecItemNotFound) return null;
        if (rc != 0) throw new InvalidOperationException($"Keychain: ошибка чтения {rc}");
        try { var bytes = new byte[len]; System.Runtime.InteropServices.Marshal.Copy(data, bytes, 0, (int)len); return bytes; }
        finally { SecKeychainItemFreeContent(IntPtr.Zero, data); if (item != IntPtr.Zero) CFRelease(item); }
    }
    public static void Write(string service, string account, byte[] value)
    {
        var (s, a) = (Encoding.UTF8.GetBytes(service), Encoding.UTF8.GetBytes(account));
        // Searching first lets an existing item be updated in place; only a not-found result leads
        // to adding a new one.
        var rc = SecKeychainFindGenericPassword(IntPtr.Zero, (uint)s.Length, s, (uint)a.Length, a, out _, out var data, out var item);
        if (rc == 0)
        {
            // The current password bytes are not needed, so they are freed right after the lookup.
            SecKeychainItemFreeContent(IntPtr.Zero, data);
            try
            {
                var upd = SecKeychainItemModifyAttributesAndData(item, IntPtr.Zero, (uint)value.Length, value);
                if (upd != 0) throw new InvalidOperationException($"Keychain: ошибка записи {upd}");
            }
            finally { CFRelease(item); }
            return;
        }
        if (rc != ErrSecItemNotFound) throw new InvalidOperationException($"Keychain: ошибка поиска {rc}");
        var add = SecKeychainAddGenericPassword(IntPtr.Zero, (uint)s.Length, s, (uint)a.Length, a, (uint)value.Length, value, IntPtr.Zero);
        if (add != 0) throw new InvalidOperationException($"Keychain: ошибка добавления {add}");
    }
    /// <summary>
    /// Deleting is best-effort: a failed lookup, including a missing item, returns quietly, and the
    /// result of the delete call is not checked.
    /// </summary>
    public static void Delete(string service, string account)
    {
        var (s, a) = (Encoding.UTF8.GetBytes(service), Encoding.UTF8.GetBytes(account));
        if (SecKeychainFindGenericPassword(IntPtr.Zero, (uint)s.Length, s, (uint)a.Length, a, out _, out var data, out var item) != 0) return;
        SecKeychainItemFreeContent(IntPtr.Zero, data);
        try { SecKeychainItemDelete(item); } finally { CFRelease(item); }
    }
}
