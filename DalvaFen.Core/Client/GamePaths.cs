using DalvaFen.Core.Shell;

namespace DalvaFen.Core.Client;

/// <summary>
/// The one definition of how a manifest path becomes a path in the game folder. Manifest paths
/// are relative, with forward or back slashes; rooted, drive-qualified and escaping paths, and
/// paths into the launcher's own folder, never become local paths.
/// </summary>
public static class GamePaths
{
    /// <summary>Manifest paths name files of a Windows game, so they compare without case.</summary>
    public static StringComparer PathComparer { get; } = StringComparer.OrdinalIgnoreCase;

    /// <summary>The game's build file at the folder root.</summary>
    public const string BuildInfoName = ".build.info";

    public static string NormalizeFolder(string folder) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

    public static bool TryResolveSyntax(string folder, string manifestPath, out string fullPath, out UnsafePathReason reason)
    {
        fullPath = "";
        reason = UnsafePathReason.Malformed;
        if (string.IsNullOrWhiteSpace(manifestPath) || manifestPath.IndexOfAny(['\0', ':', '*', '?', '"', '<', '>', '|']) >= 0
            || manifestPath[0] is '/' or '\\')
        {
            return false;
        }

        var segments = manifestPath.Split('/', '\\');
        if (segments.Any(s => s.Length == 0 || s == "." || s.Trim() != s))
        {
            return false;
        }

        if (segments.Contains(".."))
        {
            reason = UnsafePathReason.Escapes;
            return false;
        }

        if (string.Equals(segments[0], LauncherPaths.GameMetaFolderName, StringComparison.OrdinalIgnoreCase))
        {
            reason = UnsafePathReason.MetaFolder;
            return false;
        }

        var root = NormalizeFolder(folder);
        fullPath = Path.GetFullPath(Path.Combine([root, .. segments]));
        if (!fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            reason = UnsafePathReason.Escapes;
            fullPath = "";
            return false;
        }

        return true;
    }

    /// <exception cref="UnsafePathException">The path is not allowed.</exception>
    public static string ResolveSyntax(string folder, string manifestPath) =>
        TryResolveSyntax(folder, manifestPath, out var full, out var reason)
            ? full
            : throw new UnsafePathException(reason, manifestPath);

    /// <summary>The syntax rules, and no link on the way from the folder to the file.</summary>
    /// <exception cref="UnsafePathException">The path is not allowed, or a link lies on the way.</exception>
    public static string Resolve(string folder, string manifestPath)
    {
        var full = ResolveSyntax(folder, manifestPath);
        EnsureNoReparsePointOnTheWay(folder, full, manifestPath);
        return full;
    }

    /// <summary>Refuses a link (a reparse point) anywhere from <paramref name="folder"/> down to <paramref name="target"/>.</summary>
    public static void EnsureNoReparsePointOnTheWay(string folder, string target, string manifestPath)
    {
        var root = NormalizeFolder(folder);
        var relative = Path.GetRelativePath(root, target);
        var current = root;
        foreach (var segment in relative.Split(Path.DirectorySeparatorChar))
        {
            current = Path.Combine(current, segment);
            FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (!info.Exists && info.LinkTarget is null)
            {
                return;
            }

            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null)
            {
                throw new UnsafePathException(UnsafePathReason.ReparsePoint, manifestPath);
            }
        }
    }

    public static bool IsBuildInfo(string manifestPath) =>
        string.Equals(manifestPath, BuildInfoName, StringComparison.OrdinalIgnoreCase);
}

/// <summary>A manifest path that may not become a local path, and why.</summary>
public sealed class UnsafePathException(UnsafePathReason reason, string manifestPath)
    : Exception($"The manifest path '{manifestPath}' is not allowed ({reason}).")
{
    public UnsafePathReason Reason { get; } = reason;

    public string ManifestPath { get; } = manifestPath;
}
