// The mod's start: `dotnet run --project stubs/ModHost -- [key or button ...]`, e.g. F7, F10, F11, Ctrl+F7, or a shown button's name such as DONE.
using ModHost;
using UnityEngine;

KeyCode? Key(string k) => k.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ? KeyCode.LeftControl
    : Enum.TryParse<KeyCode>(k, true, out var key) ? key : null;
// Each argument is keys held together (joined by '+'), or else the name of a shown button to click (null here).
var presses = args.Select(arg => arg.Split('+').Select(Key).ToArray()).Select((keys, i) =>
    keys.All(k => k.HasValue) ? keys.Select(k => k!.Value).ToArray()
    : args[i].Contains('+') ? throw new ArgumentException("Unknown key in " + args[i]) : null).ToList();
var host = new Host(Path.Combine(Environment.CurrentDirectory, "UserData"));
Console.WriteLine($"ModHost: {host.Mod.Info.Name} {host.Mod.Info.Version} initialised; {host.Mod.HarmonyInstance.GetPatchedMethods().Count()} methods patched");
var save = Path.Combine(Environment.CurrentDirectory, "Save");
Directory.CreateDirectory(save);
// The loaded save's player holds a few timber kits, bought earlier in the game.
host.StartGame(save, inventory: [("basebuilder_timber_foundation", 4), ("basebuilder_timber_wall", 4)]);
Console.WriteLine("ModHost: scenes Menu and Main loaded, save " + save + ", local player spawned");
// Two seconds of frames, then each key on its own frame half a second apart, then two more seconds.
int frames = 120 + presses.Count * 30 + 120;
for (int frame = 0; frame < frames; frame++)
{
    int press = frame - 120;
    bool pressing = press >= 0 && press % 30 == 0 && press / 30 < presses.Count;
    var keys = pressing ? presses[press / 30] : [];
    if (pressing) Console.WriteLine((keys == null ? "ModHost: clicking " : "ModHost: pressing ") + args[press / 30]);
    if (keys == null) host.Click(args[press / 30]);
    host.Frame(keys ?? []);
}
host.Save();
Console.WriteLine("ModHost: game saved");
host.UnloadScene("Main");
host.Stop();
Console.WriteLine("ModHost: scene Main unloaded, mod deinitialised");
