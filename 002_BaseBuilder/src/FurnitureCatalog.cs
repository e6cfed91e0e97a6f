#nullable enable
using System.Text;
using Il2CppFishNet;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace BaseBuilder;

/// <summary>
/// Big John's furniture: items "bb_decor_&lt;family&gt;_&lt;variant&gt;" built on a native donor item, each with
/// its own model under "Furniture model". Models are drawn from FurnitureDesign, copied from a map
/// object of the same name (cached by ModelCache), or the intercom for the save button; a map object
/// this game version lacks gets a stand-in box and its items are kept off sale. Each item's built
/// prefab is a hidden network template registered with FishNet in id order, so every PC agrees.
/// The game's own furniture of NativeListing is listed too, as the registry's own definitions.
/// </summary>
internal static class FurnitureCatalog
{
    internal enum PropMount { Floor, Wall, Ceiling, WallPeg, Hanging }
    internal sealed record PropStore(string Name, int Slots);
    private sealed record Family(string Key, string Name, string Section, PropMount Mount, bool Design, bool Lamp,
        bool Rare, string[] Variants, PropStore? Storage);

    /// <summary>
    /// The catalogue by section. Marks after a name: + comes in sage, rose and vintage too; $ rare;
    /// * a lamp; | on a wall; ! on a wall peg; ^ on a ceiling; ~ hanging; a digit, storage slots.
    /// </summary>
    private static readonly (string Section, string Names)[] Listing =
    [
        ("Seating", "Sofa+, Armchair+, Office Chair+, Outdoor Chair+, Bench+, Metal Bench, Patio Chairs, Barber Chair$"),
        ("Tables", "Desk, Office Table, Round Patio Table, Dining Set, Party Table, Beer Pong$, Metal Work Table, Reception Counter"),
        ("Lighting & living", "Table Lamp*, Paper Lantern*, Lantern Light*!, Gooseneck Light*|, Ceiling Light*^, Dome Pendant*~, " +
            "Workshop Light*^, Cable Lamp*~, Ceiling Fan^, Chandelier*~$, Lamp Post*, Street Light*, Garden Spotlight*, TV Stand, " +
            "Boombox, Old Computer, Laptop"),
        ("Decor", "Plant, Planter, Vase, Books, Vacancy Sign|"),
        ("Storage & home", "Floor Mattress+, Bedside Table2, Cubby Shelf4, Security Camera|, Save Button|"),
        ("Kitchen", "Kitchen Counter+, Kitchen Cupboard+, Kitchen Island+, Kitchen Sink+, Fridge, Oven, Dining Stool+, " +
            "Washing Machine, Vending Machine$, Ice Bucket"),
        ("Bathroom", "Bathroom Sink+, Bathroom Cabinet+, Mirror|, Towel Rack|, Bath, Shower"),
        ("Outdoor", "Patio Table+, Lounger+, Pergola, Flower Box, Bird Bath, Garden Path, Fountain$, Brick Planter, Corner Planter, " +
            "Empty Corner Planter, Soil Bed, Bush, Low Fern, Gnome$, Statue$, Fire Barrel, Basketball Hoop, Mailbox, Twin Mailbox, " +
            "Green Mailboxes, Bracket Mailbox|, Postbox, Private Sign, For Sale Sign, Camping Tent, Bell Tent, Army Tent, " +
            "Yellow Bollard, Black Bollard, Street Bin, Skip, Portaloo"),
        ("Garage & workshop", "Wooden Crate4, Small Box2, Medium Box4, Large Box6, Pallet, Pallet Boxes, Pallet Parcels, Pallet Stand, " +
            "Pallet Racking, Metal Rack, Drum, Barrel Stack, Drum Pallet, Generator, Bucket!, Biohazard Case2, Utility Sink, " +
            "Punching Bag~, Chopper$, White Wall Chopper$, Ladder, Tall Ladder"),
        ("Window dressings", "Curtains+|, Blinds+|"),
    ];
    /// <summary>The game's own furniture, by the section of its family's group in CatalogueOrder.</summary>
    private static readonly (string Section, string Ids)[] NativeListing =
    [
        ("Seating", "garbagethrone"),
        ("Tables", "coffeetable, conferencetable, metalsquaretable, woodsquaretable, plastictable"),
        ("Lighting & living", "floorlamp, antiquewalllamp, modernwalllamp, wallclock, grandfatherclock, TV, jukebox"),
        ("Decor", "artworkbeachday, artworklines, artworkmenace, artworkmillie, artworkoffer, artworkrapscallion, persianrug, " +
            "blackrubbermat_1x1, blackrubbermat_2x2, blackrubbermat_4x4"),
        ("Storage & home", "bed, displaycabinet, filingcabinet, smallstoragecloset, mediumstoragecloset, largestoragecloset, " +
            "hugestoragecloset, smallstoragerack, mediumstoragerack, largestoragerack, wallmountedshelf, locker, safe, smalltrashcan, trashcan"),
        ("Bathroom", "toilet, goldentoilet"),
    ];
    private static readonly Dictionary<string, string> NativeSections = NativeListing
        .SelectMany(s => s.Ids.Split(", ").Select(id => (Id: id, s.Section))).ToDictionary(n => n.Id, n => n.Section, StringComparer.Ordinal);
    private static readonly Dictionary<string, float> Prices = new()
    {
        ["Seating"] = 160, ["Tables"] = 140, ["Lighting & living"] = 90, ["Decor"] = 45, ["Storage & home"] = 120,
        ["Kitchen"] = 240, ["Bathroom"] = 200, ["Outdoor"] = 110, ["Garage & workshop"] = 60, ["Window dressings"] = 70,
    };
    private static readonly Dictionary<string, Color> Tints = new()
    { ["sage"] = new(.56f, .66f, .55f), ["rose"] = new(.80f, .55f, .56f), ["vintage"] = new(.66f, .55f, .40f) };
    private static readonly Dictionary<string, Family> Families = Listing
        .SelectMany(s => s.Names.Split(", ").Select(entry => Parse(s.Section, entry))).ToDictionary(f => f.Key);

    internal static readonly Dictionary<string, BuildableItemDefinition> Items = new(StringComparer.Ordinal);
    internal static readonly HashSet<string> RareIds = Families.Values.Where(f => f.Rare)
        .SelectMany(f => f.Variants.Select(v => Id(f, v))).ToHashSet(StringComparer.Ordinal);
    internal static readonly HashSet<string> MissingIds = new(StringComparer.Ordinal);
    internal static readonly SortedSet<string> MissingSources = new(StringComparer.Ordinal);
    internal static readonly List<string> ModelReport = new();
    private static readonly Dictionary<string, GameObject> Templates = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, GameObject> Models = new(StringComparer.Ordinal);
    private static readonly HashSet<string> Iconed = new(StringComparer.Ordinal);
    private static ModelThumbnails? _thumbnails;
    private static GameObject? _holder;
    private static float _nextIcon, _nextVisible;
    private static bool _registered;

    internal static bool Ready { get; private set; }
    internal static bool IconsReady => Ready && Iconed.Count >= Items.Count;
    internal static int ActivatedSpawns { get; private set; }
    internal static int VisibilityRepairs { get; private set; }

    private static Family Parse(string section, string entry)
    {
        string name = entry.TrimEnd('+', '$', '*', '|', '!', '^', '~', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        string marks = entry[name.Length..], key = new string(name.Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());
        int slots = marks.FirstOrDefault(char.IsDigit) is var d and not '\0' ? d - '0' : 0;
        var mount = marks.Contains('|') ? PropMount.Wall : marks.Contains('!') ? PropMount.WallPeg
            : marks.Contains('^') ? PropMount.Ceiling : marks.Contains('~') ? PropMount.Hanging : PropMount.Floor;
        return new Family(key, name, section, mount, FurnitureDesign.Keys.Contains(key), marks.Contains('*'), marks.Contains('$'),
            marks.Contains('+') ? ["original", "sage", "rose", "vintage"] : ["original"], slots > 0 ? new PropStore(name, slots) : null);
    }

    private static string Id(Family f, string variant) => $"bb_decor_{f.Key}_{variant}";

    /// <summary>The family of a catalogue id ("bb_decor_sofa_sage" is "sofa"), when the variant is one it comes in.</summary>
    private static Family? Of(string id)
    {
        if (id == null || !id.StartsWith("bb_decor_", StringComparison.Ordinal)) return null;
        int cut = id.LastIndexOf('_');
        return cut > 9 && Families.TryGetValue(id[9..cut], out var f) && f.Variants.Contains(id[(cut + 1)..]) ? f : null;
    }

    internal static bool IsFurniture(string id) => Of(id) != null;
    internal static bool IsCeiling(string id) => Of(id)?.Mount is PropMount.Ceiling or PropMount.Hanging;
    internal static bool IsLampProp(string id) => Of(id) is { Lamp: true };
    internal static bool IsOutdoorProp(string id) => Of(id) is { Design: false, Section: "Outdoor" };
    /// <summary>Map props are turned to face +Z when copied; the drawn designs face -Z.</summary>
    internal static bool FacesPlusZ(string id) => Of(id) is { Design: false };
    /// <summary>How a map prop is mounted; null for drawn designs and anything not in the catalogue.</summary>
    internal static PropMount? PropMountOf(string id) => Of(id) is { Design: false } f ? f.Mount : null;
    internal static PropStore? PropStorage(string id) => Of(id)?.Storage;
    internal static string Category(BuildableItemDefinition definition) =>
        Of(definition.ID)?.Section ?? NativeSections.GetValueOrDefault(definition.ID, "Storage & home");

    /// <summary>The native item each kind of furnishing is built on: its placement, storage or light.</summary>
    private static string Donor(Family f) => f.Mount != PropMount.Floor
        ? f.Lamp ? "modernwalllamp" : "artworklines"
        : f.Lamp ? "floorlamp" : f.Storage != null || UsefulHomes.IsCupboard(Id(f, "original")) ? "smallstoragerack" : "coffeetable";

    /// <summary>
    /// Builds every item once the map and the game's items are there, and adds them to the game's
    /// registry (again after the registry drops its runtime items); the game's own furniture is
    /// taken from the registry as it is.
    /// </summary>
    internal static void Register()
    {
        if (_registered || SceneManager.GetActiveScene().name != "Main" || Registry.GetItem("coffeetable") == null) return;
        if (Items.Count == 0)
        {
            ModelCache.Begin();
            try
            {
                var sources = Sources();
                foreach (var f in Families.Values)
                    foreach (var variant in f.Variants) Build(f, variant, sources);
            }
            finally { ModelCache.End(); }
            foreach (var id in NativeSections.Keys)
                if (Registry.GetItem(id)?.TryCast<BuildableItemDefinition>() is { } native) Items[id] = native;
        }
        foreach (var id in Templates.Keys) Registry.AddToRegistry(Items[id]);
        _registered = Ready = true;
        AddTemplates();
        BuilderMod.Instance?.Note($"Furniture catalogue registered: {Items.Count} items, {MissingIds.Count} without their map object.");
    }

    internal static void InvalidateRegistration() => _registered = false;

    /// <summary>The map object named like each prop family (letters only, any case), the first by hierarchy path.</summary>
    private static Dictionary<string, Transform> Sources()
    {
        var found = new Dictionary<string, (string Path, Transform Source)>();
        foreach (var renderer in Resources.FindObjectsOfTypeAll<MeshRenderer>())
        {
            if (renderer == null || renderer.gameObject.scene.name != "Main" || renderer.GetComponentInParent<BuildableItem>() != null) continue;
            var t = renderer.transform;
            for (int depth = 0; t != null && depth < 4; depth++, t = t.parent)
            {
                string key = new(t.name.Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());
                if (!Families.TryGetValue(key, out var f) || f.Design) continue;
                string path = string.Join("/", Ancestors(t).Reverse().Append(t).Select(a => a.name));
                if (!found.TryGetValue(key, out var best) || string.CompareOrdinal(path, best.Path) < 0) found[key] = (path, t);
                break;
            }
        }
        return found.ToDictionary(p => p.Key, p => p.Value.Source);
    }

    /// <summary>A switched-off object kept across scenes, holding the templates and family models.</summary>
    private static Transform Holder()
    {
        if (_holder == null)
        {
            _holder = new GameObject("BaseBuilder furniture templates");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }
        return _holder.transform;
    }

    private static IEnumerable<Transform> Ancestors(Transform t) { for (var up = t.parent; up != null; up = up.parent) yield return up; }

    private static void Build(Family f, string variant, Dictionary<string, Transform> sources)
    {
        string id = Id(f, variant);
        var donor = Registry.GetItem(Donor(f))?.TryCast<BuildableItemDefinition>();
        if (donor?.BuiltItem == null) { MissingIds.Add(id); ModelReport.Add($"{id}: no native {Donor(f)} to build on"); return; }
        // Copied under the hidden holder so nothing of it runs, and kept switched off so a fresh
        // network copy doesn't run either before it is spawned.
        var template = UnityEngine.Object.Instantiate(donor.BuiltItem.gameObject, Holder());
        template.SetActive(false);
        template.name = id + " network prefab";
        foreach (var group in template.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(group);
        foreach (var renderer in template.GetComponentsInChildren<MeshRenderer>(true))
        {
            var filter = renderer.GetComponent<MeshFilter>();
            UnityEngine.Object.DestroyImmediate(renderer);
            if (filter != null) UnityEngine.Object.DestroyImmediate(filter);
        }
        var model = UnityEngine.Object.Instantiate(Model(f, sources), template.transform);
        model.name = "Furniture model";
        model.SetActive(true);
        if (Tints.TryGetValue(variant, out var tint)) Tint(model, f, tint);
        if (MissingSources.Contains(f.Name)) MissingIds.Add(id);
        var item = template.GetComponent<BuildableItem>();
        try { UsefulHomes.ConfigurePrefab(item, id); }
        catch (Exception e) { MissingIds.Add(id); QuietFailure.Once("Setting up the working parts of " + f.Name, e); }
        var definition = UnityEngine.Object.Instantiate(donor);
        definition.name = id; definition.ID = id; definition.BuiltItem = item;
        definition.Name = variant == "original" ? f.Name : $"{f.Name} ({char.ToUpperInvariant(variant[0]) + variant[1..]})";
        definition.BasePurchasePrice = Prices[f.Section] * (f.Rare ? 3f : 1f);
        Items[id] = definition;
        Templates[id] = template;
    }

    /// <summary>The family's model, built once and kept hidden for its items to copy.</summary>
    private static GameObject Model(Family f, Dictionary<string, Transform> sources)
    {
        if (Models.TryGetValue(f.Key, out var known)) return known;
        string from;
        GameObject? model;
        if (f.Key == "savebutton") { model = NativeSaveStations.CopyModel(); from = "the map's intercom"; }
        else if (f.Design) { model = HomeFurnitureModels.Create(f.Key); from = "drawn"; }
        else { model = sources.TryGetValue(f.Key, out var source) ? Bake(source) : null; from = source != null ? "map object " + source.name : ""; }
        if (model == null)
        {
            MissingSources.Add(f.Name);
            model = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.DestroyImmediate(model.GetComponent<Collider>());
            model.transform.localScale = Vector3.one * .5f;
            from = "stand-in box";
        }
        model.transform.SetParent(Holder(), false);
        Models[f.Key] = model;
        ModelReport.Add($"{f.Key}: {from}, {model.GetComponentsInChildren<MeshFilter>(true).Length} parts");
        return model;
    }

    /// <summary>
    /// The map object's readable meshes baked into its own frame, one part per material, from the
    /// model cache when it holds them; null when nothing is readable.
    /// </summary>
    private static GameObject? Bake(Transform source)
    {
        var all = source.GetComponentsInChildren<MeshRenderer>(true);
        Func<MeshRenderer, bool> selected = r => r.enabled && r.GetComponent<MeshFilter>()?.sharedMesh is { isReadable: true };
        string? key = ModelCache.Key(source, all, selected);
        if (key != null && ModelCache.TryLoad(key, source, all, out var cached)) return cached;
        var built = new GameObject("Furniture visual");
        var parts = new List<ModelCache.Part>();
        var toLocal = source.worldToLocalMatrix;
        for (int i = 0; i < all.Length; i++)
        {
            if (!selected(all[i])) continue;
            var mesh = all[i].GetComponent<MeshFilter>().sharedMesh;
            var matrix = toLocal * all[i].transform.localToWorldMatrix;
            var materials = all[i].sharedMaterials;
            var positions = new Vector3[mesh.vertexCount];
            var normals = new List<Vector3>();
            int v = 0;
            foreach (Vector3 p in mesh.vertices) positions[v++] = matrix.MultiplyPoint3x4(p);
            foreach (Vector3 n in mesh.normals) normals.Add(matrix.MultiplyVector(n).normalized);
            for (int sub = 0; sub < Math.Min(mesh.subMeshCount, materials.Length); sub++)
            {
                var part = new Mesh { name = source.name + " furniture mesh", indexFormat = IndexFormat.UInt32 };
                part.vertices = positions;
                if (normals.Count == positions.Length) part.normals = normals.ToArray();
                if (mesh.uv.Length == positions.Length) part.uv = mesh.uv;
                part.triangles = mesh.GetTriangles(sub);
                part.RecalculateBounds();
                SceneModels.AddPart(built, all[i].name, part, materials[sub]);
                parts.Add(new ModelCache.Part(i, sub, all[i].name, part));
            }
        }
        if (parts.Count == 0) { SceneModels.DestroyCopy(built); return null; }
        if (key != null) ModelCache.Save(key, parts);
        return built;
    }

    /// <summary>Colours a variant: the tintable materials of a design, every material of a map prop.</summary>
    private static void Tint(GameObject model, Family f, Color tint)
    {
        foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
        {
            var materials = renderer.sharedMaterials.ToArray();
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null || f.Design && !FurnitureDesign.Tinted(materials[i].name)) continue;
                var copy = UnityEngine.Object.Instantiate(materials[i]);
                var colour = copy.HasProperty("_BaseColor") ? copy.GetColor("_BaseColor") : copy.color;
                colour = Color.Lerp(colour, tint, .6f);
                if (copy.HasProperty("_BaseColor")) copy.SetColor("_BaseColor", colour); else copy.color = colour;
                materials[i] = copy;
            }
            renderer.sharedMaterials = new Il2CppReferenceArray<Material>(materials);
        }
    }

    /// <summary>Adds the templates FishNet does not list yet, in id order, so host and guests give them the same prefab ids.</summary>
    private static void AddTemplates()
    {
        var list = InstanceFinder.NetworkManager?.SpawnablePrefabs;
        if (list == null) return;
        var listed = new HashSet<nint>();
        for (int i = 0; i < list.GetObjectCount(); i++) if (list.GetObject(true, i) is { } o) listed.Add(o.Pointer);
        foreach (var template in Templates.OrderBy(t => t.Key, StringComparer.Ordinal).Select(t => t.Value.GetComponent<NetworkObject>()))
            if (template != null && !listed.Contains(template.Pointer)) list.AddObject(template, false);
    }

    internal static void PrepareNetworkPrefabs()
    {
        Register();
        AddTemplates();
    }

    internal static void DisposeNetworkTemplates()
    {
        if (_holder != null) UnityEngine.Object.Destroy(_holder);
        _holder = null;
        Templates.Clear(); Models.Clear(); Items.Clear(); Iconed.Clear();
        MissingIds.Clear(); MissingSources.Clear(); ModelReport.Clear();
        _thumbnails?.Dispose(); _thumbnails = null;
        _registered = Ready = false;
    }

    /// <summary>Switches on a network copy of one of the templates as FishNet hands it out; the template itself stays off.</summary>
    internal static void ActivateNetworkInstance(NetworkObject? network)
    {
        if (network == null || network.gameObject.activeSelf) return;
        string name = network.gameObject.name.Replace("(Clone)", "").Trim();
        if (!name.EndsWith(" network prefab", StringComparison.Ordinal) ||
            !Templates.TryGetValue(name[..^" network prefab".Length], out var template) ||
            template.Pointer == network.gameObject.Pointer) return;
        network.gameObject.SetActive(true);
        ActivatedSpawns++;
    }

    /// <summary>Every 2 s, switches back on any placed catalogue furnishing, or its model, left switched off.</summary>
    internal static void EnsureVisible()
    {
        if (!Ready || Time.realtimeSinceStartup < _nextVisible) return;
        _nextVisible = Time.realtimeSinceStartup + 2f;
        LiveFurnishings.Refresh();
        foreach (var item in LiveFurnishings.Items)
        {
            if (item == null || item.IsDestroyed || !item.Initialized || !Items.ContainsKey(item.ItemInstance?.ID ?? "")) continue;
            if (!item.gameObject.activeSelf) { item.gameObject.SetActive(true); VisibilityRepairs++; }
            var model = item.transform.Find("Furniture model");
            if (model != null && !model.gameObject.activeSelf) { model.gameObject.SetActive(true); VisibilityRepairs++; }
        }
    }

    internal static string VisualState(BuildableItem item)
    {
        var model = item.transform.Find("Furniture model");
        MeshRenderer[] renderers = model == null ? [] : model.GetComponentsInChildren<MeshRenderer>(true).ToArray();
        return $"active={item.gameObject.activeInHierarchy} model={(model == null ? "none" : model.gameObject.activeSelf ? "on" : "off")} " +
            $"renderers={renderers.Count(r => r.enabled)}/{renderers.Length}";
    }

    /// <summary>
    /// Gives one item without a picture its catalogue icon, from the thumbnail cache or rendered from
    /// its model; unforced calls do so at most ten times a second.
    /// </summary>
    internal static void TickIcons(bool force)
    {
        if (!Ready || IconsReady || !force && Time.realtimeSinceStartup < _nextIcon) return;
        _nextIcon = Time.realtimeSinceStartup + .1f;
        var (id, definition) = Items.Where(i => !Iconed.Contains(i.Key)).OrderBy(i => i.Key, StringComparer.Ordinal).First();
        Iconed.Add(id);
        try
        {
            var icon = ThumbnailCache.Read(id, definition.Name);
            if (icon == null)
            {
                var model = Templates.TryGetValue(id, out var template) ? template.transform.Find("Furniture model") : definition.BuiltItem.transform;
                var copy = SceneModels.Copy(model, null);
                if (copy == null) return;
                _thumbnails ??= new ModelThumbnails();
                icon = _thumbnails.RenderModel(copy, definition.Name, false, id);
                ThumbnailCache.Write(id, icon);
            }
            var old = definition.Icon;
            definition.Icon = icon;
            ThumbnailUiRefresh.Defer(id, old, icon, false, true);
        }
        catch (Exception e) { QuietFailure.Once("Drawing a furniture catalogue picture (the native one is kept)", e); }
    }

    /// <summary>Each family's model as "family=parts/vertices", for comparing models with the host's.</summary>
    internal static string ModelLayout() => !Ready ? "" : string.Join(";", Models.OrderBy(m => m.Key, StringComparer.Ordinal)
        .Select(m => $"{m.Key}={m.Value.GetComponentsInChildren<MeshFilter>(true).Length}/" +
            m.Value.GetComponentsInChildren<MeshFilter>(true).Sum(f => f.sharedMesh == null ? 0 : f.sharedMesh.vertexCount)));

    /// <summary>
    /// "furniture|property|total|hash" of FishNet's spawnable prefab list: the furniture templates,
    /// the custom property template, every prefab, and a hash of every prefab's place and name.
    /// </summary>
    internal static string NetworkLayout()
    {
        var list = InstanceFinder.NetworkManager?.SpawnablePrefabs;
        if (list == null) return "";
        int total = list.GetObjectCount(), furniture = 0, property = 0;
        var names = new StringBuilder();
        for (int i = 0; i < total; i++)
        {
            string name = list.GetObject(true, i)?.gameObject.name ?? "-";
            if (name.EndsWith(" network prefab", StringComparison.Ordinal)) furniture++;
            else if (name == "BaseBuilder Property template") property++;
            names.Append(i).Append(':').Append(name).Append('\n');
        }
        return furniture == 0 ? "" : $"{furniture}|{property}|{total}|{Codec.Hash(names.ToString())}";
    }
}
