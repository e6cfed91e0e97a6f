// Stand-in for the game's title screen scene "Menu": its camera, its scenery with the main-menu rig (the character and
// the cash piles showing the menu's cash), and the menu's backdrop.
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.UI.MainMenu;
using UnityEngine;
using UnityEngine.UI;

namespace ModHost;

public static partial class MainScene
{
    // What "Menu" holds besides the managers; the scene's lighting has fog.
    public static void TitleScreen()
    {
        RenderSettings.fog = true;
        new GameObject("Main Camera").AddComponent<Camera>();
        var scenery = new GameObject("Scene").transform;
        foreach (var name in new[] { "Plane", "RV", "Sun" }) new GameObject(name).transform.SetParent(scenery, false);
        scenery.Find("Sun").gameObject.AddComponent<Light>().type = LightType.Directional;
        var rig = new GameObject("MainMenuRig").AddComponent<MainMenuRig>();
        rig.transform.SetParent(scenery, false);
        var body = new GameObject("Avatar");
        body.transform.SetParent(rig.transform, false);
        rig.Avatar = body.AddComponent<Avatar>();
        rig.Avatar.Animation = body.AddComponent<AvatarAnimation>();
        rig.Avatar.Animation._animator = body.AddComponent<Animator>();
        // Three piles of ten bundles: the cash the menu shows, from none to a full pile.
        rig.CashPiles = new[] { 0f, CashPile.MAX_AMOUNT / 2, CashPile.MAX_AMOUNT }.Select((amount, i) =>
        {
            var pile = new GameObject("Cash pile " + i).AddComponent<CashPile>();
            pile.transform.SetParent(rig.transform, false);
            pile.CashInstances = Enumerable.Range(0, 10).Select(_ => new GameObject("Cash").transform).ToArray();
            foreach (var cash in pile.CashInstances) cash.SetParent(pile.transform, false);
            pile.SetDisplayedAmount(amount);
            return pile;
        }).ToArray();
        var menu = Ui("MainMenu", null);
        menu.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        Ui("Background", menu.transform, 1920, 1080).AddComponent<Image>();
    }
}
