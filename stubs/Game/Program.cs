/*
 * Stand-in for the game, valvoVex_Game.exe. It prints its arguments and a few lines to stdout and
 * stderr, reports ready by creating the file named in VALVOVEX_READY_FILE (the LaunchSession
 * handshake), runs for a while and exits. Environment variables, which it inherits from the
 * launcher, choose the path:
 *   GAME_STUB_READY=no      never reports ready
 *   GAME_STUB_GPU_ERROR=yes prints "Vulkan device creation failed" to stderr first
 *   GAME_STUB_EXIT=N        exit code (default 0)
 *   GAME_STUB_RUN_MS=N      milliseconds it runs after the ready point (default 3000)
 */
static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

Console.WriteLine("valvoVex game stand-in, arguments: " + string.Join(" ", args));
Console.Error.WriteLine("stand-in stderr: loading");
if (Setting("GAME_STUB_GPU_ERROR", "no") == "yes") Console.Error.WriteLine("Vulkan device creation failed");
if (Setting("GAME_STUB_READY", "yes") != "no" && Setting("VALVOVEX_READY_FILE", "") is { Length: > 0 } ready)
{
    File.WriteAllText(ready, "");
    Console.WriteLine("ready");
}
Thread.Sleep(int.Parse(Setting("GAME_STUB_RUN_MS", "3000")));
var code = int.Parse(Setting("GAME_STUB_EXIT", "0"));
Console.WriteLine("exiting with code " + code);
return code;
