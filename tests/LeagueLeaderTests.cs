/*
 * Checks the league leader stories built from the regular-season and post-season leaders files. It
 * covers the topic name per category id, how ranks and ties appear, shortened player names and
 * team aliases, and that one failing category leaves its whole file unwritten.
 */
using System.Linq;
using Xunit;

namespace StatsForSYDARIA.Tests {
    public class LeagueLeaderTests : FeedTest {
        private static string Category(int id, string rankings) {
            return $"<category id='{id}'>{rankings}</category>";
        }

        [Fact]
        public void LeagueLeadersKeepSevenCategoriesAndFifteenPlayers() {
            Teams();
            // Ranking 1, two rankings tied at 2, then ranks 4 to 16, because Range(4, 13) runs
            // from 4 through 16 with stats 26 down to 14. That makes sixteen rankings in all.
            string goals = Ranking("1", false, "Alex Carter", "30") + Ranking("2", true, "Ben Doyle", "25", 8) + Ranking("2", true, "Eric Gagnon", "25", 8)
                + string.Concat(Enumerable.Range(4, 13).Select(r => Ranking(r.ToString(), false, "Player" + r + " Last" + r, (30 - r).ToString())));
            // Seven more category ids are added, eight in all. Only seven topics are expected, so
            // one of these ids yields no topic.
            Write(Leaders, "<leaders>" + Category(1, goals) + string.Concat(new[] { 2, 3, 4, 5, 8, 10, 23 }.Select(c => Category(c, Ranking("1", false, "Alex Carter", "12"))))
                + "</leaders>");

            new Datafeed().ReadFeed(true);

            Assert.Equal(new[] { "NHL Goals Leaders", "NHL Assists Leaders", "NHL Points Leaders", "NHL Power Play Leaders",
                                 "NHL Game Winning Goals Leaders", "NHL +/- Leaders", "NHL GAA Leaders" },
                         Rows("SELECT name FROM story_topic ORDER BY ID"));
            // Each tied rank carries a T prefix. Only fifteen entries are kept, so the sixteenth
            // ranking is dropped.
            Assert.Equal("1,T2,T2,4,5,6,7,8,9,10,11,12,13,14,15", Tag("NHL Goals Leaders", "rank"));
            Assert.StartsWith("A. Carter,B. Doyle", Tag("NHL Goals Leaders", "name"));
            Assert.StartsWith("tor,mtl", Tag("NHL Goals Leaders", "team"));
            // The header holds the full name and storyText holds the topic name, while the name
            // tag holds the initial and last name.
            Assert.Equal("Alex Carter|NHL Goals Leaders", Rows("SELECT header, storyText FROM story ORDER BY ID").First());
            Assert.Equal("12", Tag("NHL Points Leaders", "stat"));
            // The same stat "12" is stored as "12" under points but with a plus sign under the
            // plus-minus topic.
            Assert.Equal("+12", Tag("NHL +/- Leaders", "stat"));
        }

        [Fact]
        public void PlayoffLeagueLeadersComeFromThePostSeasonFile() {
            Teams();
            Write(LeadersPost, "<leaders>" + Category(1, Ranking("1", false, "Eric Gagnon", "9", 8)) + "</leaders>");

            new Datafeed().ReadFeed(true);

            Assert.Equal(new[] { "NHL Playoffs Goals Leaders" }, Rows("SELECT name FROM story_topic"));
            Assert.Equal("E. Gagnon", Tag("NHL Playoffs Goals Leaders", "name"));
            Assert.Equal("mtl", Tag("NHL Playoffs Goals Leaders", "team"));
        }

        [Fact]
        public void AFailedLeadersFileWritesNothingBeforeTheNextFile() {
            Teams();
            // Team 99 is not in the team file. Neither category from this file is stored, yet the
            // post-season file is still read.
            Write(Leaders, "<leaders>" + Category(1, Ranking("1", false, "Alex Carter", "30")) + Category(2, Ranking("1", false, "Zed Unknown", "40", 99)) + "</leaders>");
            Write(LeadersPost, "<leaders>" + Category(1, Ranking("1", false, "Eric Gagnon", "9", 8)) + "</leaders>");

            new Datafeed().ReadFeed(true);

            Assert.Equal(new[] { "NHL Playoffs Goals Leaders" }, Rows("SELECT name FROM story_topic"));
        }
    }
}
