using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.Tools;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseBuilder
{
	// The main menu as a villa's balcony at sunset. When the game builds its menu scene
	// this adds a villa to it, lays the character on a lounger on the balcony and holds
	// the camera on the view. Back at the menu's end this puts it all back.
	internal static class MenuBalcony
	{
		internal static MelonPreferences_Entry<bool> Enabled;

		// The pelvis height the recline is measured for.
		private const float SeatTop = 0.435f;
		// How far the head may turn from the way the body faces, in degrees.
		private const float HeadTurn = 60f;
		private const float Fov = 46f;
		private const float Pitch = 9f;

		// The yaw the camera looks along.
		private const float ViewYaw = -80f;
		private const float ShotPitch = 8f;
		private const float ShotFov = 50f;
		private const float ShotAspect = 2.4f;
		// How far out the picture of the town stands from the camera.
		private const float ShotDistance = 900f;
		private const float ShotHalfWidth = 47f;

		private const float SunIntensity = 1.5f;

		internal static readonly Vector3 Face = new Vector3(0f, -1f, 1f).normalized;

		private static GameObject _root;
		private static BuildRenderer _renderer;
		private static Transform _lounger;
		private static Transform _camera;
		private static Camera _view;
		private static Animator _animator;
		private static Quaternion _look;
		private static int _vanillaPiles;
		private static bool _placing;
		private static bool _moneyChanged;

		private static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
		private static readonly List<(Behaviour behaviour, bool enabled)> Switched = new List<(Behaviour, bool)>();
		// Scene objects turned off rather than destroyed, because they belong to the
		// scene the game keeps.
		private static readonly List<GameObject> Hidden = new List<GameObject>();
		// Scene objects moved onto the balcony, with where they were, so they can be
		// put back.
		private static readonly List<(Transform item, Transform parent, Vector3 at, Quaternion turn)> Moved = new List<(Transform, Transform, Vector3, Quaternion)>();
		// The scene's own cash piles set out on the balcony, and how much each pile was
		// last asked to show.
		private static readonly List<CashPile> Full = new List<CashPile>();
		private static readonly Dictionary<IntPtr, float> Shown = new Dictionary<IntPtr, float>();
		private static (bool fog, UnityEngine.Rendering.AmbientMode ambient, Color sky, Color equator, Color ground, float intensity, Light sun, UnityEngine.Rendering.DefaultReflectionMode reflection)? _scene;
		private static (CameraClearFlags flags, Color colour, float far, float fov, Vector3 at, Quaternion turn)? _view0;
		private static (UnityEngine.UI.Image image, Color colour)? _logo;

		private static readonly Vector3 CameraAt = new Vector3(-1.25f, 2f, 1.55f);
		private static readonly Vector3 CameraLook = new Vector3(6.41f, 0.55f, 7.98f);
		private static readonly Vector3 LoungerAt = new Vector3(1.8f, 0f, 3.35f);

		// Where the camera is held, in the scene's own coordinates.
		private static readonly Vector3 Eye = new Vector3(221.81f, 27.74f, -4.44f);
		// The sinking sun's direction, a touch low over the horizon.
		private static readonly Vector3 SunRays = new Vector3(0.983f, -0.156f, -0.093f);
		private static readonly Color SunColour = new Color(1.000f, 0.660f, 0.420f);
		// Ambient light for the sunset: a dusky sky, a warm horizon and a dark ground.
		private static readonly Color Sky = new Color(0.440f, 0.340f, 0.500f);
		private static readonly Color Equator = new Color(0.660f, 0.450f, 0.420f);
		private static readonly Color Ground = new Color(0.200f, 0.180f, 0.240f);
		private static readonly Color Haze = new Color(0.68f, 0.47f, 0.47f);
		// The menu's background image, darkened and mostly see-through so the balcony
		// shows through it.
		private static readonly Color LogoTint = new Color(0.120f, 0.050f, 0.140f, 0.38f);

		internal static GameObject Root => _root;
		internal static Transform Lounger => _lounger;

		internal static void Initialize(MelonPreferences_Category preferences)
		{
			Enabled = preferences.CreateEntry("BalconyMainMenu", true, "Balcony main menu",
				"Shows your character relaxing on a villa balcony at sunset on the main menu. Turn off for the game's own menu.");
		}

		private static float _started;

		internal static void Begin()
		{
			// Clears any earlier balcony first, so a second Begin never stacks two.
			End();
			_active = true;
			// Setting up is given up on if the menu's rig hasn't appeared within a while.
			_started = Time.realtimeSinceStartup;
		}

		private static bool _active;
		private static bool _built;
		private static bool _failed;

		internal static void Tick()
		{
			// An entry not yet created counts as on.
			if (!_active || _built || _failed || !(Enabled?.Value ?? true))
				return;
			// Real time, so a paused or slowed game doesn't stretch the 40-second wait.
			if (Time.realtimeSinceStartup - _started > 40f)
			{
				_failed = true;
				return;
			}
			var rig = UnityEngine.Object.FindObjectOfType<MainMenuRig>();
			if (rig == null || rig.Avatar == null)
				return;
			// This is tried once. If it can't be done the menu stays as the game built
			// it, and a warning is the only record of why.
			try { Build(rig); _built = true; }
			catch (Exception ex)
			{
				// Undoes whatever the partial build had already changed in the scene.
				End();
				_failed = true;
				BuilderMod.Instance?.LoggerInstance.Warning($"The balcony main menu couldn't be set up, so the game's own menu stays: {ex.Message}");
			}
		}

		// The animator poses the character every frame, so this runs after it.
		internal static void LateTick()
		{
			if (!_built)
				return;
			try { Pose(); }
			catch (Exception ex) { QuietFailure.Once("Posing the character on the menu lounger", ex); }
		}

		internal static void End()
		{
			_active = false;
			_built = false;
			_failed = false;
			// Undone before _root is destroyed, because the moved piles and the character are
			// children of _root by now and would be destroyed with it.
			foreach (var (item, parent, at, turn) in Moved)
				if (item != null)
				{
					// The local pose is restored under the original parent, not the world
					// position.
					item.SetParent(parent, false);
					item.localPosition = at;
					item.localRotation = turn;
				}
			Moved.Clear();
			// Only objects this balcony turned off are reactivated.
			foreach (var o in Hidden)
				if (o != null)
					o.SetActive(true);
			Hidden.Clear();
			foreach (var (c, was) in Switched)
				if (c != null)
					c.enabled = was;
			Switched.Clear();
			Full.Clear();
			Shown.Clear();
			_vanillaPiles = 0;
			_moneyChanged = false;
			// Left alone, the next game would open on the balcony's sunset.
			if (_scene is { } l)
			{
				RenderSettings.fog = l.fog;
				RenderSettings.ambientMode = l.ambient;
				RenderSettings.ambientSkyColor = l.sky;
				RenderSettings.ambientEquatorColor = l.equator;
				RenderSettings.ambientGroundColor = l.ground;
				RenderSettings.ambientIntensity = l.intensity;
				RenderSettings.sun = l.sun;
				RenderSettings.defaultReflectionMode = l.reflection;
				_scene = null;
			}
			if (_view0 is { } v0)
			{
				if (_view != null)
				{
					_view.clearFlags = v0.flags;
					_view.backgroundColor = v0.colour;
					_view.farClipPlane = v0.far;
					_view.fieldOfView = v0.fov;
					_view.transform.SetPositionAndRotation(v0.at, v0.turn);
				}
				_view0 = null;
			}
			if (_logo is { } logo)
			{
				if (logo.image != null)
					logo.image.color = logo.colour;
				_logo = null;
			}
			if (_root != null)
				UnityEngine.Object.Destroy(_root);
			_root = null;
			foreach (var o in Owned)
				if (o != null)
					UnityEngine.Object.Destroy(o);
			Owned.Clear();
			// Disposed last, after the models it made have been destroyed along with _root.
			_renderer?.Dispose();
			_renderer = null;
			_lounger = null;
			_camera = null;
			_view = null;
			_animator = null;
		}

		private static T Own<T>(T item) where T : UnityEngine.Object
		{
			Owned.Add(item);
			return item;
		}

		private static void Remember(Transform item)
		{
			Moved.Add((item, item.parent, item.localPosition, item.localRotation));
		}

		// One building piece, set on the balcony's grid.
		private static GameObject Piece(PieceKind kind, BuildStyle style, int x, int z, int level = 0, int rotation = 0)
		{
			var item = _renderer.Model(kind, style);
			item.transform.SetParent(_root.transform, false);
			// Grid cells are 4 units across and levels 3 units high. rotation counts quarter
			// turns.
			item.transform.localPosition = new Vector3(x * 4f, level * 3f, z * 4f);
			item.transform.localRotation = Quaternion.Euler(0, rotation * 90, 0);
			return item;
		}

		// A furniture model, placed on the balcony.
		private static GameObject Furniture(string key, Vector3 at, float yaw)
		{
			var item = HomeFurnitureModels.Create(key);
			item.transform.SetParent(_root.transform, false);
			item.transform.localPosition = at;
			item.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
			return item;
		}

		private static Material Paint(string name, Color colour, float smooth)
		{
			var material = Own(new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = $"Build-A-Base menu {name}" });
			material.SetColor("_BaseColor", colour);
			material.SetFloat("_Smoothness", smooth);
			material.SetFloat("_Metallic", 0f);
			if (colour.a < 1f)
			{
				// The URP Lit settings for alpha blending: a transparent surface with SrcAlpha (5)
				// and OneMinusSrcAlpha (10), and no depth writes.
				material.SetFloat("_Surface", 1f);
				material.SetFloat("_Blend", 0f);
				material.SetOverrideTag("RenderType", "Transparent");
				material.SetFloat("_SrcBlend", 5f);
				material.SetFloat("_DstBlend", 10f);
				material.SetFloat("_ZWrite", 0f);
				material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
				// 3000 is the transparent queue. Prop uses this to tell see-through materials
				// apart.
				material.renderQueue = 3000;
			}
			return material;
		}

		// A primitive without a collider; see-through ones cast no shadow.
		private static GameObject Prop(Transform parent, PrimitiveType shape, Vector3 at, Vector3 size, Material material, Vector3 turn = default)
		{
			var item = GameObject.CreatePrimitive(shape);
			item.transform.SetParent(parent, false);
			item.transform.localPosition = at;
			item.transform.localScale = size;
			item.transform.localRotation = Quaternion.Euler(turn);
			// Removed so the props never collide with anything.
			UnityEngine.Object.Destroy(item.GetComponent<Collider>());
			var renderer = item.GetComponent<Renderer>();
			renderer.sharedMaterial = material;
			// Matches the queue Paint gives any colour with alpha below one.
			if (material.renderQueue >= 3000)
				renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			return item;
		}

		private static Transform Group(string name, Vector3 at)
		{
			var item = new GameObject(name).transform;
			item.SetParent(_root.transform, false);
			item.localPosition = at;
			return item;
		}

		// A potted palm and a cocktail, to dress the balcony.
		private static void Decorate()
		{
			var potMaterial = Paint("planter", new Color(0.15f, 0.15f, 0.16f), 0.4f);
			var soilMaterial = Paint("soil", new Color(0.2f, 0.15f, 0.1f), 0.05f);
			var trunk = Paint("palm trunk", new Color(0.38f, 0.29f, 0.2f), 0.1f);
			var leaf = Paint("palm leaves", new Color(0.2f, 0.4f, 0.18f), 0.3f);
			var potted = Group("Potted palm", new Vector3(5.68f, 0f, 3f));
			Prop(potted, PrimitiveType.Cylinder, new Vector3(0f, 0.35f, 0f), new Vector3(0.56f, 0.35f, 0.56f), potMaterial);
			Prop(potted, PrimitiveType.Cylinder, new Vector3(0f, 0.7f, 0f), new Vector3(0.50f, 0.01f, 0.50f), soilMaterial);
			// A bare, leaning trunk. Cylinders don't bend, so the lean is built in stage
			// by stage.
			for (var stage = 0; stage < 4; stage++)
				Prop(potted, PrimitiveType.Cylinder, new Vector3(stage * 0.03f, 0.84f + stage * 0.28f, stage * 0.02f), new Vector3(0.13f - stage * 0.012f, 0.16f, 0.13f - stage * 0.012f), trunk, new Vector3(stage * 2f, 0f, -stage * 2.5f));
			// The fronds hang out of a crown at the top of that lean.
			Prop(potted, PrimitiveType.Capsule, new Vector3(0.09f, 1.86f, 0.06f), new Vector3(0.17f, 0.15f, 0.17f), leaf);
			for (var frond = 0; frond < 9; frond++)
			{
				var part = new GameObject("Palm frond").transform;
				part.SetParent(potted, false);
				part.localPosition = new Vector3(0.09f, 1.86f, 0.06f);
				// The crown steps round 40° per frond, offset 12° on odd ones, with a droop of
				// 16°, 29° or 42°.
				part.localRotation = Quaternion.Euler(0f, frond * 40 + frond % 2 * 12, 0f)
					* Quaternion.Euler(16 + frond % 3 * 13, 0f, 0f);
				Prop(part, PrimitiveType.Capsule, new Vector3(0f, 0f, 0.56f), new Vector3(0.27f, 0.03f, 1.15f), leaf);
			}

			// A martini glass with an orange cocktail in it, ice, a twist of lemon and a
			// red straw, on the patio table.
			var glass = Paint("glass", new Color(0.86f, 0.93f, 0.96f, 0.24f), 0.95f);
			var orange = Paint("cocktail", new Color(1.00f, 0.46f, 0.14f), 0.65f);
			var ice = Paint("ice", new Color(0.92f, 0.96f, 1.00f, 0.55f), 0.9f);
			var lemon = Paint("lemon", new Color(0.97f, 0.84f, 0.22f), 0.35f);
			var straw = Paint("straw", new Color(0.85f, 0.16f, 0.20f), 0.4f);
			var drink = Group("Cocktail", new Vector3(2.5f, 0.8f, 2.9f));
			Prop(drink, PrimitiveType.Cylinder, new Vector3(0f, 0.05f, 0f), new Vector3(0.064f, 0.047f, 0.064f), orange);
			Prop(drink, PrimitiveType.Cube, new Vector3(0.010f, 0.085f, 0.008f), new Vector3(0.028f, 0.028f, 0.028f), ice, new Vector3(12f, 25f, 6f));
			Prop(drink, PrimitiveType.Cube, new Vector3(-0.012f, 0.080f, -0.010f), new Vector3(0.026f, 0.026f, 0.026f), ice, new Vector3(-8f, 50f, 10f));
			Prop(drink, PrimitiveType.Cylinder, new Vector3(0f, 0.07f, 0f), new Vector3(0.074f, 0.07f, 0.074f), glass);
			Prop(drink, PrimitiveType.Cylinder, new Vector3(0.034f, 0.135f, 0f), new Vector3(0.060f, 0.004f, 0.060f), lemon, new Vector3(0f, 0f, 90f));
			Prop(drink, PrimitiveType.Cylinder, new Vector3(-0.016f, 0.130f, 0.006f), new Vector3(0.007f, 0.075f, 0.007f), straw, new Vector3(0f, 0f, 14f));
		}

		// The picture of the town seen behind the villa, loaded from the mod's own
		// embedded resources.
		private static Texture2D TownPicture()
		{
			using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BaseBuilder.Menu.hillside.jpg");
			if (stream == null)
				return null;
			using var compressed = new System.IO.MemoryStream();
			stream.CopyTo(compressed);
			var picture = new Texture2D(2, 2, TextureFormat.RGB24, true) { name = "Build-A-Base view over the town" };
			picture.wrapMode = TextureWrapMode.Clamp;
			picture.filterMode = FilterMode.Trilinear;
			picture.anisoLevel = 4;
			if (!ImageConversion.LoadImage(picture, new Il2CppStructArray<byte>(compressed.ToArray()), true))
			{
				UnityEngine.Object.Destroy(picture);
				return null;
			}
			return picture;
		}

		// The picture of the town as one quad, set far out along the shot's line of
		// sight and sized to fill it.
		private static GameObject TownView(Texture picture)
		{
			var screen = Own(new Mesh { name = "Build-A-Base town view" });
			screen.SetVertices(new Il2CppStructArray<Vector3>(new[]
			{
				new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
				new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
			}));
			screen.SetUVs(0, new Il2CppStructArray<Vector2>(new[]
			{
				new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
			}));
			// This plane is behind the villa as it's seen, so the quad has to be turned
			// around for its lit side to be the one facing the camera.
			screen.SetTriangles(new Il2CppStructArray<int>(new[] { 0, 2, 1, 0, 3, 2 }), 0);
			screen.RecalculateBounds();
			var material = Own(new Material(Shader.Find("Universal Render Pipeline/Unlit"))
			{
				name = "Build-A-Base town view",
				mainTexture = picture
			});
			material.SetTexture("_BaseMap", picture);
			material.SetColor("_BaseColor", Color.white);
			// Two-sided, and drawn first without writing depth, as a backdrop.
			material.SetFloat("_Cull", 0f);
			material.SetFloat("_ZWrite", 0f);
			// Queue 1000 is the background queue, so everything on the balcony draws over the
			// picture.
			material.renderQueue = 1000;
			var holder = new GameObject("Town view");
			holder.transform.SetParent(_root.transform, false);
			holder.AddComponent<MeshFilter>().sharedMesh = screen;
			var renderer = holder.AddComponent<MeshRenderer>();
			renderer.sharedMaterial = material;
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			renderer.receiveShadows = false;
			// Out along the shot's line of sight, at the size that fills it.
			var size = 1800f * Mathf.Tan(25 * Mathf.Deg2Rad);
			var turn = Quaternion.Euler(ShotPitch, ViewYaw, 0f);
			// Along the shot's pitch and yaw from Eye, so the picture is centred in the frame
			// whatever Pitch is.
			holder.transform.SetPositionAndRotation(Eye + turn * Vector3.forward * ShotDistance, turn);
			holder.transform.localScale = new Vector3(size * ShotAspect, size, 1f);
			return holder;
		}

		private static void Build(MainMenuRig rig)
		{
			var scene = rig.gameObject.scene;
			var roots = scene.GetRootGameObjects();
			var scenery = roots.FirstOrDefault(r => r.name == "Scene");
			// The menu's camera sits on one of the scene's roots; any camera will do
			// otherwise.
			_view = roots.Select(r => r.GetComponent<Camera>()).FirstOrDefault(c => c != null)
				?? Camera.allCameras.FirstOrDefault();
			if (_view == null)
				throw new InvalidOperationException("the menu has no camera");
			// Loaded first, so a missing picture stops the build before anything in the
			// scene is changed.
			var landmarks = Own(TownPicture() ?? throw new InvalidOperationException("the view over the town couldn't be loaded"));

			_renderer = new BuildRenderer();
			_root = new("Build-A-Base menu balcony");
			_look = Quaternion.Euler(Pitch, ViewYaw, 0f);
			// The villa is turned and placed so that CameraAt on the balcony is at Eye,
			// and the way from CameraAt to CameraLook lies along ViewYaw.
			var pitch = 0f;
			var yaw = ViewYaw;
			var park = Quaternion.LookRotation(CameraLook - CameraAt);
			// The yaw that turns the CameraAt-to-CameraLook direction onto ViewYaw, with no tilt.
			var turn = Quaternion.Euler(pitch, yaw - park.eulerAngles.y, 0f);
			// Chosen so that _root.TransformPoint(CameraAt) lands exactly on Eye. This relies on
			// _root keeping a scale of one.
			_root.transform.SetPositionAndRotation(Eye - turn * CameraAt, turn);

			// A timber deck, three pieces wide and two deep.
			for (var x = -1; x <= 1; x++)
				for (var z = 0; z <= 1; z++)
					Piece(PieceKind.Floor, BuildStyle.Timber, x, z, 0, 0);
			// The concrete villa behind it: floor, roof over both rows and a back wall.
			for (var x = -1; x <= 1; x++)
			{
				Piece(PieceKind.Floor, BuildStyle.Concrete, x, -1, 0, 0);
				Piece(PieceKind.FlatRoof, BuildStyle.Concrete, x, -1, 1, 0);
				Piece(PieceKind.FlatRoof, BuildStyle.Concrete, x, 0, 1, 0);
				Piece(PieceKind.Wall, BuildStyle.Concrete, x, -1, 0, 2);
			}
			Piece(PieceKind.LargeWindow, BuildStyle.Concrete, -1, 0, 0, 2);
			Piece(PieceKind.DoubleDoor, BuildStyle.Concrete, 0, 0, 0, 2);
			Piece(PieceKind.LargeWindow, BuildStyle.Concrete, 1, 0, 0, 2);
			Piece(PieceKind.Wall, BuildStyle.Concrete, -1, -1, 0, 3);
			Piece(PieceKind.Wall, BuildStyle.Concrete, 1, -1, 0, 1);
			// Railings along the front of the deck.
			for (var x = -1; x <= 1; x++)
				Piece(PieceKind.Railing, BuildStyle.Concrete, x, 1, 0, 0);
			Piece(PieceKind.Railing, BuildStyle.Concrete, -1, 0, 0, 3);
			Piece(PieceKind.Railing, BuildStyle.Concrete, -1, 1, 0, 3);
			Piece(PieceKind.Wall, BuildStyle.Concrete, 1, 0, 0, 1);
			Piece(PieceKind.Railing, BuildStyle.Concrete, 1, 1, 0, 1);
			foreach (var x in new[] { -5.75f, 5.75f })
			{
				var pillar = _renderer.Model(PieceKind.SupportColumn, BuildStyle.Concrete);
				pillar.transform.SetParent(_root.transform, false);
				pillar.transform.localPosition = new Vector3(x, 0f, 1.75f);
			}
			// A concrete plinth the villa stands on.
			var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
			ground.name = "Villa plinth";
			ground.transform.SetParent(_root.transform, false);
			// The plinth is 7 high and centred at -3.74, so its top is at -0.24, just under the
			// floor.
			ground.transform.localPosition = new Vector3(0f, -3.74f, 0f);
			// Seven deep, its top just under the floor.
			ground.transform.localScale = new Vector3(11.96f, 7f, 11.96f);
			// Tiled across its faces rather than stretched.
			var stone = Own(new Material(_renderer.Design(WallMat.Body, BuildStyle.Concrete)) { name = "Build-A-Base menu plinth" });
			// Tiles 3 times across and 6 times up.
			stone.SetTextureScale("_BaseMap", new Vector2(3f, 6f));
			ground.GetComponent<Renderer>().sharedMaterial = stone;
			UnityEngine.Object.Destroy(ground.GetComponent<Collider>());

			// The lounger the character lies on, with a table and flower boxes beside it.
			_lounger = Furniture("lounger", LoungerAt, 180f).transform;
			Furniture("patiotable", new Vector3(2.6f, 0f, 2.5f), 90f);
			Furniture("flowerbox", new Vector3(1.5f, 0f, 5.45f), 0f);
			Furniture("flowerbox", new Vector3(3.3f, 0f, 5.45f), 0f);
			Decorate();
			TownView(landmarks);

			var sun = new GameObject("Sunset sun light");
			sun.transform.SetParent(_root.transform, false);
			sun.transform.rotation = Quaternion.LookRotation(SunRays);
			var light = sun.AddComponent<Light>();
			light.type = LightType.Directional;
			light.color = SunColour;
			light.intensity = SunIntensity;
			// The picture of the town has no geometry, so the shadows are the
			// balcony's own.
			light.shadows = UnityEngine.LightShadows.Soft;
			light.shadowStrength = 0.8f;
			var glow = new GameObject("Villa glow");
			glow.transform.SetParent(_root.transform, false);
			// Warm light inside the villa, seen through its windows.
			glow.transform.localPosition = new Vector3(0f, 2.2f, -5.2f);
			var glowLight = glow.AddComponent<Light>();
			glowLight.type = LightType.Point;
			glowLight.color = new Color(1.000f, 0.78f, 0.55f);
			glowLight.intensity = 1.2f;
			glowLight.range = 7f;
			glowLight.shadows = UnityEngine.LightShadows.None;
			// Lights under the roof's overhang.
			foreach (var x in new[] { -3.5f, 0f, 3.5f })
			{
				var soffit = new GameObject("Soffit light");
				soffit.transform.SetParent(_root.transform, false);
				soffit.transform.localPosition = new Vector3(x, 2.8f, 0.6f);
				var under = soffit.AddComponent<Light>();
				under.type = LightType.Point;
				under.color = new Color(1.000f, 0.80f, 0.60f);
				under.intensity = 0.45f;
				under.range = 4f;
				under.shadows = UnityEngine.LightShadows.None;
			}

			// The scene's own cash piles, moved onto the balcony while the menu is open.
			// Each starts out counted at what it was showing in the scene.
			var rigPiles = rig.CashPiles;
			// A missing pile list is treated as empty.
			var piles = (rigPiles == null ? null
				: rigPiles.Where(p => p != null).ToList())
				?? new();
			_vanillaPiles = piles.Count;
			foreach (var pile in piles)
			{
				var instances = pile.CashInstances;
				var slots = instances?.Length ?? 0;
				var occupied = 0;
				for (var i = 0; i < slots; i++)
					if (instances[i] != null && instances[i].gameObject.activeSelf)
						occupied++;
				// Starts from the fraction of cash instances showing. With 8 of 20 active, the
				// pile counts as 0.4 × MAX_AMOUNT. A pile with no instances counts as zero.
				Shown[pile.Pointer] = slots > 0 ? CashPile.MAX_AMOUNT * occupied / slots : 0f;
			}
			_moneyChanged = true;

			// Two rows of six places at the side of the balcony, the upper row turned
			// the other way.
			var slot = new List<(Vector3 at, float yaw)>();
			foreach (var height in new[] { 0f, 0.54f })
				foreach (var (x, z, spin) in new[] { (3.65f, 4.45f, -2f), (4.75f, 4.45f, 1.5f), (4.75f, 3.35f, 2f), (3.65f, 3.35f, -1f), (4.75f, 2.25f, -1.5f), (3.65f, 2.25f, 1f) })
					slot.Add((new(x, height, z), height > 0 ? -spin : spin));
			for (var i = 0; i < piles.Count; i++)
			{
				// Only 12 places exist. The 13th and later piles are hidden, and their amounts
				// still count in Shown.
				if (i < slot.Count)
				{
					Remember(piles[i].transform);
					piles[i].transform.SetParent(_root.transform, true);
					piles[i].transform.localPosition = slot[i].at;
					piles[i].transform.localRotation = Quaternion.Euler(0f, slot[i].yaw, 0f);
					Full.Add(piles[i]);
				}
				else
				{
					// Piles with no place left are hidden.
					piles[i].gameObject.SetActive(false);
					Hidden.Add(piles[i].gameObject);
				}
			}
			FillPiles();

			// A reflection probe rendered once from the balcony, so the glass and the
			// props reflect the sunset.
			var reflections = new GameObject("Sunset reflections");
			reflections.transform.SetParent(_root.transform, false);
			reflections.transform.localPosition = new Vector3(0f, 2f, 4f);
			var probe = reflections.AddComponent<ReflectionProbe>();
			probe.mode = UnityEngine.Rendering.ReflectionProbeMode.Realtime;
			probe.refreshMode = UnityEngine.Rendering.ReflectionProbeRefreshMode.ViaScripting;
			probe.timeSlicingMode = UnityEngine.Rendering.ReflectionProbeTimeSlicingMode.NoTimeSlicing;
			// Big enough to take in the whole view.
			probe.size = new(9000f, 800f, 9000f);
			probe.importance = 100;
			// Cleared to the haze colour.
			probe.clearFlags = UnityEngine.Rendering.ReflectionProbeClearFlags.SolidColor;
			probe.backgroundColor = Haze;
			// The default layer only.
			probe.cullingMask = 1;
			probe.resolution = 256;
			probe.hdr = true;
			// Far enough to reach the picture of the town.
			probe.farClipPlane = 1200f;
			_animator = rig.Avatar.GetComponentInChildren<Animator>(true);
			// The look controller and any RootMotion components would fight the pose, so
			// they're turned off while the balcony is up.
			foreach (var behaviour in rig.Avatar.GetComponentsInChildren<Behaviour>(true))
			{
				if (behaviour == null || !behaviour.enabled)
					continue;
				var type = behaviour.GetIl2CppType();
				if (type.Name != "AvatarLookController"
					&& type.Namespace?.StartsWith("RootMotion", StringComparison.Ordinal) != true)
					continue;
				// Only enabled components are collected, so true is always the state to restore.
				Switched.Add((behaviour, true));
				behaviour.enabled = false;
			}

			// Only set down at the lounger here; the posing happens every frame in Pose.
			Remember(rig.Avatar.transform);
			// Only the position and yaw are set here. Pose moves the hips onto the seat.
			rig.Avatar.transform.SetPositionAndRotation(_root.transform.TransformPoint(LoungerAt), _root.transform.rotation);
			// Light probes off and reflection probes blended, so the balcony, the
			// character and the piles take the balcony's own lighting.
			foreach (var renderer in _root.GetComponentsInChildren<Renderer>(true).Concat(rig.Avatar.GetComponentsInChildren<Renderer>(true))
				.Concat(piles.SelectMany(p => p.GetComponentsInChildren<Renderer>(true))))
				if (renderer != null)
				{
					renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
					renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbesAndSkybox;
				}

			// The scene's own lighting and camera, to put back at the end.
			_scene = (RenderSettings.fog, RenderSettings.ambientMode, RenderSettings.ambientSkyColor, RenderSettings.ambientEquatorColor,
				RenderSettings.ambientGroundColor, RenderSettings.ambientIntensity, RenderSettings.sun, RenderSettings.defaultReflectionMode);
			_view0 = (_view.clearFlags, _view.backgroundColor, _view.farClipPlane, _view.fieldOfView,
				_view.transform.position, _view.transform.rotation);
			if (scenery != null)
			{
				// Parts of the menu's own scenery that would stand in the way.
				foreach (var name in new[] { "Plane", "RV" })
				{
					var item = scenery.transform.Find(name);
					if (item != null && item.gameObject.activeSelf)
					{
						item.gameObject.SetActive(false);
						Hidden.Add(item.gameObject);
					}
				}
			}
			foreach (var root in roots)
			{
				if (root == _root)
					continue;
				// The scene's own lights and reflection probes are switched off, all but
				// the character's.
				foreach (var lamp in root.GetComponentsInChildren<Light>(true))
				{
					if (lamp == null || !lamp.enabled
						|| lamp.transform.IsChildOf(rig.Avatar.transform))
						continue;
					Switched.Add((lamp, true));
					lamp.enabled = false;
				}
				foreach (var probes in root.GetComponentsInChildren<ReflectionProbe>(true))
				{
					if (probes == null || !probes.enabled)
						continue;
					Switched.Add((probes, true));
					probes.enabled = false;
				}
			}
			// The balcony's sunset: its own sun, and ambient light from sky, horizon
			// and ground.
			RenderSettings.sun = light;
			RenderSettings.defaultReflectionMode = UnityEngine.Rendering.DefaultReflectionMode.Skybox;
			RenderSettings.fog = false;
			RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
			RenderSettings.ambientIntensity = 1f;
			RenderSettings.ambientSkyColor = Sky;
			RenderSettings.ambientEquatorColor = Equator;
			RenderSettings.ambientGroundColor = Ground;
			_view.clearFlags = CameraClearFlags.SolidColor;
			_view.backgroundColor = Haze;

			_camera = _view.transform;
			// Puts the camera, the piles and the character in place before the probe renders its
			// single frame.
			Pose();
			probe.RenderProbe();
			// The menu's background image is tinted so the balcony shows through it.
			var logo = GameObject.Find("MainMenu/Background")?.GetComponent<UnityEngine.UI.Image>();
			if (logo != null)
			{
				_logo = (logo, logo.color);
				// The original colour is kept in _logo for End.
				logo.color = LogoTint;
			}
			BuilderMod.Instance?.LoggerInstance.Msg("Balcony main menu set up.");
		}

		// Told what a pile is to show, so that the balcony's piles between them show
		// the same amount.
		internal static void Displayed(CashPile pile, float amount)
		{
			if (!_built || _placing || pile == null)
				return;
			// Each pile keeps one entry, and its latest amount replaces the earlier one, so the
			// sum in FillPiles is the total the scene's piles are showing.
			Shown[pile.Pointer] = amount;
			_moneyChanged = true;
		}

		private static void FillPiles()
		{
			_moneyChanged = false;
			// With no scene piles there is nothing to share out, and the divisions below would
			// have nothing to divide by.
			if (_vanillaPiles == 0)
				return;
			var unit = CashPile.MAX_AMOUNT;
			var money = Mathf.Clamp(Shown.Values.Sum(), 0f, _vanillaPiles * unit);
			// The first half of the placed piles, rounded up: 12 placed gives 6, 5 placed gives 3.
			var firstHalf = (Full.Count + 1) / 2;
			// The first half of the piles each hold one pile's worth; the rest share
			// what the scene's other piles held, so the whole amount fits.
			var group = Full.Count > firstHalf
				? Mathf.Max(unit, (_vanillaPiles - firstHalf) * unit / (Full.Count - firstHalf))
				: unit;
			// While this is set, Displayed ignores calls, so the amounts set here are never
			// written back into Shown and counted twice.
			_placing = true;
			try
			{
				for (var i = 0; i < Full.Count; i++)
				{
					var pile = Full[i];
					if (pile == null)
						continue;
					var size = i < firstHalf ? unit : group;
					var part = Mathf.Min(size, money);
					// Scales this pile's share into its own 0 to unit range. With a 1.67-unit pile
					// holding 0.83 units, it is asked to show half a unit.
					pile.SetDisplayedAmount(unit * part / size);
					// Money runs out front to back, so the first piles fill first and the later
					// ones stay empty.
					money -= part;
				}
			}
			finally
			{
				_placing = false;
			}
		}

		private static void Pose()
		{
			// The camera is held on the shot every frame.
			if (_camera != null && _view != null)
			{
				_camera.SetPositionAndRotation(Eye, _look);
				// Far enough to take in the picture of the town.
				_view.farClipPlane = 2000f;
				// Narrower than Fov on a narrow screen, so the view across is never wider
				// than twice ShotHalfWidth.
				_view.fieldOfView = Mathf.Min(Fov, 2f * Mathf.Atan(Mathf.Tan(ShotHalfWidth * Mathf.Deg2Rad) / Mathf.Max(_view.aspect, 0.1f)) * Mathf.Rad2Deg);
			}
			if (_moneyChanged)
				FillPiles();
			if (_animator == null || _lounger == null)
				return;
			_animator.SetBool("IsCasualSitting", true);
			// Dance clips, played on a seated character, visibly take it apart.
			foreach (var parameter in new[] { "IsDancing1", "IsDancing2", "IsDancing3" })
				_animator.SetBool(parameter, false);
			var hips = _animator.GetBoneTransform(HumanBodyBones.Hips);
			if (hips == null)
				return;
			// The hips are set on the seat, facing out from the lounger's back, and the
			// body reclines from there.
			var facing = _lounger.TransformDirection(Vector3.back);
			// Flattened so a tilted lounger doesn't tip the body's facing.
			facing.y = 0f;
			facing.Normalize();
			// The recline height is added to SeatTop. The hips sit 0.26 along the lounger's local
			// z.
			hips.position = _lounger.TransformPoint(new Vector3(0f, SeatTop + FurnitureSeating.ReclineHeight(_animator), 0.26f));
			FurnitureSeating.Recline(_animator, facing);
			// The head is turned toward the way the camera looks, at most HeadTurn
			// degrees from the way the body faces.
			var head = _animator.GetBoneTransform(HumanBodyBones.Head);
			var neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
			if (head != null && neck != null && _camera != null)
			{
				var axis = (head.position - neck.position).normalized;
				// Face is the head's forward direction in the bone's own space, flattened onto the
				// plane across the neck.
				var current = Vector3.ProjectOnPlane(head.rotation * Face, axis);
				// The lift of 0.05 tips the gaze slightly upward. RotateTowards caps the turn at
				// HeadTurn from the body.
				var wanted = Vector3.ProjectOnPlane(Vector3.RotateTowards(facing, Vector3.ProjectOnPlane(_camera.forward, Vector3.up).normalized, HeadTurn * Mathf.Deg2Rad, 0f) + Vector3.up * 0.05f, axis);
				// Skips frames where either direction lies along the neck, since a near-zero
				// projection gives no usable angle.
				if (current.sqrMagnitude > 1e-6f && wanted.sqrMagnitude > 1e-6f)
					head.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(current, wanted, axis), axis) * head.rotation;
			}
		}
	}
}
