// Stand-in for the game's Main scene: its managers and screens, the weather, the starter home's fixtures (a tap, the bed,
// an intercom) and the local player's body.
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Input;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Weather;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.VFX;
using Object = UnityEngine.Object;

namespace ModHost;

public static partial class MainScene
{
    static T Manager<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

    static void Services(Transform home)
    {
        // The weather: the environment, and a weather volume whose rain effect samples the map's cover height map.
        Manager<EnvironmentManager>();
        var volume = Manager<WeatherVolume>();
        var rain = new GameObject("Rain").AddComponent<RainController>();
        rain.transform.SetParent(volume.transform, false);
        volume._rainController = rain;
        var drops = new GameObject("Rain drops").AddComponent<VisualEffect>();
        drops.transform.SetParent(rain.transform, false);
        drops.SetTexture("HeightMap", new Texture2D(256, 256, TextureFormat.RFloat, false, true) { name = "Rain height map" });
        var effects = rain.gameObject.AddComponent<VFXEffectHandler>();
        effects._visualEffects.Add(drops);
        rain.visualEffects.Add(effects);

        Manager<BuildManager>();
        Manager<InteractionManager>();
        Manager<DeliveryManager>();
        Manager<PropertyManager>();
        Manager<TrashManager>();
        Manager<VehicleManager>();
        Manager<TaskManager>();
        Manager<AudioManager>();
        Manager<PauseMenu>();
        Manager<ReplicationQueue>();
        var management = Manager<ManagementWorldspaceCanvas>();
        management.Canvas = Part(management, "Worldspace canvas").gameObject.AddComponent<Canvas>();
        management.Canvas.renderMode = RenderMode.WorldSpace;
        var prompts = Manager<InputPromptsManager>();
        prompts._inputPromptsUI = Ui("Input prompts", prompts.transform).AddComponent<InputPromptsUI>();
        // The HUD's overlay with the hotbar's slots, each showing its item.
        var hud = Ui("HUD", null).AddComponent<HUD>();
        hud.gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        hud.SlotContainer = Ui("Slots", hud.transform, 600, 80).GetComponent<RectTransform>();
        for (int i = 0; i < 8; i++)
        {
            var slot = Ui("Slot " + i, hud.SlotContainer).AddComponent<ItemUI>();
            slot.IconImg = Ui("Icon", slot.transform).AddComponent<Image>();
        }
        // The phone's map app, its labels naming the map's places.
        var map = Ui("Map app", null).AddComponent<MapApp>();
        map.LabelGroup = Ui("Labels", map.transform).GetComponent<RectTransform>();
        var label = Ui("Hyland Point", map.LabelGroup, 200, 40).AddComponent<Text>();
        (label.text, label.font, label.fontSize) = ("Hyland Point", new Font(), 22);

        // The starter home's kitchen tap, its bed and the intercom at its door, both save points; the street's waste volume.
        var tap = new GameObject("Kitchen tap").AddComponent<Tap>();
        tap.transform.SetParent(home, false);
        tap.transform.position = new Vector3(62, 1, 4);
        T On<T>(string name) where T : Component => Part(tap, name).gameObject.AddComponent<T>();
        (tap._interactable, tap._handleClickable, tap._waterParticles) = (On<InteractableObject>("Tap"), On<Clickable>("Handle"), On<ParticleSystem>("Water"));
        (tap._waterRunningSound, tap._squeakSound) = (On<Il2CppScheduleOne.AudioSourceController>("Running"), On<Il2CppScheduleOne.AudioSourceController>("Squeak"));
        (tap._handleTransform, tap.CameraPos, tap.FillableModelContainer, tap._handlePromptAnchor) =
            (tap._handleClickable.transform, Part(tap, "Camera"), Part(tap, "Fillable"), Part(tap, "Prompt"));
        tap.CameraPos.localPosition = new Vector3(0, .5f, -.6f);
        tap._handlePromptData = new Il2CppSystem.Object();
        foreach (var (name, at, size) in new[] { ("Bed", new Vector3(56, 0.25f, -6), new Vector3(1, 0.5f, 2)), ("Intercom", new Vector3(60, 1.5f, 9.9f), new Vector3(0.2f, 0.3f, 0.05f)) })
        {
            var point = new GameObject(name).AddComponent<SavePoint>();
            point.transform.SetParent(home, false);
            point.transform.position = at;
            point.IntObj = point.gameObject.AddComponent<InteractableObject>();
            point.gameObject.AddComponent<BoxCollider>().size = size;
            if (name != "Intercom") continue;
            foreach (var (part, material) in new[] { ("Body", "intercom beige mat"), ("Screen", "intercom screen mat") })
                Box(part, point.transform, Vector3.zero, size, material);
        }
        var waste = new GameObject("Trash removal volume").AddComponent<TrashRemovalVolume>();
        (waste.transform.position, waste.gameObject.layer, waste.RemovalChance) = (new Vector3(66, 1, -12), 2, 1);
        waste.Collider = waste.gameObject.AddComponent<BoxCollider>();
        (waste.Collider.size, waste.Collider.isTrigger) = (new Vector3(3, 2, 3), true);
    }

    static Transform Part(Component owner, string name)
    {
        var part = new GameObject(name).transform;
        part.SetParent(owner.transform, false);
        return part;
    }

    // The player's body: its character controller, its avatar's animation and animator, and its marker for the phone's map.
    static void Body(Player player)
    {
        var capsule = player.GetComponent<PlayerMovement>().Controller = player.CharacterController = player.gameObject.AddComponent<CharacterController>();
        // The capsule stands on the player's feet.
        capsule.center = Vector3.up * capsule.height / 2;
        var avatar = Part(player, "Avatar");
        player._animation = avatar.gameObject.AddComponent<AvatarAnimation>();
        player._animation._animator = avatar.gameObject.AddComponent<Animator>();
        var prefabs = new GameObject("Player prefabs");
        prefabs.SetActive(false);
        Object.DontDestroyOnLoad(prefabs);
        Kept.Add(prefabs);
        var marker = Ui("PoI UI", prefabs.transform);
        Ui("IconContainer", marker.transform);
        Ui("MainLabel", marker.transform, 200, 40).AddComponent<Text>().font = new Font();
        player.PoI = Part(player, "PoI").gameObject.AddComponent<POI>();
        player.PoI.UIPrefab = marker;
    }
}
