using DalvaFen.Core.App;
using DalvaFen.Core.Shell;
using Microsoft.Extensions.Logging;

namespace DalvaFen;

/// <summary>What the start hands the application: the loggers, the engine and the single-instance hold.</summary>
public sealed record ShellServices(ILoggerFactory LoggerFactory, LauncherEngine Engine, IPrimaryInstance Instance);
