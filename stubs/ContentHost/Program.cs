// Stand-in for the content host (a server that cannot be had here).
//   publish INPUT OUTPUT [--channel stable] [--port 8080] [--data-root DIR] [--launcher DIR]
//       publishes INPUT as a release in OUTPUT and writes OUTPUT/launcher.json for the launcher;
//       --launcher names the output folder of a `vpk pack` run, whose feed and full package are published
//   serve OUTPUT [--port 8080]
//       serves OUTPUT on 127.0.0.1 until stopped
using System.Text.Json.Nodes;
using DalvaFen.Stubs.ContentHost;

string Option(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var port = int.Parse(Option("--port", "8080"));
switch (args.FirstOrDefault())
{
    case "publish" when args.Length >= 3:
        var channel = Option("--channel", "stable");
        var key = ReleasePublisher.Publish(args[1], args[2], channel, Option("--launcher", "") is { Length: > 0 } packed ? packed : null);
        var setting = new JsonObject
        {
            ["host"] = $"http://127.0.0.1:{port}/",
            ["channel"] = channel,
            ["trustedKeys"] = new JsonArray(key),
        };
        if (Option("--data-root", "") is { Length: > 0 } dataRoot)
        {
            setting["dataRoot"] = Path.GetFullPath(dataRoot);
        }

        File.WriteAllText(Path.Combine(args[2], "launcher.json"), setting.ToJsonString());
        Console.WriteLine($"Published {args[1]} to {args[2]}");
        return 0;
    case "serve" when args.Length >= 2:
        using (var server = new ContentServer(args[1], port))
        {
            Console.WriteLine($"Serving {args[1]} on {server.Address}");
            var stop = new TaskCompletionSource();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
            await stop.Task;
        }

        return 0;
    default:
        Console.Error.WriteLine("usage: publish INPUT OUTPUT [--channel C] [--port P] [--data-root DIR] [--launcher DIR] | serve OUTPUT [--port P]");
        return 2;
}
