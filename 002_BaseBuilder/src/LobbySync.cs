/*
 * Keeps a building world in step between a lobby's host and its guests, using Steam lobby metadata
 * for shared records and lobby messages for direct traffic. The host writes a packed copy of its
 * world into one of two alternating banks of lobby-data parts. It also writes a header holding the
 * protocol, session, revision, bank, part count and hash, sends heartbeats carrying a fingerprint,
 * and answers guest edit requests. Guests read and verify that copy, ask the host directly when it
 * is late, and show their own edits at once as a layer over the last host copy. Those edits are
 * resent until answered, and undone with kits returned (or owed and saved per host) when refused
 * or unanswered. Tick drives all of this at a polling interval, Receive routes each incoming
 * message by prefix, and Reset must clear the cross-tick state between sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSteamworks;
using UnityEngine;
using MelonLoader;
using MelonLoader.Utils;

namespace BaseBuilder;
#nullable disable
/// <summary>
/// The most recently constructed instance is kept in _active so the static entry points
/// (NotifyFurnishingRefused, RequestMerchantDoor) can reach it; Dispose clears that handle only
/// while it still points at this instance.
/// </summary>
internal sealed class LobbySync : IDisposable
{
    /// <summary>
    /// One slice of a message longer than ChunkSize. Token groups the slices of one message, and
    /// Index and Count place each slice. The receiver accepts only a Count from 2 to 28 and Data of
    /// at most 2200 characters, which matches what SendEncoded produces.
    /// </summary>
    private sealed class Fragment
    {
        public string Token { get; set; } = "";
        public int Index { get; set; }
        public int Count { get; set; }
        public string Data { get; set; } = "";
    }
    /// <summary>
    /// A guest's request to open or close the showroom door. The host acts on it only if Revision
    /// equals its own current door revision, so a request made from an outdated view of the door is
    /// dropped.
    /// </summary>
    private sealed class MerchantDoorRequest
    {
        public string Session { get; set; } = "";
        public string PlayerCode { get; set; } = "";
        public int Revision { get; set; }
        public bool Open { get; set; }
    }
    /// <summary>
    /// Host-to-guest notice that a furnishing was refused. Protocol defaults to the current
    /// Codec.Protocol, so the sender stamps it automatically. The guest acts only when the
    /// protocol, the session and its own player code all match.
    /// </summary>
    private sealed class FurnishingRefusal
    {
        public int Protocol { get; set; } = Codec.Protocol;
        public string Session { get; set; } = "";
        public string PlayerCode { get; set; } = "";
        public string Guid { get; set; } = "";
    }
    /// <summary>
    /// Bookkeeping for one guest edit that has been sent but not yet settled by a host copy;
    /// entries live in _local in send order.
    /// </summary>
    private sealed class LocalEdit
    {
        /// <summary>
        /// Resent unchanged on retries; its Id is what the host's reply is matched against.
        /// </summary>
        internal BuildRequest Request;
        /// <summary>
        /// The kits taken from inventory for this edit. It is set to null when the host accepts the
        /// edit or when the kits are refunded, so they can't be given back twice.
        /// </summary>
        internal KitChange Kits;
        /// <summary>
        /// A copy of the shown world taken before this edit. It is used to tell whether a host copy
        /// contains the edit (Landed, TimedOutLanded) and is passed to the view's Edited call.
        /// </summary>
        internal World Before;
        /// <summary>
        /// Sent is the first send time, against which the 15 s and 30 s limits are measured;
        /// LastSend is the latest resend time, which RetryDue compares against.
        /// </summary>
        internal float Sent, LastSend;
        /// <summary>
        /// The host's accepting reply. Its Revision is the first host revision that must include
        /// the edit before the edit leaves _local.
        /// </summary>
        internal BuildReply Accepted;
        // Door's local preview: whether this client predicted it opened (null = we
        // didn't predict this one, so the host's copy governs the door)
        internal bool? DoorOpen;
        // whether a host copy has shown this edit
        internal bool SeenLanded;
        // Kits from this undone edit that are still waiting for inventory space
        internal KitChange Owed;
        /// <summary>
        /// Refunds that actually reached the inventory, kept so ReclaimLate can take exactly these
        /// back if the host builds the edit later.
        /// </summary>
        internal readonly List<KitChange> Returned = new();
    }
    // An edit given up on whose kits went back; kept a while in case the host
    // still builds it, so those kits can be taken again
    private sealed class LateEdit
    {
        /// <summary>
        /// The given-up request, resent from time to time while AskAgainLate allows it.
        /// </summary>
        internal BuildRequest Request;
        internal World Before;
        /// <summary>
        /// Copied from the LocalEdit's Returned list when the edit was given up.
        /// </summary>
        internal List<KitChange> Returned;
        internal KitChange Owed;
        /// <summary>
        /// At is when the edit was given up, and the entry is dropped 600 s later; Asked is when it
        /// was last resent.
        /// </summary>
        internal float At, Asked;
    }
    /// <summary>
    /// Static so that static callers can find the live sync instance without a reference to it.
    /// </summary>
    private static LobbySync _active;
    /// <summary>
    /// This lobby key holds either the word "loading" or the six-field header; guests treat an
    /// empty value or "loading" as not ready.
    /// </summary>
    private const string HeaderKey = "S1BB_Header";
    private const string PrefabLayoutKey = "S1BB_Prefabs";
    /// <summary>
    /// Paired with _prefabPublished, so the same layout is written again after the host moves to a
    /// different lobby.
    /// </summary>
    private ulong _prefabPublishedLobby;
    private const string ModelLayoutKey = "S1BB_Models";
    private ulong _modelsPublishedLobby;
    /// <summary>
    /// Holds the host's encoded balance settings; guests adopt them in CheckBalance.
    /// </summary>
    private const string BalanceKey = "S1BB_Balance";
    private ulong _balancePublishedLobby;
    private const string BuildKey = "S1BB_Build";
    private const string MerchantDoorKey = "S1BB_MerchantDoor";
    private const string MerchantDoorPrefix = "S1BB9D";
    /// <summary>
    /// Incremented on each host door change. Guests ignore lobby values with a lower revision, and
    /// the host ignores requests naming any other revision.
    /// </summary>
    private int _merchantDoorRevision;
    private bool _merchantDoorOpen;
    /// <summary>
    /// The "Published" strings hold the last value written to each lobby key; the "Reported" and
    /// "Read" strings hold the last host value already checked, so each check logs once per value.
    /// </summary>
    private string _merchantDoorPublished = "", _prefabPublished = "", _prefabReported = "", _modelsPublished = "", _modelsReported = "";
    private string _balancePublished = "", _balanceRead = "", _buildPublished = "", _buildRead = "";
    private ulong _merchantDoorPublishedLobby;
    /// <summary>
    /// Time of the last accepted door request per sender, used for the 0.2 s throttle.
    /// </summary>
    private readonly Dictionary<ulong, float> _merchantDoorSenders = new();
    private string _furniturePublished = "";
    private ulong _furniturePublishedLobby;
    /// <summary>
    /// Prefixes marking the kind of each lobby message; ReceiveMessage dispatches on them using
    /// ordinal comparison.
    /// </summary>
    private const string RequestPrefix = "S1BB9?";
    private const string ReplyPrefix = "S1BB9!";
    private const string FragmentPrefix = "S1BB9C";
    private const string DeltaPrefix = "S1BB9U";
    private const string RefusedPrefix = "S1BB9F";
    private const string SnapshotPrefix = "S1BB9S";
    private const string JoinRequestPrefix = "S1BB9J";
    private const string JoinSnapshotPrefix = "S1BB9W";
    private const string BeatPrefix = "S1BB9H";
    /// <summary>
    /// The longest lobby-data part and the longest message sent in one piece; longer messages are
    /// split into 2200-character fragments.
    /// </summary>
    private const int ChunkSize = 3000;
    /// <summary>
    /// At 3000 characters per part, this caps a packed lobby copy at 300000 characters.
    /// </summary>
    private const int MaxChunks = 100;
    private readonly BuilderMod _mod;
    private readonly SyncView _view;
    private ILobbyService _service;
    /// <summary>
    /// Kept so Detach can unsubscribe the very delegate that Attach added.
    /// </summary>
    private Il2CppSystem.Action<string> _callback;
    /// <summary>
    /// Tick does nothing before this realtime; setting it to 0 makes the next Tick run at once.
    /// </summary>
    private float _nextPoll;
    /// <summary>
    /// Starts at -1, which differs from any real revision, so the host publishes on its first ready
    /// tick.
    /// </summary>
    private int _publishedRevision = -1;
    /// <summary>
    /// Alternates 0/1 on each Publish, so a guest reading under the old header still finds the old
    /// bank intact while the new one is written.
    /// </summary>
    private int _bank;
    private ulong _publishedLobby;
    private string _lastHeader = "";
    private string _publishedHeader = "";
    /// <summary>
    /// Copy of the last published world, used as the base for the next delta.
    /// </summary>
    private World _publishedWorld;
    /// <summary>
    /// The guest's latest host copy without local edits layered on. It is null until the first host
    /// copy arrives or the first local edit starts.
    /// </summary>
    private World _hostWorld;
    /// <summary>
    /// Counters shown only in DiagnosticSummary.
    /// </summary>
    private int _deltasSent, _fullSent, _deltasApplied, _deltaFallbacks;
    private bool _deltaMissLogged;
    /// <summary>
    /// The reason the guest is still waiting, logged once per distinct reason and cleared when a
    /// copy arrives.
    /// </summary>
    private string _snapshotWait = "";
    /// <summary>
    /// When the host first noticed its header missing from the lobby; 0 means not currently
    /// missing.
    /// </summary>
    private float _headerMissingSince;
    private int _copiesWritten, _headerLost, _fellBehind, _freshCopies, _showRetries;
    private long _copyCharacters;
    private ulong _seenLobby;
    /// <summary>
    /// Number of parts last written to each bank, so leftover parts beyond a new, shorter copy can
    /// be blanked.
    /// </summary>
    private readonly int[] _bankCounts = new int[2];
    /// <summary>
    /// Time of the last direct answer per sender, for the 3 s throttle.
    /// </summary>
    private readonly Dictionary<ulong, float> _joinAnswered = new();
    /// <summary>
    /// _waitingSince starts the 3 s wait before a direct request, _nextJoinRequest spaces requests
    /// 5 s apart, and _directAt is when the last direct copy was adopted.
    /// </summary>
    private float _waitingSince, _nextJoinRequest, _directAt;
    private bool _joinRequestLogged;
    /// <summary>
    /// Retry delay after a failed redraw. It is reset to 1 on success and otherwise doubled and
    /// clamped to 2..30, giving 2, 4, 8, 16, 30, 30 seconds.
    /// </summary>
    private float _showDelay = 1f;
    /// <summary>
    /// Last heartbeat from the host; an At of 0 means none has arrived yet.
    /// </summary>
    private (int Revision, string Hash, float At) _beat;
    /// <summary>
    /// The beat that the last fresh copy answered; TickCatchUp stops asking while the current beat
    /// is still this one.
    /// </summary>
    private (int Revision, string Hash) _freshFor;
    /// <summary>
    /// The beat and held fields cache fingerprints by world reference and revision, so hashing
    /// happens only when either changes.
    /// </summary>
    private int _beatRevision = -1, _heldRevision = -1;
    private World _beatWorld, _heldWorld;
    private string _beatHash = "";
    private string _heldHash = "";
    /// <summary>
    /// BeatSeconds spaces heartbeats; CatchUpGrace, FreshAfter and FreshEvery are the catch-up
    /// waits in seconds.
    /// </summary>
    private const float BeatSeconds = 5f, CatchUpGrace = 4f, FreshAfter = 8f, FreshEvery = 10f;
    /// <summary>
    /// Host answers are kept this long, so a resent request within 300 s gets the same reply
    /// instead of being processed twice.
    /// </summary>
    private const float RetireSeconds = 300f;
    private float _behindSince, _nextFresh, _nextBeat, _beatRehash, _showRetryAt;
    private float _nextRetire;
    private float _nextOwedTry;
    private string _lastFailure = "";
    private string _rejectedHeader = "";
    private string _showFailure = "";
    private bool _catchingUp, _lobbyRetried, _stillDifferentLogged, _beatFresh, _beatDiffers;
    public bool ClientReady { get; private set; }
    /// <summary>
    /// Fixed at false, so IsHost depends only on the game lobby and every check guarded by !Mirror
    /// runs.
    /// </summary>
    private bool Mirror => false;
    public bool IsHost => !Mirror && Singleton<Lobby>.Instance != null && Singleton<Lobby>.Instance.IsHost;
    /// <summary>
    /// A random 32-hex-digit id, renewed on each Reset. A guest replaces it with the host's session
    /// on adopting a host copy, and requests, replies and deltas must carry it to be accepted.
    /// </summary>
    public string Session { get; private set; } = Guid.NewGuid().ToString("N");
    internal string DiagnosticSummary =>
        $"session={Session}, clientReady={ClientReady}, publishedRevision={_publishedRevision}, hostRevision={HostRevision}, ownEditsOnTheirWay={_local.Count} (answered {_local.Count(e => e.Accepted != null)}), hostAnswers={_answers.Count}, rejectedSnapshot={_rejectedHeader.Length > 0}, changesSent={_deltasSent} (whole base {_fullSent}), changesApplied={_deltasApplied} (used lobby copy instead {_deltaFallbacks}), lobbyCopies={_copiesWritten} ({_copyCharacters / 1024} KB), lobbyCopyLost={_headerLost}, fellBehind={_fellBehind}, freshCopies={_freshCopies}, showRetries={_showRetries}";
    /// <summary>
    /// Returns "" both when not attached and when the key is absent.
    /// </summary>
    internal string LobbyValue(string key) => _service?.GetLobbyData(key) ?? "";
    /// <summary>
    /// Capped at 32 entries by Submit.
    /// </summary>
    private readonly List<LocalEdit> _local = new();
    private readonly List<LateEdit> _late = new();
    /// <summary>
    /// Refunds that didn't fit in the inventory. They are retried every 3 s and saved per host by
    /// KeepOwed.
    /// </summary>
    private readonly List<KitChange> _owedKits = new();
    private string _owedHost = "";
    private bool _owedClaimed;
    /// <summary>
    /// Keyed by "sender/requestId" for duplicate replies; pruned by RetireFinished.
    /// </summary>
    private readonly Dictionary<string, (BuildReply Reply, float At)> _answers = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by "sender/token"; slots stay null until that fragment arrives, and the whole entry
    /// expires after 15 s.
    /// </summary>
    private readonly Dictionary<string, (float At, string[] Data)> _fragments = new();
    // host's revision, or this PC's own when no copy from the host has arrived yet
    private int HostRevision => _hostWorld?.Revision ?? _view.State.Revision;

    internal bool HasLocalEdits => _local.Count > 0;

    /// <summary>
    /// True unless there is evidence against it: only a guest with pending edits and a host copy
    /// lacking that id gets false.
    /// </summary>
    internal bool HostHasPiece(string id) =>
        IsHost || _local.Count == 0 || _hostWorld == null || _hostWorld.Pieces.Any(p => p.Id == id);

    public LobbySync(BuilderMod mod)
    {
        // Builds its own SyncView from the same mod, so this instance owns the guest-side view.
        _mod = mod;
        _view = new SyncView(mod);
        // A newer instance replaces any earlier one as the static handle.
        _active = this;
    }

    public void Reset()
    {
        // Detaching first means no lobby message can reach the state while it is being cleared.
        Detach();
        // A fresh session makes any reply, delta or door record from before the reset fail its
        // session check.
        Session = Guid.NewGuid().ToString("N");
        ClientReady = false;
        _local.Clear();
        _late.Clear();
        _owedKits.Clear();
        _nextOwedTry = 0f;
        _owedHost = "";
        _owedClaimed = false;
        GuestFurnishingRefunds.Clear();
        UnplacedDeliveries.Clear();
        _hostWorld = null;
        _answers.Clear();
        _nextRetire = 0f;
        _publishedRevision = -1;
        _publishedLobby = 0;
        _lastHeader = "";
        _publishedHeader = "";
        _headerMissingSince = 0f;
        _snapshotWait = "";
        _seenLobby = 0;
        _waitingSince = _nextJoinRequest = _directAt = 0f;
        _joinRequestLogged = false;
        _joinAnswered.Clear();
        _bankCounts[0] = _bankCounts[1] = 0;
        _lastFailure = "";
        _rejectedHeader = "";
        _fragments.Clear();
        _nextPoll = 0f;
        _publishedWorld = null;
        _deltasSent = _fullSent = _deltasApplied = _deltaFallbacks = 0;
        _deltaMissLogged = false;
        _copiesWritten = _headerLost = _fellBehind = _freshCopies = _showRetries = 0;
        _copyCharacters = 0;
        _beat = default;
        _behindSince = _nextFresh = _nextBeat = _showRetryAt = 0f;
        _showDelay = 1f;
        _catchingUp = _lobbyRetried = _stillDifferentLogged = _beatFresh = _beatDiffers = false;
        _freshFor = default;
        _showFailure = "";
        _beatWorld = null;
        _heldWorld = null;
        _merchantDoorRevision = 0;
        _merchantDoorOpen = false;
        _merchantDoorPublished = "";
        _merchantDoorPublishedLobby = 0;
        _merchantDoorSenders.Clear();
        _prefabPublished = _prefabReported = _modelsPublished = _modelsReported = _balancePublished = _balanceRead = _furniturePublished = _buildPublished = _buildRead = "";
        _prefabPublishedLobby = _modelsPublishedLobby = _balancePublishedLobby = _furniturePublishedLobby = 0;
        // When clearing the host's balance reports a change, prices are recomputed from the local
        // settings.
        if (BuilderBalance.ClearHost()) CommerceCatalog.ApplyPrices();
    }

    public void MarkLoading()
    {
        // While the header reads "loading", guests stop treating their copy as current
        // (ReadSnapshot drops ClientReady unless a direct copy arrived within 30 s).
        if (IsHost && Singleton<Lobby>.Instance.IsInLobby)
            Singleton<Lobby>.Instance.SetLobbyData(HeaderKey, "loading");
    }

    internal static void NotifyFurnishingRefused(string playerCode, string guid)
    {
        // Only the host, while attached, sends refusals, and only for a guid that parses.
        LobbySync sync = _active;
        if (sync == null || !sync.IsHost || sync._service == null || !Guid.TryParse(guid, out _)) return;
        sync.SendEncoded(RefusalMessage(sync.Session, playerCode, guid));
    }

    /// <summary>
    /// Uses the same layout as Send: prefix plus Base64 of the UTF-8 Codec encoding, which Decode
    /// reverses.
    /// </summary>
    internal static string RefusalMessage(string session, string playerCode, string guid) =>
        RefusedPrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(
            Codec.Encode(new FurnishingRefusal { Session = session, PlayerCode = playerCode, Guid = guid })));

    internal void ReceiveRefusal(string msg)
    {
        // Decode strips the prefix and throws on bad Base64; that exception is caught by
        // ReceiveMessage.
        FurnishingRefusal refusal = Decode<FurnishingRefusal>(msg, RefusedPrefix);
        if (refusal.Protocol == Codec.Protocol && refusal.Session == Session &&
            refusal.PlayerCode == Player.Local?.PlayerCode)
            GuestFurnishingRefunds.Refused(refusal.Guid);
    }
    private void PublishPrefabLayout()
    {
        // Written once per distinct layout and lobby; an empty layout or a lobby id of 0 writes
        // nothing.
        string layout = FurnitureCatalog.NetworkLayout();
        ulong lobby = NativeLobbyIdentity.Id;
        if (layout.Length == 0 || lobby == 0 || (layout == _prefabPublished && _prefabPublishedLobby == lobby))
            return;
        Singleton<Lobby>.Instance.SetLobbyData(PrefabLayoutKey, layout);
        _prefabPublished = layout;
        _prefabPublishedLobby = lobby;
        _mod.Note("Furniture network prefab layout published: " + layout);
    }
    private void PublishModelLayout()
    {
        // Same once-per-layout-and-lobby rule as the prefab layout; guests compare it in
        // CheckModelLayout.
        string layout = FurnitureCatalog.ModelLayout();
        ulong lobby = NativeLobbyIdentity.Id;
        if (layout.Length == 0 || lobby == 0 || (layout == _modelsPublished && _modelsPublishedLobby == lobby))
            return;
        Singleton<Lobby>.Instance.SetLobbyData(ModelLayoutKey, layout);
        _modelsPublished = layout;
        _modelsPublishedLobby = lobby;
    }
    private void PublishBalance()
    {
        // Unlike the layouts, an empty record is still published.
        string record = BuilderBalance.Encode();
        ulong lobby = NativeLobbyIdentity.Id;
        if (lobby == 0 || (record == _balancePublished && _balancePublishedLobby == lobby)) return;
        Singleton<Lobby>.Instance.SetLobbyData(BalanceKey, record);
        _balancePublished = record;
        _balancePublishedLobby = lobby;
    }
    private void PublishBuild()
    {
        string build = DiagnosticsReport.BuildId;
        ulong lobby = NativeLobbyIdentity.Id;
        // The lobby id is part of the remembered record, so moving to a new lobby writes the build
        // again even though only the build itself is stored.
        string record = build + "|" + lobby;
        if (lobby == 0 || record == _buildPublished) return;
        Singleton<Lobby>.Instance.SetLobbyData(BuildKey, build);
        _buildPublished = record;
    }
    // Everyone must run the same Build-A-Base or kit transfer and the building
    // protocol stop agreeing; check once per host value and say so if it differs
    private void CheckBuild()
    {
        // Guest-side counterpart of PublishBuild.
        if (_service == null) return;
        string host = _service.GetLobbyData(BuildKey);
        string own = DiagnosticsReport.BuildId;
        // _buildRead is set before comparing, so a mismatch is logged, notified and reported only
        // once per host value.
        if (string.IsNullOrEmpty(host) || host == _buildRead) return;
        _buildRead = host;
        if (host == own)
        {
            _mod.Note("Same Build-A-Base build as the host: " + own);
            return;
        }
        _mod.LoggerInstance.Error($"This PC's Build-A-Base is a different build from the host's (host build {host}, this PC build {own}). Both PCs need the same Build-A-Base download; joining can fail until they match.");
        _mod.Notify("Your Build-A-Base isn't the same download as the host's. Install the same version as the host, then rejoin.", 12f);
        DiagnosticsReport.Automatic("build-mismatch", $"host build {host}, this PC build {own}");
    }
    // Furnishing value guests compare in their diagnostics; published once per value and lobby
    private void PublishFurniture()
    {
        string archive = DiagnosticsReport.FurnitureValue();
        ulong lobby = NativeLobbyIdentity.Id;
        if (lobby == 0 || (archive == _furniturePublished && _furniturePublishedLobby == lobby)) return;
        Singleton<Lobby>.Instance.SetLobbyData("S1BB_Furniture", archive);
        _furniturePublished = archive;
        _furniturePublishedLobby = lobby;
    }
    private void CheckBalance()
    {
        // Checked once per distinct host value; prices are reapplied only when UseHost reports
        // that the host's settings took effect.
        if (_service == null) return;
        string host = _service.GetLobbyData(BalanceKey);
        if (string.IsNullOrEmpty(host) || host == _balanceRead) return;
        _balanceRead = host;
        if (BuilderBalance.UseHost(host))
        {
            CommerceCatalog.ApplyPrices();
            _mod.Note("Using the host's settings: kit prices, workers per base and building outside properties.");
        }
    }
    private void CheckModelLayout()
    {
        // Compares the host's model list with this PC's and reports once per distinct pair of
        // values.
        if (_service == null) return;
        string host = _service.GetLobbyData(ModelLayoutKey);
        string own = FurnitureCatalog.ModelLayout();
        if (string.IsNullOrEmpty(host) || own.Length == 0) return;
        // Keying on both sides means a change on either PC produces a fresh report.
        string pair = host + "/" + own;
        if (pair == _modelsReported) return;
        _modelsReported = pair;
        List<string> differing = NetworkLayoutRules.DifferentModels(host, own);
        if (differing.Count == 0)
            _mod.Note("Furniture models match the host's (" + own.Split(';').Length + " models).");
        else
        {
            _mod.LoggerInstance.Warning("Furniture models differ from the host's: " + string.Join(", ", differing) + ". Host=" + host + "; this PC=" + own);
            _mod.Notify("A few furniture models may look slightly different here than on the host's PC (details in the log).", 4);
            // Only the first eight differing models go into the automatic report; the log line has
            // them all.
            DiagnosticsReport.Automatic("model-mismatch", "furniture models differ from the host's: " + string.Join(", ", differing.Take(8)));
        }
    }
    // Check once per distinct host/local pair
    private void CheckPrefabLayout()
    {
        // Unlike the model check, a mismatch here is logged as an error, since the guest is told
        // both PCs must restart.
        if (_service == null) return;
        string host = _service.GetLobbyData(PrefabLayoutKey);
        string own = FurnitureCatalog.NetworkLayout();
        if (string.IsNullOrEmpty(host) || own.Length == 0) return;
        string pair = host + "/" + own;
        if (pair == _prefabReported) return;
        _prefabReported = pair;
        if (NetworkLayoutRules.Same(host, own))
        {
            _mod.Note("Furniture network prefab layout matches the host: " + own);
            return;
        }
        _mod.LoggerInstance.Error("Furniture network prefab layout differs from the host. Host=" + host + "; this PC=" + own +
            ". Both PCs need the same Build-A-Base DLL and the same set of mods that register network prefabs; restart both games after correcting it.");
        _mod.Notify("Furniture data differs from the host's game. Both PCs need the same mods and Build-A-Base version, then restart.", 4);
        DiagnosticsReport.Automatic("prefab-mismatch", "the furniture network prefab layout differs from the host's");
    }
    private void Attach(ILobbyService service)
    {
        // Attaching to the same native service again is a no-op, so Tick can call this every poll.
        if (_service != null && _service.Pointer == service.Pointer)
            return;
        Detach();
        _service = service;
        // The sender is read from SteamMessageSender.Sender when each message arrives, not when
        // the callback is made.
        _callback = (Il2CppSystem.Action<string>)new Action<string>(msg => Receive(msg, SteamMessageSender.Sender));
        _service.OnLobbyMessage += _callback;
        // Clearing the published and read state makes the host republish, and the guest reread,
        // through the new service.
        _publishedRevision = -1;
        _publishedHeader = "";
        _lastHeader = "";
        _merchantDoorPublished = "";
        ClientReady = false;
    }

    private void Detach()
    {
        if (_service != null && _callback != null)
        {
            // An error while unsubscribing is swallowed so Detach can still clear both fields.
            try { _service.OnLobbyMessage -= _callback; } catch { }
        }
        _service = null;
        _callback = null;
    }

    public void Tick()
    {
        // Poll faster while own edits are on their way to the host
        if (Time.realtimeSinceStartup < _nextPoll) return;
        // PollSeconds is given whether own edits are pending, so the wait is shorter while they
        // are.
        _nextPoll = Time.realtimeSinceStartup + LobbySyncTiming.PollSeconds(_local.Count > 0);
        Lobby lobby = Singleton<Lobby>.Instance;
        if (lobby == null || !lobby.IsInLobby || lobby._lobbyService == null)
        {
            // Without a lobby the host is its own authority, so readiness equals IsHost and the
            // host still applies its door state.
            ClientReady = IsHost;
            if (IsHost && MerchantShowroom.Ready) MerchantShowroom.SetDoor(_merchantDoorOpen);
            return;
        }
        try
        {
            Attach(lobby._lobbyService);
            ulong currentNative = NativeLobbyIdentity.Id;
            // The lobby id is compared each poll, so joining a different game lobby resets guest
            // readiness even without a Reset.
            if (currentNative != _seenLobby)
            {
                _seenLobby = currentNative;
                if (!IsHost)
                {
                    // A new game lobby must invalidate a snapshot read earlier this session
                    _lastHeader = "";
                    ClientReady = false;
                }
                string connectedHost = "unknown";
                try
                {
                    CSteamID owner = SteamMatchmaking.GetLobbyOwner(new CSteamID(currentNative));
                    connectedHost = owner.m_SteamID.ToString();
                }
                catch { }
                _mod.LoggerInstance.Msg($"Building sync is using game lobby {currentNative} ({(IsHost ? "hosted by this PC" : "hosted by " + connectedHost)}).");
            }
            // Host path: publish the world, watch its header, publish the shared records, then
            // send a beat.
            if (IsHost)
            {
                // Move old kit record files aside once the game is loaded
                if (_mod.WorldReady && NativeLoaded()) RetireOldKitRecords();
                // Revision and lobby are both checked, so moving to a new lobby republishes the
                // same revision.
                if (_mod.WorldReady && (_publishedRevision != _mod.State.Revision || _publishedLobby != NativeLobbyIdentity.Id)) Publish();
                // Watch the header so a missed metadata edit cannot leave guests on a
                // valid-looking old revision
                else if (_mod.WorldReady && _publishedHeader.Length > 0 && LobbyValue(HeaderKey) != _publishedHeader)
                {
                    // Example: the header is found changed at t=10, so the timer starts; at t=13.5
                    // more than 3 s have passed, the timer clears, _headerLost grows and Publish
                    // runs again.
                    if (_headerMissingSince <= 0f) _headerMissingSince = Time.realtimeSinceStartup;
                    else if (Time.realtimeSinceStartup - _headerMissingSince > 3f)
                    {
                        _headerMissingSince = 0f;
                        _headerLost++;
                        _mod.LoggerInstance.Warning("The published building data was missing from the game lobby (found \"" + LobbyValue(HeaderKey) + "\"); publishing it again.");
                        Publish();
                    }
                }
                else _headerMissingSince = 0f;
                // These records are written before the load check, so guests can compare layouts
                // and builds while the host is still loading.
                PublishPrefabLayout();
                PublishModelLayout();
                PublishBalance();
                PublishBuild();
                if (!NativeLoaded()) return;
                if (_mod.WorldReady) PublishFurniture();
                // Repeats the publish test after the records are written; it does nothing when the
                // earlier test already published this revision to this lobby.
                if (_mod.WorldReady && (_publishedRevision != _mod.State.Revision || _publishedLobby != NativeLobbyIdentity.Id)) Publish();
                if (_mod.WorldReady) SendBeat();
            }
            else
            {
                // ReadSnapshot and RequestJoinSnapshot run before the load check, so a loading
                // guest can already receive the host's world.
                ReadSnapshot();
                RequestJoinSnapshot();
                if (!Mirror)
                {
                    CheckBuild();
                    CheckPrefabLayout();
                    CheckModelLayout();
                    CheckBalance();
                }
                if (!NativeLoaded()) return;
                // Everything below needs the game loaded on this PC.
                TickCatchUp();
                // Retry showing the host's copy after a failed redraw
                if (_showFailure.Length > 0 && Time.realtimeSinceStartup >= _showRetryAt)
                {
                    _showRetries++;
                    ShowLocalEdits();
                }
                // Edit bookkeeping runs only while there are pending or given-up edits.
                if (_local.Count > 0 || _late.Count > 0) TickLocalEdits();
                if (Mirror) return;
                // Compare furnishings with the host's for the diagnostics
                if (ClientReady && _mod.WorldReady) DiagnosticsReport.CompareFurniture(LobbyValue("S1BB_Furniture"));
                if (ClientReady && _mod.WorldReady) RetireOldKitRecords();
                // Owed kits from an earlier game with this host are claimed once per reset, after
                // the guest has a host copy.
                if (!_owedClaimed && !IsHost && ClientReady && _mod.WorldReady) ClaimOwedKits();
                if (_owedKits.Count > 0) TickOwedKits();
                GuestFurnishingRefunds.Tick();
                UnplacedDeliveries.Tick();
            }
            // Both sides prune stored answers and update the showroom door.
            RetireFinished();
            TickMerchantDoor();
            // Cleared after a full tick, so an error that returns later is logged again.
            _lastFailure = "";
        }
        catch (Exception ex)
        {
            // The same error message is logged only once in a row.
            if (_lastFailure != ex.Message)
            {
                _mod.LoggerInstance.Warning("Building sync will retry: " + ex.Message);
                _lastFailure = ex.Message;
            }
        }
    }

    private void RetireFinished()
    {
        // Runs at most every 30 s and drops answers older than RetireSeconds.
        float now = Time.realtimeSinceStartup;
        if (now < _nextRetire) return;
        _nextRetire = now + 30f;
        foreach (string key in _answers.Where(p => now - p.Value.At >= RetireSeconds).Select(p => p.Key).ToArray())
            _answers.Remove(key);
    }

    private void Publish()
    {
        // Taken before anything is written, so a delta can be computed from the previous copy.
        World previousWorld = _publishedWorld;
        string packed = Codec.Pack(_mod.State);
        // Example: a 7500-character copy gives (7500 + 2999) / 3000 = 3 parts of 3000, 3000 and
        // 1500 characters; an empty copy still gets one part.
        int count = Math.Max(1, (packed.Length + ChunkSize - 1) / ChunkSize);
        // The exception reaches Tick's handler, which logs it and retries on the next poll.
        if (count > MaxChunks)
            throw new InvalidOperationException("Building snapshot exceeds lobby limit.");
        // The bank flips before writing, so the parts named by the current header stay intact
        // until the new header replaces it.
        _bank = 1 - _bank;
        for (int i = 0; i < count; i++)
            Singleton<Lobby>.Instance.SetLobbyData($"S1BB_{_bank}_{i}",
                packed.Substring(i * ChunkSize, Math.Min(ChunkSize, packed.Length - i * ChunkSize)));
        // Guests check this 64-character hash of the joined parts before unpacking them.
        string hash = Codec.Hash(packed);
        // ReadSnapshot accepts only exactly these six fields, in this order.
        _publishedHeader = $"{Codec.Protocol}|{Session}|{_mod.State.Revision}|{_bank}|{count}|{hash}";
        Singleton<Lobby>.Instance.SetLobbyData(HeaderKey, _publishedHeader);
        // Inside one lobby only the parts known to be written are cleared; in a new
        // lobby the old bank is cleared a little past this copy's size as well
        bool crossLobby = _publishedLobby != NativeLobbyIdentity.Id;
        int oldBank = 1 - _bank;
        // Example: in a new lobby with count 3, parts 0 to 10 of the other bank are blanked;
        // within one lobby, only the count last recorded for that bank is blanked.
        int clearCount = crossLobby ? count + 8 : _bankCounts[oldBank];
        for (int i = 0; i < clearCount; i++)
            Singleton<Lobby>.Instance.SetLobbyData($"S1BB_{oldBank}_{i}", "");
        // Parts of the new bank beyond this copy, left from its earlier use, are blanked so a
        // stale tail can't be read.
        if (!crossLobby)
            for (int i = count; i < _bankCounts[_bank]; i++)
                Singleton<Lobby>.Instance.SetLobbyData($"S1BB_{_bank}_{i}", "");
        // The other bank is now empty, and this bank's count is what the next flip will need to
        // blank.
        _bankCounts[oldBank] = 0;
        _bankCounts[_bank] = count;
        _copiesWritten++;
        _copyCharacters += packed.Length;
        if (crossLobby) _mod.Note($"Building data published to the game lobby {NativeLobbyIdentity.Id}: revision {_mod.State.Revision}, {count} part(s).");
        _publishedRevision = _mod.State.Revision;
        _publishedLobby = NativeLobbyIdentity.Id;
        // Stored as a copy, so later changes to the live state don't move the delta base.
        _publishedWorld = _mod.State.Copy();
        // Immediate changes add a direct packet for speed only; a failed direct send
        // leaves the lobby copy valid for guests.
        if (_mod.ConsumeUrgentPublish())
        {
            // message ends up holding either the delta or the whole copy; when it stays null, only
            // the lobby copy carries this revision.
            string message = null;
            bool delta = false;
            // Send only the change since the last copy when it is smaller; a new
            // lobby or no earlier copy gets the whole snapshot
            if (previousWorld != null && !crossLobby && previousWorld.Revision < _mod.State.Revision)
            {
                try
                {
                    // Same Base64-over-UTF-8 layout as Send, under the delta prefix.
                    string line = DeltaPrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(
                        Codec.Encode(WorldDelta.Create(previousWorld, _mod.State, Session))));
                    // The delta is used only when it is shorter than the whole copy and within the
                    // 60000-character transport limit.
                    if (line.Length < packed.Length && line.Length <= 60000) { message = line; delta = true; }
                }
                catch (Exception ex) { QuietFailure.Once("Preparing a building change for guests", ex); }
            }
            // TryEncode decides whether the whole copy fits a direct message; if it doesn't,
            // nothing is sent directly.
            if (message == null &&
                LobbySnapshotPush.TryEncode(Session, _mod.State.Revision, packed, hash, out string whole))
                message = whole;
            if (message == null) return;
            // SendEncoded throws above 60000 characters or on a send failure; the lobby copy
            // written above still stands.
            try { SendEncoded(message); if (delta) _deltasSent++; else _fullSent++; }
            catch (Exception ex) { _mod.LoggerInstance.Warning("Immediate building update will use lobby metadata: " + ex.Message); }
        }
    }
    // If the lobby copy hasn't arrived after a few seconds, ask the host for it directly
    private void RequestJoinSnapshot()
    {
        // Any ready, unattached or lobby-less state resets the wait timer, so the 3 s wait starts
        // over next time.
        if (ClientReady || _service == null || NativeLobbyIdentity.Id == 0) { _waitingSince = 0f; return; }
        // The first call only starts the timer.
        if (_waitingSince <= 0f) { _waitingSince = Time.realtimeSinceStartup; return; }
        // Example: waiting since t=20, the first request goes out at t=23 or later, then at most
        // every 5 s until a copy makes the guest ready.
        if (Time.realtimeSinceStartup - _waitingSince < 3f || Time.realtimeSinceStartup < _nextJoinRequest) return;
        _nextJoinRequest = Time.realtimeSinceStartup + 5f;
        _service.SendMessage(JoinRequestPrefix + Codec.Protocol);
        if (!_joinRequestLogged)
        {
            _joinRequestLogged = true;
            _mod.Note("Asking the host for the building data directly (" + (_snapshotWait.Length > 0 ? _snapshotWait : "not received yet") + ").");
        }
    }

    /// <summary>
    /// Fingerprints the guest's held world, recomputing only when the world object or its revision
    /// changes.
    /// </summary>
    private string HeldHash(World held)
    {
        if (!ReferenceEquals(_heldWorld, held) || _heldRevision != held.Revision)
        {
            _heldWorld = held;
            _heldRevision = held.Revision;
            _heldHash = WorldDelta.Fingerprint(held);
        }
        return _heldHash;
    }
    private void SendBeat()
    {
        float now = Time.realtimeSinceStartup;
        // One beat every BeatSeconds, only while attached to a lobby.
        if (_service == null || NativeLobbyIdentity.Id == 0 || now < _nextBeat) return;
        _nextBeat = now + BeatSeconds;
        World state = _mod.State;
        // The fingerprint is recomputed on a new world object or revision, and at least every 30
        // s, so a change within one revision still reaches the beat.
        if (!ReferenceEquals(_beatWorld, state) || _beatRevision != state.Revision || now >= _beatRehash)
        {
            _beatWorld = state;
            _beatRevision = state.Revision;
            _beatHash = WorldDelta.Fingerprint(state);
            _beatRehash = now + 30f;
        }
        Send(BeatPrefix, new SyncBeat { Session = Session, Revision = state.Revision, Hash = _beatHash });
    }

    /// <summary>
    /// Heartbeat payload: the host's session, revision and 64-character world fingerprint.
    /// </summary>
    private sealed class SyncBeat
    {
        public int Protocol { get; set; } = Codec.Protocol;
        public string Session { get; set; } = "";
        public int Revision { get; set; }
        public string Hash { get; set; } = "";
    }

    private void ReceiveBeat(string msg)
    {
        SyncBeat beat = Decode<SyncBeat>(msg, BeatPrefix);
        // Beats from another protocol or session, with a negative revision or with a hash that
        // isn't 64 characters, are ignored.
        if (beat.Protocol != Codec.Protocol || beat.Session != Session || beat.Revision < 0 ||
            beat.Hash.Length != 64) return;
        // The arrival time makes At positive, which is what lets TickCatchUp run at all.
        _beat = (beat.Revision, beat.Hash, Time.realtimeSinceStartup);
        _beatFresh = true;
    }

    // Compares this PC's copy with the host's beat and catches up when a copy or change was missed
    private void TickCatchUp()
    {
        // Runs only for a ready guest with a shown world and at least one beat received.
        if (IsHost || !ClientReady || !_view.WorldReady || _beat.At <= 0f || _service == null) return;
        // Compares the host copy when there is one, otherwise the shown world.
        World held = _hostWorld ?? _view.State;
        float now = Time.realtimeSinceStartup;
        // Two copies at one revision can be different bases, so compare by hash as
        // well, once for each beat
        if (_beatFresh)
        {
            // The hash comparison runs once per received beat, not every tick.
            _beatFresh = false;
            // Example: beat revision 12, held revision 12, different hashes gives a differing
            // copy; a beat at revision 13 counts as behind without hashing.
            _beatDiffers = _beat.Revision == held.Revision && _beat.Hash != HeldHash(held);
        }
        // A guest ahead of the beat, with a higher held revision, counts as not behind.
        bool behind = _beat.Revision > held.Revision || (_beat.Revision == held.Revision && _beatDiffers);
        if (!behind)
        {
            if (_behindSince > 0f && _lobbyRetried)
                _mod.LoggerInstance.Msg($"Caught up with the host's bases after {now - _behindSince:F0} s (revision {held.Revision}).");
            // Catching up, by any route, resets every catch-up step for next time.
            _behindSince = 0f;
            _catchingUp = _lobbyRetried = _stillDifferentLogged = false;
            return;
        }
        // The first tick found behind only records the time.
        if (_behindSince <= 0f)
        {
            _behindSince = now;
            return;
        }
        // Gaps shorter than CatchUpGrace often close by themselves once a delta or lobby copy
        // arrives.
        if (now - _behindSince < CatchUpGrace) return;
        if (!_lobbyRetried)
        {
            // First re-read the lobby copy before asking the host directly
            _lobbyRetried = true;
            _fellBehind++;
            // Clearing _lastHeader and _nextPoll makes the next Tick read the lobby copy again,
            // even when the header is unchanged.
            _lastHeader = "";
            _nextPoll = 0f;
            _mod.LoggerInstance.Msg($"This PC is behind the host's bases (host revision {_beat.Revision}, this PC {held.Revision}); reading the lobby copy again.");
            return;
        }
        // A fresh copy for this very beat didn't settle it: wait for the host's next
        // change instead of asking again
        if ((_beat.Revision, _beat.Hash) == _freshFor)
        {
            if (!_stillDifferentLogged)
            {
                _stillDifferentLogged = true;
                _mod.LoggerInstance.Warning($"This PC's copy of the bases still differs from the host's after a fresh copy (revision {held.Revision}); waiting for the host's next change.");
            }
            return;
        }
        // Example: behind since t=100, the lobby is reread at t=104 or later, a direct copy is
        // asked for at t=108 or later, and again no sooner than t=118.
        if (now - _behindSince < FreshAfter || now < _nextFresh) return;
        _nextFresh = now + FreshEvery;
        _catchingUp = true;
        // Reuses the join request; _catchingUp lets ReceiveJoinSnapshot accept the answer even
        // though this guest is ready.
        _service.SendMessage(JoinRequestPrefix + Codec.Protocol);
        _mod.LoggerInstance.Msg($"Still behind the host's bases after {now - _behindSince:F0} s; asking the host for a fresh copy.");
    }

    private void AnswerJoinRequest(ulong sender)
    {
        // Answers only when the world is ready and the sender is in the lobby's player list.
        if (!_mod.WorldReady || _service == null || !_service.GetPlayerIds().Contains(sender.ToString(CultureInfo.InvariantCulture))) return;
        // At most one answer per player every few seconds
        if (_joinAnswered.TryGetValue(sender, out float earlier) && Time.realtimeSinceStartup - earlier < 3f) return;
        // The answer time is recorded before sending, so a failure still counts against the 3 s
        // throttle.
        _joinAnswered[sender] = Time.realtimeSinceStartup;
        string packed = Codec.Pack(_mod.State);
        LobbySnapshotEnvelope envelope = new()
        {
            Session = Session,
            Revision = _mod.State.Revision,
            Packed = packed,
            Hash = Codec.Hash(packed)
        };
        string message = JoinSnapshotPrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(Codec.Encode(envelope)));
        // A direct answer is at most 60000 characters (28 fragments); a larger base reaches the
        // player only through the lobby copy.
        if (message.Length > 60000)
        {
            _mod.LoggerInstance.Warning("The base is too large to send directly to a joining player.");
            return;
        }
        SendEncoded(message);
        _mod.Note($"Sent the building data directly to joining player {sender} (revision {_mod.State.Revision}).");
    }

    private void ReceiveJoinSnapshot(string msg)
    {
        // After the game is up, only an answer to this PC's own request for a fresh copy counts
        if (ClientReady && !_catchingUp) return;
        // Decoding errors throw and are caught by ReceiveMessage.
        LobbySnapshotEnvelope envelope = Decode<LobbySnapshotEnvelope>(msg, JoinSnapshotPrefix);
        // The payload must match its own hash and name a session in the 32-hex-digit form.
        if (envelope.Protocol != Codec.Protocol || !Guid.TryParseExact(envelope.Session, "N", out _) ||
            string.IsNullOrEmpty(envelope.Packed) || Codec.Hash(envelope.Packed) != envelope.Hash)
            return;
        // After load: never a copy from a different session
        if (ClientReady && envelope.Session != Session) return;
        // A copy whose unpacked revision disagrees with its envelope is dropped.
        World state = Codec.Unpack(envelope.Packed);
        if (state.Revision != envelope.Revision) return;
        // Catch-up path: the guest is already loaded and asked for this copy.
        if (ClientReady)
        {
            World held = _hostWorld ?? _view.State;
            // A copy older than, or identical to, what the guest holds doesn't end the catch-up,
            // so the next request can still go out.
            if (state.Revision < held.Revision ||
                (state.Revision == held.Revision && WorldDelta.Fingerprint(state) == HeldHash(held)))
                return;
            _catchingUp = false;
            _freshCopies++;
            // Records which beat this copy answered, so TickCatchUp doesn't ask again for that
            // same beat.
            _freshFor = (_beat.Revision, _beat.Hash);
            _mod.LoggerInstance.Msg($"Fresh copy of the host's bases received (revision {state.Revision}; this PC had {held.Revision}).");
            OnHostWorld(state);
            return;
        }
        // A new session starts the host's door revision over, so the guest's door state is reset
        // to avoid ignoring it.
        if (Session != envelope.Session)
        {
            _merchantDoorRevision = 0;
            _merchantDoorOpen = false;
            _merchantDoorPublished = "";
        }
        Session = envelope.Session;
        ClientReady = true;
        // Lets ReadSnapshot keep the guest ready for 30 s after this, even while the lobby header
        // is empty or loading.
        _directAt = Time.realtimeSinceStartup;
        _snapshotWait = "";
        // Marking the current lobby header as read stops ReadSnapshot from reloading the same copy
        // right away.
        _lastHeader = LobbyValue(HeaderKey);
        _mod.LoggerInstance.Msg($"Building data received directly from the host (revision {state.Revision}).");
        OnHostWorld(state);
    }

    // Reads the host's published building copy from the lobby
    private void ReadSnapshot()
    {
        // Validates the header, joins and hashes the parts, unpacks them, drops stale in-flight
        // edits from an earlier host session, then hands the world to OnHostWorld.
        bool recordReady = _service != null;
        if (!recordReady)
            return;
        string header = _service.GetLobbyData(HeaderKey);
        if (string.IsNullOrEmpty(header) || header == "loading")
        {
            // Without a fresh copy the old World is a history of the bases, not the host's bases RIGHT NOW
            if (Time.realtimeSinceStartup - _directAt > 30f || _directAt <= 0f) ClientReady = false;
            // The message is logged once per distinct reason, and only while not ready.
            Waiting(string.IsNullOrEmpty(header) ? "the host has not published any building data" : "the host shows its building data as still loading");
            return;
        }
        // A header already adopted or already rejected is skipped until the host writes a
        // different one.
        if (header == _lastHeader || header == _rejectedHeader)
            return;
        string[] parts = header.Split('|');
        // A header that fails any check is treated as coming from a different protocol, and the
        // guest stops being ready.
        if (parts.Length != 6 || parts[0] != Codec.Protocol.ToString() || !Guid.TryParseExact(parts[1], "N", out _) ||
            !int.TryParse(parts[2], out int revision) || revision < 0 ||
            !int.TryParse(parts[3], out int bank) || bank < 0 || bank > 1 ||
            !int.TryParse(parts[4], out int chunks) || chunks < 1 || chunks > MaxChunks ||
            parts[5].Length != 64)
        {
            ClientReady = false;
            _rejectedHeader = header;
            _view.Notify("Everyone needs the same Build-A-Base version.");
            _mod.LoggerInstance.Warning("The host's building data uses a different Build-A-Base version: " + (parts.Length > 0 ? parts[0] : "?") + " (this PC: " + Codec.Protocol + ").");
            return;
        }
        // Same session with nothing newer than the held revision confirms the guest's copy without
        // reading any parts.
        if (parts[1] == Session && _view.WorldReady && revision <= HostRevision)
        {
            // Same session and nothing newer than what this PC holds: no need to read the parts
            _lastHeader = header;
            ClientReady = true;
            return;
        }
        // Reads the parts of the named bank in order and joins them.
        StringBuilder builder = new();
        for (int i = 0; i < chunks; i++)
        {
            string chunk = _service.GetLobbyData($"S1BB_{bank}_{i}");
            // A missing or oversized part leaves the header unrecorded, so the whole read is
            // retried on the next poll.
            if (string.IsNullOrEmpty(chunk) || chunk.Length > ChunkSize) { Waiting($"part {i + 1} of {chunks} of the building data is missing"); return; }
            builder.Append(chunk);
        }
        string packed = builder.ToString();
        // The header is read again after the parts; if the host published in between, the hash or
        // the header check fails and the read is retried.
        if (Codec.Hash(packed) != parts[5] || _service.GetLobbyData(HeaderKey) != header)
        {
            Waiting("the building data parts do not match their header yet");
            return;
        }
        World state;
        try
        {
            state = Codec.Unpack(packed);
            if (state.Revision != revision)
                throw new InvalidOperationException("Snapshot revision mismatch.");
        }
        catch
        {
            // A copy that won't unpack is rejected by header, so it isn't retried each poll; the
            // exception still reaches Tick's handler.
            _rejectedHeader = header;
            throw;
        }
        // An older copy from the same session, written before one already held, is ignored after
        // unpacking.
        if (parts[1] == Session && _view.WorldReady && revision < HostRevision) return;
        // A host that reloaded publishes a fresh session: any edits this guest had in
        // flight belong to the host's previous session and will never be answered, so
        // they are undone and their kits given back
        if (_local.Count > 0 && parts[1] != Session)
        {
            // Only unanswered edits give kits back; accepted edits already had their kits cleared.
            bool owed = false;
            // owed becomes true when any refund fully succeeded, which decides whether the notice
            // says the kits were returned.
            foreach (LocalEdit stale in _local.Where(e => e.Accepted == null).ToList()) owed |= ReturnKits(stale);
            _local.Clear();
            _late.Clear();
            _view.Notify("The host reloaded, so your last building edits were undone." + (owed ? " Your kits were returned." : ""));
        }
        // As with a direct copy, a new session resets the door state so the host's restarted door
        // revision is accepted.
        if (Session != parts[1])
        {
            _merchantDoorRevision = 0;
            _merchantDoorOpen = false;
            _merchantDoorPublished = "";
        }
        Session = parts[1];
        _lastHeader = header;
        ClientReady = true;
        if (_snapshotWait.Length > 0) _mod.LoggerInstance.Msg("Building data received from the host.");
        _snapshotWait = "";
        OnHostWorld(state);
    }
    internal string LobbyDiagnostic
    {
        get
        {
            try
            {
                Lobby lobby = Singleton<Lobby>.Instance;
                ulong native = NativeLobbyIdentity.Id;
                string nativeHost = "none";
                if (native != 0)
                {
                    try { CSteamID owner = SteamMatchmaking.GetLobbyOwner(new CSteamID(native)); nativeHost = owner.m_SteamID.ToString(); }
                    catch { nativeHost = "unknown"; }
                }
                string header = LobbyValue(HeaderKey);
                // The header is cut to 48 characters so the diagnostic line stays short.
                if (header.Length > 48) header = header.Substring(0, 48) + "...";
                return $"lobby={native}, inLobby={lobby?.IsInLobby}, lobbyHost={lobby?.IsHost}, owner={nativeHost}, attached={_service != null}, header=\"{header}\", waiting=\"{_snapshotWait}\"";
            }
            catch (Exception ex) { return "lobby state unavailable: " + ex.Message; }
        }
    }
    private void Waiting(string why)
    {
        // Nothing is logged once ready, or when the reason is the same as last time.
        if (ClientReady || why == _snapshotWait) return;
        _snapshotWait = why;
        _mod.Note("Waiting for the host's building data: " + why + ".");
    }
    // Called when joining or reloading so a client never waits for a Steam poll
    internal void RefreshClientSnapshot()
    {
        // Reads the lobby copy at once instead of waiting for the next Tick.
        if (IsHost) return;
        ILobbyService service = Singleton<Lobby>.Instance?._lobbyService;
        if (service != null)
        {
            Attach(service);
            ReadSnapshot();
        }
    }
    private void TickMerchantDoor()
    {
        // The door is handled only with the game loaded and the world ready, on both sides.
        if (!NativeLoaded() || !_mod.WorldReady) return;
        if (IsHost)
        {
            // The record "session|revision|0 or 1" is written only when it changes or the lobby
            // changes.
            string record = Session + "|" + _merchantDoorRevision + "|" + (_merchantDoorOpen ? "1" : "0");
            if (record != _merchantDoorPublished || _merchantDoorPublishedLobby != NativeLobbyIdentity.Id)
            {
                Singleton<Lobby>.Instance.SetLobbyData(MerchantDoorKey, record);
                _merchantDoorPublished = record;
                _merchantDoorPublishedLobby = NativeLobbyIdentity.Id;
            }
            if (MerchantShowroom.Ready) MerchantShowroom.SetDoor(_merchantDoorOpen);
            return;
        }
        if (!ClientReady || _service == null) return;
        // A guest applies only a well-formed record from its own session.
        string[] parts = _service.GetLobbyData(MerchantDoorKey).Split('|');
        if (parts.Length != 3 || parts[0] != Session || !int.TryParse(parts[1], out int revision) ||
            revision < 0 || parts[2] is not ("0" or "1")) return;
        // An equal revision is still applied, so a door the guest predicted differently is brought
        // back to the host's state.
        if (revision < _merchantDoorRevision) return;
        _merchantDoorRevision = revision;
        _merchantDoorOpen = parts[2] == "1";
        if (MerchantShowroom.Ready) MerchantShowroom.SetDoor(_merchantDoorOpen);
    }

    internal static void RequestMerchantDoor(bool open)
    {
        LobbySync sync = _active;
        Player player = Player.Local;
        // Only a living, spawned, free local player within 4 m (a squared distance of 16) of the
        // door can ask.
        if (sync == null || !MerchantShowroom.Ready || !NativeLoaded() || !sync._mod.WorldReady ||
            sync._mod.InputBlocked || player == null || !player.IsSpawned || !player.gameObject.activeInHierarchy ||
            player.IsArrested || player.Health?.IsAlive == false ||
            (player.transform.position - MerchantShowroom.DoorPosition).sqrMagnitude > 16f) return;
        // The host changes its door directly; the change is published on a later tick.
        if (sync.IsHost)
        {
            sync.SetMerchantDoor(open);
            return;
        }
        if (!sync.ClientReady || sync._service == null)
        {
            sync._mod.Notify("Waiting for the host's showroom.", 4);
            return;
        }
        // Carries the guest's door revision, so the host rejects it if the door has changed since.
        sync.Send(MerchantDoorPrefix, new MerchantDoorRequest
        {
            Session = sync.Session,
            PlayerCode = player.PlayerCode,
            Revision = sync._merchantDoorRevision,
            Open = open
        });
    }

    private void SetMerchantDoor(bool open)
    {
        // Asking for the door's current state changes nothing, including the revision.
        if (_merchantDoorOpen == open) return;
        // The revision stops at int.MaxValue instead of wrapping to a negative value that guests
        // would reject.
        if (_merchantDoorRevision == int.MaxValue) return;
        _merchantDoorOpen = open;
        _merchantDoorRevision++;
        // Clearing the published record and _nextPoll makes the next Tick publish the change.
        _merchantDoorPublished = "";
        if (MerchantShowroom.Ready) MerchantShowroom.SetDoor(open);
        _nextPoll = 0f;
    }

    // Guest edit begins here
    public void Submit(BuildRequest request)
    {
        // Every request carries the current session, which the host checks.
        request.Session = Session;
        // For paint and remove, the hash of the target as seen here lets the host tell whether the
        // piece changed before the request arrived.
        if (request.Action is "paint" or "remove")
        {
            Piece target = _view.State.Pieces.FirstOrDefault(p => p.Id == request.Target);
            if (target != null) request.Expected = Codec.Hash(Codec.Encode(target));
        }
        // The host processes its own edits directly, without the kit and transport steps.
        if (IsHost) { _mod.ProcessRequest(request, false, false, false); return; }
        if (!ClientReady) { _view.Notify("Waiting for the host's building data."); return; }
        // Checked before any kits are taken, so an oversized edit costs nothing.
        if (!FitsTransport(RequestPrefix, request))
        {
            _view.Notify("This building edit is too large for one multiplayer request.");
            return;
        }
        // At most 32 edits can be in flight at once.
        if (_local.Count >= 32) { _view.Notify("Wait a moment for your last building edits to reach the host."); return; }
        Begin(request);
    }

    // Validate, debit and optimistically show the exact edit; the host still decides
    // ownership, revision and final state
    private void Begin(BuildRequest request)
    {
        // Planning against the shown world, which already includes earlier pending edits, gives
        // the kit lines this edit needs.
        if (!OwnerKitRules.TryPlan(_view.State, request, out List<KitDelta> plan, out string problem))
        {
            _view.Notify(problem);
            Piece target = _view.State.Pieces.FirstOrDefault(p => p.Id == request.Target);
            _mod.LoggerInstance.Msg($"Building {request.Action} refused on this PC before sending: {(target == null ? request.Target : $"{target.Kind} {target.Id.Substring(0, 8)} at X={target.X} Z={target.Z} storey {target.Level + 1}")}, base revision {_view.State.Revision} (host {HostRevision}), edits on their way {_local.Count}: {problem}");
            return;
        }
        // Kits change only with purchased kits enabled and a non-empty plan; otherwise the request
        // carries an empty kit list.
        KitChange kits = null;
        if (_view.UsePurchasedKits && plan.Count > 0)
        {
            // Whether storage nearby can take or give kits affects both the fit check and the
            // change itself.
            bool nearbyStorage = OwnerKitRules.NearbyStorage(request);
            if (!CommerceCatalog.CanChange(plan, nearbyStorage))
            {
                _view.Notify(CommerceCatalog.ChangeProblem(plan, nearbyStorage));
                _mod.LoggerInstance.Msg($"Building {request.Action} refused on this PC before sending: kits {Describe(plan)} do not fit this inventory.");
                return;
            }
            kits = new KitChange
            {
                Id = request.Id, Session = Session, PlayerCode = request.PlayerCode, Lines = plan,
                NearbyStorage = nearbyStorage
            };
            // CanChange passed but the change still failed, meaning the inventory changed between
            // the two; nothing is sent.
            if (!CommerceCatalog.ChangeOwnedKit(kits))
            {
                _view.Notify("Your kits changed before this edit was sent. Nothing was built.");
                return;
            }
            if (CommerceCatalog.LastStorageTaken + CommerceCatalog.LastStorageStored > 0)
            {
                _view.Notify(KitStorage.Note(request.Action));
                _mod.LoggerInstance.Msg($"Kits for {request.Action}: {CommerceCatalog.LastStorageTaken} taken from storage nearby, {CommerceCatalog.LastStorageStored} put into it.");
            }
        }
        // The host rejects any request without this flag.
        request.OwnerKitsApplied = true;
        // The host compares its own plan with this list, and a difference is only logged.
        request.OwnerKits = kits?.Lines.ToList() ?? new();
        // Before is captured before the edit is layered, so it reflects the world the edit was
        // planned against.
        LocalEdit edit = new()
        {
            Request = request, Kits = kits, Before = _view.State.Copy(),
            Sent = Time.realtimeSinceStartup
        };
        // With no host copy yet, the current view, taken before this edit, becomes the base that
        // local edits are layered on.
        _hostWorld ??= _view.State;
        _local.Add(edit);
        // Edits the local layer can show are redrawn right away; a door toggle is only
        // predicted; anything else waits for the host
        if (LocalEditRules.ShowsAtOnce(request))
        {
            ShowLocalEdits();
            // Lights are also predicted from the before and after worlds.
            if (request.Action == "lights") _view.PredictLights(edit.Before, _view.State);
        }
        else if (request.Action == "door")
        {
            // Door toggle: predicted here at once; the host's copy decides when it arrives
            edit.DoorOpen = _view.PredictDoor(request.Target);
        }
        // From here the edit is pending: it is shown or predicted, but not yet confirmed by the
        // host.
        Trace(request, "guest edit applied here and sent");
        // Speeds up the next Tick so the reply and host copy are picked up sooner.
        _nextPoll = 0f;
        SendEdit(edit);
    }

    private void SendEdit(LocalEdit edit)
    {
        // LastSend is updated after sending, so the retry timer counts from this send.
        Send(RequestPrefix, edit.Request);
        edit.LastSend = Time.realtimeSinceStartup;
    }

    private void ShowLocalEdits()
    {
        // Nothing can be layered until there is a host copy.
        if (_hostWorld == null) return;
        // Layers edits that are unanswered, or answered at a revision the host copy hasn't
        // reached, in send order, over the host copy.
        World view = LocalEditRules.Layer(_hostWorld, _local.Where(e => e.Accepted == null ||
            _hostWorld.Revision < e.Accepted.Revision).Select(e => e.Request));
        // Redraw only when the layered result is a different copy from what is shown
        if (!ReferenceEquals(view, _view.State))
        {
            // A throwing Accept leaves the previous view in place and schedules a retry through
            // _showRetryAt.
            try { _view.Accept(view); }
            catch (Exception ex)
            {
                if (_showFailure != ex.Message)
                    _mod.LoggerInstance.Warning("Couldn't show the host's latest bases on this PC yet; trying again: " + ex);
                _showFailure = ex.Message;
                // Try again later, waiting longer after each failure
                _showDelay = Math.Clamp(_showDelay * 2f, 2f, 30f);
                // Tick retries once this time passes, as long as _showFailure is set.
                _showRetryAt = Time.realtimeSinceStartup + _showDelay;
                return;
            }
            if (_showFailure.Length > 0)
            {
                _mod.LoggerInstance.Msg("The host's latest bases are showing on this PC now.");
                _showFailure = "";
            }
            // Success resets the backoff, so a later failure starts again at 2 s.
            _showDelay = 1f;
        }
        // Keep showing this PC's predicted doors until the host's copy includes them
        foreach (LocalEdit edit in _local)
            if (edit.DoorOpen.HasValue &&
                (edit.Accepted == null || _hostWorld.Revision < edit.Accepted.Revision))
                _view.ShowDoor(edit.Request.Target, edit.DoorOpen.Value);
    }

    // Every host copy is the authority: it marks guest edits that landed, settles
    // answered edits it includes, and recomputes the pending layer
    private void OnHostWorld(World state)
    {
        // Replaces the base that local edits are layered on.
        _hostWorld = state;
        // SeenLanded is set once and never cleared, so a later host copy without the edit still
        // lets the timeout keep it.
        foreach (LocalEdit edit in _local)
            if (edit.Accepted == null && !edit.SeenLanded && OwnerKitRules.Landed(edit.Before, state, edit.Request))
                edit.SeenLanded = true;
        // Answers that turned out late: reclaim the kits once the host has them
        foreach (LateEdit late in _late.Where(l => OwnerKitRules.Placed(state, l.Request)).ToArray())
        {
            // Removed first, so a second copy containing the same edit can't reclaim its kits
            // twice.
            _late.Remove(late);
            ReclaimLate(late, "its base now includes it");
        }
        // Accepted edits whose revision the host copy has reached are settled and leave the layer.
        foreach (LocalEdit edit in _local.Where(e => e.Accepted != null && state.Revision >= e.Accepted.Revision).ToArray())
        {
            _local.Remove(edit);
            // Only these actions tell the view what changed from the edit's before world to the
            // host's.
            if (edit.Request.Action is "place" or "remove" or "edit" or "paint" or "restore" or "blueprint")
                _view.Edited(edit.Request, edit.Before, state);
        }
        // Redraws with the remaining pending edits over the new host copy.
        ShowLocalEdits();
    }

    // An edit that could not land is undone here and its kits given back
    private void DropLocalEdit(LocalEdit edit, string notice)
    {
        // Removed before redrawing, so the undone edit isn't layered again.
        _local.Remove(edit);
        // The notice mentions the returned kits only when a refund fully succeeded.
        bool refunded = ReturnKits(edit);
        if (notice != null) _view.Notify((PlayerText.Show(notice) + (refunded ? " Your kits were returned." : "")).Trim());
        // A predicted door is put back only when this edit had predicted it.
        if (edit.DoorOpen.HasValue) _view.UndoDoor(edit.Request.Target);
        ShowLocalEdits();
    }

    /// <summary>
    /// Refunds the edit's kits and records what went back and what is still owed.
    /// </summary>
    private bool ReturnKits(LocalEdit edit)
    {
        KitChange taken = edit.Kits;
        // Cleared before refunding, so a second call returns nothing.
        edit.Kits = null;
        if (taken == null) return false;
        bool ok = ReturnKitsFor(taken, edit.Returned, out KitChange toOwe);
        edit.Owed = toOwe;
        return ok;
    }

    // The host built something this guest had given up on: take back the kits that
    // were returned for it, and cancel what is still owed
    private void ReclaimLate(LateEdit late, string why)
    {
        // Logged as a problem line, so it appears even when notes are quiet.
        Trace(late.Request, "the host built it after all (" + why + ")", true);
        // Everything that went back for the edit is taken again.
        List<KitChange> restores = new(late.Returned);
        if (late.Owed != null)
        {
            // Owed kits still waiting were never handed back, so cancelling them is enough and the
            // saved list is updated; if they were already handed back, they are taken too.
            if (_owedKits.Remove(late.Owed)) KeepOwed();
            else restores.Add(late.Owed);
        }
        bool ok = true;
        foreach (KitChange restore in restores)
            if (!TryChangeKits(OwnerKitRules.Refund(restore)))
            {
                ok = false;
                ReturnKitsFor(restore, null, out _);
            }
        // Lists each restore's kit lines, separated by semicolons, for the log.
        string names = string.Join("; ", restores.Select(c => Describe(c.Lines)));
        if (restores.Count == 0) _mod.LoggerInstance.Msg("The host built a building edit this PC had given up on; the kits waiting to be returned for it were cancelled.");
        else if (ok) _mod.LoggerInstance.Msg("The host built a building edit this PC had given up on, so the kits returned for it were used again: " + names);
        else _mod.LoggerInstance.Warning("The host built a building edit this PC had given up on; not all the kits returned for it could be used again: " + names);
        _view.Notify("The host built your earlier edit after all, so its kits were used.");
    }

    /// <summary>
    /// Refunds without tracking what went back, for callers that need no record.
    /// </summary>
    internal bool ReturnKitsFor(KitChange applied) => ReturnKitsFor(applied, null, out _);

    // Gives the kits back whole or, if that fails, in two parts; what cannot go back
    // yet is owed. `done` collects what went back.
    private bool ReturnKitsFor(KitChange applied, List<KitChange> done, out KitChange owed)
    {
        // Order: the whole refund first; otherwise split it, try the cosmetics part once (dropping
        // it with a warning if it fails), then the sponsor part, which is owed when it doesn't
        // fit. The result is true only when the whole refund or the sponsor part went back.
        KitChange refund = OwnerKitRules.Refund(applied);
        owed = null;
        // done is null for callers that don't track returns.
        if (TryChangeKits(refund)) { done?.Add(refund); return true; }
        (KitChange sponsor, KitChange cosmetics) = OwnerKitRules.Split(refund);
        if (cosmetics != null)
        {
            if (TryChangeKits(cosmetics)) done?.Add(cosmetics);
            else _mod.LoggerInstance.Warning("An undone building edit's kits could not be taken back (no longer in the inventory): " + Describe(cosmetics.Lines));
        }
        // With no sponsor part, the result is false even if the cosmetics part went back.
        if (sponsor == null) return false;
        if (TryChangeKits(sponsor)) { done?.Add(sponsor); return true; }
        // Owed kits are saved so a later game with the same host can still hand them back.
        _owedKits.Add(sponsor);
        owed = sponsor;
        KeepOwed();
        _mod.LoggerInstance.Warning("Kits from an undone building edit are waiting for inventory space: " + Describe(sponsor.Lines));
        _view.Notify("Make room in your inventory: building kits are waiting to be returned to you.");
        return false;
    }

    private bool TryChangeKits(KitChange change)
    {
        // Exceptions from the kit change count as failure, so refund paths never throw.
        try { return CommerceCatalog.ChangeOwnedKit(change); }
        catch (Exception ex) { _mod.LoggerInstance.Warning("Changing kits for an undone building edit failed: " + ex.Message); return false; }
    }

    internal void TickOwedKits()
    {
        float now = Time.realtimeSinceStartup;
        if (now < _nextOwedTry) return;
        // Retries at most every 3 s.
        _nextOwedTry = now + 3f;
        // The index advances only on failure, because RemoveAt shifts the next item into the same
        // slot.
        for (int i = 0; i < _owedKits.Count;)
        {
            if (!TryChangeKits(_owedKits[i])) { i++; continue; }
            _mod.LoggerInstance.Msg("Handed back kits from an undone building edit: " + Describe(_owedKits[i].Lines));
            _owedKits.RemoveAt(i);
            KeepOwed();
            _view.Notify("Your building kits were returned.");
        }
    }

    // Owed kits are kept per host (lobby owner) so a later game with the same host
    // hands them back
    private string HostKey()
    {
        // Returns "" when there is no lobby or the owner lookup throws; callers then skip saving
        // or claiming.
        try
        {
            return NativeLobbyIdentity.Id == 0 ? "" :
                SteamMatchmaking.GetLobbyOwner(new CSteamID(NativeLobbyIdentity.Id)).m_SteamID.ToString();
        }
        catch { return ""; }
    }

    private void KeepOwed()
    {
        // Only guests keep owed kits on disk.
        if (IsHost) return;
        // The host key is fixed at the first save, so later saves in this session go to the same
        // host entry even if the lookup changes.
        _owedHost = _owedHost == "" ? HostKey() : _owedHost;
        // With no host key, the kits stay owed in memory only.
        if (_owedHost != "") OwedKits.Save(_owedHost, _owedKits);
    }

    private void ClaimOwedKits()
    {
        Player local = Player.Local;
        string host = HostKey();
        if (local == null || host == "") return;
        // Marked claimed before reading, so the claim runs once per reset even when nothing is
        // found.
        _owedClaimed = true;
        _owedHost = host;
        // Entries with an id already in the owed list are skipped, so one refund isn't queued
        // twice.
        List<KitChange> claimed = OwedKits.Claim(host, local.PlayerCode)
            .Where(c => !_owedKits.Any(o => o.Id == c.Id)).ToList();
        if (claimed.Count == 0) return;
        _owedKits.AddRange(claimed);
        _nextOwedTry = 0f;
        _mod.LoggerInstance.Msg("Building kits still owed from the last game with this host: " + string.Join("; ", claimed.Select(c => Describe(c.Lines))));
        _view.Notify("Building kits you were owed from last time are being returned.");
    }

    // Resends waiting edits, lets answered ones go, and undoes those the host never
    // answered. Never simulate local success on timeout.
    private void TickLocalEdits()
    {
        // Example timeline: an edit sent at t=0 is resent whenever RetryDue allows; unanswered at
        // t>30 it is undone, or kept when the host copy shows it; if accepted, it leaves the layer
        // by t>15 even when no host copy shows it.
        float now = Time.realtimeSinceStartup;
        // Given-up edits are forgotten after 600 s.
        _late.RemoveAll(l => now - l.At > 600f);
        // Given-up edits are resent whenever AskAgainLate allows, so a late host answer can still
        // reclaim their kits.
        foreach (LateEdit late in _late)
            if (OwnerKitRules.AskAgainLate(late.Request, now - late.At, now - late.Asked))
            { late.Asked = now; Send(RequestPrefix, late.Request); }
        // Iterates over a copy because edits are removed during the loop.
        foreach (LocalEdit edit in _local.ToArray())
        {
            // Answered edits are never resent.
            if (edit.Accepted != null)
            {
                // Host accepted; if its copy never shows it, let go after a while
                // rather than holding the edit forever
                if (now - edit.Sent > 15f) { _local.Remove(edit); ShowLocalEdits(); }
                continue;
            }
            // Thirty seconds without an answer ends the wait.
            if (now - edit.Sent > 30f)
            {
                // The host answers every request, even a refused one, so this long a
                // silence means it never got it. If the host's copy already shows the
                // edit, keep it
                if (OwnerKitRules.TimedOutLanded(edit.SeenLanded, edit.Before, _hostWorld, edit.Request))
                {
                    Trace(edit.Request, "no answer, but the host's base includes it");
                    _local.Remove(edit);
                    ShowLocalEdits();
                    continue;
                }
                // Logged as a problem so it shows up even when notes are quiet.
                Trace(edit.Request, "no answer from the host; undone here", true);
                DropLocalEdit(edit, "The host didn't receive that building edit, so it was undone.");
                // Only edits whose kits were actually returned or owed are kept as late edits,
                // since only those have something to reclaim.
                if (edit.Returned.Count > 0 || edit.Owed != null)
                    _late.Add(new LateEdit { Request = edit.Request, Before = edit.Before,
                        Returned = new(edit.Returned), Owed = edit.Owed, At = now });
            }
            else if (LobbySyncTiming.RetryDue(now - edit.LastSend)) SendEdit(edit);
        }
    }

    private void Send(string prefix, object value)
    {
        // Base64 keeps the payload to characters that are safe in a lobby message; Decode reverses
        // it.
        string message = prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(Codec.Encode(value)));
        SendEncoded(message);
    }
    /// <summary>
    /// Measures the same encoding Send would produce, against the 60000-character transport limit.
    /// </summary>
    private static bool FitsTransport(string prefix, object value)
        => prefix.Length + Convert.ToBase64String(Encoding.UTF8.GetBytes(Codec.Encode(value))).Length <= 60000;
    private void SendEncoded(string msg)
    {
        // Messages of up to ChunkSize characters go as one message; a null service silently sends
        // nothing.
        if (msg.Length <= ChunkSize) { _service?.SendMessage(msg); return; }
        // Over 60000 characters is refused outright; callers catch this.
        if (msg.Length > 60000) throw new InvalidOperationException("Building message exceeds transport limit.");
        // Example: a 6500-character message becomes 3 fragments of 2200, 2200 and 2100; 60000
        // characters give at most 28, which is the receiver's cap.
        int chunk = 2200, count = (msg.Length + chunk - 1) / chunk;
        // A new token per message keeps the fragments of different messages from mixing on the
        // receiver.
        string token = Guid.NewGuid().ToString("N");
        for (int i = 0; i < count; i++)
            _service?.SendMessage(FragmentPrefix + Codec.Encode(new Fragment
            {
                Token = token, Index = i, Count = count, Data = msg.Substring(i * chunk, Math.Min(chunk, msg.Length - i * chunk))
            }));
    }
    private void Trace(BuildRequest request, string stage, bool problem = false)
    {
        // Only the first eight characters of the request id are shown.
        string text = "Multiplayer build " + request.Id.Substring(0, Math.Min(8, request.Id.Length)) + ": " +
            stage.TrimEnd('.') + ".";
        // Problem lines go to the main log; other stages are notes.
        if (problem) _mod.LoggerInstance.Msg(text);
        else _mod.Note(text);
    }
    /// <summary>
    /// A refusal stamped with the host's current revision and session, for requests rejected before
    /// processing.
    /// </summary>
    private BuildReply Reject(BuildRequest request, string reason)
        => new()
        {
            Id = request.Id,
            PlayerCode = request.PlayerCode,
            Session = Session,
            Revision = _mod.State.Revision,
            Reason = reason
        };

    /// <summary>
    /// Strips the prefix, decodes Base64 and UTF-8, then decodes with Codec under a size limit of
    /// 1048576.
    /// </summary>
    private static T Decode<T>(string msg, string prefix)
        => Codec.Decode<T>(Encoding.UTF8.GetString(Convert.FromBase64String(msg.Substring(prefix.Length))), 1048576);
    // Lobby messages from a host are accepted only while this machine is actually in
    // some Steam lobby AND that lobby's owner is the sender; everyone else is ignored
    private bool FromHost(ulong sender)
        => sender != 0 && NativeLobbyIdentity.Id != 0 &&
            SteamMatchmaking.GetLobbyOwner(new CSteamID(NativeLobbyIdentity.Id)).m_SteamID == sender;
    /// <summary>
    /// The claimed code must equal the sender's id, appear in the lobby's player list and belong to
    /// a player in the game's player list.
    /// </summary>
    private bool KnownPlayer(ulong sender, string code)
        => sender != 0 && code == sender.ToString(CultureInfo.InvariantCulture) &&
            _service != null && _service.GetPlayerIds().Contains(code) &&
            Player.PlayerList.ToArray().Any(p => p != null && p.PlayerCode == code);
    /// <summary>
    /// Public entry point for raw messages; never treated as already assembled.
    /// </summary>
    internal void Receive(string msg, ulong sender) => ReceiveMessage(msg, sender, false);
    /// <summary>
    /// Loaded means the load manager reports the game loaded and not currently loading.
    /// </summary>
    private static bool NativeLoaded() =>
        (Singleton<LoadManager>.Instance?.IsGameLoaded ?? false) && !Singleton<LoadManager>.Instance.IsLoading;

    /// <summary>
    /// assembled is true only for a message rebuilt from fragments, which stops a rebuilt message
    /// from being read as a fragment again.
    /// </summary>
    private void ReceiveMessage(string msg, ulong sender, bool assembled)
    {
        // While this PC is still loading, only the host's direct copy and its fragments
        // are let through; everything else needs a loaded game
        bool holdForLoad = !IsHost && !string.IsNullOrEmpty(msg) &&
            (msg.StartsWith(JoinSnapshotPrefix, StringComparison.Ordinal) ||
                (!assembled && msg.StartsWith(FragmentPrefix, StringComparison.Ordinal)));
        // While loading, a guest lets through only direct copies and their raw fragments.
        if (!NativeLoaded() && !holdForLoad) return;
        // Raw messages are capped at ChunkSize and rebuilt ones at 60000; a sender of 0 is
        // dropped.
        if (string.IsNullOrEmpty(msg) || msg.Length > (assembled ? 60000 : ChunkSize) || sender == 0) return;
        try
        {
            // Only the host answers join requests.
            if (IsHost && msg.StartsWith(JoinRequestPrefix, StringComparison.Ordinal)) { AnswerJoinRequest(sender); return; }
            // A direct copy counts only when it comes from the lobby owner.
            if (!IsHost && FromHost(sender) && msg.StartsWith(JoinSnapshotPrefix, StringComparison.Ordinal)) { ReceiveJoinSnapshot(msg); return; }
            if (!assembled && msg.StartsWith(FragmentPrefix, StringComparison.Ordinal))
            {
                // Fragments are taken only from the lobby owner or from a known player.
                if (!FromHost(sender) && !KnownPlayer(sender, sender.ToString())) return;
                // Fragments are Codec-encoded directly after the prefix, without Base64.
                Fragment fragment = Codec.Decode<Fragment>(msg.Substring(FragmentPrefix.Length), 1048576);
                // Count must be 2 to 28, with the index in range and data no longer than the
                // sender's 2200-character slices.
                if (!Guid.TryParseExact(fragment.Token, "N", out _) || fragment.Count < 2 || fragment.Count > 28 ||
                    fragment.Index < 0 || fragment.Index >= fragment.Count || fragment.Data.Length > 2200) return;
                // Transfers older than 15 s are dropped before this fragment is stored.
                foreach (string stale in _fragments.Where(p => Time.realtimeSinceStartup - p.Value.At > 15f).Select(p => p.Key).ToArray())
                    _fragments.Remove(stale);
                // Keyed by sender as well as token, so two senders can't fill each other's slots.
                string key = sender + "/" + fragment.Token;
                if (!_fragments.TryGetValue(key, out var transfer))
                {
                    // At most 32 transfers are held; fragments starting a new transfer beyond that
                    // are dropped.
                    if (_fragments.Count >= 32) return;
                    transfer = (Time.realtimeSinceStartup, new string[fragment.Count]);
                    _fragments[key] = transfer;
                }
                // A fragment whose Count disagrees with the transfer's first fragment is ignored.
                if (transfer.Data.Length != fragment.Count) return;
                transfer.Data[fragment.Index] = fragment.Data;
                // Once every slot is filled, the transfer is removed and the joined text is
                // handled as a complete message.
                if (transfer.Data.All(p => p != null))
                {
                    _fragments.Remove(key);
                    // Joined in index order and handled with assembled set, so the 60000 limit
                    // applies.
                    ReceiveMessage(string.Concat(transfer.Data), sender, true);
                }
                return;
            }
            // A delta is used only by a ready guest, and only when it comes from the host.
            if (msg.StartsWith(DeltaPrefix, StringComparison.Ordinal))
            {
                // The host itself and unready guests ignore deltas.
                if (IsHost || !FromHost(sender) || !ClientReady) return;
                WorldDelta delta = Decode<WorldDelta>(msg, DeltaPrefix);
                // Deltas from another session, or not newer than the held revision, are ignored.
                if (delta.Session != Session || delta.ToRevision <= HostRevision) return;
                // Apply onto the host's copy, or onto the view while no own edits are layered on it
                World onto = _hostWorld ?? (_local.Count == 0 ? _view.State : null);
                string why = "no copy of the host's base yet";
                // TryApply either gives the next world or explains why it couldn't apply the
                // delta.
                if (onto != null && delta.TryApply(onto, out World next, out why))
                {
                    _deltasApplied++;
                    OnHostWorld(next);
                    return;
                }
                // Fall back to the lobby's full copy on the next poll
                _deltaFallbacks++;
                // The next Tick reads the lobby copy in place of the failed delta.
                _nextPoll = 0f;
                // Only the first failed delta is logged.
                if (!_deltaMissLogged)
                {
                    _deltaMissLogged = true;
                    _mod.LoggerInstance.Msg("A building change could not be applied on its own (" + why + "); using the lobby's full copy.");
                }
                return;
            }
            // LobbySnapshotPush decides whether a pushed whole copy is acceptable for this side,
            // sender, readiness, session and revision.
            if (msg.StartsWith(SnapshotPrefix, StringComparison.Ordinal))
            {
                if (!LobbySnapshotPush.TryRead(msg, IsHost, FromHost(sender), ClientReady, Session,
                    HostRevision, out World relayed)) return;
                OnHostWorld(relayed);
                return;
            }
            // Door requests are handled only by the host.
            if (IsHost && msg.StartsWith(MerchantDoorPrefix, StringComparison.Ordinal))
            {
                MerchantDoorRequest request = Decode<MerchantDoorRequest>(msg, MerchantDoorPrefix);
                // The request must name the current session and door revision and come from a
                // known player, with the world and showroom ready.
                if (request.Session != Session || request.Revision != _merchantDoorRevision ||
                    !KnownPlayer(sender, request.PlayerCode) || !_mod.WorldReady || !MerchantShowroom.Ready) return;
                Player actor = Player.PlayerList.ToArray().FirstOrDefault(p => p?.PlayerCode == request.PlayerCode);
                // The same spawned, alive, free and within-4-m rules as on the guest are checked
                // again on the host.
                if (actor == null || !actor.IsSpawned || !actor.gameObject.activeInHierarchy ||
                    actor.IsArrested || actor.Health?.IsAlive == false ||
                    (actor.transform.position - MerchantShowroom.DoorPosition).sqrMagnitude > 16f) return;
                // Each sender gets at most one door change per 0.2 s.
                if (_merchantDoorSenders.TryGetValue(sender, out float at) && Time.realtimeSinceStartup - at < 0.2f) return;
                _merchantDoorSenders[sender] = Time.realtimeSinceStartup;
                SetMerchantDoor(request.Open);
            }
            else if (!IsHost && FromHost(sender) && msg.StartsWith(BeatPrefix, StringComparison.Ordinal)) ReceiveBeat(msg);
            else if (!IsHost && !Mirror && FromHost(sender) && msg.StartsWith(RefusedPrefix, StringComparison.Ordinal)) ReceiveRefusal(msg);
            else if (IsHost && msg.StartsWith(RequestPrefix, StringComparison.Ordinal))
            {
                // Protocol, session, a non-empty id in its canonical hyphenated form and a known
                // sender are all required.
                BuildRequest request = Decode<BuildRequest>(msg, RequestPrefix);
                if (request.Protocol != Codec.Protocol || request.Session != Session ||
                    !Guid.TryParse(request.Id, out Guid id) || id == Guid.Empty || request.Id != id.ToString() ||
                    !KnownPlayer(sender, request.PlayerCode)) return;
                // One key per sender and id, so a resend is recognised.
                string key = sender + "/" + request.Id;
                // A duplicate request gets the stored reply again and isn't processed twice.
                if (_answers.TryGetValue(key, out var saved)) { Send(ReplyPrefix, saved.Reply); return; }
                // Past 8192 stored answers, new requests are refused.
                if (_answers.Count >= 8192) { Send(ReplyPrefix, Reject(request, "Too many building edits in this lobby; start a fresh lobby.")); return; }
                Trace(request, "host received guest request");
                BuildReply reply;
                // Requests without OwnerKitsApplied get a refusal.
                if (!request.OwnerKitsApplied)
                    // One side bypassed the transaction; an unmatched host change or
                    // guest kits would not agree after this edit, so both sides stop.
                    reply = Reject(request, "Both players need the same Build-A-Base version to build together.");
                else
                {
                    // Comparing the host's own kit plan with the guest's helps explain whether they paid for the same thing
                    List<KitDelta> hostPlan = _mod.UsePurchasedKits ? _mod.KitPlan(request) : new();
                    // The host's plan is taken before processing, because processing changes the
                    // state it is planned against.
                    reply = _mod.ProcessRequest(request, false, true, false);
                    // A kit difference is only logged; the edit stands when accepted.
                    if (reply.Accepted && _mod.UsePurchasedKits &&
                        Codec.Encode(hostPlan) != Codec.Encode(request.OwnerKits ?? new()))
                        _mod.LoggerInstance.Warning($"Multiplayer build {request.Id.Substring(0, Math.Min(8, request.Id.Length))}: the guest's kit count ({Describe(request.OwnerKits)}) differs from this PC's ({Describe(hostPlan)}). The guest's own change stands.");
                }
                // Stored before sending, so a resend arriving meanwhile gets the same reply.
                _answers[key] = (reply, Time.realtimeSinceStartup);
                Trace(request, reply.Accepted ? "host accepted" : "host rejected: " + reply.Reason, !reply.Accepted);
                // Refusals are sent as well, which the guest relies on to tell silence from
                // refusal.
                Send(ReplyPrefix, reply);
            }
            else if (!IsHost && FromHost(sender) && msg.StartsWith(ReplyPrefix, StringComparison.Ordinal))
            {
                // A reply is read only when it comes from the host.
                BuildReply reply = Decode<BuildReply>(msg, ReplyPrefix);
                // Replies for another protocol, session or player are ignored.
                if (reply.Protocol != Codec.Protocol || reply.Session != Session || reply.PlayerCode != Player.Local?.PlayerCode) return;
                LocalEdit edit = _local.FirstOrDefault(e => e.Request.Id == reply.Id);
                // A duplicate acceptance for an edit already answered is ignored.
                if (edit?.Accepted != null) return;
                // An answer for an edit this guest already gave up on: if the host built
                // it, take back the kits that were returned for it
                if (edit == null)
                {
                    LateEdit late = _late.FirstOrDefault(l => l.Request.Id == reply.Id);
                    if (late != null)
                    {
                        _late.Remove(late);
                        // A late refusal just forgets the late edit, since its kits are already
                        // back.
                        if (reply.Accepted) ReclaimLate(late, "its late answer accepted it");
                    }
                    return;
                }
                if (reply.Accepted)
                {
                    Trace(edit.Request, "host added it");
                    // The edit stays layered until a host copy reaches the reply's revision.
                    edit.Accepted = reply;
                    // The host kept the edit, so its kits are no longer this PC's to give back
                    edit.Kits = null;
                    // If the host copy already includes that revision, the edit is settled now;
                    // otherwise the next Tick polls at once.
                    if (_hostWorld != null && _hostWorld.Revision >= reply.Revision)
                        OnHostWorld(_hostWorld);
                    else { _nextPoll = 0f; }
                }
                else
                {
                    // A refusal undoes the edit and refunds its kits straight away.
                    Trace(edit.Request, "clashed with the host's base and was undone here: " + reply.Reason, true);
                    DropLocalEdit(edit, reply.Reason);
                }
            }
        }
        catch (Exception ex) { _mod.LoggerInstance.Warning("Ignored or protected building transaction: " + ex.Message); }
    }
    /// <summary>
    /// Example: Delta 2, Style s, Kind k gives "+2 s k"; a null or empty list gives "none".
    /// </summary>
    private static string Describe(List<KitDelta> lines) => lines == null || lines.Count == 0 ? "none" :
        string.Join(", ", lines.Select(l => (l.Delta > 0 ? "+" : "") + l.Delta + " " + l.Style + " " + l.Kind));

    /// <summary>
    /// Reads the sender from SteamMessageSender.Sender, just as the callback installed in Attach
    /// does.
    /// </summary>
    private void ReceiveFromSteam(string msg) => Receive(msg, SteamMessageSender.Sender);
    public void Dispose()
    {
        Detach();
        // Only this instance clears the static handle, so disposing an older instance leaves a
        // newer one reachable.
        if (ReferenceEquals(_active, this)) _active = null;
    }


    // Kit record files from older versions are no longer used; they are moved aside
    // once per session
    private static bool _oldKitRecordsChecked;
    /// <summary>
    /// Moves .json files from the "hosts" and "owners" folders under the kit-receipt root into one
    /// set-aside folder.
    /// </summary>
    private void RetireOldKitRecords()
    {
        // The flag is static and is left alone by Reset, so the move runs once per process.
        if (_oldKitRecordsChecked) return;
        _oldKitRecordsChecked = true;
        string root = Path.Combine(MelonEnvironment.UserDataDirectory, "BaseBuilder", "StructuralKitReceipts");
        try
        {
            if (!Directory.Exists(root)) return;
            // Only the subfolders that exist are searched.
            string[] old = new[] { "hosts", "owners" }.Select(d => Path.Combine(root, d)).Where(Directory.Exists)
                .SelectMany(d => Directory.GetFiles(d, "*.json")).ToArray();
            if (old.Length == 0) return;
            string folder = Path.Combine(root, "set-aside-0.4.16");
            Directory.CreateDirectory(folder);
            foreach (string file in old)
            {
                // The file name gets its source folder's name as a prefix, so files with the same
                // name from both folders don't collide.
                string target = Path.Combine(folder, Path.GetFileName(Path.GetDirectoryName(file)) + "-" + Path.GetFileName(file));
                // A remaining name clash gets a random suffix instead of overwriting.
                if (File.Exists(target)) target = Path.Combine(folder, Path.GetFileNameWithoutExtension(target) + "-" + Guid.NewGuid().ToString("N") + ".json");
                File.Move(file, target);
            }
            _mod.LoggerInstance.Msg($"Set aside {old.Length} building kit record file(s) from an older version in {folder}. Kits are now saved by the game itself.");
        }
        catch (Exception ex) { _mod.LoggerInstance.Warning("Old building kit records could not be set aside; they no longer affect saving or building: " + ex.Message); }
    }

}
