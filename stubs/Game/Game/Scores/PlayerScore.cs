// Stand-in for the game's scores: PlayerScore with its per-round chunks.
using System.Collections.Generic;
using System.Linq;
using Player;

namespace Game.Scores
{
    public enum ScoreDisplay { DISABLED, NORMAL }

    public enum ScoreReason { Finish, Kill, Death }

    public class PlayerScoreChunk
    {
        public int roundIndex, points;
        public ScoreReason reason;
        public ScoreDisplay scoreDisplay = ScoreDisplay.NORMAL;
        public bool scoreForceDisplay;
    }

    public class PlayerScore
    {
        public PlayerData player;
        public readonly List<PlayerScoreChunk> chunks = new List<PlayerScoreChunk>();

        public int Total => chunks.Sum(c => c.points);

        public void Add(int roundIndex, ScoreReason reason, int points) =>
            chunks.Add(new PlayerScoreChunk { roundIndex = roundIndex, reason = reason, points = points });

        public IEnumerable<PlayerScoreChunk> GetChunks(int roundIndex) => chunks.Where(c => c.roundIndex == roundIndex);

        public int TotalBefore(int roundIndex) => chunks.Where(c => c.roundIndex < roundIndex).Sum(c => c.points);
    }
}
