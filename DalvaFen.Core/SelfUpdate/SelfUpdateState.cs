namespace DalvaFen.Core.SelfUpdate;

/// <summary>
/// The result of a self-update attempt: the status plus a message for the calling surface.
/// </summary>
/// <param name="Status">The outcome.</param>
/// <param name="Message">A short human-readable detail; never contains a raw exception.</param>
public sealed record SelfUpdateResult(SelfUpdateStatus Status, string? Message);
