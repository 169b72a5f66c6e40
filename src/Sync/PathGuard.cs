namespace Launcher.Core.Sync;

/// <summary>
/// Разрешение путей манифеста строго внутри папки игры.
/// </summary>
public static class PathGuard
{
    /// <summary>
    /// Полный путь файла внутри <paramref name="root"/>. Бросает, если после
    /// нормализации результат вышел за корень или во фрагменте пути был явный разделитель.
    /// </summary>
    public static string Resolve(string root, string relative)
    {
        // Empty segments catch leading, trailing and doubled slashes. ':' and '\' are refused on
        // every platform.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains('\\')
            || relative.Split('/').Any(seg => seg is ".." or "." or "") || relative.Contains(':'))
            throw new SyncException("Недопустимый путь в манифесте: " + relative);

        var full = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator blocks sibling prefixes: root "/g/app" must not accept
        // "/g/app2/x".
        var boundary = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(boundary, StringComparison.OrdinalIgnoreCase))
            throw new SyncException("Путь вне папки игры: " + relative);
        return full;
    }
}
