using System.Collections.Generic;
using System;

namespace LanleVo.MapKit.Loader
{
    // A parsed mapkit.json.
    internal sealed class KitMapEntry
    {
        /// <summary>
        /// Directory holding the manifest; relative file names in it resolve against this folder.
        /// </summary>
        public string Folder;
        public string Id;                 // level & scene name
        public string Name;
        public string Host;               // "" if unset
        public bool Reversible;
        public string ThumbnailFile;      // path, or null
        public string PreviewFile;        // path, or null
        public string PreviewModelFile;   // path, or null
        public string BundlePath;         // path, or null if the bundle is gone
        public UnityEngine.GameObject Prefab; // the content prefab, once the bundle loads
        public int Difficulty = 1;
        public List<string> PreviewGroups = new List<string>(); // group name per preview submesh
        /// <summary>
        /// Keys compare without case, so "Grass" and "grass" count as one surface; an unnamed
        /// surface is the empty key.
        /// </summary>
        public readonly Dictionary<string, int> RoadTiles = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); // playable tiles per surface
        /// <summary>
        /// Keeps the first-seen order the dictionary cannot, one entry per distinct surface.
        /// </summary>
        public readonly List<string> SurfaceOrder = new List<string>(); // surfaces in the order first seen
        public Game.Levels.Level Level;              // the Level registered for this map
        public string HostSceneName;
        public World.Surface HostSurface;
        public UnityEngine.Mesh PreviewMesh;
        public int TileCount;                        // KitRoads + stock pieces, for the log
        /// <summary>
        /// Excludes Wall and Roof named border roads, so this may be less than the border roads
        /// counted in TileCount.
        /// </summary>
        public int BorderTiles;                      // border tiles inside the above
        public bool Seasonal;

        public override string ToString()
        {
            return Name + " [" + Id + "]";
        }
    }
}
