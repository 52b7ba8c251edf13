using DalvaFen.Core.Manifests;

namespace DalvaFen.Core.Manifests;

/// <summary>Supplies raw UTF-8 manifest wire bytes for a channel.</summary>
/// <remarks>
/// This returns wire bytes rather than a parsed object because signature verification happens
/// later and over the exact bytes - a source that deserialised first would invite the parser to
/// reformat (e.g. astral-plane escapes) before the digest was taken. Production owns HTTPS
/// behaviour.
/// </remarks>
public interface IManifestSource
{
    /// <summary>The fixed channel name woven into every canonical local path.</summary>
    string Channel { get; }

    /// <summary>Fetches <c>manifest.json</c> and <c>manifest.sig</c> as one network observation.</summary>
    Task<ManifestPair> FetchAsync(ManifestKind kind, CancellationToken cancellationToken);
}
