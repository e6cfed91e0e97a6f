using System.Text;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSteamworks;
using ModHost;
using UnityEngine;
using Xunit;
using static BaseBuilder.Tests.SaveJobTests;

namespace BaseBuilder.Tests;

// One mod runs at a time (BuilderMod.Instance and the game's singletons are static), so a
// host game opens its Steam lobby and publishes into it, is stopped, and a guest game then joins that
// lobby; what a PC not run here would send is sent to the lobby as that PC's user.
public class MultiplayerJobTests
{
    // The guest is the fixture's local player; Remote is a guest in the host's game.
    const ulong HostId = Host.HostUser, GuestId = Host.GuestUser, Remote = 76561190000000003;

    // A game with this building file, run until its lobby sync has polled: a host opens a lobby, a guest joins `lobby`.
    static Game Run(World w, bool host, ulong lobby = Host.NewLobby, Action<Game>? more = null)
    {
        var game = new Game(host, more, w, lobby);
        game.Frames(40);
        return game;
    }

    static string Data(ulong lobby, string key) => SteamMatchmaking.GetLobbyData(new CSteamID(lobby), key);
    static void SetData(ulong lobby, string key, string value) => SteamMatchmaking.SetLobbyData(new CSteamID(lobby), key, value);

    static List<(ulong Sender, string Text)> Chat(ulong lobby)
    {
        var all = new List<(ulong, string)>();
        var buffer = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(4096);
        for (int i = 0, n; (n = SteamMatchmaking.GetLobbyChatEntry(new CSteamID(lobby), i, out var who, buffer, 4096, out _)) > 0; i++)
            all.Add((who.m_SteamID, Encoding.UTF8.GetString(buffer.ToArray(), 0, n).TrimEnd('\0')));
        return all;
    }

    // What `user`, a PC not run here, does in Steam.
    static void As(ulong user, Action act)
    {
        var self = SteamUser.Local;
        SteamUser.Local = new CSteamID(user);
        try { act(); } finally { SteamUser.Local = self; }
    }

    // `from` sends this text to the lobby chat; the game hears it on its next frame. Returns the entry's id.
    static int Say(ulong lobby, ulong from, string text)
    {
        int id = Chat(lobby).Count;
        var body = Encoding.UTF8.GetBytes(text + "\0");
        As(from, () => SteamMatchmaking.SendLobbyChatMsg(new CSteamID(lobby), body, body.Length));
        return id;
    }

    static string Encoded(string prefix, object value) => prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(Codec.Encode(value)));
    static T Decoded<T>(string text) => Codec.Decode<T>(Encoding.UTF8.GetString(Convert.FromBase64String(text[6..])));

    // A host game with this base, and the lobby it published it in.
    static (World World, Anchor Anchor, ulong Lobby) Published(Action<Game, ulong>? during = null)
    {
        var (w, a, _, _) = Base();
        w.Revision = 4;
        using var host = Run(w, true);
        during?.Invoke(host, host.Host.Lobby);
        return (w, a, host.Host.Lobby);
    }

    [Fact] // The host's lobby data becomes the guest's world
    public void AGuestTakesTheHostsBasesFromTheLobby()
    {
        var (w, _, lobby) = Published();
        var header = Data(lobby, "S1BB_Header").Split('|');
        Assert.Equal(new[] { "14", "4" }, new[] { header[0], header[2] });
        using var guest = Run(new World(), false, lobby);
        Assert.True(guest.Mod.WorldReady);
        Assert.Equal(4, guest.Mod.State.Revision);
        Assert.Equal(w.Pieces.Select(p => p.Id), guest.Mod.State.Pieces.Select(p => p.Id));
        Assert.Equal(header[1], guest.Mod.SessionId);
    }

    [Fact] // Without a lobby copy a guest asks in chat and takes the host's direct copy
    public void AGuestWithoutALobbyCopyGetsTheHostsCopyThroughChat()
    {
        int asked = 0;
        var (w, _, lobby) = Published((host, lobby) =>
        {
            As(GuestId, () => SteamMatchmaking.JoinLobby(new CSteamID(lobby)));
            asked = Say(lobby, GuestId, "S1BB9J14");
            host.Frames(1);
        });
        var answer = Chat(lobby).Skip(asked + 1).Where(m => m.Sender == HostId).Select(m => m.Text).ToList();
        Assert.NotEmpty(answer);
        SetData(lobby, "S1BB_Header", "loading");
        int answered = Chat(lobby).Count;
        using var guest = Run(new World(), false, lobby);
        Assert.False(guest.Mod.WorldReady);
        Assert.Contains((GuestId, "S1BB9J14"), Chat(lobby).Skip(answered));
        foreach (var text in answer) Say(lobby, HostId, text);
        guest.Frames(1);
        Assert.True(guest.Mod.WorldReady);
        Assert.Equal(w.Pieces.Select(p => p.Id), guest.Mod.State.Pieces.Select(p => p.Id));
    }

    // A host game with the base and a remote guest in its lobby and game, and a rename that guest sends.
    static (Game Host, ulong Lobby, BuildRequest Rename) Hosting()
    {
        var (w, _, floor, _) = Base();
        var host = Run(w, true, more: g =>
        {
            As(Remote, () => SteamMatchmaking.JoinLobby(new CSteamID(g.Host.Lobby)));
            new GameObject("Guest").AddComponent<Player>().PlayerCode = Remote.ToString();
        });
        return (host, host.Host.Lobby, new BuildRequest { Id = RulesApplyTests.G(), Session = host.Mod.SessionId, PlayerCode = Remote.ToString(),
            Action = "rename", Target = floor.Id, BaseName = "Cabin", OwnerKitsApplied = true });
    }

    static List<BuildReply> Replies(ulong lobby, int from) =>
        Chat(lobby).Skip(from).Where(m => m.Text.StartsWith("S1BB9!")).Select(m => Decoded<BuildReply>(m.Text)).ToList();

    [Fact] // A guest's edit takes its kits at once; the host's refusal undoes it and gives them back
    public void AGuestEditPaysItsKitsAndARefusalReturnsThem()
    {
        var (_, a, lobby) = Published();
        using var guest = Run(new World(), false, lobby);
        var piece = RulesApplyTests.P(a, PieceKind.Floor, x: 1);
        var id = CommerceCatalog.ItemId(piece.Kind, piece.Style);
        PlayerInventory.Instance.AddItemToInventory(CommerceCatalog.Definitions[id].GetDefaultInstance(2));
        int from = Chat(lobby).Count;
        var request = new BuildRequest { Action = "place", Piece = piece };
        guest.Mod.Send(request);
        Assert.Equal(1u, PlayerInventory.Instance.GetAmountOfItem(id));
        Assert.Equal(3, guest.Mod.State.Pieces.Count);
        var sent = Decoded<BuildRequest>(Chat(lobby).Skip(from).Single(m => m.Sender == GuestId && m.Text.StartsWith("S1BB9?")).Text);
        Assert.Equal((true, -1, GuestId.ToString()), (sent.OwnerKitsApplied, sent.OwnerKits.Single().Delta, sent.PlayerCode));
        var refusal = new BuildReply { Id = request.Id, PlayerCode = request.PlayerCode, Session = request.Session, Reason = "Someone built there first." };
        Say(lobby, HostId, Encoded("S1BB9!", refusal));
        guest.Frames(1);
        Assert.Equal(2u, PlayerInventory.Instance.GetAmountOfItem(id));
        Assert.Equal(2, guest.Mod.State.Pieces.Count);
        Assert.Equal("Someone built there first. Your kits were returned.", Notice(guest.Mod));
    }

    [Fact] // Kits an undone edit can't give back yet stay owed, kept on disk for this host, and come back once there's room
    public void KitsThatDontFitStayOwedUntilThereIsRoom()
    {
        var (_, a, lobby) = Published();
        using var guest = Run(new World(), false, lobby);
        var piece = RulesApplyTests.P(a, PieceKind.Floor, x: 1);
        var floor = CommerceCatalog.Definitions[CommerceCatalog.ItemId(piece.Kind, piece.Style)];
        var wall = CommerceCatalog.Definitions[CommerceCatalog.ItemId(PieceKind.Wall, piece.Style)];
        var inventory = PlayerInventory.Instance;
        inventory.AddItemToInventory(floor.GetDefaultInstance(1));
        var request = new BuildRequest { Action = "place", Piece = piece };
        guest.Mod.Send(request);
        foreach (var slot in inventory.GetAllInventorySlots()) if (slot.ItemInstance == null) slot.SetStoredItem(wall.GetDefaultInstance(wall.StackLimit));
        var refusal = new BuildReply { Id = request.Id, PlayerCode = request.PlayerCode, Session = request.Session, Reason = "No." };
        Say(lobby, HostId, Encoded("S1BB9!", refusal));
        guest.Frames(1);
        Assert.Equal(0u, inventory.GetAmountOfItem(floor.ID));
        var owed = Codec.Decode<List<OwedKit>>(File.ReadAllText(Path.Combine(guest.Folder, "UserData", "BaseBuilder", "owed-kits.json"))).Single();
        Assert.Equal((HostId.ToString(), 1), (owed.Host, owed.Change.Lines.Single().Delta));
        inventory.RemoveAmountOfItem(wall.ID, (uint)wall.StackLimit);
        guest.Frames(200);
        Assert.Equal(1u, inventory.GetAmountOfItem(floor.ID));
    }

    [Fact] // The host runs a guest's edit once, answers a retry from its cache, and refuses one without kits applied
    public void TheHostRunsAGuestEditOnceAndAnswersARetryFromItsCache()
    {
        var (host, lobby, rename) = Hosting();
        using var _ = host;
        int revision = host.Mod.State.Revision, said = Say(lobby, Remote, Encoded("S1BB9?", rename));
        Say(lobby, Remote, Encoded("S1BB9?", rename));
        host.Frames(1);
        Assert.Equal(("Cabin", revision + 1), (host.Mod.State.Anchors[0].BaseName, host.Mod.State.Revision));
        var replies = Replies(lobby, said);
        Assert.Equal(2, replies.Count);
        Assert.All(replies, r => Assert.Equal((rename.Id, true, revision + 1), (r.Id, r.Accepted, r.Revision)));
        rename.Id = RulesApplyTests.G();
        rename.OwnerKitsApplied = false;
        rename.BaseName = "Barn";
        said = Say(lobby, Remote, Encoded("S1BB9?", rename));
        host.Frames(1);
        Assert.Equal("Both players need the same Build-A-Base version to build together.", Replies(lobby, said).Single().Reason);
        Assert.Equal("Cabin", host.Mod.State.Anchors[0].BaseName);
    }

    [Fact] // A building packet with bytes no building message has is dropped before the game's handler; other chat reaches it
    public void AMalformedBuildingPacketIsDroppedAndOtherChatReachesTheGame()
    {
        var (host, lobby, rename) = Hosting();
        using var _ = host;
        var heard = new List<string>();
        var service = (SteamLobbyService)Singleton<Lobby>.Instance._lobbyService;
        service.OnLobbyMessage += (Il2CppSystem.Action<string>)new Action<string>(heard.Add);
        var packet = Encoded("S1BB9?", rename);
        Say(lobby, Remote, packet + "\u00e9");
        host.Frames(1);
        Assert.Equal("Home", host.Mod.State.Anchors[0].BaseName);
        Assert.Empty(heard);
        Say(lobby, Remote, "gg");
        host.Frames(1);
        Assert.Equal(new[] { "gg" }, heard);
        Say(lobby, Remote, packet);
        host.Frames(1);
        Assert.Equal("Cabin", host.Mod.State.Anchors[0].BaseName);
    }

    [Fact] // Guests use the host's settings and its creative choice; only the host can change creative mode
    public void GuestsUseTheHostsSettingsAndOnlyTheHostSetsCreativeMode()
    {
        var (_, _, lobby) = Published((host, _) =>
        {
            BuilderBalance.SetCapacity(3);
            host.Mod.SetCreative(true);
            host.Frames(40);
            BuilderBalance.SetCapacity(10);
            host.Mod.SetCreative(false);
        });
        using var guest = Run(new World(), false, lobby);
        Assert.Equal(3, BuilderBalance.EmployeeCapacity);
        Assert.True(guest.Mod.CreativeMode);
        int said = Chat(lobby).Count;
        guest.Mod.SetCreative(false);
        guest.Frames(40);
        Assert.True(guest.Mod.CreativeMode);
        Assert.DoesNotContain(Chat(lobby).Skip(said), m => m.Text.StartsWith("S1BB9?"));
    }

    [Fact] // A guest doesn't read another building protocol, and reports another build of the mod
    public void AGuestRefusesAnotherProtocolAndReportsAnotherBuild()
    {
        var (_, _, lobby) = Published();
        SetData(lobby, "S1BB_Header", "13" + Data(lobby, "S1BB_Header")[2..]);
        using var guest = Run(new World(), false, lobby);
        Assert.False(guest.Mod.WorldReady);
        Assert.Equal("Everyone needs the same Build-A-Base version.", Notice(guest.Mod));
        var reports = Path.Combine(guest.Folder, "UserData", "BaseBuilder", "Diagnostics");
        Assert.False(Directory.Exists(reports));
        SetData(lobby, "S1BB_Build", "000000000000");
        guest.Frames(40);
        Assert.Single(Directory.GetFiles(reports));
    }

    [Fact] // A joining guest sets up the host's furnishing on the home's grid, holds one whose grid hasn't come and reports it
    // in its slow join, holds host settings for furniture not set up yet and replays them once it is, and copies the game's errors
    // into its log, each once
    public void AJoiningGuestHoldsEarlySettingsAndCopiesTheGamesErrors()
    {
        var (w, _, lobby) = Published();
        using var log = new LifecycleTests.Log();
        GridItem table = null!, homeTable = null!;
        using var guest = Run(new World(), false, lobby, more: _ =>
        {
            // The host's table on the home's grid; another table and its setup arrive before the grid it stands on.
            homeTable = new GameObject("Home table").AddComponent<GridItem>();
            homeTable.RpcLogic___InitializeGridItem_Client_1883577149(null!, Il2CppScheduleOne.Registry.GetItem("coffeetable").GetDefaultInstance(1),
                MainScene.GridGuid, Vector2.zero, 0, Guid.NewGuid().ToString());
            table = new GameObject("Table").AddComponent<GridItem>();
            table.RpcLogic___InitializeGridItem_Client_1883577149(null!, Il2CppScheduleOne.Registry.GetItem("coffeetable").GetDefaultInstance(1),
                Guid.NewGuid().ToString(), Vector2.zero, 0, Guid.NewGuid().ToString());
        });
        var home = Il2CppScheduleOne.Property.Property.Properties.ToArray().Single(p => p != null && p.PropertyCode == MainScene.PropertyCode);
        Assert.Equal((true, home.Grids[0], home), (homeTable.Initialized, homeTable.OwnerGrid, homeTable.ParentProperty));
        Assert.False(table.Initialized);
        Assert.Contains(log.ToString().Split('\n'), l => l.Contains("Join still loading after") && l.Contains("furnishingsWaiting=1"));
        Assert.Equal((true, w.Pieces.Count), (guest.Mod.WorldReady, guest.Mod.State.Pieces.Count));
        var replicator = new GameObject("Shelf").AddComponent<ConfigurationReplicator>();
        replicator.RpcLogic___ReceiveNumberField_1293284095(0, 2f);
        guest.Frames(1);
        Assert.Equal(1, ConfigurationFieldDeferral.PendingCount);
        replicator.Configuration = new EntityConfiguration();
        guest.Frames(1);
        Assert.Equal((0, 0), (ConfigurationFieldDeferral.PendingCount, ConfigurationFieldDeferral.FailedCount));
        Debug.LogError("Replication failed");
        Debug.LogError("Replication failed");
        Assert.Single(log.ToString().Split('\n'), l => l.Contains("Game error while joining: Replication failed"));
    }
}
