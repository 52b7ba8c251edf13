namespace DalvaFen.Core.Manifests;

/// <summary>Human-facing links the launcher opens.</summary>
public sealed record ManifestLinks(string Register, string Support);
