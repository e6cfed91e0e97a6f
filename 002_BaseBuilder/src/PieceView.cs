/*
 * Mutable record with no methods that ties a Piece to its scene root and to the door, interaction,
 * grid, surface, navigation, finish and material state attached to it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace BaseBuilder;

internal sealed class PieceView
{
	public Piece Data;

	public GameObject Root;

	public Transform Door;

	public Transform RightDoor;

	public float DoorAngle;

	public PaintPattern Finish;

	public Il2CppScheduleOne.Interaction.InteractableObject Interaction;

	public UnityEngine.Events.UnityAction DoorAction;

	public Il2CppScheduleOne.Tiles.Grid Grid;

	public Il2CppScheduleOne.Building.Surface Surface;

	/// <summary>
	/// Arrays start empty, and the strings start as "" rather than null.
	/// </summary>
	public NavMeshObstacle[] DoorObstacles = System.Array.Empty<NavMeshObstacle>();

	public string FinishColor = "";

	public string FinishKey = "";

	/// <summary>
	/// Keyed by renderer, so each renderer keeps at most one recorded material.
	/// </summary>
	public readonly Dictionary<MeshRenderer, Material> OriginalMaterials = new Dictionary<MeshRenderer, Material>();

	public Collider[] GridColliders = System.Array.Empty<Collider>();

	public WallVariant Variant = WallVariant.Plain;
}
