/*
 * Carries a kit check's status, the kit folder and, for failures, the offending path.
 */
namespace DalvaFen.Core.Play;

public sealed record KitCheckResult(KitStatus Status, string KitDirectory, string? Path = null);
