using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DalvaFen.Core.Play;

/// <summary>The file helpers the play side shares.</summary>
public static partial class PlayFiles
{
    /// <summary>Deletes a folder and everything in it, read-only files too; a missing folder is fine.</summary>
    public static void DeleteDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            File.SetAttributes(file, FileAttributes.Normal);
        }

        Directory.Delete(path, recursive: true);
    }

    /// <summary>The SHA-256 of a file in lowercase hex.</summary>
    public static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>The full path of <paramref name="relativePath"/> under <paramref name="root"/>.</summary>
    /// <exception cref="ArgumentException">The path is empty, rooted, or leaves the root.</exception>
    public static string ResolveUnder(string root, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || relativePath[0] is '/' or '\\' || relativePath.Contains(':'))
        {
            throw new ArgumentException($"'{relativePath}' is not a relative path.", nameof(relativePath));
        }

        var segments = relativePath.Split('/', '\\');
        if (segments.Any(s => s.Length == 0 || s is "." or ".."))
        {
            throw new ArgumentException($"'{relativePath}' leaves its folder.", nameof(relativePath));
        }

        var full = Path.GetFullPath(Path.Combine([Path.GetFullPath(root), .. segments]));
        return full.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            ? full
            : throw new ArgumentException($"'{relativePath}' leaves its folder.", nameof(relativePath));
    }

    /// <summary>Letters, digits, dot, dash and underscore, starting with a letter or digit.</summary>
    public static bool IsSafeFolderName(string? name) => name is not null && SafeName().IsMatch(name);

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$")]
    private static partial Regex SafeName();
}
