/*
 * Checks the standings stories: one per division, one per conference and one for the whole league,
 * each listing team aliases in its own order.
 */
using Xunit;

namespace StatsForSYDARIA.Tests {
    public class StandingsTests : FeedTest {
        private static string Standing(int team, int gp, int w, int pts, int leagueRank, int place) {
            // Losses are games played minus wins minus 2, with overtime losses fixed at 2. The
            // conference ranking is always 0, so conference order cannot come from it.
            return $"<hockey-nhl-team-standings><team-code id='{team}'/><games-played games='{gp}'/><wins number='{w}'/><losses number='{gp - w - 2}'/>"
                + $"<overtime-losses number='2'/><team-points number='{pts}'/><league-rank rank='{leagueRank}'/>"
                + $"<hockey-nhl-conference-ranking ranking='0'/><place place='{place}'/></hockey-nhl-team-standings>";
        }

        [Fact]
        public void StandingsOrderDivisionsByPlaceConferencesByPointsAndLeagueByRank() {
            Teams();
            Write(Standings, "<standings><hockey-nhl-conference-standings><title label='Eastern'/>"
                + "<hockey-nhl-division-standings><title label='Atlantic'/>" + Standing(21, 30, 18, 40, 1, 2) + Standing(8, 29, 17, 40, 2, 1) + "</hockey-nhl-division-standings>"
                + "<hockey-nhl-division-standings><title label='Metropolitan'/>" + Standing(6, 31, 20, 44, 4, 2) + Standing(13, 29, 19, 40, 3, 1) + "</hockey-nhl-division-standings>"
                + "</hockey-nhl-conference-standings></standings>");

            new Datafeed().ReadFeed(true);

            // Division order follows place, so mtl at place 1 comes before tor at place 2.
            Assert.Equal("mtl,tor", Tag("Atlantic Standings", "team"));
            Assert.Equal("nyr,bos", Tag("Metropolitan Standings", "team"));
            // In the conference, bos leads on 44 points, and the three teams on 40 follow in the
            // order shown.
            Assert.Equal("bos,nyr,mtl,tor", Tag("Eastern Standings", "team"));
            // League order follows league rank 1 to 4.
            Assert.Equal("tor,mtl,nyr,bos", Tag("League Standings", "team"));
            // The tor row has l = 30 - 18 - 2 = 10.
            Assert.Equal(new[] { "team=tor", "gp=30", "w=18", "l=10", "otl=2", "pts=40" },
                         Rows("SELECT CONCAT(t.`key`, '=', t.value) FROM story s JOIN story_tag t ON t.storyID = s.ID WHERE s.header = 'League Standings' AND s.storyText = 'tor' ORDER BY t.ID"));
        }
    }
}
