// Stand-in for the game, a Windows program that cannot run here: it stays running for the number
// of seconds it is given (20 by default), so the launcher can follow it, then exits.
var seconds = args.Length > 0 && int.TryParse(args[0], out var s) ? s : 20;
Thread.Sleep(TimeSpan.FromSeconds(seconds));
return 0;
