using UnityEngine;

namespace LanleVo.MapKit.SDK
{
    /// <summary>
    /// What a KitRoundChange does when its race starts.
    /// </summary>
    public enum KitRoundChangeKind
    {
        /// <summary>Turned on.</summary>
        Show,
        /// <summary>Turned off.</summary>
        Hide,
        /// <summary>The tiles under this object get another surface - "surface" is the new one.</summary>
        Surface,
        /// <summary>The sea rises: "risePerRace" per race, "maxRise" the most.</summary>
        RaiseSea,
    }

    /// <summary>
    /// A change that happens between races: from race <see cref="KitRoundChange.fromRace"/> on,
    /// the object is shown/hidden, its tiles get another surface or the sea rises.
    /// </summary>
    public class KitRoundChange : MonoBehaviour
    {
        /// <summary>
        /// Only the field named by the kind is read: surface for Surface, risePerRace and maxRise
        /// for RaiseSea.
        /// </summary>
        public KitRoundChangeKind kind;

        /// <summary>
        /// Counts from 1; the default 2 leaves the first race of a match unchanged.
        /// </summary>
        [Tooltip("First race the change applies to (1 = the first race of a match).")]
        public int fromRace = 2;

        [Tooltip("Surface: the game surface the tiles under this object get (\"Magma\", \"Ice\", \"Mud\"...).")]
        public string surface = "Magma";

        /// <summary>
        /// Example: 2 per race with maxRise 8 reaches its limit after four raises and then stops.
        /// </summary>
        [Tooltip("RaiseSea: metres the sea rises each race.")]
        public float risePerRace = 2f;

        /// <summary>
        /// The total cap; if smaller than risePerRace the first raise is already limited to it.
        /// </summary>
        [Tooltip("RaiseSea: the most it rises in total (metres).")]
        public float maxRise = 8f;
    }
}
