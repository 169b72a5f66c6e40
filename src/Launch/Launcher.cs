/*
 * Turns a pack manifest, a login session and user options into a ready ProcessStartInfo for Java.
 * Build picks the Java executable through ResolveJava, puts libraries and the client on the
 * classpath, and attaches the first agent with the auth server address and any other agents with
 * AgentArgs. It then expands every ${name} placeholder in the JVM and game arguments from one
 * dictionary. Both output streams are redirected so GameProcess.Start can log them, and Describe
 * gives the same command line with the access token masked.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Launcher.Core.Api;
using Launcher.Core.Sync;

namespace Launcher.Core.Launch;

/// <summary>
/// The only error type Build and ResolveJava throw on purpose; the message is in Russian and meant
/// to be shown to the user as it stands.
/// </summary>
public sealed class LaunchException(string message) : Exception(message);

public sealed record LaunchOptions(
    string GameDir,
    int RamMb,
    string? JavaPath = null,
    int? Width = null,
    int? Height = null,
    bool Fullscreen = false,
    string LauncherName = "platform-launcher",
    string LauncherVersion = "1.0.0",
    // базовый URL сайта; передаётся агентам модов (см. LaunchBuilder.AgentArgs)
    string? SiteUrl = null);

/// <summary>
/// Сборка командной строки java из манифеста сборки: библиотеки и клиент — в classpath, аргументы и JVM-опции
/// раскрываются с проверкой каждого плейсхолдера. authlib-injector подключается javaagent'ом с адресом
/// сервера авторизации, остальные агенты — со своими аргументами.
/// </summary>
public static partial class LaunchBuilder
{
    /// <summary>
    /// Only letters and underscores count as a name, so a token like ${a1} does not match and is
    /// passed through unchanged rather than rejected.
    /// </summary>
    [GeneratedRegex(@"\$\{([a-zA-Z_]+)\}")]
    private static partial Regex Placeholder();

    public static ProcessStartInfo Build(Manifest m, Session s, LaunchOptions o)
    {
        var root = Path.GetFullPath(o.GameDir);
        // Every file path from the manifest goes through PathGuard.Resolve against the full game
        // root before it reaches the command line.
        string Os(string rel) => PathGuard.Resolve(root, rel);

        var agents = m.Files.Where(f => f.Kind == "agent").ToList();
        // At least one file of kind "agent" is required. The one named authlib-injector.jar is
        // preferred, otherwise the first in manifest order is used.
        if (agents.Count == 0) throw new LaunchException("В сборке нет authlib-injector — вход на серверы невозможен");
        var agent = agents.FirstOrDefault(f => f.Path == "authlib-injector.jar") ?? agents[0];

        // клиент — последним, остальное по пути
        var cp = m.Files.Where(f => f.Kind is "library" or "client")
            .OrderBy(f => f.Kind == "client" ? 1 : 0).ThenBy(f => f.Path, StringComparer.Ordinal)
            .Select(f => Os(f.Path));
        // The placeholder table. Width and height fall back to 1280×720 here even when the options
        // leave them unset.
        var vars = new Dictionary<string, string>
        {
            ["auth_player_name"] = s.Profile.Name,
            ["auth_uuid"] = s.DashedUuid,
            ["auth_access_token"] = s.AccessToken,
            ["auth_session"] = $"token:{s.AccessToken}:{s.Profile.Id}",
            ["user_type"] = "mojang",
            ["user_properties"] = "{}",
            ["version_name"] = m.Release.GameVersion,
            ["version_type"] = "release",
            ["game_directory"] = root,
            ["assets_root"] = Path.Combine(root, "assets"),
            ["game_assets"] = Path.Combine(root, "assets"),
            ["assets_index_name"] = m.Release.AssetIndex ?? m.Release.GameVersion,
            ["natives_directory"] = Path.Combine(root, "natives"),
            ["library_directory"] = Path.Combine(root, "libraries"),
            ["classpath"] = string.Join(Path.PathSeparator, cp),
            ["classpath_separator"] = Path.PathSeparator.ToString(),
            ["launcher_name"] = o.LauncherName,
            ["launcher_version"] = o.LauncherVersion,
            ["resolution_width"] = (o.Width ?? 1280).ToString(),
            ["resolution_height"] = (o.Height ?? 720).ToString(),
        };

        // A placeholder missing from the table throws instead of being left in the argument. For
        // example, ${auth_uuid} becomes the dashed UUID, while ${foo} aborts the launch.
        string Expand(string arg) => Placeholder().Replace(arg, match =>
            vars.TryGetValue(match.Groups[1].Value, out var value)
                ? value : throw new LaunchException("Неизвестный параметр запуска " + match.Value));

        var psi = new ProcessStartInfo
        {
            FileName = ResolveJava(root, o.JavaPath, m.Pack.JavaMajor, OperatingSystem.IsWindows()),
            WorkingDirectory = root,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // RAM is raised to at least 512 MB, and the initial heap is capped at 1 GB. For example,
        // 300 gives -Xms512M -Xmx512M, and 4096 gives -Xms1024M -Xmx4096M.
        var ram = Math.Max(o.RamMb, 512);
        psi.ArgumentList.Add($"-Xms{Math.Min(ram, 1024)}M");
        psi.ArgumentList.Add($"-Xmx{ram}M");
        // The chosen auth agent gets the manifest's Yggdrasil address after "=" and is added
        // before all other agents.
        psi.ArgumentList.Add($"-javaagent:{Os(agent.Path)}={m.Yggdrasil}");
        psi.ArgumentList.Add("-Dauthlibinjector.noShowServerName");
        var agentArgs = AgentArgs(o.SiteUrl);
        // The other agents are sorted by ordinal path, so their order does not depend on manifest
        // order. Each gets the same site argument, which may be empty.
        foreach (var modAgent in agents.Where(f => f != agent).OrderBy(f => f.Path, StringComparer.Ordinal))
            psi.ArgumentList.Add($"-javaagent:{Os(modAgent.Path)}{agentArgs}");
        foreach (var arg in m.Release.JvmArgs) psi.ArgumentList.Add(Expand(arg));
        psi.ArgumentList.Add(m.Release.MainClass);
        foreach (var arg in m.Release.GameArgs) psi.ArgumentList.Add(Expand(arg));
        // The check looks for an exact "--width" element in the release's game args, so explicit
        // flags are added only when the manifest does not already supply them.
        if (o.Width is { } width && o.Height is { } height && !m.Release.GameArgs.Contains("--width"))
        {
            psi.ArgumentList.Add("--width"); psi.ArgumentList.Add(width.ToString(CultureInfo.InvariantCulture));
            psi.ArgumentList.Add("--height"); psi.ArgumentList.Add(height.ToString(CultureInfo.InvariantCulture));
        }
        if (o.Fullscreen && !m.Release.GameArgs.Contains("--fullscreen")) psi.ArgumentList.Add("--fullscreen");
        return psi;
    }

    /// <summary>
    /// Аргументы javaagent'ов модов после пути к jar: «=site=» и адрес сайта без завершающего «/».
    /// Пусто, если адрес не задан или это не абсолютный http(s)-адрес без пробелов и «;».
    /// </summary>
    public static string AgentArgs(string? siteUrl)
    {
        // Surrounding whitespace and any trailing slashes are removed before validation, so the
        // value passed on never ends in "/".
        if (string.IsNullOrWhiteSpace(siteUrl)) return "";
        var site = siteUrl.Trim().TrimEnd('/');
        // адрес попадает в аргумент JVM — пропускаем только корректный http(s) без пробелов и «;»
        return Uri.TryCreate(site, UriKind.Absolute, out var u) &&
               (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) &&
               !site.Any(c => char.IsWhiteSpace(c) || c == ';')
            ? "=site=" + site : "";
    }

    /// <summary>Путь к Java: runtime сборки, затем явный путь из настроек, затем JAVA_HOME, иначе — имя из PATH.</summary>
    public static string ResolveJava(string root, string? explicitPath, int javaMajor, bool windows = true)
    {
        // On Windows javaw.exe is used, otherwise java.
        var exe = windows ? "javaw.exe" : "java";
        // runtime/bin или macOS-бандл runtime/jre.bundle/Contents/Home/bin
        foreach (var path in new[] { Path.Combine(root, "runtime", "bin", exe),
                                     Path.Combine(root, "runtime", "jre.bundle", "Contents", "Home", "bin", exe) })
        {
            if (File.Exists(path))
            {
                // Permissions are fixed only when a bundled runtime is actually used on a
                // non-Windows system.
                if (!windows) MakeRuntimeExecutable(Path.Combine(root, "runtime"));
                return path;
            }
        }
        // A bundled runtime wins over the settings path. A settings path that does not exist
        // throws rather than falling back to JAVA_HOME.
        if (!string.IsNullOrWhiteSpace(explicitPath))
            return File.Exists(explicitPath) ? explicitPath : throw new LaunchException($"Java не найдена: {explicitPath}");
        var home = Environment.GetEnvironmentVariable("JAVA_HOME");
        // If JAVA_HOME has no usable binary, the bare name is returned, leaving the lookup to PATH
        // when the process starts.
        return !string.IsNullOrEmpty(home) && File.Exists(Path.Combine(home, "bin", exe))
            ? Path.Combine(home, "bin", exe) : exe;
    }

    /// <summary>
    /// Выставляет права на исполнение файлам в каталогах bin и jspawnhelper распакованного runtime (кроме Windows).
    /// </summary>
    public static void MakeRuntimeExecutable(string runtimeDir)
    {
        if (OperatingSystem.IsWindows() || !Directory.Exists(runtimeDir)) return;
        // A file qualifies if its immediate parent folder is named bin, or if it is named
        // jspawnhelper in any folder. It gets mode 755: owner rwx, group and others r-x.
        foreach (var path in Directory.EnumerateFiles(runtimeDir, "*", SearchOption.AllDirectories))
            if (Path.GetFileName(Path.GetDirectoryName(path)) == "bin" || Path.GetFileName(path) == "jspawnhelper")
                File.SetUnixFileMode(path,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                    UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    }

    /// <summary>Командная строка для журнала: токен доступа замаскирован, аргументы с пробелами — в кавычках.</summary>
    public static string Describe(ProcessStartInfo psi, Session s) =>
        string.Join(' ', new[] { psi.FileName }.Concat(psi.ArgumentList)
            .Select(a => { var r = a.Replace(s.AccessToken, "***"); return r.Contains(' ') ? $"\"{r}\"" : r; }));
}
