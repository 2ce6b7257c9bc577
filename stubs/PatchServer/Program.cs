/*
 * Command line of the patch-server and release-tool stand-ins:
 *   PatchServer.exe serve <folder> [port]      serves the folder on the port (18080), for any host
 *                                              name, until Enter or the process is stopped
 *   PatchServer.exe release <game folder> <server folder> <version> <build> [channel] [options]
 *       --game-exe <path>   the game file named in the manifest
 *       --launcher <folder> adds the launcher descriptor from that folder's Launcher.exe and launcher.cfg
 *       --notes <text>      the release notes
 */
using Stubs;

if (args.Length >= 2 && args[0] == "serve")
{
    var port = args.Length > 2 ? int.Parse(args[2]) : 18080;
    using var server = new PatchServer(args[1], port);
    Console.WriteLine($"Serving {args[1]} on http://*:{port}/");
    // Without a console to read from (started in the background) the server runs until stopped.
    if (Console.ReadLine() is null) Thread.Sleep(Timeout.Infinite);
}
else if (args.Length >= 5 && args[0] == "release")
{
    var positional = new List<string>();
    var options = new Dictionary<string, string>();
    for (var i = 1; i < args.Length; i++)
        if (args[i].StartsWith("--")) options[args[i]] = args[++i];
        else positional.Add(args[i]);
    var channel = positional.Count > 4 ? positional[4] : "live";
    ReleaseTool.Make(positional[0], Path.Combine(positional[1], channel), positional[2], int.Parse(positional[3]),
        options.GetValueOrDefault("--notes", ""), options.GetValueOrDefault("--game-exe"), options.GetValueOrDefault("--launcher"));
    Console.WriteLine($"Release {positional[2]} build {positional[3]} written to {Path.Combine(positional[1], channel)}");
}
else
{
    Console.Error.WriteLine("usage: PatchServer.exe serve <folder> [port] | release <game folder> <server folder> <version> <build> [channel] [--game-exe P] [--launcher DIR] [--notes T]");
    return 2;
}
return 0;
