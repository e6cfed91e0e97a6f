/*
 * Adds a YouTube app to every TV item and keeps each TV's playback in step across a Steam lobby.
 * Each update resets on a session or lobby change. Every half second it subscribes to the lobby
 * service, exchanges network messages and rescans furnishings for TVs to bind. It then picks one
 * TV to feed from the single browser connection, drains its status and frames, sets its audible
 * gain and flushes queued controls. The host owns a TelevisionState per TV GUID, decides every
 * control in Authorize and publishes a sorted snapshot, while guests send requests, keep a
 * server-clock estimate and adopt snapshots whose revisions are not lower. Browser commands carry
 * a revision number so that reports from earlier commands are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSteamworks;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BaseBuilder
{
    internal static partial class YoutubeTelevision
    {
        /// <summary>
        /// Lobby data key under which the host publishes the encoded snapshot and from which guests
        /// read it in NetworkTick.
        /// </summary>
        private const string Metadata = "S1BB_YouTube";
        /// <summary>
        /// Message prefixes that Receive dispatches on with ordinal StartsWith. None of these five
        /// prefixes begins another one, so a message can match only one branch.
        /// </summary>
        private const string Ask = "S1BB9Y?";
        private const string Answer = "S1BB9Y!";
        private const string ClockAsk = "S1BB9YC?";
        private const string ClockAnswer = "S1BB9YC!";
        private const string StatePush = "S1BB9YS";
        /// <summary>
        /// A snapshot up to this length is also pushed as a lobby message, and a longer one goes
        /// only into lobby data. With the push prefix added it stays under the 3000-character limit
        /// Receive enforces, for example 2800 + 7 = 2807.
        /// </summary>
        private const int MaxStatePush = 2800;
        /// <summary>
        /// Passed as the limit argument to every Codec.Decode call on incoming text.
        /// </summary>
        private const int MaxDecoded = 1048576;
        /// <summary>
        /// Shown in place of the browser's own error text whenever WinePlatform.Detected is true.
        /// </summary>
        private const string CompatibilityMessage =
            "YouTube on TVs doesn't work on Linux or Steam Deck yet: it needs Microsoft Edge WebView2, which doesn't run under Proton.";

        /// <summary>
        /// Stored by Initialize. Host, session and world readiness all come from it, and a null
        /// value stops TickCore.
        /// </summary>
        private static BuilderMod _mod;
        private static ILobbyService _service;
        /// <summary>
        /// Kept so that Detach can unsubscribe exactly the delegate that Attach added.
        /// </summary>
        private static Il2CppSystem.Action<string> _callback;
        /// <summary>
        /// The one browser connection, shared by all TVs. Only _selected receives its frames,
        /// status and input.
        /// </summary>
        private static YoutubeBrowserConnection _browser;
        private static Binding _selected;
        private static Font _font;
        private static Sprite _icon;
        /// <summary>
        /// Lobby id seen at the last TickCore. Zero means no lobby, and then sending and snapshot
        /// reading are skipped.
        /// </summary>
        private static ulong _lobby;
        /// <summary>
        /// A guest's single in-flight request. FlushControl sends nothing more until an answer
        /// arrives or _pendingDeadline passes.
        /// </summary>
        private static Request _pendingRequest;
        /// <summary>
        /// Times in seconds of Time.realtimeSinceStartup, compared each tick to throttle retries,
        /// scans, network work, selection, request spacing, switches and clock asks.
        /// </summary>
        private static float _pendingRetry, _pendingDeadline, _nextScan, _nextNetwork, _nextSelect, _lastRequest, _nextSwitch, _nextClock;
        /// <summary>
        /// Counter behind each binding's BrowserRevision. It is raised for every new batch of
        /// commands, so status carrying an older number no longer matches.
        /// </summary>
        private static int _browserRevision;
        /// <summary>
        /// Monotonic milliseconds at which the outstanding clock ask was sent. The host echoes it
        /// back, and the answer is only accepted if it matches.
        /// </summary>
        private static long _clockSentAt;
        private static YoutubeClockSample _clock;
        private static bool _clockReady;

        /// <summary>
        /// Shared playback record for one TV. Position is in seconds as of UpdatedAt, in Unix
        /// milliseconds on the host's clock. Revision grows by one on every host change, and
        /// receivers replace their copy only when the incoming revision is not lower.
        /// </summary>
        internal sealed class TelevisionState
        {
            public string Guid { get; set; } = "";
            public string VideoId { get; set; } = "";
            public double Position { get; set; }
            public bool Paused { get; set; } = true;
            public long UpdatedAt { get; set; }
            public int Revision { get; set; }

            /// <summary>
            /// Member-wise copy. Every member is a value or a string, so the copy shares nothing
            /// changeable with the entry in States.
            /// </summary>
            internal TelevisionState Copy() => new()
            {
                Guid = Guid,
                VideoId = VideoId,
                Position = Position,
                Paused = Paused,
                UpdatedAt = UpdatedAt,
                Revision = Revision
            };
        }

        /// <summary>
        /// One queued user control waiting in a binding's Controls list. VideoId is used only by
        /// "load", and Position by "load" and "seek".
        /// </summary>
        private sealed record ControlIntent(string Action, string VideoId, double Position);

        /// <summary>
        /// A control sent from guest to host. Id is a fresh GUID in "N" form that makes retries
        /// recognisable. Revision is the shared revision the sender last held, so the host can
        /// refuse a control based on an older state.
        /// </summary>
        private sealed class Request
        {
            public int Protocol { get; set; } = 14;
            public string Session { get; set; } = "";
            public string Id { get; set; } = "";
            public string PlayerCode { get; set; } = "";
            public string Guid { get; set; } = "";
            public string Action { get; set; } = "";
            public string VideoId { get; set; } = "";
            public double Position { get; set; }
            public int Revision { get; set; }
        }

        /// <summary>
        /// The host's full set of shared states. It is published as lobby data and, when short
        /// enough, pushed as a message.
        /// </summary>
        private sealed class Snapshot
        {
            public int Protocol { get; set; } = 14;
            public string Session { get; set; } = "";
            public List<TelevisionState> Televisions { get; set; } = [];
        }

        /// <summary>
        /// The host's decision on a Request. An empty Reason means the control was applied. State
        /// can also come back with a refusal on a revision mismatch, so that the guest catches up.
        /// </summary>
        private sealed class Reply
        {
            public TelevisionState State { get; set; }
            public string Session { get; set; } = "";
            public string Id { get; set; } = "";
            public string PlayerCode { get; set; } = "";
            public string Guid { get; set; } = "";
            public string Reason { get; set; } = "";
        }

        /// <summary>
        /// Round trip for clock sync. The guest fills SentAt with its own monotonic milliseconds,
        /// and the host adds its current Now as ServerNow and sends it back.
        /// </summary>
        private sealed class ClockMessage
        {
            public int Protocol { get; set; } = 14;
            public string Session { get; set; } = "";
            public string Id { get; set; } = "";
            public string PlayerCode { get; set; } = "";
            public long SentAt { get; set; }
            public long ServerNow { get; set; }
        }

        /// <summary>
        /// Everything added to one TV (home button, app panel, world-space picture copy, sound
        /// point) plus that TV's view of the browser's last reported playback and its correction
        /// bookkeeping.
        /// </summary>
        private sealed class Binding : IDisposable
        {
            internal BuildableItem Item;
            internal Il2CppScheduleOne.TV.TVInterface Interface;
            internal Il2CppScheduleOne.TV.TVHomeScreen Home;
            internal GameObject Button, Panel, WorldRoot, AudioRoot;
            internal RawImage Video;
            internal Text Status, TimeLabel, AdBlockLabel;
            internal GameObject Toolbar, Footer, ExitFull;
            internal RawImage Viewport;
            internal bool AdBlock = true;
            internal Texture2D Texture;
            internal bool Fullscreen, PageReady, HasPage;
            /// <summary>
            /// Indexed like BrowserMouseButtons. An entry is true while a button-down has been sent
            /// and its button-up is still owed.
            /// </summary>
            internal readonly bool[] PointerButtons = new bool[3];
            internal bool InputFocus;
            /// <summary>
            /// Browser key codes whose key-down was sent, so ReleaseKeys can send the matching
            /// key-ups.
            /// </summary>
            internal readonly HashSet<int> Keys = [];
            internal bool? ConfirmedAdBlock;
            internal int PointerX, PointerY;
            internal bool PanelOpen, Muted;
            internal float Volume = 0.7f;
            internal float Gain, NextGain, NextOcclusion;
            internal bool Occluded;
            /// <summary>
            /// -1 in SentGain means no gain was sent for this selection. -1 in SentRevision makes
            /// the next UseDecoder resend the shared state.
            /// </summary>
            internal int SentGain = -1, BrowserRevision, SentRevision = -1;
            internal string LastUrl = "https://www.youtube.com/", SentVideo = "";
            /// <summary>
            /// Offset added to corrective seek targets. After each measured corrective seek,
            /// NextSeekLead adjusts it.
            /// </summary>
            internal double SeekLead = YoutubeTvRules.InitialSeekLead;
            /// <summary>
            /// Monotonic milliseconds of the last accepted state report. Zero means none since the
            /// last command batch, which makes the report age infinite and holds corrections back.
            /// </summary>
            internal long BrowserPositionAt;
            internal float SettleUntil;
            /// <summary>
            /// Starts far in the past so the first corrective seek is never blocked by
            /// MinCorrectionInterval.
            /// </summary>
            internal float LastCorrectiveSeek = -999f;
            internal int SeekMisses, CorrectiveSeeks, Rebuffers;
            internal bool WasBuffering, AwaitingSeekResult;
            /// <summary>
            /// Local playhead minus expected position, in seconds, from the last unsuppressed
            /// measurement. It stays NaN until one has been taken, and it is only used in
            /// diagnostics.
            /// </summary>
            internal double BrowserPosition, BrowserDuration, LastDrift = double.NaN;
            internal bool BrowserReady, BrowserPaused, BrowserAdvertisement, BrowserBuffering, BrowserEnded;
            /// <summary>
            /// At most four queued intents, because RequestControl drops the oldest before adding a
            /// fifth.
            /// </summary>
            internal readonly List<ControlIntent> Controls = new(4);
            /// <summary>
            /// LocalControlUntil is set two seconds ahead on each click or key inside the page.
            /// Until then, UseDecoder suppresses drift corrections.
            /// </summary>
            internal float NextCorrection, RetryAfter, LocalControlUntil;
            internal string Error = "";
            internal long LastSequence = -1;
            /// <summary>
            /// NativeParts and NativeActive are parallel arrays: the home screen's children and
            /// whether each was active when the app opened.
            /// </summary>
            internal GameObject[] NativeParts = Array.Empty<GameObject>();
            internal bool[] NativeActive = Array.Empty<bool>();
            internal UnityAction AppAction;
            internal YoutubeBrowserConnection Connection;

            /// <summary>
            /// Home parts are restored first, while NativeParts still refer to live objects. Then
            /// the click listener and the selectable entry are removed, and every object this
            /// binding created is destroyed.
            /// </summary>
            public void Dispose()
            {
                RestoreHome(this);
                if (Button != null && Button.GetComponent<Button>() is var actionButton &&
                    actionButton != null && AppAction != null) actionButton.onClick.RemoveListener(AppAction);
                if (Button != null && Button.GetComponent<Il2CppScheduleOne.UISelectable>() is var selectable &&
                    selectable?.ParentPanel != null)
                    selectable.ParentPanel.RemoveSelectable(selectable, false);
                if (Texture != null) UnityEngine.Object.Destroy(Texture);
                if (Button != null) UnityEngine.Object.Destroy(Button);
                if (Panel != null) UnityEngine.Object.Destroy(Panel);
                if (WorldRoot != null) UnityEngine.Object.Destroy(WorldRoot);
                if (AudioRoot != null) UnityEngine.Object.Destroy(AudioRoot);
            }
        }

        /// <summary>
        /// Recent clock samples, at most eight, with the oldest dropped first.
        /// YoutubeClockRules.TryBest chooses _clock from them.
        /// </summary>
        private static readonly List<YoutubeClockSample> ClockSamples = [];
        /// <summary>
        /// Bindings by TV GUID string. There is one per bound TV, and Discover adds, rebuilds and
        /// removes them.
        /// </summary>
        private static readonly Dictionary<string, Binding> Bindings = new(StringComparer.Ordinal);
        /// <summary>
        /// Shared playback per TV GUID. The host writes it in Authorize; guests fill it from
        /// replies and snapshots.
        /// </summary>
        private static readonly Dictionary<string, TelevisionState> States = new(StringComparer.Ordinal);
        /// <summary>
        /// The host's replies by "playerCode/requestId". A retried request gets the same answer
        /// back instead of being applied twice.
        /// </summary>
        private static readonly ReplayCache<Reply> Decisions = new(8192, 120f);
        /// <summary>
        /// Last accepted request time per sender, for the 0.15 s spacing in Receive. ClockSenders
        /// serves the same role for clock asks with 1 s spacing.
        /// </summary>
        private static readonly Dictionary<ulong, float> Senders = [];
        private static readonly Dictionary<ulong, float> ClockSenders = [];
        /// <summary>
        /// Reused scratch list, so Discover can remove bindings without changing Bindings while it
        /// is enumerating.
        /// </summary>
        private static readonly List<string> Stale = [];
        /// <summary>
        /// _published holds the last snapshot text the host wrote, and clearing it forces
        /// NetworkTick to publish again. _lastSnapshot holds the guest's last applied text.
        /// _pending and _clockPending hold the ids of the outstanding request and clock ask.
        /// </summary>
        private static string _session = "", _published = "", _lastSnapshot = "", _pending = "", _clockPending = "";
        /// <summary>
        /// -1 never equals a furnishings revision, so the first Discover after a reset always
        /// scans.
        /// </summary>
        private static int _itemRevision = -1;

        /// <summary>
        /// Created once. It writes into whatever texture _upload holds, so PumpBrowser sets _upload
        /// right before calling ReadFrame.
        /// </summary>
        private static readonly Action<IntPtr, int> UploadFrame = (data, size) => _upload.LoadRawTextureData(data, size);
        /// <summary>
        /// Reused four-corner buffer for GetWorldCorners in OnScreen.
        /// </summary>
        private static readonly Il2CppStructArray<Vector3> ScreenCorners = new(4);
        /// <summary>
        /// Unity keys paired with the numeric key codes sent to the browser for them. Letters are
        /// handled separately in ForwardInput.
        /// </summary>
        private static readonly (KeyCode Unity, int Browser)[] BrowserKeys =
        [
            (KeyCode.Backspace, 8), (KeyCode.Tab, 9), (KeyCode.Return, 13), (KeyCode.Space, 32), (KeyCode.Delete, 46),
            (KeyCode.LeftArrow, 37), (KeyCode.UpArrow, 38), (KeyCode.RightArrow, 39), (KeyCode.DownArrow, 40),
            (KeyCode.Home, 36), (KeyCode.End, 35), (KeyCode.PageUp, 33), (KeyCode.PageDown, 34)
        ];
        /// <summary>
        /// Indexed by Unity's mouse button numbers: 0 is left, 1 is right and 2 is middle.
        /// </summary>
        private static readonly string[] BrowserMouseButtons = ["left", "right", "middle"];
        /// <summary>
        /// Set once the browser reports "webview2_missing". While it is non-empty and no browser
        /// exists, UseDecoder shows it instead of launching a new one.
        /// </summary>
        private static string _cannotStart = "";

        /// <summary>
        /// Milliseconds since system start. Wall-clock changes do not affect it, so it serves for
        /// round-trip timing and report ages.
        /// </summary>
        private static long Monotonic => Environment.TickCount64;
        /// <summary>
        /// Playback clock in Unix milliseconds. The host, and a guest with no clock sample yet, use
        /// local UTC. A guest with a sample projects the host's time from Monotonic, and falls back
        /// to UTC if the projection fails.
        /// </summary>
        private static long Now =>
            Host || !_clockReady ||
            !YoutubeClockRules.TryProject(_clock, Monotonic, out var serverTime) ?
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() :
                serverTime;
        /// <summary>
        /// A guest without a clock sample passes the state's own UpdatedAt, so Expected sees no
        /// time gap between the stored timestamp and now.
        /// </summary>
        private static long PlaybackNow(TelevisionState state) => Host || _clockReady ? Now : state.UpdatedAt;
        private static bool Loaded => Singleton<LoadManager>.Instance?.IsGameLoaded == true &&
                                      !Singleton<LoadManager>.Instance.IsLoading;
        private static bool Host => _mod?.IsHost == true;

        internal static void Initialize(BuilderMod mod) => _mod = mod;

        /// <summary>
        /// One summary line, then one line per shared state, with local browser details only for
        /// the TV that owns the browser, and finally the browser's own diagnostics. bestRtt is NaN
        /// when there are no samples.
        /// </summary>
        internal static IEnumerable<string> DiagnosticLines()
        {
            double bestRtt = ClockSamples.Count > 0 ? ClockSamples.Min(item => item.RttMilliseconds) : double.NaN;
            yield return FormattableString.Invariant(
                $"role={(Host ? "host" : "guest")}, session={_session}, clockReady={_clockReady}, clockSamples={ClockSamples.Count}, bestRttMs={bestRtt:F0}, televisions={Bindings.Count}, sharedStates={States.Count}, browser={(_browser == null ? "none" : (_browser.Failed ? "failed" : "running"))}");
            // Iterates a copy, so the sequence stays valid if States changes between yields.
            foreach (var state in States.Values.ToArray())
            {
                double expected = YoutubeTvRules.Expected(
                    state.Position, state.Paused, state.UpdatedAt, PlaybackNow(state));
                string line = FormattableString.Invariant(
                    $"TV {state.Guid[..Math.Min(8, state.Guid.Length)]}: video={(state.VideoId.Length > 0 ? state.VideoId : "none")}, paused={state.Paused}, revision={state.Revision}, sharedPosition={expected:F2}s");
                if (Bindings.TryGetValue(state.Guid, out var item) && item == _selected)
                {
                    double age = item.BrowserPositionAt > 0
                        ? (Monotonic - item.BrowserPositionAt) / 1000.0 : double.NaN;
                    // browserGain turns the sent thousandths into a percentage: a gain of 0.7 is
                    // sent as 700 and shown as 70.0%.
                    line += string.Create(CultureInfo.InvariantCulture,
                        $"; this PC: ready={item.BrowserReady}, local={item.BrowserPosition:F2}s " +
                        $"(report {age:F1}s old), drift={item.LastDrift:F2}s, buffering={item.BrowserBuffering}, " +
                        $"advert={item.BrowserAdvertisement}, correctiveSeeks={item.CorrectiveSeeks}, rebuffers={item.Rebuffers}, " +
                        $"seekLead={item.SeekLead:F2}s, misses={item.SeekMisses}, volume={item.Volume:F2}, " +
                        $"muted={item.Muted}, browserGain={(item.SentGain < 0 ? "not sent" : (item.SentGain / 10.0).ToString("F1", CultureInfo.InvariantCulture) + "%")}, " +
                        $"behindWall={item.Occluded}, error={item.Error}");
                }
                yield return line;
            }
            if (_browser != null)
            {
                yield return "Browser: " + _browser.Diagnostics;
            }
        }

        /// <summary>
        /// Wraps TickCore, where all the per-update work is done.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                TickCore();
            }
            finally
            {
            }
        }

        /// <summary>
        /// Order matters here. A session or lobby change resets everything before any message is
        /// read. Attach runs before NetworkTick so a new service is subscribed first. Discover and
        /// selection run on their own half-second timers. Browser pumping, gain, controls and input
        /// run on every call.
        /// </summary>
        private static void TickCore()
        {
            if (_mod == null || !_mod.WorldReady || !Loaded) return;
            var lobby = Singleton<Lobby>.Instance; ulong lobbyId = NativeLobbyIdentity.Id;
            if (_session != _mod.SessionId || _lobby != lobbyId)
            {
                // Reset blanks _session and _lobby, so they are assigned again after it.
                Reset(); _session = _mod.SessionId; _lobby = lobbyId;
            }
            if (Time.realtimeSinceStartup >= _nextNetwork)
            {
                _nextNetwork = Time.realtimeSinceStartup + 0.5f;
                Attach(lobby?._lobbyService); NetworkTick();
            }
            if (Time.realtimeSinceStartup >= _nextScan)
            {
                _nextScan = Time.realtimeSinceStartup + 0.5f;
                Discover();
            }
            // The world-space copy shows while the TV has an opened page or a shared video, and
            // hides while the native interface is open, because the picture then shows on the app
            // panel instead.
            foreach (var binding in Bindings.Values)
            {
                if (binding.Item == null || binding.Interface == null) continue;
                // Closes the app panel if the native interface closed without NativeClosed being
                // called.
                if (binding.PanelOpen && !binding.Interface.IsOpen) RestoreHome(binding);
                bool active = (binding.HasPage ||
                               (States.TryGetValue(binding.Item.GUID.ToString(), out var state) &&
                                state.VideoId.Length > 0)) && !binding.Interface.IsOpen;
                if (binding.WorldRoot.activeSelf != active) binding.WorldRoot.SetActive(active);
            }
            if (Time.realtimeSinceStartup >= _nextSelect)
            {
                _nextSelect = Time.realtimeSinceStartup + 0.5f;
                SelectDecoder();
            }
            PumpBrowser();
            UpdateGain();
            TickControls();
            if (_selected?.PanelOpen == true) ForwardInput(_selected);
        }

        /// <summary>
        /// Rebuilds bindings only when LiveFurnishings.Revision has moved. A TV whose setup failed,
        /// or which lacks the prefab or canvas, is therefore not tried again until the next
        /// furnishings change.
        /// </summary>
        private static void Discover()
        {
            LiveFurnishings.Refresh();
            if (_itemRevision == LiveFurnishings.Revision) return;
            _itemRevision = LiveFurnishings.Revision;
            HashSet<string> active = new(StringComparer.Ordinal);
            foreach (var item in LiveFurnishings.Items)
            {
                if (item == null || item.IsDestroyed ||
                    item.ItemInstance?.ID != "TV") continue;
                string id = item.GUID.ToString();
                active.Add(id);
                // A binding is rebuilt when the same GUID now refers to a different native object,
                // so it never holds on to a replaced item.
                if (!Bindings.TryGetValue(id, out var existing) || existing.Item == null ||
                    existing.Item.Pointer != item.Pointer)
                {
                    if (existing != null)
                    {
                        // The browser is stopped before Dispose if it was serving this binding, so
                        // no stale reports are applied to the new one.
                        if (_selected == existing) StopBrowser();
                        existing.Dispose(); Bindings.Remove(id);
                    }
                    var tv = item.GetComponentInChildren<Il2CppScheduleOne.TV.TVInterface>(true);
                    if (tv?.HomeScreen?.AppButtonPrefab == null || tv.Canvas == null) continue;
                    try { Bindings.Add(id, Create(item, tv)); }
                    catch (Exception exception) { _mod?.LoggerInstance.Warning("YouTube TV setup failed for " + id + ": " + exception); }
                }
            }
            Stale.Clear();
            foreach (var entry in Bindings)
            {
                if (!active.Contains(entry.Key) || entry.Value.Item == null || entry.Value.Item.IsDestroyed)
                    Stale.Add(entry.Key);
            }
            // Bindings whose TVs are gone are disposed. Only the host also drops their shared
            // state; guests keep theirs until a snapshot replaces it.
            foreach (string id in Stale)
            {
                if (_selected == Bindings[id]) StopBrowser();
                Bindings[id].Dispose(); Bindings.Remove(id);
                if (Host) States.Remove(id);
            }
        }

        /// <summary>
        /// Adds the YouTube app to one TV: a button on its home screen, the app panel on its canvas,
        /// a copy of the picture on the screen for when the interface is closed, and a sound point.
        /// </summary>
        private static Binding Create(BuildableItem item, Il2CppScheduleOne.TV.TVInterface tv)
        {
            // Uses the font of any loaded Text and falls back to Unity's built-in runtime font.
            // Both the font and the generated icon are shared by all TVs.
            _font ??= UnityEngine.Resources.FindObjectsOfTypeAll<Text>().FirstOrDefault(t => t.font != null)?.font
                      ?? UnityEngine.Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _icon ??= Icon();
            var binding = new Binding { Item = item, Interface = tv, Home = tv.HomeScreen };
            try
            {
                var home = tv.HomeScreen.transform;
                // The game's own app button prefab is cloned, so it matches the home screen's
                // layout and selection handling.
                binding.Button = UnityEngine.Object.Instantiate(tv.HomeScreen.AppButtonPrefab, home);
                binding.Button.name = "YouTube"; binding.Button.SetActive(true);
                // The last image is the prefab's innermost one, its icon.
                var images = binding.Button.GetComponentsInChildren<Image>(true);
                if (images.Length > 0) images[^1].sprite = _icon;
                foreach (var text in binding.Button.GetComponentsInChildren<Text>(true)) text.text = "YouTube";
                foreach (var text in binding.Button.GetComponentsInChildren<Il2CppTMPro.TextMeshProUGUI>(true)) text.text = "YouTube";
                // The delegate is kept on the binding so Dispose can remove the same listener.
                binding.AppAction = (UnityAction)new Action(() => OpenApp(binding));
                binding.Button.GetComponent<Button>()?.onClick.AddListener(binding.AppAction);
                // Every part of the home screen, the app button included, hides while the app is open.
                binding.NativeParts = Enumerable.Range(0, home.childCount).Select(i => home.GetChild(i).gameObject).ToArray();
                binding.NativeActive = new bool[binding.NativeParts.Length];

                // Frames arrive top-down in BGRA, so the picture is drawn with its rows flipped.
                binding.Texture = new Texture2D(YoutubeBrowserConnection.FrameWidth, YoutubeBrowserConnection.FrameHeight,
                    TextureFormat.BGRA32, false) { name = "YouTube TV " + item.GUID, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                // 685 by 385.3125 is a 16:9 area (685 × 9 / 16 = 385.3125) filling the TV canvas.
                var full = new Vector2(685f, 385.3125f);
                binding.Panel = Element("YouTube", tv.Canvas.transform, Vector2.zero, full);
                binding.Panel.AddComponent<Image>().color = Color.black;
                var panel = binding.Panel.transform;
                binding.Viewport = Element("Picture", panel, Vector2.zero, full).AddComponent<RawImage>();
                // A uvRect height of -1 starting at v = 1 draws the texture vertically flipped.
                binding.Viewport.texture = binding.Texture; binding.Viewport.uvRect = new Rect(0f, 1f, 1f, -1f);
                binding.Toolbar = Element("Toolbar", panel, new Vector2(0f, 177f), new Vector2(685f, 30f));
                var bar = binding.Toolbar.transform; var size = new Vector2(66f, 24f);
                Button(bar, "Back", new Vector2(-306f, 0f), size, () => BrowserCommand(binding, "back"));
                Button(bar, "Forward", new Vector2(-236f, 0f), size, () => BrowserCommand(binding, "forward"));
                Button(bar, "Home", new Vector2(-166f, 0f), size, () => BrowserCommand(binding, "home"));
                // The browser is told about a toggle only if this TV owns it. Otherwise UseDecoder
                // sends the current AdBlock value when the TV is selected.
                binding.AdBlockLabel = Button(bar, "Ad block: on", new Vector2(-62f, 0f), new Vector2(134f, 24f), () =>
                {
                    binding.AdBlock = !binding.AdBlock; binding.AdBlockLabel.text = binding.AdBlock ? "Ad block: on" : "Ad block: off";
                    if (_selected == binding) _browser?.Send(new { type = "adBlock", value = binding.AdBlock });
                }).GetComponentInChildren<Text>();
                // Declared before the button so the click handler can reach the label it belongs
                // to.
                Text mute = null;
                mute = Button(bar, "Mute", new Vector2(42f, 0f), size, () =>
                { binding.Muted = !binding.Muted; mute.text = binding.Muted ? "Unmute" : "Mute"; }).GetComponentInChildren<Text>();
                // Volume moves in steps of a tenth, rounded after each step so float error does
                // not build up, and clamped to 0..1. For example, 0.7 + 0.1 gives 0.8, while 1.0 +
                // 0.1 gives 1.1 and is clamped to 1.
                void Step(float by)
                {
                    binding.Volume = Mathf.Clamp01(Mathf.Round((binding.Volume + by) * 10f) / 10f);
                    binding.Status.text = "Volume " + Mathf.RoundToInt(binding.Volume * 100f).ToString(CultureInfo.InvariantCulture) + "%";
                }
                Button(bar, "-", new Vector2(100f, 0f), new Vector2(38f, 24f), () => Step(-0.1f));
                Button(bar, "+", new Vector2(142f, 0f), new Vector2(38f, 24f), () => Step(0.1f));
                Button(bar, "Full screen", new Vector2(290f, 0f), new Vector2(100f, 24f), () => SetFullscreen(binding, true));
                binding.Footer = Element("Footer", panel, new Vector2(0f, -182.5f), new Vector2(685f, 20f));
                binding.Status = Label(binding.Footer.transform, "Loading YouTube…", new Vector2(-55f, 0f), new Vector2(560f, 20f), 13, TextAnchor.MiddleLeft);
                binding.TimeLabel = Label(binding.Footer.transform, "0:00", new Vector2(285f, 0f), new Vector2(100f, 20f), 13, TextAnchor.MiddleRight);
                // The exit button is the holder's first child; ForwardInput keeps clicks on it.
                binding.ExitFull = Element("Exit full screen", panel, Vector2.zero, full);
                Button(binding.ExitFull.transform, "Exit full screen", new Vector2(270f, 170f), new Vector2(130f, 26f), () => SetFullscreen(binding, false));
                // The panel starts in windowed layout and hidden. OpenApp shows it.
                SetFullscreen(binding, false); binding.Panel.SetActive(false);

                // The world copy sits where the TV's canvas is, one sorting step above it.
                var screen = tv.Canvas.GetComponent<RectTransform>();
                // Sized to the TV canvas and placed at its local transform, so the copy covers the
                // native screen exactly.
                binding.WorldRoot = Element("YouTube TV screen", screen.parent, Vector2.zero, screen.rect.size);
                var root = binding.WorldRoot.transform;
                root.localPosition = screen.localPosition; root.localRotation = screen.localRotation; root.localScale = screen.localScale;
                var canvas = binding.WorldRoot.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.WorldSpace; canvas.sortingOrder = tv.Canvas.sortingOrder + 1;
                binding.Video = Element("Picture", root, Vector2.zero, screen.rect.size).AddComponent<RawImage>();
                binding.Video.texture = binding.Texture; binding.Video.uvRect = new Rect(0f, 1f, 1f, -1f); binding.Video.raycastTarget = false;
                binding.WorldRoot.SetActive(false);
                // Parented to the TV item so it moves with it, and placed at the screen's world
                // position. UpdateGain measures distance and occlusion from here.
                binding.AudioRoot = new GameObject("YouTube TV sound");
                binding.AudioRoot.transform.SetParent(item.transform, false);
                binding.AudioRoot.transform.position = screen.position;
                return binding;
            }
            catch { binding.Dispose(); throw; }
        }

        /// <summary>
        /// Makes a centre-anchored, centre-pivoted RectTransform on layer 5, Unity's built-in UI
        /// layer, so positions are offsets from the parent's centre.
        /// </summary>
        private static GameObject Element(string name, Transform parent, Vector2 position, Vector2 size)
        {
            var obj = new GameObject(name) { layer = 5 };
            var rect = obj.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.pivot = new Vector2(0.5f, 0.5f); rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position; rect.sizeDelta = size;
            return obj;
        }

        private static Text Label(Transform parent, string text, Vector2 position, Vector2 size, int pixels,
            TextAnchor alignment)
        {
            // Built at twice the size and font size and then scaled by half, so text renders with
            // twice the pixels in the same footprint. For example, 13 px text uses font size 26 in
            // a 2× rect.
            var label = Element(text, parent, position, size * 2f).AddComponent<Text>();
            label.rectTransform.localScale = new Vector3(0.5f, 0.5f, 1f);
            label.font = _font; label.text = text; label.color = Color.white; label.fontSize = pixels * 2;
            label.alignment = alignment; label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate; label.supportRichText = false; label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// A solid-coloured button with a centred label. The action runs on click.
        /// </summary>
        private static Button Button(Transform parent, string text, Vector2 position, Vector2 size, Action action)
        {
            var obj = Element(text, parent, position, size);
            var image = obj.AddComponent<Image>(); image.color = new Color(0.2f, 0.38f, 0.52f);
            var button = obj.AddComponent<Button>(); button.targetGraphic = image;
            Label(obj.transform, text, Vector2.zero, size, 17, TextAnchor.MiddleCenter);
            button.onClick.AddListener((UnityAction)new Action(() => action()));
            return button;
        }

        /// <summary>
        /// Draws the icon procedurally as a 512×512 texture and wraps it in a sprite.
        /// </summary>
        private static Sprite Icon()
        {
            var texture = new Texture2D(512, 512, TextureFormat.RGBA32, false)
            { name = "Build-A-Base YouTube app icon", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[512 * 512];
            for (int y = 0; y < 512; y++)
            {
                for (int x = 0; x < 512; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    // Signed distance to a rounded rectangle with half-extents 160 by 92 and
                    // corner radius 64, so the shape spans 448 by 312 pixels. alpha then gives a
                    // one-pixel soft edge.
                    float dx = Math.Abs(px - 256f) - 160f, dy = Math.Abs(py - 256f) - 92f;
                    float distance = MathF.Sqrt(Math.Max(dx, 0) * Math.Max(dx, 0) +
                        Math.Max(dy, 0) * Math.Max(dy, 0)) + MathF.Min(Math.Max(dx, dy), 0) - 64f;
                    float alpha = Math.Clamp(0.5f - distance, 0, 1);
                    // Signed distance to a triangle with its flat side at x = 210 and its tip at x
                    // = 340. The slope 0.6 gives half-height 78 at x = 210, and dividing by sqrt(1
                    // + 0.6²) normalises the slanted edge.
                    float play = Math.Min(px - 210f, ((340f - px) * 0.6f - Math.Abs(py - 256f)) / MathF.Sqrt(1.36f));
                    float mark = Math.Clamp(0.5f + play, 0, 1);
                    // mark blends from red (229, 38, 38) outside the triangle to white inside it.
                    pixels[y * 512 + x] = new Color32((byte)MathF.Round(229 + 26 * mark),
                        (byte)MathF.Round(38 + 217 * mark), (byte)MathF.Round(38 + 217 * mark), (byte)MathF.Round(alpha * 255));
                }
            }
            texture.SetPixels32(pixels); texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 512, 512), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Refuses while the world or the TV is not ready or the player fails Validate. A second
        /// call while the panel is open does nothing. Opening hides the home screen and remembers
        /// which parts were active, and HasPage keeps the world copy showing after the interface
        /// closes.
        /// </summary>
        private static void OpenApp(Binding binding)
        {
            if (_mod?.WorldReady != true || !Loaded || !binding.Interface.IsOpen ||
                _mod.InputBlocked) { _mod?.Notify("Wait until the TV is ready.", 4f); return; }
            if (!Validate(binding.Item, Player.Local, out string reason))
            {
                _mod.Notify(reason, 4f);
                return;
            }
            if (binding.PanelOpen) return;
            binding.PanelOpen = true;
            for (int i = 0; i < binding.NativeParts.Length; i++)
            {
                var part = binding.NativeParts[i];
                binding.NativeActive[i] = part.activeSelf; part.SetActive(false);
            }
            // SetAsLastSibling draws the panel above the canvas's other children.
            binding.Panel.SetActive(true); binding.Panel.transform.SetAsLastSibling(); binding.HasPage = true;
            binding.Status.text = "Use YouTube’s search and video controls.";
            // Makes this TV the browser's owner, starting the browser if needed.
            UseDecoder(binding);
        }

        /// <summary>
        /// Input is released before PanelOpen is cleared, so held keys and buttons get their up
        /// events. Fullscreen is left, and each home part gets back its remembered active state.
        /// </summary>
        private static void RestoreHome(Binding binding)
        {
            if (!binding.PanelOpen) return;
            ReleaseInput(binding);
            binding.PanelOpen = false; SetFullscreen(binding, false);
            if (binding.Panel != null) binding.Panel.SetActive(false);
            for (int i = 0; i < binding.NativeParts.Length; i++)
            {
                if (binding.NativeParts[i] != null) binding.NativeParts[i].SetActive(binding.NativeActive[i]);
            }
        }

        /// <summary>
        /// Matches the native interface by pointer. Both closing and opening return that TV to its
        /// home screen.
        /// </summary>
        internal static void NativeClosed(Il2CppScheduleOne.TV.TVInterface tv)
        {
            foreach (var binding in Bindings.Values)
                if (binding.Interface != null && binding.Interface.Pointer == tv.Pointer)
                { RestoreHome(binding); return; }
        }

        internal static void NativeOpened(Il2CppScheduleOne.TV.TVInterface tv)
        {
            foreach (var binding in Bindings.Values)
                if (binding.Interface != null && binding.Interface.Pointer == tv.Pointer)
                { RestoreHome(binding); return; }
        }

        /// <summary>
        /// Acts only for the open panel of the selected TV. "home" with a shared video asks for a
        /// shared stop instead; UseDecoder then navigates to LastUrl once the state has no video.
        /// </summary>
        private static void BrowserCommand(Binding binding, string op)
        {
            if (!binding.PanelOpen || _selected != binding) return;
            if (op == "home")
            {
                binding.LastUrl = "https://www.youtube.com/";
                if (States.TryGetValue(binding.Item.GUID.ToString(), out var shared) && shared.VideoId.Length > 0)
                {
                    RequestControl(binding, "stop", "", 0); return;
                }
            }
            _browser?.Send(new { type = op });
        }

        /// <summary>
        /// Fullscreen hides the toolbar and footer and shows the exit button. The windowed viewport
        /// is 592 by 333, also 16:9, set 5.5 units lower to fit between the bars.
        /// </summary>
        private static void SetFullscreen(Binding binding, bool fullscreen)
        {
            binding.Fullscreen = fullscreen;
            if (binding.Toolbar != null) binding.Toolbar.SetActive(!fullscreen);
            if (binding.Footer != null) binding.Footer.SetActive(!fullscreen);
            if (binding.ExitFull != null) binding.ExitFull.SetActive(fullscreen);
            if (binding.Viewport != null)
            {
                var rect = binding.Viewport.rectTransform;
                rect.anchoredPosition = fullscreen ? Vector2.zero : new Vector2(0, -5.5f);
                rect.sizeDelta = fullscreen ? new Vector2(685f, 385.3125f) : new Vector2(592f, 333f);
            }
        }

        /// <summary>
        /// Bit flags sent with mouse and key events: 2 for Shift, 4 for Control and 8 for Alt.
        /// </summary>
        private static int Modifiers() =>
            (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 2 : 0) |
            (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? 4 : 0) |
            (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ? 8 : 0);

        /// <summary>
        /// Forwards mouse and keyboard input from the game to the browser page while the selected
        /// TV's panel is open and its page has loaded.
        /// </summary>
        private static void ForwardInput(Binding binding)
        {
            if (_browser == null || !binding.PageReady || !binding.Interface.IsOpen) return;
            var rect = binding.Viewport.rectTransform;
            var camera = binding.Interface.Canvas.worldCamera ?? PlayerSingleton<PlayerCamera>.Instance.Camera;
            // inside is true only when the cursor maps into the viewport rectangle.
            bool inside = RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, Input.mousePosition, camera,
                out var local) && rect.rect.Contains(local);
            // In fullscreen, clicks on the exit button, the holder's first child, stay with the
            // game UI.
            if (inside && binding.Fullscreen && RectTransformUtility.RectangleContainsScreenPoint(
                binding.ExitFull.transform.GetChild(0).GetComponent<RectTransform>(), Input.mousePosition, camera)) inside = false;
            if (inside)
            {
                // Maps the cursor to the 1280×720 frame with y measured from the top. The centre
                // of the viewport becomes (640, 360), and values are clamped to the frame edges.
                int x = Math.Clamp((int)((local.x - rect.rect.xMin) / rect.rect.width * 1280), 0, 1279);
                int y = Math.Clamp((int)((rect.rect.yMax - local.y) / rect.rect.height * 720), 0, 719);
                if (x != binding.PointerX || y != binding.PointerY)
                {
                    binding.PointerX = x; binding.PointerY = y;
                    _browser.Send(new { type = "mouseMove", x, y });
                }
                float scroll = Input.mouseScrollDelta.y;
                if (scroll != 0)
                    _browser.Send(new { type = "wheel", x, y, deltaY = Math.Clamp((int)(scroll * 120), -2400, 2400) });
            }
            for (int i = 0; i < 3; i++)
            {
                if (Input.GetMouseButtonDown(i))
                {
                    // Any click updates focus: a click outside the page takes focus away and stops
                    // key forwarding below.
                    if (binding.InputFocus != inside) _browser.Send(new { type = "focus", value = inside });
                    binding.InputFocus = inside;
                    if (inside)
                    {
                        binding.LocalControlUntil = Time.realtimeSinceStartup + 2; binding.PointerButtons[i] = true;
                        _browser.Send(new { type = "mouseButton", x = binding.PointerX, y = binding.PointerY,
                            button = BrowserMouseButtons[i], down = true, mods = Modifiers() });
                    }
                }
                // An up is sent only for buttons whose down was forwarded, so releasing outside
                // the page still completes a press that began inside it.
                if (Input.GetMouseButtonUp(i) && binding.PointerButtons[i])
                {
                    binding.PointerButtons[i] = false;
                    _browser.Send(new { type = "mouseButton", x = binding.PointerX, y = binding.PointerY,
                        button = BrowserMouseButtons[i], down = false });
                }
            }
            // Without focus, keys still held are released and no keys or text are forwarded.
            if (!binding.InputFocus) { ReleaseKeys(binding); return; }
            int mods = Modifiers();
            foreach (var key in BrowserKeys)
            {
                if (Input.GetKeyDown(key.Unity))
                {
                    binding.LocalControlUntil = Time.realtimeSinceStartup + 2; binding.Keys.Add(key.Browser);
                    _browser.Send(new { type = "key", phase = "down", key = key.Browser, mods });
                }
                if (Input.GetKeyUp(key.Unity) && binding.Keys.Remove(key.Browser))
                    _browser.Send(new { type = "key", phase = "up", key = key.Browser, mods });
            }
            for (int i = 0; i < 26; i++)
            {
                // Unity's letter KeyCodes run from 97 to 122 for A to Z, and are sent as browser
                // codes 65 to 90.
                int unity = 97 + i, virtualKey = 65 + i;
                if (Input.GetKeyDown((KeyCode)unity))
                {
                    binding.LocalControlUntil = Time.realtimeSinceStartup + 2; binding.Keys.Add(virtualKey);
                    _browser.Send(new { type = "key", phase = "down", key = virtualKey, mods });
                }
                if (Input.GetKeyUp((KeyCode)unity) && binding.Keys.Remove(virtualKey))
                    _browser.Send(new { type = "key", phase = "up", key = virtualKey, mods });
            }
            // Typed text is skipped while Control or Alt is held (bits 4 and 8, mask 12). Control
            // characters are removed, and the rest is sent in pieces of at most 256 characters.
            if ((mods & 12) == 0 && Input.inputString.Length > 0)
            {
                var text = new StringBuilder(Input.inputString.Length);
                foreach (char value in Input.inputString) if (!char.IsControl(value)) text.Append(value);
                for (int offset = 0; offset < text.Length; offset += 256)
                    _browser.Send(new
                    {
                        type = "text",
                        value = text.ToString(offset, Math.Min(256, text.Length - offset))
                    });
            }
            // Escape leaves fullscreen.
            if (binding.Fullscreen && Input.GetKeyDown(KeyCode.Escape)) SetFullscreen(binding, false);
        }

        /// <summary>
        /// Key-ups are sent only if this binding owns the browser. The set is cleared either way,
        /// so a later selection starts with no held keys.
        /// </summary>
        private static void ReleaseKeys(Binding binding)
        {
            if (_selected == binding && _browser != null)
                foreach (int key in binding.Keys)
                    _browser.Send(new { type = "key", phase = "up", key, mods = 0 });
            binding.Keys.Clear();
        }

        /// <summary>
        /// Releases held keys and mouse buttons and drops focus. Browser messages go out only if
        /// this binding is selected; local flags are cleared in every case.
        /// </summary>
        private static void ReleaseInput(Binding binding)
        {
            ReleaseKeys(binding);
            for (int i = 0; i < 3; i++)
            {
                if (!binding.PointerButtons[i]) continue;
                binding.PointerButtons[i] = false;
                if (_selected == binding) _browser?.Send(new { type = "mouseButton", x = binding.PointerX,
                    y = binding.PointerY, button = BrowserMouseButtons[i], down = false });
            }
            if (binding.InputFocus && _selected == binding) _browser?.Send(new { type = "focus", value = false });
            binding.InputFocus = false;
        }

        /// <summary>
        /// The default reason is returned when the player is missing, inactive, dead or arrested,
        /// or when the item is not a TV. Otherwise UsefulHomes.ValidateUse decides and supplies its
        /// own reason.
        /// </summary>
        private static bool Validate(BuildableItem item, Player actor, out string reason)
        {
            reason = "The television is not available in an owned home.";
            if (actor == null || !actor.IsSpawned || !actor.gameObject.activeInHierarchy || actor.Health?.IsAlive == false ||
                actor.IsArrested || item?.ItemInstance?.ID != "TV") return false;
            return UsefulHomes.ValidateUse(item, actor, out reason);
        }

        /// <summary>
        /// Queues a control and tries to send it. If the TV is not usable, the browser is put back
        /// to the shared state with ReplayAuthorized, undoing whatever the page did locally.
        /// </summary>
        private static void RequestControl(Binding binding, string action, string video, double position)
        {
            if (_mod == null || _mod.InputBlocked || !binding.Interface.IsOpen)
            {
                binding.Status.text = "The TV is not ready."; ReplayAuthorized(binding); return;
            }
            if (!Validate(binding.Item, Player.Local, out string reason))
            {
                binding.Status.text = reason; ReplayAuthorized(binding); return;
            }
            // "load" and "stop" replace the whole queue. Any other action replaces an earlier one
            // of the same kind, and play and pause replace each other. For example, with [seek,
            // pause] queued, a play leaves [seek, play].
            if (action is "load" or "stop") binding.Controls.Clear();
            else binding.Controls.RemoveAll(control => control.Action == action ||
                ((action is "play" or "pause") &&
                 control.Action is "play" or "pause"));
            if (binding.Controls.Count >= 4) binding.Controls.RemoveAt(0);
            binding.Controls.Add(new ControlIntent(action, video, position));
            FlushControl(binding);
        }

        /// <summary>
        /// Sends the oldest queued intent. Only one request is in flight at a time, with at least
        /// 0.2 s between sends, and the TV is checked again at send time, clearing the queue if it
        /// is no longer usable. Revision is the shared revision this client holds.
        /// </summary>
        private static void FlushControl(Binding binding)
        {
            if (_pendingRequest != null || binding.Controls.Count == 0 ||
                Time.realtimeSinceStartup - _lastRequest < 0.2f) return;
            if (_mod == null || _mod.InputBlocked || !binding.PanelOpen || !binding.Interface.IsOpen ||
                !Validate(binding.Item, Player.Local, out string reason))
            { binding.Controls.Clear(); ReplayAuthorized(binding); return; }
            _lastRequest = Time.realtimeSinceStartup;
            var intent = binding.Controls[0]; binding.Controls.RemoveAt(0);
            string guidText = binding.Item.GUID.ToString();
            int sharedRevision = States.TryGetValue(guidText, out var shared) ? shared.Revision : 0;
            var request = new Request
            {
                Session = _session, Id = System.Guid.NewGuid().ToString("N"), PlayerCode = Player.Local.PlayerCode,
                Guid = guidText, Action = intent.Action, VideoId = intent.VideoId, Position = intent.Position,
                Revision = sharedRevision
            };
            // The host decides its own controls directly and applies the result with UseDecoder at
            // once. A refusal is shown and the browser is reset to the shared state.
            if (Host)
            {
                var own = Authorize(request, Player.Local);
                if (own.Reason.Length > 0)
                { _mod.Notify(own.Reason, 4f); binding.Status.text = PlayerText.Show(own.Reason); ReplayAuthorized(binding); return; }
                _published = ""; UseDecoder(binding);
            }
            else if (_service == null || _lobby == 0)
            {
                binding.Status.text = "Waiting for the host’s TV session."; binding.Controls.Clear(); ReplayAuthorized(binding);
            }
            else { _pending = request.Id; _pendingRequest = request;
                _pendingRetry = Time.realtimeSinceStartup + 1f; _pendingDeadline = Time.realtimeSinceStartup + 20f;
                _service.SendMessage(Ask + Codec.Encode(request)); binding.Status.text = "Waiting for the host…"; }
        }

        /// <summary>
        /// Handles the guest's outstanding request: after the deadline it is dropped and the TV
        /// shows the last shared state. Before it, the identical request is resent, so the host's
        /// Decisions returns the same reply instead of applying it twice.
        /// </summary>
        private static void TickControls()
        {
            if (_pendingRequest != null)
            {
                if (Time.realtimeSinceStartup >= _pendingDeadline)
                {
                    string guid = _pendingRequest.Guid; _pendingRequest = null; _pending = "";
                    if (Bindings.TryGetValue(guid, out var binding))
                    { binding.Controls.Clear(); _mod?.Notify("The host did not answer. Showing the last shared TV state.", 4f);
                      ReplayAuthorized(binding); }
                }
                else if (Time.realtimeSinceStartup >= _pendingRetry && _service != null)
                { _pendingRetry = Time.realtimeSinceStartup + 1f; _service.SendMessage(Ask + Codec.Encode(_pendingRequest)); }
            }
            // Once nothing is pending, at most one binding's queue is flushed per call.
            if (_pendingRequest == null) foreach (var binding in Bindings.Values)
                    if (binding.Controls.Count > 0) { FlushControl(binding); break; }
        }

        /// <summary>
        /// The host's decision on a control. Checks run in order: session and request shape, player
        /// access, the cap on TVs with state, then revision. The new state goes into States only
        /// when the action succeeds, and every success raises Revision by one; checked makes an
        /// overflow throw.
        /// </summary>
        private static Reply Authorize(Request request, Player actor)
        {
            var reply = new Reply { Session = _session, Id = request.Id, PlayerCode = request.PlayerCode, Guid = request.Guid };
            if (!Host || !Loaded || _mod?.WorldReady != true || !ValidRequest(request))
            { reply.Reason = "The host’s TV session is not ready."; return reply; }
            if (!Validate(UsefulHomes.Find(request.Guid), actor, out string access))
            { reply.Reason = access; return reply; }
            if (!States.TryGetValue(request.Guid, out var state))
            {
                if (States.Count >= YoutubeTvRules.MaxTelevisions)
                { reply.Reason = "Too many TVs have active playback state."; return reply; }
                // A TV without state starts empty here but is only stored if the action is
                // accepted.
                state = new TelevisionState { Guid = request.Guid, UpdatedAt = Now };
            }
            // On a revision refusal the current state goes back with the reason, so the sender can
            // catch up before retrying.
            if (!YoutubeTvRules.Revision(request.Revision, state.Revision))
            { reply.Reason = "The TV changed. Try that control again."; reply.State = state.Copy(); return reply; }
            var next = state.Copy();
            // The stored position is first moved to the expected playhead and UpdatedAt is reset,
            // so a pause or play continues from where playback is now.
            next.Position = YoutubeTvRules.Expected(next.Position, next.Paused, next.UpdatedAt, PlaybackNow(next));
            next.UpdatedAt = Now;
            switch (request.Action)
            {
                case "load":
                    next.VideoId = request.VideoId; next.Position = request.Position; next.Paused = false; break;
                case "play":
                    if (next.VideoId.Length == 0) { reply.Reason = "Choose a video first."; return reply; }
                    next.Paused = false; break;
                case "pause":
                    next.Paused = true; break;
                case "seek":
                    if (next.VideoId.Length == 0) { reply.Reason = "Choose a video first."; return reply; }
                    next.Position = request.Position; break;
                case "stop":
                    next.VideoId = ""; next.Position = 0; next.Paused = true; break;
                default: reply.Reason = "Unknown TV control."; return reply;
            }
            next.Revision = checked(state.Revision + 1); States[request.Guid] = next; reply.State = next.Copy();
            _published = ""; return reply;
        }

        /// <summary>
        /// Accepts only protocol 14 in the current session, with an "N"-form request id, a GUID for
        /// the TV, a player code of 1 to 32 characters, a known action, a non-negative revision and
        /// a valid position. "load" must carry a valid video id, and every other action must carry
        /// none.
        /// </summary>
        private static bool ValidRequest(Request request) => request != null && request.Protocol == 14 &&
            request.Session == _session && System.Guid.TryParseExact(request.Id, "N", out _) &&
            System.Guid.TryParse(request.Guid, out _) && request.PlayerCode.Length is > 0 and <= 32 &&
            request.Action is "load" or "play" or "pause" or "seek" or "stop" &&
            request.Revision >= 0 && YoutubeTvRules.Position(request.Position) &&
            (request.Action != "load" || YoutubeTvRules.VideoId(request.VideoId)) &&
            (request.Action == "load" || request.VideoId.Length == 0);

        /// <summary>
        /// A state must have a GUID, a valid or empty video id, a valid position, a non-negative
        /// revision and a positive UpdatedAt. The host, or a guest with a clock, also rejects
        /// timestamps more than 300000 ms (five minutes) past Now. A guest without a clock skips
        /// that test, since its Now is only its own wall clock.
        /// </summary>
        private static bool ValidState(TelevisionState state) => state != null && System.Guid.TryParse(state.Guid, out _) &&
            (state.VideoId.Length == 0 || YoutubeTvRules.VideoId(state.VideoId)) &&
            YoutubeTvRules.Position(state.Position) && state.Revision >= 0 && state.UpdatedAt > 0 &&
            (!Host && !_clockReady || state.UpdatedAt <= Now + 300000);

        /// <summary>
        /// Subscribes once per service object. A new service replaces the old subscription and
        /// clears _published and _lastSnapshot, so the host publishes again and a guest re-applies
        /// the lobby data.
        /// </summary>
        private static void Attach(ILobbyService service)
        {
            if (service == null || _lobby == 0) { Detach(); return; }
            if (_service?.Pointer == service.Pointer) return;
            Detach();
            _service = service;
            _callback = (Il2CppSystem.Action<string>)new Action<string>(message => Receive(message, SteamMessageSender.Sender));
            _service.OnLobbyMessage += _callback;
            _published = ""; _lastSnapshot = "";
        }

        /// <summary>
        /// Unsubscribes if possible, ignoring any error from a service that is already gone, and
        /// always forgets both references.
        /// </summary>
        private static void Detach()
        {
            if (_service != null && _callback != null)
            {
                try { _service.OnLobbyMessage -= _callback; } catch { }
            }
            _service = null; _callback = null;
        }

        /// <summary>
        /// Entry point for lobby messages. Messages from sender 0, over 3000 characters, or
        /// arriving before the world is loaded or during a session change are dropped. Any
        /// exception while handling a message is logged and the message ignored.
        /// </summary>
        internal static void Receive(string message, ulong sender)
        {
            if (sender == 0 || _mod?.WorldReady != true || !Loaded || message.Length > 3000 ||
                _session != _mod.SessionId || _service == null) return;
            try
            {
                // The host answers a clock ask only from the lobby member whose id matches the
                // message's player code, at most once a second per sender, and for at most 64
                // distinct senders.
                if (Host && message.StartsWith(ClockAsk, StringComparison.Ordinal))
                {
                    var clock = Codec.Decode<ClockMessage>(message[ClockAsk.Length..], MaxDecoded);
                    if (!ValidClock(clock) || clock.PlayerCode != sender.ToString(CultureInfo.InvariantCulture) ||
                        !_service.GetPlayerIds().Contains(clock.PlayerCode)) return;
                    if (ClockSenders.TryGetValue(sender, out float last) && Time.realtimeSinceStartup - last < 1f) return;
                    if (!ClockSenders.ContainsKey(sender) && ClockSenders.Count >= 64) return;
                    ClockSenders[sender] = Time.realtimeSinceStartup; clock.ServerNow = Now;
                    _service.SendMessage(ClockAnswer + Codec.Encode(clock));
                }
                else if (!Host && message.StartsWith(ClockAnswer, StringComparison.Ordinal) && _lobby != 0 &&
                         SteamMatchmaking.GetLobbyOwner(new CSteamID(_lobby)).m_SteamID == sender)
                {
                    var clock = Codec.Decode<ClockMessage>(message[ClockAnswer.Length..], MaxDecoded);
                    if (!ValidClock(clock) || clock.PlayerCode != Player.Local?.PlayerCode ||
                        clock.Id != _clockPending || clock.SentAt != _clockSentAt) return;
                    if (YoutubeClockRules.TrySample(clock.ServerNow, _clockSentAt, Monotonic, out var sample))
                    {
                        ClockSamples.Add(sample); if (ClockSamples.Count > 8) ClockSamples.RemoveAt(0);
                        // The best recent sample is used, and the new sample when TryBest finds
                        // none. The next ask comes 1.5 s later until five samples exist, then
                        // after 10 s; NetworkTick's 3 s schedule covers answers that never arrive.
                        _clock = YoutubeClockRules.TryBest(ClockSamples, Monotonic, 180000.0, out var best) ? best : sample;
                        _clockReady = true; _clockPending = "";
                        _nextClock = Time.realtimeSinceStartup + (ClockSamples.Count < 5 ? 1.5f : 10f);
                    }
                }
                else if (!Host && message.StartsWith(StatePush, StringComparison.Ordinal) && _lobby != 0 &&
                         SteamMatchmaking.GetLobbyOwner(new CSteamID(_lobby)).m_SteamID == sender)
                    ApplySnapshot(message[StatePush.Length..]);
                else if (Host && message.StartsWith(Ask, StringComparison.Ordinal))
                {
                    var request = Codec.Decode<Request>(message[Ask.Length..], MaxDecoded);
                    if (!ValidRequest(request) || request.PlayerCode != sender.ToString(CultureInfo.InvariantCulture) ||
                        !_service.GetPlayerIds().Contains(request.PlayerCode)) return;
                    string key = request.PlayerCode + "/" + request.Id;
                    // A repeated request id gets the cached reply before any rate limit, so
                    // retries always receive an answer.
                    if (Decisions.TryGetValue(key, out var prior)) { _service.SendMessage(Answer + Codec.Encode(prior)); return; }
                    if (!Decisions.HasRoom(Time.realtimeSinceStartup)) return;
                    // New requests from one sender need 0.15 s between them.
                    if (Senders.TryGetValue(sender, out float last) && Time.realtimeSinceStartup - last < 0.15f) return;
                    Senders[sender] = Time.realtimeSinceStartup;
                    var actor = Player.PlayerList.ToArray().FirstOrDefault(p => p != null && p.PlayerCode == request.PlayerCode);
                    var reply = actor != null ? Authorize(request, actor) : new Reply
                    {
                        Session = _session, Id = request.Id, PlayerCode = request.PlayerCode, Guid = request.Guid,
                        Reason = "Your player has not finished loading."
                    };
                    // The reply goes out as a lobby message. Each guest ignores replies whose
                    // player code and id do not match its own pending request.
                    Decisions.Set(key, reply, Time.realtimeSinceStartup); _service.SendMessage(Answer + Codec.Encode(reply));
                }
                else if (!Host && _lobby != 0 && SteamMatchmaking.GetLobbyOwner(new CSteamID(_lobby)).m_SteamID == sender &&
                         message.StartsWith(Answer, StringComparison.Ordinal))
                {
                    // Accepted only for this guest's pending request on the same TV, with any
                    // returned state naming that TV. The pending slot is then freed, and a valid
                    // state is kept unless it is older than the current one.
                    var reply = Codec.Decode<Reply>(message[Answer.Length..], MaxDecoded);
                    if (reply.Session != _session || reply.PlayerCode != Player.Local?.PlayerCode || reply.Id != _pending ||
                        _pendingRequest == null ||
                        reply.Guid != _pendingRequest.Guid || (reply.State != null && reply.State.Guid != reply.Guid)) return;
                    _pending = ""; _pendingRequest = null;
                    if (reply.State != null && ValidState(reply.State) && (!States.TryGetValue(reply.State.Guid, out var current) ||
                        reply.State.Revision >= current.Revision)) States[reply.State.Guid] = reply.State;
                    if (reply.Reason.Length > 0)
                    {
                        _mod.Notify(reply.Reason, 4f);
                        if (Bindings.TryGetValue(reply.Guid, out var binding))
                        { binding.Controls.Clear(); binding.Status.text = PlayerText.Show(reply.Reason); ReplayAuthorized(binding); }
                    }
                }
            }
            catch (Exception exception) { _mod!.LoggerInstance.Warning("Ignored TV message: " + exception.Message); }
        }

        /// <summary>
        /// Checks protocol 14, the current session, an "N"-form id, a player code of 1 to 32
        /// characters and a non-negative SentAt.
        /// </summary>
        private static bool ValidClock(ClockMessage message) =>
            message != null &&
            message.Protocol == 14 &&
            message.Session == _session &&
            System.Guid.TryParseExact(message.Id, "N", out _) &&
            message.PlayerCode.Length is > 0 and <= 32 &&
            message.SentAt >= 0;

        /// <summary>
        /// The host publishes a snapshot whenever its encoding changes. A guest sends a clock ask
        /// when due and reads the lobby data snapshot on every call.
        /// </summary>
        private static void NetworkTick()
        {
            if (_service == null || _lobby == 0) return;
            if (Host)
            {
                // Ordering by GUID makes the encoding depend only on the states, so unchanged
                // states give the same text and are not published again.
                string data = Codec.Encode(new Snapshot
                {
                    Session = _session,
                    Televisions = [.. States.Values.OrderBy(state => state.Guid, StringComparer.Ordinal).Select(state => state.Copy())]
                });
                // Nothing is published above 7000 characters. Up to that size the snapshot goes
                // into lobby data, and up to MaxStatePush it is also pushed.
                if (data.Length <= 7000 && data != _published)
                {
                    Singleton<Lobby>.Instance.SetLobbyData(Metadata, data); _published = data;
                    if (data.Length <= MaxStatePush) _service.SendMessage(StatePush + data);
                }
            }
            else
            {
                if (Time.realtimeSinceStartup >= _nextClock)
                {
                    _clockPending = System.Guid.NewGuid().ToString("N");
                    // Rescheduled 3 s ahead at send time. A successful answer shortens or
                    // lengthens that in Receive.
                    _clockSentAt = Monotonic; _nextClock = Time.realtimeSinceStartup + 3f;
                    _service.SendMessage(ClockAsk + Codec.Encode(new ClockMessage
                    {
                        Session = _session, Id = _clockPending, PlayerCode = Player.Local.PlayerCode, SentAt = _clockSentAt
                    }));
                }
                ApplySnapshot(_service.GetLobbyData(Metadata));
            }
        }

        /// <summary>
        /// Text identical to the last applied snapshot is skipped. The whole snapshot is refused if
        /// it is for another protocol or session, holds too many TVs, has any invalid state or
        /// repeats a GUID. Otherwise each entry replaces the local one unless its revision is
        /// lower; TVs missing from the snapshot keep their local state.
        /// </summary>
        private static void ApplySnapshot(string encoded)
        {
            if (string.IsNullOrEmpty(encoded) || encoded == _lastSnapshot || encoded.Length > 7000) return;
            try
            {
                var snapshot = Codec.Decode<Snapshot>(encoded, MaxDecoded);
                if (snapshot.Protocol != 14 || snapshot.Session != _session ||
                    snapshot.Televisions.Count > YoutubeTvRules.MaxTelevisions || snapshot.Televisions.Any(state => !ValidState(state)) ||
                    snapshot.Televisions.Select(state => state.Guid).Distinct(StringComparer.Ordinal).Count() != snapshot.Televisions.Count) return;
                foreach (var state in snapshot.Televisions)
                    if (!States.TryGetValue(state.Guid, out var current) || state.Revision >= current.Revision)
                        States[state.Guid] = state;
                _lastSnapshot = encoded;
            }
            catch (Exception exception) { _mod?.LoggerInstance.Warning("Ignored TV snapshot: " + exception.Message); }
        }

        /// <summary>
        /// Picks the TV that should own the browser. An open panel always wins. Otherwise the
        /// nearest TV with a shared video within 15 m (225 is 15²) wins, and a playing one beats a
        /// paused one: the first playing TV in range restarts the search. For example, a paused TV
        /// at 5 m loses to a playing one at 12 m.
        /// </summary>
        private static void SelectDecoder()
        {
            Binding candidate = null; float best = 225f;
            bool foundPlaying = false;
            foreach (var binding in Bindings.Values)
            {
                if (binding.Item == null) continue;
                if (binding.PanelOpen) { candidate = binding; break; }
                if (States.TryGetValue(binding.Item.GUID.ToString(), out var state) && state.VideoId.Length > 0)
                {
                    float distance = (binding.Item.transform.position - Player.Local.transform.position).sqrMagnitude;
                    bool playing = !state.Paused;
                    if (playing && !foundPlaying && distance < 225f)
                    { candidate = null; best = 225f; foundPlaying = true; }
                    if ((playing || !foundPlaying) && distance < best) { best = distance; candidate = binding; }
                }
            }
            if (candidate != null)
            {
                // Hysteresis. A selected TV that is playing, or paused while nothing in range
                // plays, stays selected while within 18 m, for 3 s after a switch, and unless the
                // candidate is more than 2 m closer. For example, selected at 10 m and candidate
                // at 8.5 m: 8.5 + 2 ≥ 10, so it stays.
                if (_selected != null && candidate != _selected && !candidate.PanelOpen && _selected.Item != null &&
                    States.TryGetValue(_selected.Item.GUID.ToString(), out var shared) && shared.VideoId.Length > 0 &&
                    (!shared.Paused || !foundPlaying))
                {
                    float selectedDistance = Vector3.Distance(_selected.Item.transform.position, Player.Local.transform.position);
                    if (selectedDistance <= 18f &&
                        (Time.realtimeSinceStartup < _nextSwitch || MathF.Sqrt(best) + 2f >= selectedDistance))
                        return;
                }
                UseDecoder(candidate);
            }
            else if (_selected != null && !_selected.PanelOpen)
            {
                // With no candidate, the browser stops once the selected TV has no page and no
                // video, or is more than 20 m away (400 is 20²).
                if (_selected.Item == null || ((!_selected.HasPage &&
                    (!States.TryGetValue(_selected.Item.GUID.ToString(), out var shared) || shared.VideoId.Length == 0)) ||
                    (Player.Local.transform.position - _selected.Item.transform.position).sqrMagnitude > 400f)) StopBrowser();
            }
        }

        /// <summary>
        /// Brings the browser in line with this TV's shared state. It first switches ownership if
        /// needed and starts the browser when there is none. It then sends load, seek or navigation
        /// for a new revision or video; otherwise, about once a second, it compares the reported
        /// playhead with the expected one and corrects.
        /// </summary>
        private static void UseDecoder(Binding binding)
        {
            if (!States.TryGetValue(binding.Item.GUID.ToString(), out var state))
                state = new TelevisionState { Guid = binding.Item.GUID.ToString(), UpdatedAt = Now };
            // A TV with nothing to show gives up the browser rather than taking it.
            if (state.VideoId.Length == 0 && !binding.PanelOpen && !binding.HasPage)
            { if (_selected == binding) StopBrowser(); return; }
            if (Time.realtimeSinceStartup < binding.RetryAfter) return;
            // Switching clears the previous owner's connection, readiness and gain and releases
            // its input. The new owner starts with SentRevision -1 so the full state is sent, and
            // _nextSwitch starts the 3 s hold used by SelectDecoder.
            if (_selected != binding)
            {
                if (_selected != null) { _selected.Connection = null; _selected.BrowserReady = false; _selected.SentGain = -1; }
                if (_selected != null) ReleaseInput(_selected);
                _selected = binding; binding.Connection = _browser; binding.SentRevision = -1; binding.SentVideo = "";
                binding.BrowserReady = false; binding.BrowserAdvertisement = false; binding.PageReady = _browser?.PageReady == true;
                binding.BrowserPosition = 0; binding.Error = ""; binding.NextCorrection = 0;
                _nextSwitch = Time.realtimeSinceStartup + 3f;
                _browser?.Send(new { type = "adBlock", value = binding.AdBlock });
            }
            // After a missing-runtime report the browser is not relaunched. The TV shows the
            // reason, tries again after 10 s and is left unselected.
            if (_browser == null && _cannotStart.Length > 0)
            {
                binding.Status.text = PlayerText.Show(_cannotStart);
                binding.Error = _cannotStart;
                binding.RetryAfter = Time.realtimeSinceStartup + 10;
                _selected = null;
                return;
            }
            if (_browser == null)
            {
                try
                {
                    // Launching can throw. A failure shows a message, logs it once per distinct
                    // message, retries after 10 s and leaves no TV selected.
                    _browser = new YoutubeBrowserConnection(YoutubeBrowserConnection.Locate(MelonEnvironment.UserDataDirectory, _mod?.MelonAssembly?.Location));
                    _browserRevision = 0;
                    binding.Connection = _browser; binding.SentRevision = -1; binding.BrowserReady = false; binding.Error = "";
                    _browser.Send(new { type = "adBlock", value = binding.AdBlock });
                }
                catch (Exception exception)
                {
                    string message = PlayerText.Show(WinePlatform.Detected ? CompatibilityMessage : exception.Message);
                    if (binding.Status.text != message)
                    {
                        _mod?.LoggerInstance.Warning(exception.Message);
                        if (binding.PanelOpen && exception is FileNotFoundException)
                            _mod?.Notify("YouTube on TVs needs the full download from Nexus Mods.", 8f);
                    }
                    binding.Status.text = message;
                    binding.Error = exception.Message; binding.RetryAfter = Time.realtimeSinceStartup + 10; _selected = null;
                    return;
                }
            }
            // While an advertisement plays for the video already sent, no commands are sent, so
            // the ad is not seeked or paused.
            if (binding.BrowserAdvertisement && YoutubeTvRules.VideoId(state.VideoId) &&
                binding.SentVideo == state.VideoId) return;
            if (binding.SentVideo != state.VideoId) binding.BrowserAdvertisement = false;
            // A new revision or video gets a fresh browser revision. With no video the page goes
            // back to LastUrl, after a stop if a video had been sent. A new video is loaded at the
            // expected position. The same video gets a seek with the learned lead, then play or
            // pause.
            if (binding.SentRevision != state.Revision || binding.SentVideo != state.VideoId)
            {
                double target = YoutubeTvRules.Expected(state.Position, state.Paused, state.UpdatedAt, PlaybackNow(state));
                binding.BrowserRevision = checked(++_browserRevision);
                if (state.VideoId.Length == 0)
                {
                    binding.BrowserReady = false;
                    if (binding.SentVideo.Length > 0)
                        _browser.Send(new
                        {
                            type = "stop",
                            revision = binding.BrowserRevision
                        });
                    _browser.Send(new { type = "navigate", url = binding.LastUrl, revision = binding.BrowserRevision });
                }
                else if (binding.SentVideo != state.VideoId)
                {
                    binding.BrowserReady = false;
                    _browser.Send(new
                    {
                        type = "load",
                        videoId = state.VideoId,
                        position = target,
                        paused = state.Paused,
                        revision = binding.BrowserRevision
                    });
                }
                else
                {
                    _browser.Send(new
                    {
                        type = "seek",
                        position = YoutubeTvRules.SeekTarget(target, binding.SeekLead, state.Paused),
                        revision = binding.BrowserRevision
                    });
                    _browser.Send(new
                    {
                        type = state.Paused ? "pause" : "play",
                        revision = binding.BrowserRevision
                    });
                }
                binding.SentVideo = state.VideoId; binding.SentRevision = state.Revision;
                // For the next 8 s the wider SettlingTolerance applies. Clearing BrowserPositionAt
                // makes corrections wait for a fresh report, and no seek lead is learned from this
                // command.
                binding.Status.text = "Loading YouTube…"; binding.SettleUntil = Time.realtimeSinceStartup + 8;
                binding.BrowserPositionAt = 0; binding.SeekMisses = 0; binding.AwaitingSeekResult = false;
                return;
            }
            // Runs once a second while the browser reports the video is ready.
            if (binding.BrowserReady && Time.realtimeSinceStartup >= binding.NextCorrection)
            {
                float now = Time.realtimeSinceStartup; binding.NextCorrection = now + 1f;
                double expected = YoutubeTvRules.Expected(
                    state.Position, state.Paused, state.UpdatedAt, PlaybackNow(state));
                // Corrections are held back during recent local input, while controls are queued,
                // while this TV's own request is pending, and on a guest with no clock sample.
                bool suppress = now < binding.LocalControlUntil || binding.Controls.Count > 0 ||
                                _pendingRequest?.Guid == state.Guid || (!Host && !_clockReady);
                double age = binding.BrowserPositionAt > 0 ? (Monotonic - binding.BrowserPositionAt) / 1000.0 :
                    double.PositiveInfinity;
                // A report older than MaxReportAge, or no report since the last command, means no
                // correction this round.
                if (age > YoutubeTvRules.MaxReportAge) return;
                double playhead = YoutubeTvRules.LocalPlayhead(
                    binding.BrowserPosition, binding.BrowserPaused, binding.BrowserBuffering, age);
                // Drift is recorded only when it means something: not suppressed, buffering or in
                // an ad. A positive value means the local playhead is ahead.
                if (!suppress && !binding.BrowserBuffering &&
                    !binding.BrowserAdvertisement) binding.LastDrift = playhead - expected;
                bool settling = now < binding.SettleUntil;
                // After a corrective seek on playing video, once settling ends, the remaining
                // error updates SeekLead. SeekMisses counts consecutive seeks that landed more
                // than 1 s off and returns to zero on a closer one.
                if (binding.AwaitingSeekResult && !settling && !suppress && !binding.BrowserBuffering && !binding.BrowserAdvertisement && !state.Paused && !binding.BrowserPaused)
                {
                    double early = expected - playhead;
                    binding.SeekLead = YoutubeTvRules.NextSeekLead(binding.SeekLead, early);
                    binding.SeekMisses = Math.Abs(early) > 1 ? binding.SeekMisses + 1 : 0;
                    binding.AwaitingSeekResult = false;
                }
                double tolerance = settling ? YoutubeTvRules.SettlingTolerance :
                    YoutubeTvRules.CorrectionTolerance(binding.SeekMisses);
                var action = YoutubeTvRules.Reconcile(expected, state.Paused, playhead, binding.BrowserPaused,
                    binding.BrowserReady, binding.BrowserAdvertisement, binding.BrowserBuffering, binding.BrowserEnded,
                    binding.BrowserDuration, suppress, tolerance);
                // Corrective seeks are spaced by at least MinCorrectionInterval. Play and pause
                // corrections are still sent.
                if ((action & YoutubeDecoderAction.Seek) != 0 && now - binding.LastCorrectiveSeek < YoutubeTvRules.MinCorrectionInterval)
                    action &= ~YoutubeDecoderAction.Seek;
                if ((action & YoutubeDecoderAction.Seek) != 0)
                {
                    // After a corrective seek, the next 6 s use the settling tolerance, and the
                    // result is measured only if the shared state is playing.
                    binding.SettleUntil = now + 6f;
                    binding.LastCorrectiveSeek = now;
                    binding.AwaitingSeekResult = !state.Paused;
                    ++binding.CorrectiveSeeks;
                    _browser.Send(new
                    {
                        type = "seek",
                        position = YoutubeTvRules.SeekTarget(expected, binding.SeekLead, state.Paused),
                        revision = binding.BrowserRevision
                    });
                }
                if ((action & YoutubeDecoderAction.Play) != 0)
                    _browser.Send(new
                    {
                        type = "play",
                        revision = binding.BrowserRevision
                    });
                if ((action & YoutubeDecoderAction.Pause) != 0)
                    _browser.Send(new
                    {
                        type = "pause",
                        revision = binding.BrowserRevision
                    });
            }
        }

        /// <summary>
        /// Target texture for UploadFrame, set just before each ReadFrame.
        /// </summary>
        private static Texture2D _upload;
        /// <summary>
        /// Frames are uploaded at most 30 times a second.
        /// </summary>
        private static float _nextUpload;

        /// <summary>
        /// Drains all queued browser status for the selected TV, then uploads the latest frame if
        /// the page is ready, an upload is due and the picture is visible.
        /// </summary>
        private static void PumpBrowser()
        {
            if (_browser == null || _selected == null) return;
            var binding = _selected;
            while (_browser.TryStatus(out var status))
            {
                // Non-fatal aborted-navigation errors are skipped entirely.
                if (status.type == "error" && !status.fatal && (
                        status.code.Equals("Aborted", StringComparison.OrdinalIgnoreCase) ||
                        status.code.Equals("ERR_ABORTED", StringComparison.OrdinalIgnoreCase) ||
                        status.message.Equals("ERR_ABORTED", StringComparison.OrdinalIgnoreCase))) continue;
                if (status.type == "ready")
                {
                    binding.PageReady = true;
                    binding.Status.text = "Use YouTube’s search and video controls.";
                }
                if (status.type == "adBlock") binding.ConfirmedAdBlock = status.enabled;
                if (status.type == "navigation") binding.PageReady = true;
                // LastUrl only accepts https addresses on the three listed YouTube hosts, up to
                // 2048 characters, so navigation and home can only return to such a page.
                if (status.type is "navigation" or "state" &&
                    status.url.Length <= 2048 && Uri.TryCreate(status.url, UriKind.Absolute, out var url) &&
                    url.Scheme == Uri.UriSchemeHttps && (url.Host == "www.youtube.com" || url.Host == "youtube.com" || url.Host == "m.youtube.com"))
                    binding.LastUrl = status.url;
                // Controls used on the page itself, for the current browser revision. With the
                // panel open, a load of any video becomes a request, and other actions become
                // requests only for the video that is currently shared. With the panel closed, the
                // page is put back to the shared state.
                if (status.type == "control" && status.revision == binding.BrowserRevision &&
                    YoutubeTvRules.VideoId(status.videoId) && YoutubeTvRules.Position(status.position))
                {
                    if (binding.PanelOpen && binding.Interface.IsOpen)
                    {
                        if (status.action == "load") RequestControl(binding, "load", status.videoId, status.position);
                        else if (status.action is "play" or "pause" or "seek" or "stop" &&
                            States.TryGetValue(binding.Item.GUID.ToString(), out var current) && current.VideoId == status.videoId)
                            RequestControl(binding, status.action, "", status.position);
                    }
                    else ReplayAuthorized(binding);
                }
                // Remembered so UseDecoder stops relaunching. Under WinePlatform the compatibility
                // message is used instead.
                if (status.type == "error" && status.code == "webview2_missing")
                    _cannotStart = WinePlatform.Detected
                        ? CompatibilityMessage
                        : status.message;
                if (status.type == "error" && WinePlatform.Detected && !binding.BrowserReady)
                    status.message = CompatibilityMessage;
                if (status.type == "error")
                {
                    binding.Error = status.message;
                    binding.Status.text = PlayerText.Show(status.message);
                    _mod?.LoggerInstance.Warning("YouTube browser " + status.code + ": " + status.message + "; " + _browser.Diagnostics);
                    // A fatal error stops the browser and the TV retries after 10 s. The method
                    // returns because this binding is no longer selected.
                    if (status.fatal) { binding.RetryAfter = Time.realtimeSinceStartup + 10; StopBrowser(); return; }
                }
                // Reports are used only for the video and browser revision last sent, so replies
                // to earlier commands cannot move the playhead.
                if (status.type == "state" && status.videoId == binding.SentVideo && status.revision == binding.BrowserRevision)
                {
                    // A rebuffer is counted when buffering starts on a ready video.
                    if (status.buffering && !binding.WasBuffering && status.ready) ++binding.Rebuffers;
                    binding.WasBuffering = status.buffering;
                    binding.BrowserAdvertisement = status.advertisement;
                    binding.BrowserPosition = status.position;
                    binding.BrowserPositionAt = Monotonic;
                    binding.BrowserDuration = status.duration; binding.BrowserPaused = status.paused;
                    // During an advertisement the video counts as not ready, which stops the
                    // correction loop.
                    binding.BrowserReady = status.ready && !status.advertisement; binding.BrowserBuffering = status.buffering;
                    binding.BrowserEnded = status.ended;
                    // Time shows as m:ss, or h:mm:ss from one hour. For example, 75 s shows "1:15"
                    // and 3725 s shows "1:02:05".
                    binding.TimeLabel.text = TimeSpan.FromSeconds(Math.Max(0, status.position)).ToString(status.position >= 3600 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.InvariantCulture);
                    if (status.advertisement) binding.Status.text = "Waiting for YouTube’s video…";
                    else if (status.ready) { binding.Status.text = status.buffering ? "Buffering…" : status.title.Length > 0 ? status.title : "YouTube"; binding.Error = ""; }
                    // On the host, when the rules report a natural end of the video it sent, the
                    // shared state is paused at the duration with a new revision and published
                    // again. The int.MaxValue check keeps the increment from overflowing.
                    if (Host && YoutubeTvRules.VideoId(status.videoId) && States.TryGetValue(binding.Item.GUID.ToString(), out var current) && current.VideoId == status.videoId)
                    {
                        double expected = YoutubeTvRules.Expected(current.Position, current.Paused, current.UpdatedAt, Now);
                        if (current.Revision == binding.SentRevision && current.Revision < int.MaxValue &&
                            YoutubeTvRules.NaturalEnd(expected, current.Paused, status.position,
                            status.duration, status.ready, status.advertisement, status.buffering, status.ended))
                        { current.Position = status.duration; current.UpdatedAt = Now; current.Paused = true; ++current.Revision; _published = ""; UseDecoder(binding); }
                    }
                }
                // A handler above may have stopped the browser, which nulls _browser.
                if (_browser == null) return;
            }
            if (!binding.PageReady || Time.realtimeSinceStartup < _nextUpload || !OnScreen(binding)) return;
            _upload = binding.Texture;
            // True means a frame was copied into the texture. Apply(false, false) then uploads it
            // without mipmaps and keeps the pixels readable.
            if (_browser.ReadFrame(UploadFrame))
            {
                _nextUpload = Time.realtimeSinceStartup + 1 / 30f;
                binding.Texture.Apply(false, false); binding.LastSequence = _browser.FrameSequence;
                _browser.FrameShown(Time.unscaledDeltaTime, Time.realtimeSinceStartupAsDouble);
            }
        }

        /// <summary>
        /// An open panel always counts as visible, and so does a missing camera or picture.
        /// Otherwise the screen centre must be within 30 m (900 is 30²), at least one corner in
        /// front of the camera, and the corners' viewport box must overlap 0..1 on both axes.
        /// </summary>
        private static bool OnScreen(Binding binding)
        {
            if (binding.PanelOpen) return true;
            var camera = PlayerSingleton<PlayerCamera>.Instance?.Camera;
            if (camera == null || binding.Video == null) return true;
            binding.Video.rectTransform.GetWorldCorners(ScreenCorners);
            if (((ScreenCorners[0] + ScreenCorners[2]) * 0.5f - camera.transform.position).sqrMagnitude > 900) return false;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            bool visible = false;
            for (int i = 0; i < 4; i++)
            {
                var point = camera.WorldToViewportPoint(ScreenCorners[i]);
                if (point.z <= 0) continue;
                visible = true; minX = Math.Min(minX, point.x); maxX = Math.Max(maxX, point.x);
                minY = Math.Min(minY, point.y); maxY = Math.Max(maxY, point.y);
            }
            return visible && maxX > 0 && minX < 1 && maxY > 0 && minY < 1;
        }

        /// <summary>
        /// Sets the browser's volume from the listener's position: the camera, or else the local
        /// player. A muted TV or a missing listener targets silence.
        /// </summary>
        private static void UpdateGain()
        {
            if (_browser == null || _selected == null) return;
            var binding = _selected;
            float now = Time.realtimeSinceStartup;
            var camera = PlayerSingleton<PlayerCamera>.Instance;
            Vector3? listener = camera != null ? camera.transform.position :
                Player.Local != null ? Player.Local.transform.position : (Vector3?)null;
            double target = 0;
            if (listener.HasValue && binding.AudioRoot != null && !binding.Muted)
            {
                var source = binding.AudioRoot.transform.position;
                // The occlusion ray is cast at most four times a second.
                if (now >= binding.NextOcclusion)
                {
                    binding.NextOcclusion = now + 0.25f;
                    binding.Occluded = Blocked(listener.Value, source, binding.Item);
                }
                target = YoutubeTvRules.Loudness(
                    binding.Volume, GameVolume(), Vector3.Distance(listener.Value, source), binding.Occluded);
            }
            // Gain moves toward the target at 2 per second, so going from silent to full takes
            // half a second.
            binding.Gain = Mathf.MoveTowards(
                binding.Gain, (float)target,
                Time.unscaledDeltaTime * 2f);
            // Sent as integer thousandths. A change is sent at most every 0.1 s, silence is sent
            // at once, and the current value is resent 1.1 s after the last send even if
            // unchanged.
            int gain = (int)Math.Round(binding.Gain * 1000);
            if (gain != binding.SentGain && (now >= binding.NextGain || gain == 0) || now >= binding.NextGain + 1)
            {
                binding.SentGain = gain; binding.NextGain = now + 0.1f;
                _browser.SendGain(gain);
            }
        }

        /// <summary>
        /// Casts from listener to source on all layers, ignoring triggers and stopping 0.3 m short
        /// of the source. Hits on the TV or the local player are skipped; any other hit counts as a
        /// wall. Under 0.5 m nothing is blocked.
        /// </summary>
        private static bool Blocked(Vector3 from, Vector3 to, BuildableItem tv)
        {
            var direction = to - from; float distance = direction.magnitude;
            if (distance < 0.5f) return false;
            int count = Physics.RaycastNonAlloc(from, direction / distance, GainHits, distance - 0.3f, -1,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var collider = GainHits[i].collider;
                if (collider == null || collider.transform.IsChildOf(tv.transform) ||
                    (Player.Local != null && collider.transform.IsChildOf(Player.Local.transform))) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reused hit buffer of 16 for Blocked. Hits beyond that are not seen.
        /// </summary>
        private static readonly Il2CppStructArray<RaycastHit> GainHits = new(16);

        /// <summary>
        /// Master times effects volume, each clamped to 0..1. It is 1 when there is no audio
        /// manager or reading it fails.
        /// </summary>
        private static float GameVolume()
        {
            try
            {
                var audio = Singleton<AudioManager>.Instance;
                return audio == null ? 1 : Mathf.Clamp01(audio._masterVolume) * Mathf.Clamp01(audio._fxVolume);
            }
            catch { return 1; }
        }

        /// <summary>
        /// Releases input and clears the selected TV's browser fields so a later selection resends
        /// everything, then disposes the browser. Afterwards no TV is selected.
        /// </summary>
        private static void StopBrowser()
        {
            if (_selected != null) { ReleaseInput(_selected); _selected.Connection = null; _selected.SentGain = -1; _selected.BrowserReady = false;
                _selected.PageReady = false; _selected.SentRevision = -1; _selected.SentVideo = ""; }
            _browser?.Dispose(); _browser = null; _selected = null;
        }

        /// <summary>
        /// Forces UseDecoder to resend the shared state, undoing local browser changes. With no
        /// shared video, the page goes back to the YouTube home page.
        /// </summary>
        private static void ReplayAuthorized(Binding binding)
        {
            if (!States.TryGetValue(binding.Item.GUID.ToString(), out var state) || state.VideoId.Length == 0)
                binding.LastUrl = "https://www.youtube.com/";
            binding.SentRevision = -1;
            binding.SentVideo = "";
            UseDecoder(binding);
        }

        /// <summary>
        /// Clears all shared, per-session and per-TV state. The zeroed timers make the next update
        /// run every periodic step at once, and the blank _session and zero _lobby are set again by
        /// TickCore.
        /// </summary>
        private static void Reset()
        {
            StopBrowser(); Detach();
            foreach (var binding in Bindings.Values) binding.Dispose();
            Bindings.Clear(); States.Clear(); Decisions.Clear(); Senders.Clear(); ClockSenders.Clear(); Stale.Clear();
            _session = ""; _lobby = 0; _published = _lastSnapshot = _pending = _clockPending = "";
            _pendingRequest = null; _pendingRetry = _pendingDeadline = 0; _clockReady = false;
            _clock = default; _clockSentAt = 0;
            ClockSamples.Clear();
            _itemRevision = -1; _nextClock = _nextSwitch = _nextSelect = _nextNetwork = _nextScan = 0;
        }

        /// <summary>
        /// Resets everything, then destroys the generated icon sprite and its texture. Only the
        /// reference to the font is dropped.
        /// </summary>
        internal static void Dispose()
        {
            Reset();
            if (_icon != null)
            {
                var texture = _icon.texture; UnityEngine.Object.Destroy(_icon);
                if (texture != null) UnityEngine.Object.Destroy(texture);
                _icon = null;
            }
            _font = null;
        }
    }
}
