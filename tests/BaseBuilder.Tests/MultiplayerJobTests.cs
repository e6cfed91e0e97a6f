using System.Text;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSteamworks;
using UnityEngine;
using Xunit;
using static BaseBuilder.Tests.SaveJobTests;

namespace BaseBuilder.Tests;

// M24-M28: one mod runs at a time (BuilderMod.Instance and the game's singletons are static), so a
// host game publishes into the stand-in Steam lobby, is stopped, and a guest game then reads that
// lobby; what the other side would send is written as it would send it.
public class MultiplayerJobTests
{
    // The guest is the fixture's local player; Remote is a guest in the host's game.
    const ulong HostId = 76561190000000009, GuestId = 76561190000000001, Remote = 76561190000000002;
    static ulong _lobbies = 1000;

    static void InLobby(Game g, ulong lobby, ulong self)
    {
        SteamMatchmaking.SetLobbyOwner(new CSteamID(lobby), new CSteamID(HostId));
        SteamUser.Local = new CSteamID(self);
        var service = new SteamLobbyService { _lobbyID = lobby };
        service.PlayerIds.Add(HostId.ToString());
        service.PlayerIds.Add(GuestId.ToString());
        service.PlayerIds.Add(Remote.ToString());
        var l = Singleton<Lobby>.Instance;
        l._lobbyService = service;
        l.IsInLobby = true;
    }

    // A game in the lobby with this building file, run until its lobby sync has polled.
    static Game Run(World w, ulong lobby, bool host, Action<Game>? more = null)
    {
        var game = Start(w, host, g => { InLobby(g, lobby, host ? HostId : GuestId); more?.Invoke(g); });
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

    // Puts a message in the lobby chat as `from` sent it; returns its entry id.
    static int Say(ulong lobby, ulong from, string text)
    {
        int id = Chat(lobby).Count;
        var self = SteamUser.Local;
        SteamUser.Local = new CSteamID(from);
        var body = Encoding.UTF8.GetBytes(text + "\0");
        SteamMatchmaking.SendLobbyChatMsg(new CSteamID(lobby), body, body.Length);
        SteamUser.Local = self;
        return id;
    }

    // Steam's chat callback for entry `id` on this PC's lobby service, claiming `user` sent it.
    static void Deliver(ulong lobby, int id, ulong user) =>
        ((SteamLobbyService)Singleton<Lobby>.Instance._lobbyService).OnLobbyChatMessage(
            new LobbyChatMsg_t { m_ulSteamIDLobby = lobby, m_ulSteamIDUser = user, m_eChatEntryType = 1, m_iChatID = (uint)id });

    static string Encoded(string prefix, object value) => prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(Codec.Encode(value)));
    static T Decoded<T>(string text) => Codec.Decode<T>(Encoding.UTF8.GetString(Convert.FromBase64String(text[6..])));

    // A host game with this base, and the lobby it published it in.
    static (World World, Anchor Anchor, ulong Lobby) Published(Action<Game, ulong>? during = null)
    {
        var (w, a, _, _) = Base();
        w.Revision = 4;
        var lobby = ++_lobbies;
        using (var host = Run(w, lobby, true)) during?.Invoke(host, lobby);
        return (w, a, lobby);
    }

    [Fact] // M24: the host's lobby data becomes the guest's world
    public void AGuestTakesTheHostsBasesFromTheLobby()
    {
        var (w, _, lobby) = Published();
        var header = Data(lobby, "S1BB_Header").Split('|');
        Assert.Equal(new[] { "14", "4" }, new[] { header[0], header[2] });
        using var guest = Run(new World(), lobby, false);
        Assert.True(guest.Mod.WorldReady);
        Assert.Equal(4, guest.Mod.State.Revision);
        Assert.Equal(w.Pieces.Select(p => p.Id), guest.Mod.State.Pieces.Select(p => p.Id));
        Assert.Equal(header[1], guest.Mod.SessionId);
    }

    [Fact] // M24: without a lobby copy a guest asks in chat and takes the host's direct copy
    public void AGuestWithoutALobbyCopyGetsTheHostsCopyThroughChat()
    {
        int asked = 0;
        var (w, _, lobby) = Published((host, lobby) => Deliver(lobby, asked = Say(lobby, GuestId, "S1BB9J14"), GuestId));
        int answered = Chat(lobby).Count;
        Assert.True(answered > asked + 1);
        SetData(lobby, "S1BB_Header", "loading");
        using var guest = Run(new World(), lobby, false);
        Assert.False(guest.Mod.WorldReady);
        guest.Frames(200);
        Assert.Contains((GuestId, "S1BB9J14"), Chat(lobby).Skip(answered));
        for (int i = asked + 1; i < answered; i++) Deliver(lobby, i, HostId);
        Assert.True(guest.Mod.WorldReady);
        Assert.Equal(w.Pieces.Select(p => p.Id), guest.Mod.State.Pieces.Select(p => p.Id));
    }

    // A host game with the base, a remote guest's player in it, and a rename that guest sends.
    static (Game Host, ulong Lobby, BuildRequest Rename) Hosting()
    {
        var (w, _, floor, _) = Base();
        var lobby = ++_lobbies;
        var host = Run(w, lobby, true, g => new GameObject("Guest").AddComponent<Player>().PlayerCode = Remote.ToString());
        return (host, lobby, new BuildRequest { Id = RulesApplyTests.G(), Session = host.Mod.SessionId, PlayerCode = Remote.ToString(),
            Action = "rename", Target = floor.Id, BaseName = "Cabin", OwnerKitsApplied = true });
    }

    static List<BuildReply> Replies(ulong lobby, int from) =>
        Chat(lobby).Skip(from).Where(m => m.Text.StartsWith("S1BB9!")).Select(m => Decoded<BuildReply>(m.Text)).ToList();

    [Fact] // M25: a guest's edit takes its kits at once; the host's refusal undoes it and gives them back
    public void AGuestEditPaysItsKitsAndARefusalReturnsThem()
    {
        var (_, a, lobby) = Published();
        using var guest = Run(new World(), lobby, false);
        var piece = RulesApplyTests.P(a, PieceKind.Floor, x: 1);
        var id = CommerceCatalog.ItemId(piece.Kind, piece.Style);
        PlayerInventory.Instance.AddItemToInventory(CommerceCatalog.Definitions[id].GetDefaultInstance(2));
        int from = Chat(lobby).Count;
        var request = new BuildRequest { Action = "place", Piece = piece };
        guest.Mod.Send(request);
        Assert.Equal(1u, PlayerInventory.Instance.GetAmountOfItem(id));
        Assert.Equal(3, guest.Mod.State.Pieces.Count);
        var sent = Decoded<BuildRequest>(Chat(lobby).Skip(from).Single(m => m.Sender == GuestId && m.Text.StartsWith("S1BB9?")).Text);
        Assert.Equal((true, -1), (sent.OwnerKitsApplied, sent.OwnerKits.Single().Delta));
        var refusal = new BuildReply { Id = request.Id, PlayerCode = request.PlayerCode, Session = request.Session, Reason = "Someone built there first." };
        Deliver(lobby, Say(lobby, HostId, Encoded("S1BB9!", refusal)), HostId);
        Assert.Equal(2u, PlayerInventory.Instance.GetAmountOfItem(id));
        Assert.Equal(2, guest.Mod.State.Pieces.Count);
        Assert.Equal("Someone built there first. Your kits were returned.", Notice(guest.Mod));
    }

    [Fact] // M25: kits an undone edit can't give back yet stay owed, kept on disk for this host, and come back once there's room
    public void KitsThatDontFitStayOwedUntilThereIsRoom()
    {
        var (_, a, lobby) = Published();
        using var guest = Run(new World(), lobby, false);
        var piece = RulesApplyTests.P(a, PieceKind.Floor, x: 1);
        var floor = CommerceCatalog.Definitions[CommerceCatalog.ItemId(piece.Kind, piece.Style)];
        var wall = CommerceCatalog.Definitions[CommerceCatalog.ItemId(PieceKind.Wall, piece.Style)];
        var inventory = PlayerInventory.Instance;
        inventory.AddItemToInventory(floor.GetDefaultInstance(1));
        var request = new BuildRequest { Action = "place", Piece = piece };
        guest.Mod.Send(request);
        foreach (var slot in inventory.GetAllInventorySlots()) if (slot.ItemInstance == null) slot.SetStoredItem(wall.GetDefaultInstance(wall.StackLimit));
        var refusal = new BuildReply { Id = request.Id, PlayerCode = request.PlayerCode, Session = request.Session, Reason = "No." };
        Deliver(lobby, Say(lobby, HostId, Encoded("S1BB9!", refusal)), HostId);
        Assert.Equal(0u, inventory.GetAmountOfItem(floor.ID));
        var owed = Codec.Decode<List<OwedKit>>(File.ReadAllText(Path.Combine(guest.Folder, "UserData", "BaseBuilder", "owed-kits.json"))).Single();
        Assert.Equal((HostId.ToString(), 1), (owed.Host, owed.Change.Lines.Single().Delta));
        inventory.RemoveAmountOfItem(wall.ID, (uint)wall.StackLimit);
        guest.Frames(200);
        Assert.Equal(1u, inventory.GetAmountOfItem(floor.ID));
    }

    [Fact] // M25: the host runs a guest's edit once, answers a retry from its cache, and refuses one without kits applied
    public void TheHostRunsAGuestEditOnceAndAnswersARetryFromItsCache()
    {
        var (host, lobby, rename) = Hosting();
        using var _ = host;
        int revision = host.Mod.State.Revision, said = Say(lobby, Remote, Encoded("S1BB9?", rename));
        Deliver(lobby, said, Remote);
        Deliver(lobby, said, Remote);
        Assert.Equal(("Cabin", revision + 1), (host.Mod.State.Anchors[0].BaseName, host.Mod.State.Revision));
        var replies = Replies(lobby, said);
        Assert.Equal(2, replies.Count);
        Assert.All(replies, r => Assert.Equal((rename.Id, true, revision + 1), (r.Id, r.Accepted, r.Revision)));
        rename.Id = RulesApplyTests.G();
        rename.OwnerKitsApplied = false;
        rename.BaseName = "Barn";
        Deliver(lobby, said = Say(lobby, Remote, Encoded("S1BB9?", rename)), Remote);
        Assert.Equal("Both players need the same Build-A-Base version to build together.", Replies(lobby, said).Single().Reason);
        Assert.Equal("Cabin", host.Mod.State.Anchors[0].BaseName);
    }

    [Fact] // M26: a building packet whose claimed sender isn't the chat entry's is dropped; other chat reaches the game
    public void AForgedBuildingPacketIsDroppedAndOtherChatReachesTheGame()
    {
        var (host, lobby, rename) = Hosting();
        using var _ = host;
        var heard = new List<string>();
        var service = (SteamLobbyService)Singleton<Lobby>.Instance._lobbyService;
        service.OnLobbyMessage += (Il2CppSystem.Action<string>)new Action<string>(heard.Add);
        int said = Say(lobby, Remote, Encoded("S1BB9?", rename));
        Deliver(lobby, said, GuestId);
        Assert.Equal("Home", host.Mod.State.Anchors[0].BaseName);
        Assert.Empty(heard);
        Deliver(lobby, Say(lobby, Remote, "gg"), Remote);
        Assert.Equal(new[] { "gg" }, heard);
        Deliver(lobby, said, Remote);
        Assert.Equal("Cabin", host.Mod.State.Anchors[0].BaseName);
    }

    [Fact] // M27: guests use the host's settings and its creative choice; only the host can change creative mode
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
        using var guest = Run(new World(), lobby, false);
        Assert.Equal(3, BuilderBalance.EmployeeCapacity);
        Assert.True(guest.Mod.CreativeMode);
        int said = Chat(lobby).Count;
        guest.Mod.SetCreative(false);
        guest.Frames(40);
        Assert.True(guest.Mod.CreativeMode);
        Assert.DoesNotContain(Chat(lobby).Skip(said), m => m.Text.StartsWith("S1BB9?"));
    }

    [Fact] // M27: a guest doesn't read another building protocol, and reports another build of the mod
    public void AGuestRefusesAnotherProtocolAndReportsAnotherBuild()
    {
        var (_, _, lobby) = Published();
        SetData(lobby, "S1BB_Header", "13" + Data(lobby, "S1BB_Header")[2..]);
        using var guest = Run(new World(), lobby, false);
        Assert.False(guest.Mod.WorldReady);
        Assert.Equal("Everyone needs the same Build-A-Base version.", Notice(guest.Mod));
        var reports = Path.Combine(guest.Folder, "UserData", "BaseBuilder", "Diagnostics");
        Assert.False(Directory.Exists(reports));
        SetData(lobby, "S1BB_Build", "000000000000");
        guest.Frames(40);
        Assert.Single(Directory.GetFiles(reports));
    }

    [Fact] // M28: a joining guest holds host settings for furniture not set up yet, replays them once it is, and copies the game's errors
    public void AJoiningGuestHoldsEarlySettingsAndCopiesTheGamesErrors()
    {
        var (w, _, lobby) = Published();
        using var guest = Run(new World(), lobby, false);
        Assert.Equal((true, w.Pieces.Count), (guest.Mod.WorldReady, guest.Mod.State.Pieces.Count));
        var replicator = new GameObject("Shelf").AddComponent<ConfigurationReplicator>();
        replicator.RpcLogic___ReceiveNumberField_1293284095(0, 2f);
        guest.Frames(1);
        Assert.Equal(1, ConfigurationFieldDeferral.PendingCount);
        replicator.Configuration = new EntityConfiguration();
        guest.Frames(1);
        Assert.Equal((0, 0), (ConfigurationFieldDeferral.PendingCount, ConfigurationFieldDeferral.FailedCount));
        Assert.True(JoinErrors.Watching);
        var log = (Application.LogCallback)typeof(Application).GetField("logMessageReceived", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        log("Replication failed", "", LogType.Error);
        log("Replication failed", "", LogType.Error);
        Assert.Equal(1, JoinErrors.Copied);
    }
}
