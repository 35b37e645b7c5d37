using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Game;
using Game.Levels;
using Obstacles;
using Player;
using LanleVo.MapKit.SDK;
using UnityEngine;

namespace LanleVo.MapKit.Loader;

// Wires standalone scripts onto a loaded map: portals, force zones, traps and
// timers, plus moving parts, loops, race changes, fog zones and fake finishes.
internal static class Gimmicks
{
    // How far beyond a road's bounds a moving part still counts as over the road.
    private const float RoadReach = 6f;

    public static void Build(KitMapEntry map, GameObject mapGo, LevelDefinition def, ObstacleLevelDefinition obstacles, FinishLine finish)
    {
        int layer = LayerMask.NameToLayer("RoadCombined");
        // Falls back to a fixed layer index when the name is not defined in this build.
        if (layer < 0) layer = MapBuilder.RoadCombinedFallbackLayer;

        int portals = 0;
        foreach (var p in mapGo.GetComponentsInChildren<KitPortal>(true))
        {
            var col = p.GetComponent<BoxCollider>();
            if (col == null || p.exit == null)
            {
                LoaderPlugin.Log.LogWarning($"Portal '{p.name}' needs a BoxCollider and an exit; skipped.");
                continue;
            }
            // Portals and force zones only work as triggers on the road layer; a non-trigger
            // collider would block the car.
            col.isTrigger = true;
            p.gameObject.layer = layer;
            var zone = p.gameObject.AddComponent<PortalZone>();
            zone.Exit = p.exit;
            zone.ExitSpeed = p.exitSpeed;
            zone.MinSpeed = p.minSpeed;
            portals++;
        }

        int zones = 0;
        foreach (var f in mapGo.GetComponentsInChildren<KitForceZone>(true))
        {
            var col = f.GetComponent<BoxCollider>();
            if (col == null)
            {
                LoaderPlugin.Log.LogWarning($"Force zone '{f.name}' has no BoxCollider; skipped.");
                continue;
            }
            col.isTrigger = true;
            f.gameObject.layer = layer;
            f.gameObject.AddComponent<ForceZoneDriver>().Init(f);
            zones++;
        }

        int traps = 0;
        foreach (var h in mapGo.GetComponentsInChildren<KitHazard>(true))
        {
            // Every collider under the hazard turns deadly, including child meshes; the check
            // stops a second HazardZone on a collider shared by nested hazards.
            foreach (var col in h.GetComponentsInChildren<Collider>(true))
            {
                col.isTrigger = true;
                col.gameObject.layer = layer;
                if (col.GetComponent<HazardZone>() == null)
                    col.gameObject.AddComponent<HazardZone>();
            }
            traps++;
        }

        int timers = 0;
        foreach (var t in mapGo.GetComponentsInChildren<KitTimer>(true))
        {
            t.gameObject.AddComponent<TimerDriver>().Init(t);
            timers++;
        }

        // Moving parts that carry cars and ask for it keep the part of their
        // travel that lies over a road clear of traps.
        var roads = new List<Bounds>();
        foreach (var road in mapGo.GetComponentsInChildren<KitRoad>(true))
        {
            var mf = road.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            if (road.kind == KitRoadKind.Road || road.kind == KitRoadKind.Border)
                roads.Add(MapBuilder.TransformBounds(mf.sharedMesh.bounds, road.transform.localToWorldMatrix));
        }

        var noTrap = new List<(Transform frame, Bounds box)>();
        int moving = 0;
        foreach (var mover in mapGo.GetComponentsInChildren<KitMover>(true))
        {
            var driver = mover.gameObject.AddComponent<MoverDriver>();
            driver.Init(mover);
            moving++;

            Transform frame;
            Bounds box;
            // The swept zone is grown by 2 on every side before being tested against roads.
            if (mover.noTraps && driver.Driveable
                && OnRoad(Grow(driver.Swept(out frame), 2f), frame, roads, out box))
                AddMerged(noTrap, frame, box);
        }

        int clear = 0;
        foreach (var (frame, box) in noTrap)
        {
            // The numbering uses only zones that were added, so a rejected zone does not leave a
            // gap in the names.
            if (NoTrapZones.Add(obstacles, box, $"ForbiddenObstacleZone_Mover_{clear + 1}", frame)) clear++;
        }

        // Gravity spheres that share a parent form one loop; the area around
        // the loop is kept clear of traps.
        int loops = 0;
        // Spheres with no parent all group under a null key and form one loop together.
        foreach (var group in mapGo.GetComponentsInChildren<KitGravitySphere>(true).GroupBy(g => g.transform.parent))
        {
            Bounds loop = default;
            bool any = false;
            foreach (var g in group)
            {
                // Each sphere adds a cube of side 2·(outerRadius + 2); for example, outerRadius 5
                // gives a cube 14 wide around its centre.
                var b = new Bounds(g.transform.position, Vector3.one * (2 * (g.outerRadius + 2f)));
                if (any) loop.Encapsulate(b);
                else { loop = b; any = true; }
            }
            // Loop zones are laid in world space; this count goes up only when the zone is really
            // added.
            if (any && NoTrapZones.Add(obstacles, loop, $"ForbiddenObstacleZone_Loop_{loops + 1}", null)) loops++;
        }
        if (loops > 0) LoaderPlugin.Log.LogInfo($"{map}: {loops} loop(s) kept free of traps.");

        int changes = RoundChanges.Build(mapGo, def);
        int fog = FogZones.Build(mapGo);
        int fake = FakeFinish.Build(mapGo, finish);
        if (portals + zones + moving + changes + fog + fake + traps + timers > 0)
            LoaderPlugin.Log.LogInfo($"{map}: {portals} portal(s), {moving} moving part(s) ({clear} no-trap zone(s) where they cross the road), {traps} hazard(s), {timers} timer(s), {zones} force zone(s), {changes} race change(s), {fog} fog zone(s), {fake} fake finish(es).");
    }

    // A zone grown by `margin` on every side, to catch a car going past it.
    private static Bounds Grow(Bounds b, float margin) => new(b.center, b.size + Vector3.one * (2 * margin));

    // Part of a swept zone that lies over a road, as a box in `frame` space.
    private static bool OnRoad(Bounds swept, Transform frame, List<Bounds> roads, out Bounds box)
    {
        var toLocal = frame != null ? frame.worldToLocalMatrix : Matrix4x4.identity;
        box = default;
        bool any = false;
        foreach (var r in roads)
        {
            // Road bounds are world-space, so they are moved into the mover's frame before being
            // compared with the swept box, then grown by RoadReach.
            var road = Grow(MapBuilder.TransformBounds(r, toLocal), RoadReach);
            var lo = Vector3.Max(road.min, swept.min);
            var hi = Vector3.Min(road.max, swept.max);
            // Skips roads that do not overlap on every axis; an overlap that only touches, with
            // zero width, also counts as no overlap.
            if (lo.x >= hi.x || lo.y >= hi.y || lo.z >= hi.z) continue;
            var piece = new Bounds((lo + hi) / 2f, hi - lo);
            // Several road overlaps are joined into one box, which can also cover gaps between
            // them.
            if (any) box.Encapsulate(piece);
            else { box = piece; any = true; }
        }
        return any;
    }

    // Merges a zone into one it overlaps whose frame has the same rotation and
    // scale, laid in that zone's frame; otherwise adds it as it is.
    private static void AddMerged(List<(Transform frame, Bounds box)> zones, Transform frame, Bounds box)
    {
        for (int i = 0; i < zones.Count; i++)
        {
            var (held, heldBox) = zones[i];
            var a = frame != null ? frame.rotation : Quaternion.identity;
            var b = held != null ? held.rotation : Quaternion.identity;
            var sa = frame != null ? frame.lossyScale : Vector3.one;
            var sb = held != null ? held.lossyScale : Vector3.one;
            // Zones are merged only when both frames share rotation (within half a degree) and
            // scale, since an axis-aligned box in one frame is not axis-aligned in a rotated or
            // differently scaled frame.
            if (Quaternion.Angle(a, b) > 0.5f || (sa - sb).sqrMagnitude > 0.0001f) continue;

            var worldCenter = frame != null ? frame.TransformPoint(box.center) : box.center;
            var local = new Bounds(held != null ? held.InverseTransformPoint(worldCenter) : worldCenter, box.size);
            // The held box is widened by half a unit on each side, so zones that only touch or
            // nearly touch are also merged.
            var lo = Vector3.Max(heldBox.min - new Vector3(.5f, .5f, .5f), local.min);
            var hi = Vector3.Min(heldBox.max + new Vector3(.5f, .5f, .5f), local.max);
            // An empty or inverted overlap on any axis means the boxes are apart; try the next
            // held zone.
            if (lo.x >= hi.x || lo.y >= hi.y || lo.z >= hi.z) continue;
            // The merged box is laid in the held zone's frame, so it is passed on with `held`, not
            // `frame`.
            local.Encapsulate(heldBox);
            zones.RemoveAt(i);
            // The merged box may now overlap another held zone, so merging starts again until no
            // overlap is left.
            AddMerged(zones, held, local);
            return;
        }
        zones.Add((frame, box));
    }
}

// Turns a hazard volume into a death for whoever is driving it. A KitHazard
// holds that volume, either itself or on child meshes.
internal sealed class HazardZone : MonoBehaviour
{
    private void OnTriggerEnter(Collider other) => Hit(other);
    private void OnTriggerStay(Collider other) => Hit(other);

    private static void Hit(Collider other)
    {
        var rb = other.attachedRigidbody;
        if (rb == null) return;
        var player = rb.GetComponentInParent<SphereCarController>();
        if (player == null || GameManager.Players == null) return;
        foreach (var pd in GameManager.Players)
        {
            if (pd == null || pd.controller != player) continue;
            // Only the owning client kills its own car, so each death happens once over the
            // network; dead or finished players are left alone.
            if (pd.IsOwner && !pd.isDead.Value && !pd.finishedRace.Value)
                pd.Die(null, false);
            // Stops at the first entry for this controller, whatever its state.
            return;
        }
    }
}

// Toggles a map object's parts on a cycle of the shared race clock: one set is
// shown while the timer is on, the other while it is off.
internal sealed class TimerDriver : MonoBehaviour
{
    private KitTimer _timer;
    /// <summary>
    /// -1 matches neither state, so the first Apply always runs.
    /// </summary>
    private int _state = -1;

    public void Init(KitTimer timer)
    {
        _timer = timer;
        // Applying right away keeps both sets from showing before the first Update.
        Apply(On());
    }

    /// <summary>
    /// Every client reads the shared race clock, so the on and off states line up across clients
    /// without any messages.
    /// </summary>
    private bool On() => RaceClock.Cycle(_timer.period, _timer.phase) < _timer.onShare;

    private void Update()
    {
        if (_timer == null) return;
        var on = On();
        // SetActive is called only when the state changes, not every frame.
        if ((on ? 1 : 0) != _state) Apply(on);
    }

    private void Apply(bool on)
    {
        _state = on ? 1 : 0;
        if (_timer.showWhenOn != null)
            foreach (var go in _timer.showWhenOn) if (go != null) go.SetActive(on);
        if (_timer.showWhenOff != null)
            foreach (var go in _timer.showWhenOff) if (go != null) go.SetActive(!on);
    }
}

// A forward impulse for the car that drives into it, with a short cooldown so
// it cannot stack.
internal sealed class KitBoostZone : MonoBehaviour
{
    public float boostSpeed = 20f;
    /// <summary>
    /// Starts far in the past so the first entry always boosts.
    /// </summary>
    private float _lastBoost = -999f;
    private const float Cooldown = 0.5f;

    private void OnTriggerEnter(Collider other)
    {
        // The cooldown is shared by the whole zone, not kept per car, so a second car entering
        // within 0.5 s gets no boost.
        if (Time.time - _lastBoost < Cooldown) return;
        var rb = other.attachedRigidbody;
        if (rb == null) return;
        var player = rb.GetComponentInParent<SphereCarController>();
        if (player == null) return;
        var dir = player.car != null ? player.car.forward : rb.transform.forward;
        // VelocityChange ignores mass: the car's speed rises by boostSpeed along its facing.
        rb.AddForce(dir * boostSpeed, ForceMode.VelocityChange);
        _lastBoost = Time.time;
    }
}
