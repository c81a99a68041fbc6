/*
 * Checks how the pass matches existing league and team rows to the team info file and how it fills
 * in the others. It also checks that a team row with no feed id does not stop the pass.
 */
using Xunit;

namespace StatsForSYDARIA.Tests {
    public class TeamTests : FeedTest {
        [Fact]
        public void LeagueAndTeamsAreStampedOrInserted() {
            long league = Execute("INSERT INTO league (code, name) VALUES ('NHL', 'National Hockey League')");
            Execute("INSERT INTO team (code, name, leagueID) VALUES ('21', 'Leafs', @p0)", league);
            Teams();

            new Datafeed().ReadFeed(true);
            new Datafeed().ReadFeed(true);

            // Running the pass twice still leaves one league row. The existing row keeps its name
            // and gains datafeedChar NHL.
            Assert.Equal(new[] { "NHL|National Hockey League|NHL" }, Rows("SELECT code, name, datafeedChar FROM league"));
            // The existing row with code 21 is matched by feed id. It keeps its code and name,
            // gains NHL21, and its location stays empty. The other teams are inserted with alias,
            // name and city.
            Assert.Equal(new[] { $"21|Leafs||NHL21|{league}", $"mtl|Canadiens|Montreal|NHL8|{league}", $"bos|Bruins|Boston|NHL6|{league}", $"nyr|Rangers|New York|NHL13|{league}" },
                         Rows("SELECT code, name, location, datafeedChar, leagueID FROM team ORDER BY ID"));
        }

        [Fact]
        public void ATeamWithoutFeedIdDoesNotStopThePass() {
            long league = Execute("INSERT INTO league (code, name) VALUES ('NHL', 'National Hockey League')");
            Execute("INSERT INTO team (code, name, leagueID) VALUES ('QUE', 'Nordiques', @p0)", league);
            Teams();
            Write(Leaders, "<leaders><category id='1'>" + Ranking("1", false, "Alex Carter", "30") + "</category></leaders>");

            new Datafeed().ReadFeed(true);

            // The QUE row has no team in the feed, yet the leaders story still gets its alias from
            // team 21.
            Assert.Equal("tor", Tag("NHL Goals Leaders", "team"));
        }
    }
}
