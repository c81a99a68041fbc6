/*
 * Checks the player card stories kept for team 21's players. Cards are created from the player
 * stats file, updated on a later pass, and removed with their tags once a player leaves the file.
 * A pre-existing duplicate card does not stop the pass.
 */
using Xunit;

namespace StatsForSYDARIA.Tests {
    public class PlayerCardTests : FeedTest {
        private static string Card(int player) {
            // Lists one story's tags as key=value in tag ID order, matching by datafeedID, which
            // is the player's global id.
            return string.Join(",", Rows("SELECT CONCAT(t.`key`, '=', t.value) FROM story s JOIN story_tag t ON t.storyID = s.ID WHERE s.datafeedID = @p0 ORDER BY t.ID", player));
        }

        [Fact]
        public void LeafsCardsAreCreatedUpdatedAndDeleted() {
            Teams();
            Write(PlayerStats, "<stats>" + Player(21, 1, "Alex Carter", goals: 5, assists: 7, position: "C", number: 34)
                + Player(21, 2, "Dan Fisher", gaa: "2.45", position: "G", number: 60) + Player(8, 3, "Eric Gagnon", goals: 9) + "</stats>");
            Datafeed feed = new Datafeed();
            feed.ReadFeed(true);

            // Only team 21 players get cards, so the team 8 player in the same file gets none.
            Assert.Equal(new[] { "Alex Carter|Player Card|1", "Dan Fisher|Player Card|2" },
                         Rows("SELECT s.header, s.storyText, s.datafeedID FROM story s JOIN story_topic p ON p.ID = s.topicID WHERE p.name = 'Leafs Player Cards' ORDER BY s.ID"));
            Assert.Equal("fname=Alex,lname=Carter,isgoalie=False,g=5,a=7,pts=12", Card(1));
            // A goalie card carries position, jersey, games played and the goalie figures instead
            // of goal and point tags.
            Assert.Equal("fname=Dan,lname=Fisher,position=G,jersey=60,gp=30,sv%=.900,gaa=2.45", Card(2));

            // Dan Fisher is missing from this rewrite, so the next pass should drop his card.
            Write(PlayerStats, "<stats>" + Player(21, 1, "Alex Carter", goals: 6, assists: 7, position: "C", number: 34) + "</stats>");
            feed.ReadFeed(false);

            // The goal count 6 replaces 5, and pts becomes 6 + 7 = 13. Position and jersey now
            // follow pts.
            Assert.Equal("fname=Alex,lname=Carter,isgoalie=False,g=6,a=7,pts=13,position=C,jersey=34", Card(1));
            Assert.Equal("", Card(2));
            // Removing a card must not leave any tag rows pointing at the deleted story.
            Assert.Empty(Rows("SELECT ID FROM story_tag WHERE storyID NOT IN (SELECT ID FROM story)"));
        }

        [Fact]
        public void ARepeatedCardKeepsTheFirstAndDoesNotStopThePass() {
            long topic = Execute("INSERT INTO story_topic (name, broadcastName) VALUES ('Leafs Player Cards', 'Leafs Player Cards')");
            // Two identical stories for player 1 exist before the pass, and the first one has the
            // lower ID.
            Execute("INSERT INTO story (header, storyText, topicID, datafeedID, output) VALUES ('Alex Carter', 'Player Card', @p0, 1, 0), ('Alex Carter', 'Player Card', @p0, 1, 0)", topic);
            Teams();
            Write(PlayerStats, "<stats>" + Player(21, 1, "Alex Carter", goals: 5, position: "C", number: 34) + "</stats>");

            new Datafeed().ReadFeed(true);

            // The second column is 1 for tags on the lowest story ID. Both expected tags land on
            // the first duplicate, and only position and jersey are written there.
            Assert.Equal(new[] { "position=C|1", "jersey=34|1" },
                         Rows("SELECT CONCAT(t.`key`, '=', t.value), s.ID = (SELECT MIN(ID) FROM story) FROM story s JOIN story_tag t ON t.storyID = s.ID WHERE s.datafeedID = 1 ORDER BY t.ID"));
            // The team leader stories are still written after the duplicate, which shows the pass
            // went on.
            Assert.Equal("5", Tag("TOR Goals Leaders", "stat"));
        }
    }
}
