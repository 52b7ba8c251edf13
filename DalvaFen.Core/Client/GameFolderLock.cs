using DalvaFen.Core.Shell;

namespace DalvaFen.Core.Client;

/// <summary>An exclusive hold on a game folder, kept as an open lock file in its meta folder.</summary>
public sealed class GameFolderLock : IDisposable
{
    public const string FileName = "folder.lock";

    private readonly FileStream _stream;

    private GameFolderLock(FileStream stream) => _stream = stream;

    /// <summary>The lock, or null when another holder has it.</summary>
    public static GameFolderLock? TryAcquire(string folder)
    {
        var meta = LauncherPaths.GameMetaDirectory(folder);
        Directory.CreateDirectory(meta);
        try
        {
            return new GameFolderLock(new FileStream(Path.Combine(meta, FileName), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException)
        {
            return null;
        }
    }

    public void Dispose() => _stream.Dispose();
}

/// <summary>
/// The game's <c>.build.info</c>: a table whose first line names the columns (<c>Name!TYPE:size</c>,
/// separated by <c>|</c>) and whose rows describe builds.
/// </summary>
public static class BuildInfo
{
    /// <summary>Whether the file names <paramref name="clientBuild"/> as its one active build.</summary>
    public static async Task<bool> IsValidFileAsync(string path, int clientBuild, CancellationToken cancellationToken)
    {
        var lines = (await File.ReadAllLinesAsync(path, cancellationToken).ConfigureAwait(false))
            .Where(l => l.Length > 0).ToList();
        if (lines.Count < 2)
        {
            return false;
        }

        var columns = lines[0].Split('|').Select(c => c.Split('!')[0].Trim()).ToList();
        var active = columns.FindIndex(c => c.Equals("Active", StringComparison.OrdinalIgnoreCase));
        var version = columns.FindIndex(c => c.Equals("Version", StringComparison.OrdinalIgnoreCase));
        if (active < 0 || version < 0)
        {
            return false;
        }

        var activeRows = lines.Skip(1).Select(l => l.Split('|'))
            .Where(r => r.Length == columns.Count && r[active].Trim() == "1").ToList();
        return activeRows.Count == 1
               && activeRows[0][version].Trim().Split('.')[^1] == clientBuild.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
