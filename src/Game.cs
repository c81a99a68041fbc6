/*
 * Holds the state of one game: feed and team identifiers, status flags, each goalie's name and
 * saves, visiting and home skaters keyed by int, and the list of goals.
 */
using System;
using System.Collections.Generic;

namespace StatsForSYDARIA {
    public class Game {
        public string datafeedID;
        public int vteamID;
        public int hteamID;
        public bool finalBoxscoreRead;
        public bool updateDatabase;

        /// <summary>
        /// id starts at -1 rather than 0, and the goalie names start as empty strings.
        /// </summary>
        public int id = -1;
        public bool isFinal;
        public bool isPregame = true;
        public string vgoalie = String.Empty;
        public string hgoalie = String.Empty;
        public int vgoalieSaves;
        public int hgoalieSaves;

        public Dictionary<int, Skater> vskaters;
        public Dictionary<int, Skater> hskaters;

        public List<Goal> goals;

        /// <summary>
        /// Creates both skater maps and the goal list empty, so a new instance never holds null
        /// collections and callers can add to them directly.
        /// </summary>
        public Game() {
            vskaters = new Dictionary<int, Skater>();
            hskaters = new Dictionary<int, Skater>();
            goals = new List<Goal>();
        }
    }
}
