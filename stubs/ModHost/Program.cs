// The mod's start: `dotnet run --project stubs/ModHost -- [key ...]`, e.g. F7, F10, F11 or Ctrl+F7.
using ModHost;
using UnityEngine;

var presses = new List<KeyCode[]>();
foreach (var arg in args)
{
    var keys = arg.Split('+').Select(k => k.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ? KeyCode.LeftControl
        : Enum.TryParse<KeyCode>(k, true, out var key) ? key : throw new ArgumentException("Unknown key: " + k)).ToArray();
    presses.Add(keys);
}
var host = new Host(Path.Combine(Environment.CurrentDirectory, "UserData"));
Console.WriteLine($"ModHost: {host.Mod.Info.Name} {host.Mod.Info.Version} initialised; {host.Mod.HarmonyInstance.GetPatchedMethods().Count()} methods patched");
foreach (var scene in new[] { "Menu", "Main" })
{
    host.LoadScene(scene);
    Console.WriteLine($"ModHost: scene {scene} loaded");
}
// Two seconds of frames, then each key on its own frame half a second apart, then two more seconds.
int frames = 120 + presses.Count * 30 + 120;
for (int frame = 0; frame < frames; frame++)
{
    int press = frame - 120;
    bool pressing = press >= 0 && press % 30 == 0 && press / 30 < presses.Count;
    if (pressing) Console.WriteLine("ModHost: pressing " + args[press / 30]);
    host.Frame(pressing ? presses[press / 30] : []);
}
host.UnloadScene("Main");
host.Stop();
Console.WriteLine("ModHost: scene Main unloaded, mod deinitialised");
