/*
 * Sends a locally owned car that enters the trigger through a pipe. Flush waits, then looks up the
 * paired exit through ToiletPairing.FindExit. With an exit, the car is teleported just in front of
 * its opening, moving outward. Without one, FlushToCheckpoint returns it to a checkpoint or to
 * spawn.
 */
using System.Collections;
using System.Collections.Generic;
using Game;
using Game.Levels;
using HarmonyLib;
using Obstacles;
using Player;
using UnityEngine;

namespace LanleVo.CustomContent;

/// <summary>
/// Toilet Water Elemental: driving in flushes the car and, after a short delay, puts it
/// out of its paired Sewer Exit, or back at the player's latest checkpoint.
/// </summary>
internal sealed class ToiletZone : MonoBehaviour
{
    public float delay = 0.35f;
    public float exitSpeed = 25f;
    public int channel = -1;

    /// <summary>
    /// Cars whose flush is pending, so that entering again during the delay starts no second
    /// coroutine.
    /// </summary>
    private readonly HashSet<SphereCarController> _flushing = new();
    private Obstacle _obstacle;

    private void Start() => _obstacle = GetComponentInParent<Obstacle>();

    private void OnTriggerEnter(Collider other)
    {
        if (!_obstacle || !CarLookup.IsPlaced(_obstacle)) return;
        if (!CarLookup.TryGetOwnedCar(other, out _, out var car)) return;
        if (_flushing.Add(car)) StartCoroutine(Flush(car));
    }

    private IEnumerator Flush(SphereCarController car)
    {
        if (channel >= 0) TriggerBus.Fire(_obstacle, channel);
        yield return new WaitForSeconds(delay);
        _flushing.Remove(car);
        // The car may be destroyed during the wait; it is already out of the set.
        if (!car || !car.player) yield break;

        var exit = ToiletPairing.FindExit(_obstacle);
        if (exit)
        {
            // The exit faces the opposite way to the toilet, so its reversed forward, flattened,
            // points out of the opening.
            var forward = -exit.transform.forward;
            forward = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;

            var position = exit.transform.position + Vector3.up * 2.5f + forward * 3.5f;
            car.Teleport(position, Quaternion.LookRotation(forward), forward, forward * exitSpeed, Vector3.zero);
            Plugin.Log.LogInfo($"Toilet: flushed {car.player.DisplayNameRaw} to {exit.name}");
        }
        else
        {
            FlushToCheckpoint(car);
        }
    }

    private static void FlushToCheckpoint(SphereCarController car)
    {
        var data = car.player;
        var level = LevelManager.instance ? LevelManager.instance.levelDefinition : null;
        int index = -1;
        ulong highest = 0;
        if (level && data.passedCheckPoints != null)
        {
            // The loop picks the checkpoint with the largest nonzero entry, within both lists'
            // lengths; zero entries are never chosen.
            for (int i = 0; i < data.passedCheckPoints.Count && i < level.checkpoints.Count; i++)
            {
                if (data.passedCheckPoints[i] > highest) { highest = data.passedCheckPoints[i]; index = i; }
            }
        }

        // The index stays -1 whenever the level is missing, so level is non-null here.
        if (index >= 0 && level.checkpoints[index])
        {
            var point = level.checkpoints[index].transform;
            car.Teleport(point.position + Vector3.up * 2f, point.rotation, point.forward, Vector3.zero, Vector3.zero);
        }
        else if (GameManager.instance)
        {
            GameManager.instance.PlacePlayerAtSpawn(data, false);
        }
    }
}
