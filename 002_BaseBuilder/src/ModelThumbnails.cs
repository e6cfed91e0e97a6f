/*
 * Produces square sprites of build pieces and furniture by rendering a model with an orthographic
 * camera into a 384-pixel texture. TryView picks a camera offset for an item id, first by exact
 * id, then by the asset name inside a bb_decor_ id, then by the piece kind inside a basebuilder_
 * id. Render returns a cached thumbnail or builds the model and passes it to RenderModel.
 * RenderModel moves the model far below the scene onto layer 30, frames its combined renderer
 * bounds, lights it with two directional lights, reads back the pixels and destroys every
 * temporary object, including the model itself. Dispose releases the shared BuildRenderer.
 */
using System;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
namespace BaseBuilder
{
	internal sealed class ModelThumbnails : IDisposable
	{
		/// <summary>
		/// Direction is the offset from the model's bounds centre to the camera; Front and Evidence
		/// are descriptive text that rendering here does not read.
		/// </summary>
		internal readonly record struct View(Vector3 Direction, string Front, string Evidence);
		/// <summary>
		/// The Front label follows only the sign of forward: 12 gives "+Z", -10 gives "-Z".
		/// </summary>
		private static View Front(float side, float up, float forward, string evidence) =>
			new(new Vector3(side, up, forward), forward > 0f ? "+Z" : "-Z", evidence);
		/// <summary>
		/// Looks down from high up on the -Z side.
		/// </summary>
		private static View Above(string evidence) => new(new Vector3(8f, 10f, -10f), "top / symmetric", evidence);
		internal static bool TryView(string id, out View view)
		{
			view = default;
			switch (id)
			{
				// Native furniture faces local +Z; the view looks at that face
				// unless the asset's working side lies elsewhere.
				case "grandfatherclock": view = Front(4f, 3f, 12f, "native clock hands lie on placed-model +Z"); return true;
				case "wallclock": view = Front(2f, 1.5f, 12f, "native hour/minute hands lie on placed-model +Z"); return true;
				case "jukebox": view = Front(5f, 3.5f, 12f, "native volume screen lies on placed-model +Z"); return true;
				case "locker": case "safe": view = Front(5f, 4f, 12f, "native door/handle lies on placed-model +Z"); return true;
				case "filingcabinet": case "displaycabinet":
					view = Front(6f, 4f, 12f, "native cabinet front; verify drawers/glass in contact sheet"); return true;
				case "hugestoragecloset": case "largestoragecloset": case "smallstoragecloset": case "mediumstoragecloset":
					view = Front(7f, 5f, 11f, "native double-sided closet: visible +Z door and adjacent side"); return true;
				case "wallmountedshelf": view = Front(4f, 3f, 12f, "shelf projects away from wall on placed-model +Z"); return true;
				case "TV": view = Front(8f, 5.5f, 10f, "native screen side; verify screen in contact sheet"); return true;
				case "artworkmenace": case "artworkmillie": case "artworkrapscallion": case "artworkbeachday":
				case "artworklines": case "artworkoffer": view = Front(1.8f, 1.5f, 12f, "native artwork printed front"); return true;
				case "modernwalllamp": case "antiquewalllamp": view = Front(4f, 3f, 12f, "native wall-mounted fixture projects on +Z"); return true;
				case "bed": view = Front(8f, 7f, -10f, "foot-side overview exposes bedding and headboard"); return true;
				case "toilet": case "goldentoilet": view = Front(7f, 8f, 11f, "native open bowl and seat are visible ahead of the cistern on +Z"); return true;
				case "garbagethrone": view = Front(-7f, 6f, 11f, "player-selected 180-degree catalogue view"); return true;
				case "metalsquaretable": case "largestoragerack": case "smallstoragerack": case "floorlamp":
				case "smalltrashcan": case "mediumstoragerack": case "conferencetable": case "woodsquaretable":
				case "plastictable": case "coffeetable": case "trashcan": view = Above("open/top-readable native furniture"); return true;
				case "blackrubbermat_1x1": case "blackrubbermat_2x2": case "blackrubbermat_4x4": case "persianrug":
					view = Above("flat native floor pattern"); return true;
				case "basebuilder_delivery_spot": view = new(new(6f, 12f, -10f), "top / -Z lettering", "ground loading-bay markings"); return true;
			}
			// The asset name is the text between the prefix and the last underscore, e.g.
			// "bb_decor_sofa_3" gives "sofa"; with no underscore after the prefix the id has no
			// view.
			if (id.StartsWith("bb_decor_", StringComparison.Ordinal))
			{
				int separator = id.LastIndexOf('_');
				if (separator <= "bb_decor_".Length) return false;
				string asset = id["bb_decor_".Length..separator];
				switch (asset)
				{
					case "sofa": case "officechair": case "outdoorchair": case "armchair": case "bench":
						view = Front(8f, 5.5f, 10f, "native/custom seating front exposes seat ahead of backrest"); return true;
					case "savebutton": view = Front(4f, 2f, 12f, "actual native intercom face projects on +Z"); return true;
					case "desk": view = Front(-7f, 6f, 11f, "player-selected 180-degree working-side catalogue view"); return true;
					case "oven": case "kitchencupboard": case "bathroomcabinet": case "kitchencounter": case "kitchenisland": case "fridge":
						view = Front(6f, 4f, -12f, "authored cabinet doors, handles and controls on -Z"); return true;
					case "kitchensink": case "bathroomsink":
						view = Front(6f, 8f, -11f, "authored cabinet front and open basin/tap"); return true;
					case "mirror": case "towelrack":
						view = Front(2f, 1.5f, 12f, "mirror/towel front projects from the wall on +Z"); return true;
					case "curtains": case "blinds":
						view = Front(3f, 2f, -12f, "authored covering aperture and front detail"); return true;
					case "shower":
						view = Front(5f, 6f, -12f, "authored riser and controls ahead of rear wall"); return true;
					case "lounger":
						view = Front(8f, 8f, -11f, "authored seat extends toward -Z ahead of raised back"); return true;
					case "bath": case "diningstool": case "birdbath": case "plant": case "patiotable": case "gardenpath":
					case "flowerbox": case "planter": case "pergola":
						view = Above("open/top-readable authored furnishing"); return true;
					// Asset names not listed fall back to the catalog's prop mount; no mount or an
					// unhandled mount breaks out and ends as false.
					case var _ when FurnitureCatalog.PropMountOf(id) is { } mount:
						switch (mount)
						{
							case FurnitureCatalog.PropMount.Floor: view = Front(6f, 4.5f, 12f, "scene prop front turned to +Z"); return true;
							case FurnitureCatalog.PropMount.Wall: view = Front(4f, 2.5f, 12f, "wall prop projects from the wall on +Z"); return true;
							case FurnitureCatalog.PropMount.Ceiling: view = Front(6f, 1.5f, 12f, "hanging prop seen from beside it"); return true;
						}
						break;
				}
			}
			// The style runs from the 12-character prefix to the next underscore, and "> 12"
			// demands at least one character of it; style and kind must both parse
			// case-insensitively to defined enum values, e.g. "basebuilder_concrete_wall" yields
			// Wall.
			if (id.StartsWith("basebuilder_", StringComparison.Ordinal) &&
				id.IndexOf('_', "basebuilder_".Length) is var styleEnd and > 12 &&
				Enum.TryParse(id["basebuilder_".Length..styleEnd], true, out BuildStyle ignoredStyle) &&
				Enum.IsDefined(ignoredStyle) &&
				Enum.TryParse(id[(styleEnd + 1)..], true, out PieceKind pieceKind) && Enum.IsDefined(pieceKind))
			{
				switch (pieceKind)
				{
					// Walls/openings face -Z, stairs ascend toward -Z, gable
					// fittings face +Z, and switches project on -Z.
					case PieceKind.RoofGable:
						view = Front(7f, 7f, 11f, "authored gable infill on +Z; rear is open"); return true;
					case PieceKind.LightSwitch:
						view = Front(3f, 2f, -12f, "authored switch rocker on -Z"); return true;
					case PieceKind.Floor: case PieceKind.Foundation: case PieceKind.FlatRoof: case PieceKind.GardenPatch:
						view = Above("top-readable platform and thickness"); return true;
					case PieceKind.Wall: case PieceKind.Doorway: case PieceKind.Window: case PieceKind.DoubleDoor:
					case PieceKind.GarageDoor: case PieceKind.LargeWindow: case PieceKind.HalfWall: case PieceKind.Railing:
					case PieceKind.Fence: case PieceKind.GableWall: case PieceKind.SlopeWall:
						view = Front(6f, 4f, -12f, "authored wall opening / exterior handles on -Z"); return true;
					case PieceKind.Ramp: case PieceKind.Stairs: case PieceKind.EntranceSteps: case PieceKind.NarrowStairs:
					case PieceKind.StairRailing: case PieceKind.Driveway:
						view = Front(8f, 7f, -10f, "ascending treads approached from -Z"); return true;
					case PieceKind.Roof: case PieceKind.SlopedRoof: case PieceKind.HipRoof: case PieceKind.RoofRidge:
					case PieceKind.SupportColumn:
						view = Above("roof profile or symmetric support"); return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Ids with no view, including the empty id, use this generic offset from the -Z side.
		/// </summary>
		internal static Vector3 ViewDirectionFor(string id) => TryView(id, out View view) ? view.Direction : new(8f, 6f, -10f);
		private const int Size = 384;
		/// <summary>
		/// One renderer builds every model for this instance and is released by Dispose.
		/// </summary>
		private readonly BuildRenderer _renderer = new() { FurnishingEnabled = false };

		internal Sprite Render(PieceKind kind, BuildStyle style)
		{
			string id = CommerceCatalog.ItemId(kind, style);
			string label = $"{style} {kind}";
			// A cached hit returns before any model is built.
			Sprite cached = ThumbnailCache.Read(id, label);
			if (cached != null) return cached;
			GameObject root = _renderer.Model(kind, style);
			root.transform.position = new Vector3(0f, -1500f, 0f); // Keep the model away from the scene while capturing it.
			// The extra floor is parented under the root, so it is framed with it and destroyed
			// along with it.
			if (kind == PieceKind.DeliverySpot)
			{
				GameObject ground = _renderer.Model(PieceKind.Floor, BuildStyle.Concrete);
				ground.name = "Thumbnail display ground";
				ground.transform.SetParent(root.transform, false);
				ground.transform.localScale = new Vector3(1.2f, 1f, 2f);
			}

			// Passing false keeps RenderModel from destroying meshes of models built here.
			Sprite sprite = RenderModel(root, label, false, id);
			ThumbnailCache.Write(id, sprite);
			return sprite;
		}

		/// <summary>Frames an existing model (for example a constructed build) in its own studio.</summary>
		internal Sprite RenderModel(GameObject root, string label, bool ownMeshes = true, string id = "")
		{
			// Activates the root in case a caller passes an inactive clone; the finally block
			// deactivates and destroys it, so the caller must not use root afterwards.
			root.SetActive(true);
			root.transform.position = new Vector3(0f, -1500f, 0f);
			// Move the whole clone onto one private layer so that only the
			// thumbnail camera sees it.
			foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
				transform.gameObject.layer = 30;
			// Colliders and obstacles are switched off so the clone does not interact with
			// anything while it exists.
			foreach (Collider collider in root.GetComponentsInChildren<Collider>()) collider.enabled = false;
			foreach (UnityEngine.AI.NavMeshObstacle obstacle in root.GetComponentsInChildren<UnityEngine.AI.NavMeshObstacle>()) obstacle.enabled = false;
			var studio = new GameObject("BaseBuilder thumbnail studio");
			var camera = studio.AddComponent<Camera>();
			// Disabled so the camera draws only when Render is called below.
			camera.enabled = false;
			camera.cullingMask = 1 << 30;
			camera.clearFlags = CameraClearFlags.SolidColor;
			camera.backgroundColor = Color.clear;
			camera.orthographic = true;
			camera.nearClipPlane = 0.1f;
			camera.farClipPlane = 40f;
			// Only enabled renderers count; a model with none throws after destroying both the
			// studio and the root.
			Renderer[] renderers = root.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
			if (renderers.Length == 0)
			{
				UnityEngine.Object.Destroy(studio);
				UnityEngine.Object.Destroy(root);
				throw new InvalidOperationException("The thumbnail has no visible model: " + label);
			}

			Bounds bounds = renderers[0].bounds;
			foreach (Renderer renderer in renderers.Skip(1)) bounds.Encapsulate(renderer.bounds);
			Vector3 viewDirection = ViewDirectionFor(id);
			camera.transform.position = bounds.center + viewDirection;
			camera.transform.rotation = Quaternion.LookRotation(bounds.center - camera.transform.position);
			// Each of the eight bounds corners is projected into camera space and the largest
			// absolute x or y is kept, at least 0.25; dividing by 0.84 leaves a margin, e.g. a
			// half-extent of 2 gives an orthographic size of about 2.38.
			float size = 0.25f;
			for (int x = -1; x <= 1; x += 2)
				for (int y = -1; y <= 1; y += 2)
					for (int z = -1; z <= 1; z += 2)
					{
						Vector3 local = camera.transform.InverseTransformPoint(bounds.center + Vector3.Scale(bounds.extents, new(x, y, z)));
						size = Math.Max(size, Math.Max(Math.Abs(local.x), Math.Abs(local.y)));
					}

			camera.orthographicSize = size / 0.84f;
			var keyObject = new GameObject("Thumbnail key light");
			keyObject.transform.SetParent(studio.transform, false);
			var key = keyObject.AddComponent<Light>();
			key.type = LightType.Directional;
			key.intensity = 1.3f;
			key.cullingMask = 1 << 30;
			key.shadows = LightShadows.None;
			// The key yaw turns 180 degrees when the view comes from +Z, so the light keeps the
			// same angle relative to the camera on either side.
			key.transform.rotation = Quaternion.Euler(35f, viewDirection.z > 0f ? 145 : -35, 0f);
			var fillObject = new GameObject("Thumbnail fill light");
			fillObject.transform.SetParent(studio.transform, false);
			var fill = fillObject.AddComponent<Light>();
			fill.type = LightType.Directional;
			fill.intensity = 0.45f;
			fill.cullingMask = 1 << 30;
			fill.shadows = LightShadows.None;
			fill.transform.rotation = Quaternion.Euler(20f, viewDirection.z > 0f ? 235 : 55, 0f);
			var target = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
			// The active texture is saved here and restored in finally, since ReadPixels reads
			// from whichever texture is active.
			RenderTexture previous = RenderTexture.active;
			camera.targetTexture = target;
			try
			{
				RenderTexture.active = target;
				camera.Render();
				// DontUnloadUnusedAsset keeps the texture alive through unused-asset unloading
				// while the sprite still uses it.
				var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "BaseBuilder 3D " + label, hideFlags = HideFlags.DontUnloadUnusedAsset };
				texture.ReadPixels(new(0, 0, Size, Size), 0, 0);
				texture.Apply();
				// Centre pivot at 96 pixels per unit.
				return Sprite.Create(texture, new(0, 0, Size, Size), new(0.5f, 0.5f), 96f);
			}
			finally
			{
				// Cleanup runs whether rendering succeeded or threw.
				RenderTexture.active = previous;
				camera.targetTexture = null;
				studio.SetActive(false);
				root.SetActive(false);
				UnityEngine.Object.Destroy(target);
				UnityEngine.Object.Destroy(studio);
				// Only meshes built for the thumbnail are destroyed; shared game
				// meshes are left alone.
				if (ownMeshes)
					foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>())
						if (filter.sharedMesh.name.Contains("furniture mesh"))
							UnityEngine.Object.Destroy(filter.sharedMesh);
				// The root is destroyed on every path, including when rendering failed.
				UnityEngine.Object.Destroy(root);
			}
		}

		/// <summary>
		/// Sprites already returned stay valid; only the shared renderer is released.
		/// </summary>
		public void Dispose()
		{
			_renderer.Dispose();
		}
	}
}
