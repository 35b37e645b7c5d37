// Stand-in for the game's card affixes: ObstacleAffixManager, ObstacleAffixDescription and the callbacks an affix applies.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Obstacles.ObstacleAffixes
{
    // What an affix does to the obstacle it lands on.
    public class ObstacleAffixCallbacks : ScriptableObject
    {
        public float scaleFactor = 1f;

        public virtual void Apply(Obstacle obstacle) => obstacle.transform.localScale *= scaleFactor;
    }

    public class ObstacleAffixDescription : ScriptableObject
    {
        public ObstacleAffixCallbacks callbacks;

        public bool IsValid => callbacks != null;
    }

    // Index 0 is "no affix"; the others index `affixes`.
    public class ObstacleAffixManager : MonoBehaviour
    {
        public static ObstacleAffixManager instance;
        public List<ObstacleAffixDescription> affixes = new List<ObstacleAffixDescription>();

        private void Awake() => instance = this;

        public static ObstacleAffixDescription GetAffixByIndex(int index) =>
            instance && index >= 0 && index < instance.affixes.Count ? instance.affixes[index] : null;

        public static int IndexOf(ObstacleAffixDescription affix) => instance ? Math.Max(0, instance.affixes.IndexOf(affix)) : 0;
    }
}
