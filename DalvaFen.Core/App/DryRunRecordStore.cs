using System.Text.Json;
using System.Text.Json.Serialization;
using DalvaFen.Core.Play;
using DalvaFen.Core.Shell;
using Microsoft.Extensions.Logging;

namespace DalvaFen.Core.App;

/// <summary>
/// What the last dry run found, persisted so every later launcher instance knows it.
/// The Play button reads it without spawning anything. <c>null</c> (no record yet) is
/// "unknown", not a failure.
/// </summary>
public sealed partial record DryRunRecord;

/// <summary>
/// <see cref="DryRunRecord"/>'s place on disk: a small JSON file in the cache, written
/// atomically so a launcher revived (or crashed) mid-write never leaves half a record.
/// The file is a cache, not state worth defending - a missing, torn, or unreadable one
/// reads as "unknown"; nothing about it ever blocks a launch.
/// </summary>
public sealed class DryRunRecordStore(LauncherPaths paths, ILogger<DryRunRecordStore> logger)
{
    /// <summary>
    /// The staging file is this name plus ".tmp", in the same cache directory.
    /// </summary>
    public const string FileName = "dry-run.json";

    private string FilePath => Path.Combine(paths.CacheDirectory, FileName);

    /// <summary>The last recorded dry run, or null if there is none (or it cannot be read).</summary>
    public DryRunRecord? Load()
    {
        try
        {
            // A missing file is the normal first-run case, so it returns "unknown" without logging
            // a warning.
            if (!File.Exists(FilePath))
                return null;

            // A file holding only the JSON literal null also deserializes to null, which again
            // reads as "unknown".
            return JsonSerializer.Deserialize(File.ReadAllBytes(FilePath), DryRunJsonContext.Default.DryRunRecord);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, permission and JSON errors are absorbed here. Any other exception still
            // reaches the caller.
            logger.LogWarning(ex, "Could not read {Path}; the last dry run is unknown", FilePath);
            return null;
        }
    }

    /// <summary>Record the last dry run, replacing whatever was there.</summary>
    public void Save(DryRunRecord record)
    {
        try
        {
            // The cache directory may not exist yet on the first save. This call does nothing when
            // it already exists.
            Directory.CreateDirectory(paths.CacheDirectory);

            // A .tmp file left behind by a crash is simply overwritten on the next save. The real
            // file keeps its previous contents until the move.
            var tempPath = FilePath + ".tmp";
            File.WriteAllBytes(tempPath, JsonSerializer.SerializeToUtf8Bytes(record, DryRunJsonContext.Default.DryRunRecord));

            // Same directory, so the move is an atomic rename (overwriting on .NET 6+).
            File.Move(tempPath, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A lost record only loses a convenience: the next read is "unknown".
            // Never fatal for the one launch that asked.
            logger.LogWarning(ex, "Could not store the dry-run result in {Path}", FilePath);
        }
    }
}

/// <summary>
/// The dry-run record's AOT-safe JSON serializer (camelCase — the launcher's house
/// style in the cache). Trimming stays on for a shipped build; reflection-based
/// serialization dies there. This context serves <see cref="DryRunRecordStore"/>.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(DryRunRecord))]
internal sealed partial class DryRunJsonContext : JsonSerializerContext;
