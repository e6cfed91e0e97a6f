using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BaseBuilder;

/// <summary>
/// Copies the game's own errors into this mod's log while joining. It watches until a
/// while after this client's player has been placed, copies each error it has not seen
/// before up to a cap, and at the end says how many it skipped and which ones repeated.
/// </summary>
internal static class JoinErrors
{
    private const int Limit = 20;
    private const float AfterSpawn = 60f;

    private static UnityEngine.Application.LogCallback _callback;
    private static readonly Dictionary<string, int> Seen = new();
    private static float _until = float.MaxValue;
    private static int _copied, _skipped;

    internal static bool Watching { get; private set; }
    internal static int Copied => _copied;

    internal static void Start()
    {
        Seen.Clear();
        _copied = _skipped = 0;
        _until = float.MaxValue;
        // Start resets the counts and the seen set even when already watching, so a second join
        // starts a fresh tally without adding a second handler.
        if (Watching) return;
        try
        {
            // The converted delegate is kept in a field so that Stop can remove the same instance
            // it added; a fresh conversion would not match.
            _callback ??= Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate
                <UnityEngine.Application.LogCallback>((System.Action<string, string, LogType>)Received);
            Application.logMessageReceived += _callback;
            Watching = true;
        }
        catch (System.Exception ex)
        {
            BuilderMod.Instance?.LoggerInstance.Warning("Could not watch the game's own errors while joining: " + ex.Message);
        }
    }

    /// <summary>Tick once a frame; the window closes a while after this client has been placed.</summary>
    internal static void Tick(bool localPlayer)
    {
        // The window is only armed once, on the first frame the local player exists, so it closes
        // sixty seconds after spawning rather than sliding forward.
        if (localPlayer && _until == float.MaxValue) _until = Time.realtimeSinceStartup + AfterSpawn;
        if (Time.realtimeSinceStartup >= _until) Stop();
    }

    internal static void Stop()
    {
        if (!Watching) return;
        Watching = false;
        try { Application.logMessageReceived -= _callback; } catch { }
        // What repeated, because a message printed sixty times is a faster clue than sixty copies of it.
        List<string> recurring = Seen.Where(p => p.Value > 1).OrderByDescending(p => p.Value).Take(10)
            .Select(p => $"\"{Short(p.Key)}\" x{p.Value}").ToList();
        if (_copied > 0)
            BuilderMod.Instance?.LoggerInstance.Msg(
                $"The game's own errors while joining: {_copied} copied above" +
                (_skipped > 0 ? $", {_skipped} more not copied" : "") +
                (recurring.Count > 0 ? "; repeated: " + string.Join(", ", recurring) : "") + ".");
    }

    private static string Short(string text)
    {
        string first = text.Split('\n')[0].Trim();
        return first.Length <= 160 ? first : first.Substring(0, 160) + "...";
    }

    private static void Received(string message, string stack, LogType type)
    {
        if (type is not (LogType.Error or LogType.Exception or LogType.Assert)) return;
        try
        {
            string key = $"{type}: {message}";
            // Repeats are only counted, not copied, so the cap of twenty is spent on distinct
            // messages and the summary can report how often each repeated.
            if (Seen.TryGetValue(key, out int count)) { Seen[key] = count + 1; return; }
            Seen[key] = 1;
            // Messages past the cap still enter the seen set above, so their repeats show in the
            // summary while the message itself is only counted as skipped.
            if (_copied >= Limit) { _skipped++; return; }
            _copied++;
            // Only the first six non-empty stack lines are kept, which keeps each copied error to
            // one readable log line.
            var frames = (stack ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(6);
            BuilderMod.Instance?.LoggerInstance.Warning(
                $"Game {type.ToString().ToLowerInvariant()} while joining: {message}" +
                (frames.Any() ? " | at " + string.Join(" < ", frames) : ""));
        }
        catch { }
    }
}
