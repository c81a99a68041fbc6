/*
 * Holds one skater's name fields and goal, assist and point totals, which start as empty strings
 * and zero.
 */
using System;

namespace StatsForSYDARIA {
    public class Skater {
        public string firstname;
        public string lastname;
        public string outputname;

        public int goals;
        public int assists;
        public int points;

        /// <summary>
        /// Sets all three names to empty strings, so they are not null before they are assigned.
        /// </summary>
        public Skater() {
            firstname = lastname = outputname = String.Empty;
            goals = assists = points = 0;
        }
    }
}
