/*
 * Checks the per-team leader stories built from the player stats file. It covers the topic set and
 * its order, T-prefixed tied ranks, the cut to ten entries, signed plus-minus values, and goalies
 * appearing only in the GAA list, lowest first. The post-season file yields Playoffs topics
 * instead.
 */
using System.Linq;
using Xunit;

namespace StatsForSYDARIA.Tests {
    public class TeamLeaderTests : FeedTest {
        [Fact]
        public void TeamLeadersRankTiesKeepTenAndGoaliesOnlyInGaa() {
            // Assists are 0, so points equal goals. Three players tie at 8 for ninth, and only two
            // of them fit in the ten.
            int[] points = { 30, 25, 25, 20, 18, 16, 14, 12, 8, 8, 8 };
            int[] plusMinus = { 5, 0, -3, 1, -1, -1, -1, -1, -1, -1, -1 };
            Teams();
            Write(PlayerStats, "<stats>" + string.Concat(points.Select((p, i) => Player(21, i + 1, "Skater" + i + " Last" + i, goals: p, plusMinus: plusMinus[i])))
                + Player(21, 20, "Guy Slow", gaa: "2.80") + Player(21, 21, "Dan Quick", gaa: "2.45") + "</stats>");

            new Datafeed().ReadFeed(true);

            Assert.Equal(new[] { "Leafs Player Cards", "TOR Points Leaders", "TOR Goals Leaders", "TOR Assists Leaders", "TOR +/- Leaders",
                                 "TOR Game Winning Goals Leaders", "TOR Power Play Goals Leaders", "TOR GAA Leaders" },
                         Rows("SELECT name FROM story_topic ORDER BY ID"));
            // A tie takes the shared rank, and the next rank skips: T2, T2, then 4.
            Assert.Equal("1,T2,T2,4,5,6,7,8,T9,T9", Tag("TOR Points Leaders", "rank"));
            Assert.Equal("30,25,25,20,18,16,14,12,8,8", Tag("TOR Points Leaders", "stat"));
            Assert.StartsWith("S. Last0,S. Last1", Tag("TOR Points Leaders", "name"));
            // Sorted, the list runs 5, 1, 0, then eight players at -1, then -3. Ten entries keep
            // seven of the -1s. Only one 0 appears, so the goalies, who have plus-minus 0, are not
            // counted.
            Assert.Equal("+5,+1,0,-1,-1,-1,-1,-1,-1,-1", Tag("TOR +/- Leaders", "stat"));
            Assert.Equal("1,2,3,T4,T4,T4,T4,T4,T4,T4", Tag("TOR +/- Leaders", "rank"));
            Assert.Equal("D. Quick,G. Slow", Tag("TOR GAA Leaders", "name"));
            // GAA sorts upward, so 2.45 ranks ahead of 2.80.
            Assert.Equal("2.45,2.80", Tag("TOR GAA Leaders", "stat"));
        }

        [Fact]
        public void PlayoffTeamLeadersComeFromThePostSeasonFile() {
            Teams();
            Write(PlayerStatsPost, "<stats>" + Player(8, 3, "Eric Gagnon", goals: 4, assists: 1) + "</stats>");

            new Datafeed().ReadFeed(true);

            Assert.Equal("E. Gagnon", Tag("MTL Playoffs Points Leaders", "name"));
            // 4 goals + 1 assist gives 5 points, under a Playoffs topic only.
            Assert.Equal("5", Tag("MTL Playoffs Points Leaders", "stat"));
            Assert.Empty(Rows("SELECT ID FROM story_topic WHERE name = 'MTL Points Leaders'"));
        }
    }
}
