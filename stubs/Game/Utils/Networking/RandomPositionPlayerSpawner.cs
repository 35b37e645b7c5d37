// Stand-in for the game's RandomPositionPlayerSpawner: the spawn points behind the start line.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Utils.Networking
{
    // Spawn points behind the start line, one per player index (wrapping), and the time-trial spot.
    public class RandomPositionPlayerSpawner : MonoBehaviour
    {
        [SerializeField] private List<Transform> spawnPositions = new List<Transform>();
        public Transform timeTrialSpawn;

        public int SpawnCount => spawnPositions.Count;

        public Transform GetSpawnPoint(int index) => spawnPositions.Count == 0 ? transform : spawnPositions[((index % spawnPositions.Count) + spawnPositions.Count) % spawnPositions.Count];

        internal void SetSpawns(IEnumerable<Transform> spawns) => spawnPositions = spawns.ToList();
    }
}
