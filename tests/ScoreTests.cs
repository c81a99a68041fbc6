using Xunit;

namespace StatsForSYDARIA.Tests {
    /// <summary>
    /// Checks the score tags written for games in the live file, whose own files are named with $
    /// and the gamecode. A Final game is read from NHL_FINALBOX and an In-Progress game from
    /// NHL_BOXSCORE_GAME. Tags go onto the score row whose datafeedID is the gamecode. A stored
    /// Final boxscore is not overwritten, while an In-Progress one is replaced. Games without a
    /// file or a score row are tried again on later passes.
    /// </summary>
    public class ScoreTests : FeedTest {
        /// <summary>
        /// The NHL league row with a score row for each game, as the broadcast system makes them.
        /// </summary>
        private static void Scores(params string[] gamecodes) {
            long league = Execute("INSERT INTO league (code, name, datafeedChar) VALUES ('NHL', 'NHL', 'NHL')");
            foreach (string gamecode in gamecodes) {
                Execute("INSERT INTO score (datafeedID, leagueID) VALUES (@p0, @p1)", gamecode, league);
            }
        }

        private static string SimpleBox(string goalie) {
            // One home goal by player 401 with no assists. The given name becomes the only
            // visiting goalie.
            return Boxscore(Skater(201, "Eric Gagnon"), Skater(401, "Ian Jones", 1), Goal(1, 6, 401, "18:02", 1, 9), Goalie(goalie, 11), Goalie("Lund", 9));
        }

        [Fact]
        public void FinalAndInProgressBoxscoresFillScoreTags() {
            Teams();
            Scores("1", "2");
            Write(Live, "<live>" + Game("1", 8, 21, "Final") + Game("2", 13, 6, "In-Progress") + "</live>");
            Write("NHL_FINALBOX$1.XML", Boxscore(Skater(201, "Eric Gagnon", 2) + Skater(202, "Felix Hebert"),
                Skater(101, "Alex Carter", 2, 1) + Skater(102, "Ben Doyle", 0, 1) + Skater(103, "Chris Evans", 0, 1) + Skater(105, "Zach Carter", 1),
                Goal(1, 21, 101, "5:07", 1, 21, "power-play", false, false, 102, 103) + Goal(2, 8, 201, "12:30", 1, 16)
                    + Goal(3, 21, 105, "19:01", 2, 3, "short-handed", false, false, 101) + Goal(3, 21, 101, "19:40", 3, 22, "even", true)
                    + Goal(4, 8, 201, "1:05", 2, 17, "even", false, true),
                Goalie("Lapointe", 20) + Goalie("Price", 8, "2") + Goalie("Price", 5, "2") + Goalie("Backup", 0, ""), Goalie("Fisher", 30)));
            Write("NHL_BOXSCORE_GAME$2.XML", SimpleBox("Keller"));
            Datafeed feed = new Datafeed();
            feed.ReadFeed(true);

            // Lapointe has sequence 1 and the first sequence-2 entry adds the second name. The
            // repeated sequence-2 entry and the entry with an empty sequence add no name.
            Assert.Equal("Lapointe/Price", ScoreTag("1", "vgoalie"));
            // Only 20 + 8 = 28 is counted. The repeated sequence-2 entry's 5 saves are left out.
            Assert.Equal("28", ScoreTag("1", "vsaves"));
            Assert.Equal("Fisher", ScoreTag("1", "hgoalie"));
            Assert.Equal("30", ScoreTag("1", "hsaves"));
            // The period comes from its English ordinal, and period 4 of a regular-season game is
            // "OT". An initial is added only when two skaters in the game share a last name. The
            // goal-in-game number appears from 2 up, with the season total in parentheses. PP, SH
            // and EN are suffixes, and a penalty shot replaces the assist list.
            Assert.Equal("1st - tor: A.Carter (21)\n(Doyle, Evans) 5:07 - PP\n2nd - mtl: Gagnon (16)\n(unassisted) 12:30\n"
                + "3rd - tor: Z.Carter 2 (3)\n(A.Carter) 19:01 - SH\n3rd - tor: A.Carter 3 (22)\n(unassisted) 19:40 - EN\n"
                + "OT - mtl: Gagnon 2 (17)\n(penalty shot) 1:05", ScoreTag("1", "boxscore"));
            Assert.Equal("Gagnon\t2\t0\t2", ScoreTag("1", "vscoringtotals"));
            // Each row is name, goals, assists and points. The order is by points, and at 1 point
            // the goal scorer comes before the two assist-only skaters. Skaters with no points,
            // such as Felix Hebert, are left out.
            Assert.Equal("A.Carter\t2\t1\t3\nZ.Carter\t1\t0\t1\nDoyle\t0\t1\t1\nEvans\t0\t1\t1", ScoreTag("1", "hscoringtotals"));
            Assert.Equal("1st - bos: Jones (9)\n(unassisted) 18:02", ScoreTag("2", "boxscore"));

            Write("NHL_FINALBOX$1.XML", SimpleBox("Changed"));
            Write("NHL_BOXSCORE_GAME$2.XML", SimpleBox("Relief"));
            feed.ReadFeed(false);

            // Game 1 was Final, so the rewritten file is ignored. Game 2 was In-Progress, so it
            // takes the new goalie.
            Assert.Equal("Lapointe/Price", ScoreTag("1", "vgoalie"));
            Assert.Equal("Relief", ScoreTag("2", "vgoalie"));
            // Seven tags per game times two games gives 14. Replacing game 2's tags adds no extra
            // rows.
            Assert.Equal(14, Rows("SELECT ID FROM score_tag").Count);
        }

        [Fact]
        public void PlayoffOvertimesAreNumbered() {
            Teams();
            Scores("3");
            Write(Live, "<live>" + Game("3", 8, 21, "Final", "Postseason") + "</live>");
            Write("NHL_FINALBOX$3.XML", Boxscore(Skater(201, "Eric Gagnon", 1), "", Goal(5, 8, 201, "3:15", 1, 5), "", ""));

            new Datafeed().ReadFeed(true);

            // Period 5 of a postseason game counts as the second overtime.
            Assert.Equal("OT2 - mtl: Gagnon (5)\n(unassisted) 3:15", ScoreTag("3", "boxscore"));
        }

        [Fact]
        public void MissingFilesAndScoreRowsAreRetriedWithoutBorrowingAnotherGame() {
            Teams();
            Scores("1", "3", "4");
            Write(Live, "<live>" + Game("1", 8, 21, "Final") + Game("2", 8, 21, "Final") + Game("3", 13, 6, "In-Progress")
                + Game("4", 13, 6, "In-Progress") + "</live>");
            Write("NHL_FINALBOX$2.XML", SimpleBox("Second"));
            Write("NHL_BOXSCORE_GAME$3.XML", SimpleBox("Third"));
            Datafeed feed = new Datafeed();
            feed.ReadFeed(true);

            Assert.Equal("", ScoreTag("1", "vgoalie"));
            Assert.Equal("Third", ScoreTag("3", "vgoalie"));
            // Game 4 must not take game 3's boxscore.
            Assert.Equal("", ScoreTag("4", "vgoalie"));

            Write("NHL_FINALBOX$1.XML", SimpleBox("First"));
            // Adds the missing score row for game 2, copying the league ID of an existing row.
            Execute("INSERT INTO score (datafeedID, leagueID) SELECT '2', leagueID FROM score LIMIT 1");
            // The live file has not changed, yet games 1 and 2 are filled, so pending games are
            // retried on their own.
            feed.ReadFeed(false);

            Assert.Equal("First", ScoreTag("1", "vgoalie"));
            Assert.Equal("Second", ScoreTag("2", "vgoalie"));
            Assert.Equal("", ScoreTag("4", "vgoalie"));
        }
    }
}
