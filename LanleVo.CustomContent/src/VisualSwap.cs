using Obstacles;
using System;
using UnityEngine;

namespace LanleVo.CustomContent;

/// What a custom card inherits from the vanilla body it rides on: its layers,
/// the material its visuals use, and the prefab's scale.
internal sealed class CarrierParts
{
	public Material Material;
	public int SolidLayer;
	public int TriggerLayer;
	public Vector3 PrefabScale = Vector3.one;
}

/// Marks an obstacle whose custom content has been built, with its slot and pair key.
internal sealed class CustomObstacleTag : MonoBehaviour
{
	public int Slot;
	public int Pair;
}

/// Reads what a vanilla card offers a custom one, and strips its behaviour and
/// meshes when the custom card brings its own.
internal static class VisualSwap
{
	/// Removes the vanilla zones, rays, colliders and meshes, after reading what
	/// the carrier had.
	internal static CarrierParts StripCarrier(Obstacle obstacle)
	{
		// Read first: stripping removes the colliders and renderer meshes the layers and material
		// come from.
		var carrier = ReadCarrier(obstacle);

		var go = obstacle.gameObject;
		DestroyAll<KillZone>(go);
		DestroyAll<BounceZone>(go);
		DestroyAll<Zone>(go);
		DestroyAll<AccelerationZone>(go);
		DestroyAll<SlowDownZone>(go);
		DestroyAll<ZoneWithMinSpeed>(go);
		DestroyAll<Ray>(go);
		DestroyAll<Collider>(go);

		// Meshes are cleared rather than the filters destroyed, so renderers stay attached and
		// keep their material.
		foreach (var filter in go.GetComponentsInChildren<MeshFilter>(true))
		{
			filter.sharedMesh = null;
		}

		return carrier;
	}

	internal static CarrierParts ReadCarrier(Obstacle obstacle)
	{
		var go = obstacle.gameObject;
		// Both layers fall back to the root's layer when no collider of that kind exists.
		var carrier = new CarrierParts { SolidLayer = go.layer, TriggerLayer = go.layer };

		if (obstacle.description != null && obstacle.description.prefab != null)
		{
			carrier.PrefabScale = obstacle.description.prefab.transform.localScale;
		}

		foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
		{
			// Keeps the first renderer with a material, in hierarchy order; later ones never
			// replace it.
			if (!carrier.Material && renderer.sharedMaterial)
			{
				carrier.Material = renderer.sharedMaterial;
			}
		}

		var foundSolid = false;
		var foundTrigger = false;
		foreach (var collider in go.GetComponentsInChildren<Collider>(true))
		{
			if (collider.isTrigger && !foundTrigger)
			{
				carrier.TriggerLayer = collider.gameObject.layer;
				foundTrigger = true;
			}
			else if (!collider.isTrigger && !foundSolid)
			{
				carrier.SolidLayer = collider.gameObject.layer;
				foundSolid = true;
			}
		}

		return carrier;
	}

	private static void DestroyAll<T>(GameObject root) where T : Component
	{
		foreach (var component in root.GetComponentsInChildren<T>(true))
		{
			UnityEngine.Object.DestroyImmediate(component);
		}
	}

	/// World-space size to a local scale, dividing out the carrier prefab's scale
	/// so the result is `worldSize` whatever that scale is.
	internal static Vector3 ToLocal(Vector3 worldSize, CarrierParts carrier) => new(
		worldSize.x / carrier.PrefabScale.x,
		worldSize.y / carrier.PrefabScale.y,
		worldSize.z / carrier.PrefabScale.z);
}
