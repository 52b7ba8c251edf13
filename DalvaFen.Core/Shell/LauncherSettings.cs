/*
 * Holds launcher settings as an immutable record serialized with System.Text.Json; Normalized
 * returns a copy with blank strings and non-positive limits reset to null or defaults.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvaFen.Core.Shell;

public sealed record LauncherSettings
{
    public const string DefaultLanguage = "ru";

    public string? GameFolder { get; init; }
    public string? RealmId { get; init; }
    /// <summary>
    /// Normalized turns zero or negative values into null; for example, 0 becomes null while
    /// 1048576 stays.
    /// </summary>
    public long? DownloadSpeedLimitBytesPerSecond { get; init; }
    public bool DownloadsPaused { get; init; }
    /// <summary>
    /// Normalized also restores the default for empty or whitespace-only values.
    /// </summary>
    public string Language { get; init; } = DefaultLanguage;
    public IReadOnlyList<string>? FirstStartNoticeShown { get; init; }

    /// <summary>
    /// Preserved container for setting keys written by other launcher versions.
    /// Unknown keys are round-tripped unchanged so downgrades do not silently wipe them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownProperties { get; set; }

    internal LauncherSettings Normalized()
    {
        // The with-expression copies the record, so members not listed here, including
        // UnknownProperties, keep their values.
        return this with
        {
            GameFolder = string.IsNullOrWhiteSpace(this.GameFolder) ? null : this.GameFolder,
            RealmId = string.IsNullOrWhiteSpace(this.RealmId) ? null : this.RealmId,
            DownloadSpeedLimitBytesPerSecond = this.DownloadSpeedLimitBytesPerSecond is > 0
                ? this.DownloadSpeedLimitBytesPerSecond
                : null,
            Language = string.IsNullOrWhiteSpace(this.Language) ? DefaultLanguage : this.Language,
        };
    }
}
