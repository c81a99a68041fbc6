/*
 * Describes one goal by its order in the game, period, clock text, team, scorer, two assists,
 * strength, and empty-net or penalty-shot flags.
 */
namespace StatsForSYDARIA {
    public class Goal {
        public int goalInGame;
        public int period;
        public string clock = "0:00";
        public int teamID;
        /// <summary>
        /// Scorer and both assists start at -1 rather than 0.
        /// </summary>
        public int scorer = -1;
        public int assist1 = -1;
        public int assist2 = -1;
        public int goalsYTD;
        public Strength strength;
        public bool emptyNet;
        public bool penaltyShot;
    }
}
