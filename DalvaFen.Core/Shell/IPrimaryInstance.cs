namespace DalvaFen.Core.Shell;

/// <summary>
/// Whether this is the first launcher to start. Non-primary copies hand off to
/// the primary and exit, which is what stops two launchers racing on the same
/// game-owned directories — the settings file, downloads, and the current build.
///
/// Scope is the <b>user session</b>. Per-machine installs are one directory
/// shared by every user, so this does not stop a second user's launcher doing
/// exactly that; the only lock that does is the install directory's own
/// <c>folder.lock</c>.
/// </summary>
public interface IPrimaryInstance : IDisposable
{
    /// <summary>
    /// Raised when a second launcher has handed off and wants the running one
    /// brought to the front.
    ///
    /// This is an activation request, not proof a window was shown: the shell
    /// raises it whenever the running launcher is alive, whether it has
    /// minimized to the tray or is already on screen. Being on screen is not a
    /// liveness test — a launcher with frozen UI is still handing off fine.
    /// </summary>
    event EventHandler ActivationRequested;
}
