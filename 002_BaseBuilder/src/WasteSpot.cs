/*
 * Immutable record grouping a waste spot's kind, points, turn and size.
 */
using UnityEngine;

namespace BaseBuilder;

internal sealed record WasteSpot(string Kind, Vector3 Drop, Vector3 Stand, Vector3 Centre, Quaternion Turn, Vector3 Size);
