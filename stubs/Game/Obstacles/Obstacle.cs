// Stand-in for the game's obstacles: the networked Obstacle, its kinds (delete, checkpoint gate, scatter, surface swap) and their enums.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game;
using Game.Levels;
using Obstacles.ObstacleAffixes;
using Obstacles.ObstacleGameModifiers;
using Player;
using Unity.Netcode;
using UnityEngine;
using World;

namespace Obstacles
{
    // The parts spell one kind several ways: Trap / CARD / Ordinary are the ordinary trap cards.
    public enum ObstacleType { Trap = 0, CARD = 0, Ordinary = 0, GameModifier = 1, RACING_CHECKPOINT = 2, COORDINATE_CHECKPOINT = 3, Map = 4 }

    public enum ObstacleBodyType { None = 0, NORMAL = 0 }

    public class Obstacle : NetworkBehaviour
    {
        // Placing: held by its owner. The other spellings all mean "put down and live".
        public enum ObstacleState { Placing = 0, Placed = 1, PLACED = 1, Interacted = 1, Finished = 1 }

        public ObstacleState state;
        public ObstacleDescription description;
        public PlayerData playerInfos;
        public NetworkVariable<int> playerInfosIndex = new NetworkVariable<int>(-1);
        public NetworkVariable<int> affixIndex = new NetworkVariable<int>();
        public Vector3[] pointsToCheckForbiddenZones = new Vector3[0];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnNetworkSpawn()
        {
            if (!playerInfos && GameManager.Players != null)
                playerInfos = GameManager.Players.FirstOrDefault(p => p && p.playerIndex.Value == playerInfosIndex.Value);
            if (playerInfos) SetObstacleColors(playerInfos.primaryColor.Value, playerInfos.secondaryColor.Value);
            ApplyAffix();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyAffix()
        {
            var affix = ObstacleAffixManager.GetAffixByIndex(affixIndex.Value);
            if (affix && affix.IsValid && affix.callbacks) affix.callbacks.Apply(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnPlace(bool inScene)
        {
            state = ObstacleState.Placed;
            var level = LevelManager.instance ? LevelManager.instance.levelDefinition : null;
            if (inScene && level && !level.inSceneObstacles.Contains(this)) level.inSceneObstacles.Add(this);
        }

        // The owner's bookkeeping, then the obstacle goes down (the server's part in the game) even when that was skipped.
        public void ForcePlaceObstacle()
        {
            if (playerInfos && playerInfos.currentObstacle == this) playerInfos.PlaceObstacle(this, false);
            if (state != ObstacleState.Placed) OnPlace(false);
        }

        public void SetObstacleColors(Color primary, Color secondary)
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    if (m.HasProperty("_Color")) m.SetColor("_Color", primary);
                    if (m.HasProperty("_ColorSecondary")) m.SetColor("_ColorSecondary", secondary);
                }
        }
    }

    public class ObstacleDelete : Obstacle
    {
        public SphereCollider triggerSphere;
        public List<Obstacle> neighboursObstacles = new List<Obstacle>();

        // Every other live obstacle inside the trigger sphere, minus deleters, modifiers and checkpoints.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetNeighbours()
        {
            neighboursObstacles.Clear();
            Vector3 centre = triggerSphere.transform.TransformPoint(triggerSphere.center);
            float radius = triggerSphere.radius * triggerSphere.transform.lossyScale.x;
            foreach (var o in ObstacleManager.AllObstacles)
                if (o != this && o.state == ObstacleState.Placed && !(o is ObstacleDelete) && !(o is ObstacleGameModifier) && !(o is ObstacleCheckpoint)
                    && (o.transform.position - centre).magnitude <= radius)
                    neighboursObstacles.Add(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnPlace(bool inScene)
        {
            base.OnPlace(inScene);
            GetNeighbours();
            foreach (var o in neighboursObstacles.ToList()) ObstacleManager.Delete(o);
            ObstacleManager.Delete(this);
        }
    }

    public class ObstacleCheckpoint : Obstacle
    {
        public CheckPoint checkPoint;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnPlace(bool inScene)
        {
            base.OnPlace(inScene);
            StartCoroutine(RegisterCheckpointDelayed());
        }

        // Registered a frame later, once the gate stands where it was placed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator RegisterCheckpointDelayed()
        {
            yield return null;
            var level = LevelManager.instance ? LevelManager.instance.levelDefinition : null;
            if (level && checkPoint) level.RegisterCheckPoint(checkPoint);
        }
    }

    // Spawns `count` placed copies of another card in a ring around itself.
    public class ObstacleScatter : Obstacle
    {
        public ObstacleDescription obstacleToScatter;
        public int count = 3;
        public float radius = 8f;

        public override void OnPlace(bool inScene)
        {
            base.OnPlace(inScene);
            if (!IsServer || !obstacleToScatter) return;
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / Mathf.Max(1, count);
                var at = transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                obstacleToScatter.Spawn(playerInfos, at, transform.rotation, Vector3.one, true, 0);
            }
        }
    }

    // Turns the road tiles within `radius` to another surface.
    public class ObstacleSurfaceSwap : Obstacle
    {
        public Surface surfaceToSwapTo;
        public float radius = 15f;

        public override void OnPlace(bool inScene)
        {
            base.OnPlace(inScene);
            var level = LevelManager.instance ? LevelManager.instance.levelDefinition : null;
            if (!level || !surfaceToSwapTo) return;
            foreach (var tile in level.tiles)
                if (tile && (tile.transform.position - transform.position).magnitude <= radius)
                    LevelManager.SwapSurfaceLocal(tile, surfaceToSwapTo, true);
        }
    }

    // A level's own obstacle rules: the boxes where nothing may be placed.
    public class ObstacleLevelDefinition : MonoBehaviour
    {
        public BoxCollider[] forbiddenObstacleZones = new BoxCollider[0];

        public void DisableObstaclePlacementMode()
        {
            foreach (var z in forbiddenObstacleZones) if (z) z.gameObject.SetActive(false);
        }
    }
}
