using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace DalvaFen.Core.Manifests;

/// <summary>A launcher version, <c>major.minor.patch</c>; build metadata after <c>+</c> is ignored.</summary>
public sealed record LauncherVersion(int Major, int Minor, int Patch) : IComparable<LauncherVersion>
{
    public static bool TryParse(string? text, [NotNullWhen(true)] out LauncherVersion? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var plus = text.IndexOf('+');
        var parts = (plus >= 0 ? text[..plus] : text).Split('.');
        if (parts.Length != 3)
        {
            return false;
        }

        var numbers = new int[3];
        for (var i = 0; i < 3; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
            {
                return false;
            }
        }

        version = new LauncherVersion(numbers[0], numbers[1], numbers[2]);
        return true;
    }

    public int CompareTo(LauncherVersion? other) =>
        other is null ? 1 : (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));

    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}

/// <summary>Whether the running launcher may work with the manifests in force.</summary>
public static class LauncherVersionGate
{
    /// <summary>
    /// True when <paramref name="current"/> is at least the launcher manifest's MinimumVersion and
    /// the client manifest's MinimumLauncherVersion; a missing manifest sets no minimum.
    /// </summary>
    public static bool MeetsMinimum(LauncherVersion current, LauncherManifest? launcher, ClientManifest? client) =>
        Meets(current, launcher?.MinimumVersion) && Meets(current, client?.MinimumLauncherVersion);

    private static bool Meets(LauncherVersion current, string? minimum) =>
        !LauncherVersion.TryParse(minimum, out var floor) || current.CompareTo(floor) >= 0;
}
