namespace StatsForSYDARIA {
    /// <summary>
    /// EV comes first, so a goal whose strength is not read stays even strength.
    /// </summary>
    public enum Strength {
        EV,
        PP,
        SH
    }
}
