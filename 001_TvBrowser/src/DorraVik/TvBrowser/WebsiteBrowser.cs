/*
 * Lets a remote drive a WebView2 that shows YouTube, with no video work in the UI. Toolbar, input
 * and playback commands arrive through Command, and the page's own play, pause and seek events
 * arrive through BrowserControl. Poll runs a 500 ms loop that reads a telemetry snapshot from the
 * page, re-applies the gain, delay and ad scripts, applies any pending desired playback, and
 * reports navigation, state and control messages through the Emit callback. Commands, polls and
 * page messages run on separate tasks, so revision, desired, expectedVideo, lastInput,
 * suppressUntil, lastControl and queuedIntent are shared under gate. PrepareAdConfiguration should
 * run before the first navigation.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace DorraVik.TvBrowser;

// The host navigates its own WebView2 to YouTube and DRIVES it; the UI does no video work.
internal sealed class WebsiteBrowser(CoreWebView2 web, Action<object> emit, BrowserAdBlock ads)
{
    private CoreWebView2 View { get; } = web;
    private Action<object> Emit { get; } = emit;
    /// <summary>
    /// The adBlock command toggles Ads.Enabled, and each poll reads it again, so a change reaches
    /// the live page within one tick.
    /// </summary>
    private BrowserAdBlock Ads { get; } = ads;
    /// <summary>
    /// Set by toolbar commands, navigation and load. While false, Poll skips telemetry, input
    /// events are dropped and play, pause, seek, volume and stop return false.
    /// </summary>
    private volatile bool active;
    // Serialized by gate. A newer revision, address, load, play, pause, seek, or stop replaces it.
    private volatile Desired? desired;
    /// <summary>
    /// expectedVideo is the id the remote last loaded. lastControlVideo keeps a video the page
    /// chose from being reported as a load twice. lastUrl detects navigation, and lastAdDiagnostics
    /// keeps repeated diagnostics off stderr.
    /// </summary>
    private string expectedVideo = "", lastUrl = "", lastControlVideo = "", lastAdDiagnostics = "";
    /// <summary>
    /// Timestamps on the Compat.Ticks clock. lastInput marks the last real input. suppressUntil and
    /// toolbarHomeUntil hold back the leave-watch stop. lastControl spaces control messages 250
    /// apart, and the rest throttle repeated messages.
    /// </summary>
    private long revision, lastInput, suppressUntil, lastControl, nextNavigation, nextScriptFailure, toolbarHomeUntil;
    /// <summary>
    /// At most one deferred viewer control. A newer one overwrites it, and Poll releases it once
    /// 250 have passed since the last control.
    /// </summary>
    private UserIntent? queuedIntent;
    private readonly object gate = new();
    private string documentScript = "";
    /// <summary>
    /// The Ads.Enabled value the registered document script was built with. It is null before the
    /// first registration, so PrepareAdConfiguration re-registers only when the policy differs.
    /// </summary>
    private bool? documentPolicy;
    /// <summary>
    /// buttons is a bitmask (1 left, 2 right, 4 middle) that is sent as the CDP buttons field.
    /// focused caches the focus-emulation state so the protocol call is made only on a change.
    /// </summary>
    private int buttons; private bool focused;
    private double gain = 1.0;
    /// <summary>
    /// Installs a 100 ms interval once per document, guarded by __babGainTimer. The interval
    /// unmutes every video and resets its volume to window.__babGain whenever it drifts by more
    /// than 0.002, so the page's own volume control is overridden.
    /// </summary>
    private const string GainScript = "(()=>{const apply=()=>{const g=window.__babGain;if(typeof g!=='number')return;for(const v of document.querySelectorAll('video')){if(v.muted)v.muted=false;if(Math.abs(v.volume-g)>0.002)v.volume=g;}};if(!window.__babGainTimer)window.__babGainTimer=setInterval(apply,100);apply();})();";
    // RECEIVE-SIDE delay. A DelayNode in the media playback path holds the page audio back.
    internal const int MaxDelay = 400;
    /// <summary>
    /// Requested receive delay in milliseconds, kept within 0..MaxDelay.
    /// </summary>
    private int delay;
    /// <summary>
    /// Creates the AudioContext only when a delay above zero is wanted. It routes each video once
    /// through a DelayNode, recorded in a WeakMap. The delay is want/1000 minus baseLatency,
    /// clamped to 0..0.9 s: for example, 200 ms with a baseLatency of 0.01 gives 0.19 s, eased in
    /// with a 0.25 time constant. It returns 'off', 'waiting', a failure, or the state plus the
    /// total output latency in ms.
    /// </summary>
    private const string DelayScript = "(()=>{const want=window.__babDelay||0;let ctx=window.__babAudio;if(!ctx){if(want<=0)return 'off';try{ctx=window.__babAudio=new AudioContext({latencyHint:'interactive'});}catch(e){return 'failed: '+e.message;}}if(ctx.state!=='running'){ctx.resume();return 'waiting';}const wired=window.__babWired||(window.__babWired=new WeakMap());let state=want>0?'on':'off';for(const v of document.querySelectorAll('video')){if(!wired.has(v)){if(want<=0)continue;try{const s=ctx.createMediaElementSource(v);const d=ctx.createDelay(1);s.connect(d);d.connect(ctx.destination);wired.set(v,d);}catch(e){wired.set(v,null);}}const d=wired.get(v);if(!d){state='failed';continue;}d.delayTime.setTargetAtTime(Math.max(0,Math.min(0.9,want/1000-(ctx.baseLatency||0))),ctx.currentTime,0.25);}return state+' '+Math.round(((ctx.baseLatency||0)+(ctx.outputLatency||0))*1000)+' ms';})()";
    /// <summary>
    /// Returns a JSON snapshot. videoId is set only on /watch with an 11-character id. While the
    /// player carries an ad class, position and duration read as 0. It installs, once per document,
    /// capture-phase input listeners that count input generations and timestamp inputs aimed at
    /// media. Play, pause and seeked events post websiteControl messages, and userAction is true
    /// only within 10000 ms of such input and outside a host-applied echo window. ended also covers
    /// player state 0, or being within 0.05 s of the end with readyState below 3.
    /// </summary>
    private const string Telemetry =
        "(()=>{const u=new URL(location.href);let id=u.pathname==='/watch'?u.searchParams.get('v')||'':'';if(!/^[a-zA-Z0-9_-]{11}$/.test(id))id='';const v=document.querySelector('#movie_player video')||document.querySelector('video');const player=v?.closest('.html5-video-player');const advertisement=!!player&&(player.classList.contains('ad-showing')||player.classList.contains('ad-interrupting'));\r\n" +
        "if(!window.__babInputObserved){window.__babInputObserved=true;window.__babInputGeneration=0;window.__babMediaInput=-10000;for(const event of ['pointerdown','keydown'])document.addEventListener(event,e=>{window.__babInputGeneration++;const target=e.target,player=target?.closest?.('.html5-video-player');const editable=target?.closest?.('input,textarea,[contenteditable]:not([contenteditable=\"false\"]),[role=\"textbox\"]');const interactive=target?.closest?.('button,a,[role=\"button\"],select');const key=(e.key||'').toLowerCase();const shortcut=[' ','k','j','l','arrowleft','arrowright','home','end','mediaplaypause','mediaplay','mediapause'].includes(key)||/^[0-9]$/.test(key)||(key==='enter'&&!!player);const mediaIntent=event==='pointerdown'?!!player:!editable&&(!!player||!interactive)&&shortcut;window.__babMediaInput=mediaIntent?performance.now():-10000;},true);}\r\n" +
        // REAL user playback only, reported as an INTENT.
        "if(v&&!v.__babObserved){v.__babObserved=true;for(const event of ['play','pause','seeked'])v.addEventListener(event,()=>{const p=v.closest('.html5-video-player');if(p&&(p.classList.contains('ad-showing')||p.classList.contains('ad-interrupting')))return;const u=new URL(location.href),id=u.searchParams.get('v')||'';const echo=performance.now()<(window.__babApplyingUntil||0)&&(window.__babInputGeneration||0)<=(window.__babAppliedGeneration||0);const userAction=!echo&&performance.now()-(window.__babMediaInput??-10000)<10000;if(window.chrome&&chrome.webview)chrome.webview.postMessage(JSON.stringify({type:'websiteControl',action:event==='seeked'?'seek':event,videoId:id,position:Number.isFinite(v.currentTime)?v.currentTime:0,userAction}));});}\r\n" +
        "const atEnd=!advertisement&&!!v&&(v.ended||(typeof player?.getPlayerState==='function'&&player.getPlayerState()===0)||(Number.isFinite(v.duration)&&v.duration>0&&v.currentTime>=v.duration-.05&&v.readyState<3));\r\n" +
        "return JSON.stringify({url:location.href,title:document.title.slice(0,256),videoId:id,ready:!advertisement&&!!v&&v.readyState>=1,position:!advertisement&&v&&Number.isFinite(v.currentTime)?v.currentTime:0,duration:!advertisement&&v&&Number.isFinite(v.duration)?v.duration:0,paused:!v||v.paused,ended:atEnd,buffering:advertisement||(!!v&&!v.paused&&v.readyState<3&&!atEnd),advertisement,configurationKeys:window.__babConfigEdits||0,configurationInstructions:window.__babConfigInstructions||0,skipReason:window.__babAdSkipResult?.reason||'not_checked',skipAttempts:window.__babVideoAdSkip?.attempts||0});})()";

    /// <summary>
    /// Returns at once when the registered script already matches the current policy. Otherwise it
    /// registers the new script before removing the previous one, so new documents are never left
    /// without it.
    /// </summary>
    internal async Task PrepareAdConfiguration(CancellationToken token, string? localOrigin = null)
    {
        // Register BEFORE the first WebView2 navigation, so the script runs in each new document
        // before the page's own scripts.
        if (documentPolicy == Ads.Enabled)
            return;
        // The registration is bounded by a five-second timeout through Compat.WaitAsync. An empty
        // id is treated as failure and throws, which leaves documentScript and documentPolicy
        // unchanged.
        string id = await Compat.WaitAsync(View.AddScriptToExecuteOnDocumentCreatedAsync(
            PlayerAdConfiguration.Script(Ads.Enabled, localOrigin)), TimeSpan.FromSeconds(5), token);
        if (string.IsNullOrEmpty(id))
            throw new InvalidOperationException("Early player-config script registration failed.");
        string previous = documentScript;
        documentScript = id;
        documentPolicy = Ads.Enabled;
        if (previous.Length > 0) View.RemoveScriptToExecuteOnDocumentCreated(previous);
        // The registered script only affects new documents; the live document gets the flag directly.
        View.ExecuteScriptAsync("window.__babConfigEnabled=" + (Ads.Enabled ? "true" : "false") + ";");
    }

    /// <summary>
    /// Clamps the request, so 600 becomes 400 and -5 becomes 0. ExecuteScriptAsync returns the
    /// script's string as JSON, hence the Deserialize. Any exception becomes a "failed: " text.
    /// Poll re-applies the stored delay on every tick.
    /// </summary>
    internal async Task<string> SetAudioDelay(int milliseconds)
    {
        delay = Math.Max(0, Math.Min(MaxDelay, milliseconds));
        try { return JsonSerializer.Deserialize<string>(await View.ExecuteScriptAsync(
            "window.__babDelay=" + delay.ToString() + ";" + DelayScript)) ?? ""; }
        catch (Exception ex) { return "failed: " + ex.Message; }
    }

    internal void SetGain(double value)
    {
        gain = Compat.Clamp(value, 0, 1);
        // Applied at once, not on the next telemetry tick.
        View.ExecuteScriptAsync(
            "window.__babGain=" + gain.ToString("0.###", CultureInfo.InvariantCulture) + ";" + GainScript);
    }

    internal static bool AllowedUrl(string? value) =>
        value != null && value.Length <= 2048 && Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) &&
        uri.Scheme == "https" && uri.UserInfo.Length == 0 && uri.IsDefaultPort &&
        (uri.Host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase) ||
         uri.Host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase) ||
         uri.Host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Same 11-character pattern the telemetry script uses for video ids.
    /// </summary>
    private static bool Id(string value) => System.Text.RegularExpressions.Regex.IsMatch(value, "^[a-zA-Z0-9_-]{11}$");
    /// <summary>
    /// Text yields "" for a missing or non-string property. Number throws InvalidDataException when
    /// the value is missing or outside min..max, so malformed commands fail instead of defaulting.
    /// Bool is true only for a JSON true.
    /// </summary>
    private static string Text(JsonElement c, string key) => c.TryGetProperty(key, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
    private static int Number(JsonElement c, string key, int min, int max) => c.TryGetProperty(key, out JsonElement e) && e.TryGetInt32(out int v) && v >= min && v <= max ? v : throw new InvalidDataException("Invalid browser " + key + ".");
    private static bool Bool(JsonElement c, string key) => c.TryGetProperty(key, out JsonElement e) && e.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Clearing suppressUntil lets the next page change count as the viewer's.
    /// </summary>
    private void UserInput() { lock (gate) { lastInput = Compat.Ticks; suppressUntil = 0; } }

    /// <summary>
    /// The address is validated before any state changes. Clearing desired keeps pending playback
    /// from being applied to the new page.
    /// </summary>
    private void Navigate(string address, bool user) { if (!AllowedUrl(address)) throw new InvalidDataException("The TV browser accepts HTTPS YouTube pages only."); active = true; if (user) UserInput(); desired = null; View.Navigate(address); }
    private Task<string> Send(string method, object parameters) => View.CallDevToolsProtocolMethodAsync(method, JsonSerializer.Serialize(parameters));
    private async Task Focus(bool value) { if (focused == value) return; focused = value; await Send("Emulation.setFocusEmulationEnabled", new { enabled = value }); }
    /// <summary>
    /// Maps incoming flag bits to the CDP modifier mask (Alt 1, Ctrl 2, Meta 4, Shift 8): bit 2 to
    /// Shift, 4 to Ctrl, 8 to Alt and 128 to Meta. For example, 6 becomes 8|2 = 10.
    /// </summary>
    private static int Modifiers(int cef) => ((cef & 2) != 0 ? 8 : 0) | ((cef & 4) != 0 ? 2 : 0) | ((cef & 8) != 0 ? 1 : 0) | ((cef & 128) != 0 ? 4 : 0);
    /// <summary>
    /// Maps a Windows virtual-key code to CDP key and code names. 65..90 are letters, lower-case
    /// unless shift is held. 48..57 are digits, and 112..123 are F1..F12, so 114 gives F3. Other
    /// listed codes are named keys, and anything else is "Unidentified" with an empty code.
    /// </summary>
    private static (string Key, string Code) KeyName(int code, bool shift) => code >= 65 && code <= 90 ? (shift ? ((char)code).ToString() : char.ToLowerInvariant((char)code).ToString(), "Key" + (char)code) : code >= 48 && code <= 57 ? (((char)code).ToString(), "Digit" + (char)code) : code >= 112 && code <= 123 ? ("F" + (code - 111), "F" + (code - 111)) : code switch { 32 => (" ", "Space"), 13 => ("Enter", "Enter"), 8 => ("Backspace", "Backspace"), 9 => ("Tab", "Tab"), 27 => ("Escape", "Escape"), 37 => ("ArrowLeft", "ArrowLeft"), 38 => ("ArrowUp", "ArrowUp"), 39 => ("ArrowRight", "ArrowRight"), 40 => ("ArrowDown", "ArrowDown"), 33 => ("PageUp", "PageUp"), 34 => ("PageDown", "PageDown"), 35 => ("End", "End"), 36 => ("Home", "Home"), 46 => ("Delete", "Delete"), _ => ("Unidentified", "") };

    /// <summary>
    /// Returns true when the op was handled and false for an unknown op, or for a playback op while
    /// inactive. Invalid fields throw InvalidDataException.
    /// </summary>
    internal async Task<bool> Command(string op, JsonElement c, long commandRevision)
    {
        if (op == "adBlock")
        {
            if (!c.TryGetProperty("value", out JsonElement enabled) ||
                enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new InvalidDataException("Ad blocking expects a boolean value.");
            Ads.Enabled = enabled.GetBoolean();
            // Pushes the flag straight into the live document, because the document-created script
            // only affects later documents.
            View.ExecuteScriptAsync("window.__babConfigEnabled=" + (Ads.Enabled ? "true" : "false") + ";");
            Emit(new { type = "adBlock", enabled = Ads.Enabled, blocked = Ads.Blocked });
            return true;
        }
        if (op is "home" or "navigate" or "back" or "forward")
        {
            // A WebSocket message is processed on its own task; revision order is not execution order.
            lock (gate) revision = commandRevision;
            // Leaving the watch page through Home must not be reported as a stop.
            if (op == "home") toolbarHomeUntil = Compat.Ticks + 5000;
            // A toolbar address/button command proves the page is currently a TV surface. Do not wait
            // for a later state build: the remote could otherwise drive the browser page behind it.
            active = true;
            // Marks the toolbar action as input, so the URL change that follows counts as the
            // viewer's.
            UserInput();
            if (op == "home") Navigate("https://www.youtube.com/", true);
            else if (op == "navigate") Navigate(Text(c, "url"), true);
            else if (op == "back" && View.CanGoBack) View.GoBack();
            else if (op == "forward" && View.CanGoForward) View.GoForward();
            return true;
        }
        if (op is "mouseMove" or "mouseButton" or "wheel" or "key" or "text" or "focus")
        {
            // No state frame is guaranteed if the user interacts before or as the browser stops.
            if (!active) return true;
            // mods is optional, but when present it must be within 0..16383.
            int modifiers = c.TryGetProperty("mods", out _) ? Number(c, "mods", 0, 16383) : 0;
            int keys = Modifiers(modifiers);
            // focus only toggles focus emulation. Every other input op turns focus on first, so
            // the page handles keys and clicks as a focused page.
            if (op == "focus") { await Focus(Bool(c, "value")); return true; }
            await Focus(true);
            if (op is "mouseMove" or "mouseButton" or "wheel")
            {
                // Coordinates must lie in a 1280x720 space.
                int x = Number(c, "x", 0, 1279), y = Number(c, "y", 0, 719);
                // A move reports the held button in priority order left, right, middle, along with
                // the full bitmask.
                if (op == "mouseMove") await Send("Input.dispatchMouseEvent", new { type = "mouseMoved", x, y, modifiers = keys, button = (buttons & 1) != 0 ? "left" : (buttons & 2) != 0 ? "right" : (buttons & 4) != 0 ? "middle" : "none", buttons });
                else if (op == "wheel") await Send("Input.dispatchMouseEvent", new { type = "mouseWheel", x, y, modifiers = keys, deltaX = 0, deltaY = -Number(c, "deltaY", -2400, 2400) });
                else
                {
                    UserInput();
                    string name = Text(c, "button");
                    int bit = name == "left" ? 1 : name == "right" ? 2 : name == "middle" ? 4 : throw new InvalidDataException("Invalid mouse button.");
                    bool down = Bool(c, "down");
                    // Sets or clears the button's bit, so later moves report it as held.
                    buttons = down ? buttons | bit : buttons & ~bit;
                    await Send("Input.dispatchMouseEvent", new { type = down ? "mousePressed" : "mouseReleased", x, y, modifiers = keys, button = name, buttons, clickCount = 1 });
                }
            }
            else if (op == "text")
            {
                string text = Text(c, "value");
                // The limit counts UTF-16 units and is checked before any event is sent.
                if (text.Length > 256) throw new InvalidDataException("Browser text is too long.");
                UserInput();
                // One char event per text element. Do not bypass the browser's keyboard
                // pipeline with one execCommand call containing the entire search string.
                TextElementEnumerator cursor = StringInfo.GetTextElementEnumerator(text);
                // Text elements keep an emoji or a base letter with combining marks together as
                // one char event.
                while (cursor.MoveNext())
                {
                    string point = cursor.GetTextElement();
                    await Send("Input.dispatchKeyEvent", new { type = "char", text = point, unmodifiedText = point, modifiers = keys });
                }
            }
            else if (op == "key") { UserInput();
                string wire = Text(c, "phase");
                // The wire phase maps to a CDP event type. Any other value throws.
                string type = wire == "down" ? "rawKeyDown" : wire == "up" ? "keyUp" : wire == "char" ? "char" : throw new InvalidDataException("Invalid key phase.");
                int code = Number(c, "key", 0, 65535);
                // The code is cast to a single char, so only one UTF-16 unit is typed.
                if (type == "char") await Send("Input.dispatchKeyEvent", new { type, text = ((char)code).ToString(), modifiers = keys });
                else { (string name, string codeName) = KeyName(code, (modifiers & 2) != 0); await Send("Input.dispatchKeyEvent", new { type, windowsVirtualKeyCode = code, nativeVirtualKeyCode = code, key = name, code = codeName, modifiers = keys }); } }
            return true;
        }
        if (op is "load" or "play" or "pause" or "seek" or "volume" or "stop")
        {
            // load activates the browser. The other playback ops are ignored while inactive.
            if (op == "load") active = true;
            if (!active) return false;
            if (op is "load" or "play" or "pause" or "seek")
            {
                // play/pause/seek carry no videoId. Bind them to the currently expected YouTube id.
                string intentVideo = op == "load" ? Text(c, "videoId") : expectedVideo;
                // A missing or non-numeric position becomes -1, which means no seek.
                double targetPosition = c.TryGetProperty("position", out JsonElement positionProperty) && positionProperty.TryGetDouble(out double requestedPosition)
                    ? requestedPosition : -1;
                // seek leaves paused unset (null), play gives false, pause gives true, and load
                // uses its own paused flag.
                bool? requestedPaused = op == "seek" ? null : op == "pause" || (op == "load" && Bool(c, "paused"));
                lock (gate)
                {
                    // For 1500 after a remote command, leaving a watch page is not reported as a
                    // stop.
                    revision = commandRevision; suppressUntil = Compat.Ticks + 1500;
                    // Resetting lastControlVideo lets a later page-chosen video be reported again.
                    if (op == "load") { expectedVideo = intentVideo; lastControlVideo = ""; }
                    else if (desired is { } existing && existing.VideoId == intentVideo) {
                        if (targetPosition < 0) targetPosition = existing.Position;
                        requestedPaused ??= existing.Paused; }
                    // A new record each time, because Poll clears desired only if it still holds
                    // the same reference.
                    desired = new(intentVideo, targetPosition, requestedPaused, commandRevision);
                }
                // Navigates only when the current source lacks "v=" plus the id. Otherwise Poll
                // applies desired on the page already open. An invalid id is stored but never
                // navigated to.
                if (op == "load" && Id(intentVideo) && (View.Source ?? "").IndexOf("v=" + intentVideo, StringComparison.Ordinal) < 0) View.Navigate("https://www.youtube.com/watch?v=" + intentVideo);
                return true;
            }
            if (op is "volume" or "stop")
            {
                lock (gate)
                {
                    revision = commandRevision; suppressUntil = Compat.Ticks + 1500;
                    // stop drops pending playback, the expected video and any queued intent.
                    if (op == "stop") { desired = null; expectedVideo = ""; queuedIntent = null; }
                }
                // Volume 0..100 becomes 0..1, for example 35 becomes 0.35. It becomes the gain
                // and is applied to the first video element at once.
                if (op == "volume") gain = Number(c, "value", 0, 100) / 100.0;
                // Volume is written to both __babGain and the first video at once. The GainScript
                // interval keeps it there afterwards.
                string script = op == "stop" ? "v.pause();" : "window.__babGain=v.volume=" + gain.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";";
                View.ExecuteScriptAsync("(()=>{const v=document.querySelector('video');if(v){" + script + "}})();"); return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs every 500 ms until stop is cancelled. A timeout not caused by stop is ignored, and
    /// other errors are emitted as website_state and the loop continues.
    /// </summary>
    internal async Task Poll(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                if (active)
                {
                    // The telemetry read is bounded by three seconds. A null result is logged at
                    // most once per 2000.
                    string? telemetry = JsonSerializer.Deserialize<string>(await Compat.WaitAsync(View.ExecuteScriptAsync(Telemetry), TimeSpan.FromSeconds(3), stop));
                    if (telemetry == null && Compat.Ticks >= nextScriptFailure)
                    {
                        nextScriptFailure = Compat.Ticks + 2_000;
                        Console.Error.WriteLine("TV page telemetry unavailable.");
                    }
                    if (telemetry != null)
                    {
                        using JsonDocument document = JsonDocument.Parse(telemetry);
                        JsonElement state = document.RootElement;
                        string url = Text(state, "url"), id = Text(state, "videoId"), title = Text(state, "title");
                        bool ready = Bool(state, "ready"), paused = Bool(state, "paused"), buffering = Bool(state, "buffering");
                        bool advertisement = Bool(state, "advertisement");
                        // GetProperty throws if a field is missing, which ends this tick as a
                        // website_state error.
                        double position = state.GetProperty("position").GetDouble(), duration = state.GetProperty("duration").GetDouble();
                        // Navigation/back/forward changes need an immediate system message, not the next
                        // player-state tick. The periodic message remains the fallback.
                        bool urlChanged = url != lastUrl; long now = Compat.Ticks;
                        if (urlChanged || now >= nextNavigation)
                        {
                            string oldUrl = lastUrl; lastUrl = url; nextNavigation = now + 2000;
                            // Otherwise navigation, ad state and diagnostics are re-sent every
                            // 2000 even without a change.
                            Emit(new { type = "navigation", url, canGoBack = View.CanGoBack, canGoForward = View.CanGoForward, loading = true, revision });
                            Emit(new { type = "adBlock", enabled = Ads.Enabled, blocked = Ads.Blocked });
                            Emit(Ads.Diagnostics);
                            int keys = state.GetProperty("configurationKeys").GetInt32();
                            int instructions = state.GetProperty("configurationInstructions").GetInt32();
                            int attempts = state.GetProperty("skipAttempts").GetInt32();
                            string skipReason = Text(state, "skipReason");
                            string diagnostics = "TV ad handling: enabled=" + Ads.Enabled + ", initialFields=" +
                                keys + ", nonemptyInstructions=" + instructions + ", skip=" + skipReason +
                                ", attempts=" + attempts + ", advertisement=" + advertisement;
                            Emit(new { type = "adHandling", configurationKeys = keys,
                                configurationInstructions = instructions, skipReason, attempts, advertisement, message = diagnostics });
                            // Only changes go to stderr.
                            if (diagnostics != lastAdDiagnostics)
                            {
                                lastAdDiagnostics = diagnostics;
                                Console.Error.WriteLine(diagnostics);
                            }
                            // The viewer leaving a watch page, with nothing pending, stops the expected video.
                            lock (gate)
                            {
                                long current = Compat.Ticks;
                                // Stops the expected video only when the URL just changed from a
                                // watch page to a page with no id, it is not a consent page,
                                // nothing is pending, input came within 10000, and neither
                                // suppression nor a toolbar Home window is in effect.
                                if (urlChanged && id.Length == 0 && Id(expectedVideo) && oldUrl.IndexOf("/watch?", StringComparison.Ordinal) >= 0 && url.IndexOf("consent", StringComparison.OrdinalIgnoreCase) < 0 && desired == null && current - lastInput < 10000 && current >= suppressUntil && current >= toolbarHomeUntil) { lastControl = current; Emit(new { type = "control", action = "stop", videoId = expectedVideo, position = 0, revision }); }
                            }
                        }
                        // Re-patch the live DOM (policy can change; the document script only fixes new
                        // documents): gain, audio delay, and ad hiding.
                        string adStyle = Ads.Enabled
                            ? "ytd-ad-slot-renderer,ytd-promoted-sparkles-web-renderer,ytd-display-ad-renderer,ytd-in-feed-ad-layout-renderer,ytd-player-legacy-desktop-watch-ads-renderer{display:none!important}"
                            : "";
                        // Sent without waiting, every tick. Each script guards itself against
                        // repeated installation.
                        View.ExecuteScriptAsync(
                            "window.__babGain=" + gain.ToString("0.###", CultureInfo.InvariantCulture) + ";" + GainScript +
                            "\n;window.__babDelay=" + delay + ";" + DelayScript +
                            "\n;(()=>{let s=document.getElementById('__babAdStyle');if(!s&&document.head){s=document.createElement('style');s.id='__babAdStyle';document.head.appendChild(s);}if(s&&s.textContent!==" +
                                JsonSerializer.Serialize(adStyle) + ")s.textContent=" + JsonSerializer.Serialize(adStyle) + ";})()" +
                            "\n;" + BrowserVideoAds.Script(Ads.Enabled));
                        // Applies desired only once the page reports that same video ready. The
                        // script refuses during an ad or before readyState 1. It records the input
                        // generation and a 1500 ms window, so the page events it causes are
                        // treated as echoes. desired is cleared only if no newer command replaced
                        // it during the await.
                        if (desired is { } command && ready && id == command.VideoId &&
                            await Compat.WaitAsync(View.ExecuteScriptAsync("(()=>{const v=document.querySelector('video');const c=" + JsonSerializer.Serialize(new { position = command.Position, paused = command.Paused }) + ";const p=v?.closest('.html5-video-player');if(!v||v.readyState<1||(p&&(p.classList.contains('ad-showing')||p.classList.contains('ad-interrupting'))))return false;window.__babAppliedGeneration=window.__babInputGeneration||0;window.__babApplyingUntil=performance.now()+1500;if(c.position>=0)v.currentTime=c.position;if(c.paused===true)v.pause();else if(c.paused===false)v.play().catch(()=>{});return true;})()"), TimeSpan.FromSeconds(3), stop) == "true") lock (gate) if (desired == command) { desired = null; suppressUntil = Compat.Ticks + 1500; }
                        lock (gate)
                        {
                            // The page moved, after recent input, to a valid video other than the
                            // expected one with nothing pending. A load is reported once per id,
                            // with the position clamped to 0..86400.
                            if (Id(id) && id != expectedVideo && id != lastControlVideo && Compat.Ticks - lastInput < 10000 && desired == null)
                            { lastControlVideo = id; lastControl = Compat.Ticks; Emit(new { type = "control", action = "load", videoId = id, position = Compat.Clamp(position, 0, 86400), revision }); }
                            // An advertisement is excluded from stream intent. Anything a viewer
                            // queued before it appeared ends here.
                            if (advertisement) queuedIntent = null;
                            else if (queuedIntent is { } queued && Compat.Ticks - lastControl >= 250) { queuedIntent = null; lastControl = Compat.Ticks; Emit(new { type = "control", action = queued.Action, videoId = queued.VideoId, position = queued.Position, revision }); }
                        }
                        // Full state is emitted on every tick that produced telemetry.
                        Emit(new { type = "state", ready, videoId = id, position, duration, paused, buffering, title, revision, browserControlled = true, url, ended = Bool(state, "ended"), advertisement, message = (string?)null });
                    }
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (OperationCanceledException) { }
            catch (Exception) when (stop.IsCancellationRequested) { break; }
            catch (Exception ex) { Emit(new { type = "error", code = "website_state", message = ex.Message, retryable = false }); }
            // A cancelled delay also ends the loop.
            try { await Task.Delay(500, stop); } catch (OperationCanceledException) { break; }
        }
    }

    // The viewer's own play/pause/seek on the expected video becomes a control; one that comes
    // too soon after the last control is queued for the next poll.
    internal void BrowserControl(JsonElement c)
    {
        string op = Text(c, "action"), id = Text(c, "videoId");
        // Only play, pause or seek for a valid 11-character id is considered.
        if (op is not ("play" or "pause" or "seek") || !Id(id)) return;
        // The position must be finite and within 0..86400 seconds, otherwise the message is
        // dropped.
        if (!c.TryGetProperty("position", out JsonElement e) || !e.TryGetDouble(out double position) || double.IsNaN(position) || double.IsInfinity(position) || position < 0 || position > 86_400) return;
        lock (gate)
        {
            long now = Compat.Ticks;
            // Dropped unless active, flagged as a user action by the page, within 10000 of
            // host-seen input, and on the expected video.
            if (!active || !Bool(c, "userAction") || now - lastInput > 10000 || id != expectedVideo) return;
            // Within 250 of the last control it is queued instead, overwriting any earlier queued
            // intent.
            if (now - lastControl < 250) { queuedIntent = new(op, id, position); return; }
            lastControl = now; Emit(new { type = "control", action = op, videoId = id, position, revision });
        }
    }

    /// <summary>
    /// Revision records which command produced the playback target.
    /// </summary>
    private sealed record Desired(string VideoId, double Position, bool? Paused, long Revision);
    private sealed record UserIntent(string Action, string VideoId, double Position);
}
