using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace LanleVo.MoreMaps
{
    internal sealed class RouteData
    {
        public string name, baseLevel, surface, borders;
        public int    difficulty;
        public float  startRise;
        public List<PieceData>   pieces   = new List<PieceData>();
        public List<SceneryData> scenery  = new List<SceneryData>();
        /// <summary>
        /// Not read from the document, so it is only set in code after loading.
        /// </summary>
        [JsonIgnore] public string file;

        /// <summary>
        /// Flattens every piece, including those inside split lanes and merges, in the order All
        /// yields them.
        /// </summary>
        public IEnumerable<PieceData> AllPieces() => pieces.SelectMany(p => p.All());
    }

    internal sealed class PieceData
    {
        public string type, turn, slope, surface, borders, from;
        /// <summary>
        /// Both default to 1, so a piece that leaves them out of the document is one copy on a
        /// single lane.
        /// </summary>
        public int    count = 1, lanes = 1;
        public float  drop, speed, pitch, aim;
        public bool   finish;
        public List<List<PieceData>> split;
        public PieceData merge;

        // Every piece in authored order, descending into the split lanes before the merge.
        public IEnumerable<PieceData> All()
        {
            yield return this;
            // Recursion covers splits nested inside lanes to any depth.
            if (split != null) foreach (var lane in split) foreach (var q in lane) foreach (var p in q.All()) yield return p;
            // The merge is descended into like any piece, so a split or merge it holds is flattened too.
            if (merge != null) foreach (var p in merge.All()) yield return p;
        }
    }

    internal sealed class SceneryData
    {
        public string prop;
        public int    count = 1;
        public float  scale = 1f;
    }
}
