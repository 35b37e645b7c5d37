/*
 * Builds a debug-only arena on a borrowed carrier: a 160-unit square slab whose top sits at local
 * y = 0, covered by thin visual grid lines every 10 units. Every position and size goes through
 * VisualSwap.ToLocal, so they come out in world units whatever the carrier prefab's scale. It
 * defaults to Off rarity and is partner-only, so it is never draftable.
 */
using System;
using Obstacles;
using UnityEngine;

namespace LanleVo.CustomContent;

/// A debug-only card: an open floor to stand on, with grid lines on it.
internal sealed class TestArena : CustomObstacle
{
	public override string Id => "TestArena";
	public override Guid Guid { get; } = new("3f0e7b52-6a1d-4c8e-9f3b-8d2a51c7e604");
	protected override CardRarity DefaultRarity => CardRarity.Off;
	public override string DisplayName => "The Test Arena";
	public override string Description => "Debug only.";
	public override bool IsPartnerOnly => true;

	public const float Size = 160f;
	public const float Height = 250f;

	internal override void Build(Obstacle obstacle, CarrierParts carrier)
	{
		var floorMat = MaterialLibrary.Resolve("toon:#C9CDD6", carrier.Material);
		var lineMat = MaterialLibrary.Resolve("toon:#7D8494", carrier.Material);

		// A slab, top face at local y = 0.
		var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
		floor.name = "CustomContent_ArenaFloor";
		// The slab takes the carrier's solid layer, so it collides on the layer the borrowed
		// card's solid body used.
		floor.layer = carrier.SolidLayer;
		floor.transform.SetParent(obstacle.transform, false);
		floor.transform.localPosition = VisualSwap.ToLocal(new Vector3(0f, -1f, 0f), carrier);
		floor.transform.localScale = VisualSwap.ToLocal(new Vector3(Size, 2f, Size), carrier);
		floor.GetComponent<MeshRenderer>().sharedMaterial = floorMat;

		// 10-unit grid across the floor, lines running both ways.
		const float GridThick = 0.04f;
		const float CrossThick = 0.3f;
		// Seventeen lines each way: p runs -80, -70, ... 80, so both floor edges get a line.
		for (var i = 0; i <= 16; i++)
		{
			var p = -Size / 2f + i * 10f;
			// Centred 0.02 above the floor top with a 0.04 thickness, each line spans y 0 to 0.04
			// and sits on the slab.
			Line(obstacle, carrier, lineMat, new Vector3(p, 0.02f, 0f),
				 new Vector3(CrossThick, GridThick, Size));
			Line(obstacle, carrier, lineMat, new Vector3(0f, 0.02f, p),
				 new Vector3(Size, GridThick, CrossThick));
		}

		obstacle.pointsToCheckForbiddenZones = new[] { Vector3.zero };
	}

	private static void Line(Obstacle obstacle, CarrierParts carrier, Material material,
		Vector3 position, Vector3 size)
	{
		var line = GameObject.CreatePrimitive(PrimitiveType.Cube);
		line.name = "CustomContent_ArenaLine";
		// Visual only: the floor does the colliding.
		UnityEngine.Object.DestroyImmediate(line.GetComponent<Collider>());
		line.transform.SetParent(obstacle.transform, false);
		line.transform.localPosition = VisualSwap.ToLocal(position, carrier);
		line.transform.localScale = VisualSwap.ToLocal(size, carrier);
		line.GetComponent<MeshRenderer>().sharedMaterial = material;
	}
}
