using DalvaFen.Core.Manifests;

namespace DalvaFen.Core.Play;

/// <summary>
/// Everything the launch pipeline needs to start one realm: where the managed install lives,
/// which kit version it runs, and the resolved manifest entries - kit, config, launch settings - for the
/// realm.
/// </summary>
/// <param name="GameFolder">The managed install folder.</param>
/// <param name="KitId">The kit version to run.</param>
/// <param name="Kit">The realm's kit file group.</param>
/// <param name="Config">The realm's config file group.</param>
/// <param name="Launch">The realm's launch settings from the manifest.</param>
/// <param name="Realm">The realm being launched.</param>
public sealed record PlayRequest(
    string GameFolder,
    string KitId,
    FileGroup Kit,
    FileGroup Config,
    LaunchSettings Launch,
    Realm Realm);
