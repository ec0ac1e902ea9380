/*
 * Plain data holders for the statistics views: a per-participant event row, an overall hit-colour
 * summary, a per-date event summary, and a display option with a two-value mode. None of them
 * compute anything, so every count, percentage and average must be filled in by the code that
 * loads them.
 */
using System;

namespace StraightShot.Data
{
    public class EventStatRowData
    {
        /// <summary>
        /// String properties start as empty strings rather than null, so callers can concatenate or
        /// bind them without null checks.
        /// </summary>
        public string event_name { get; set; } = "";
        public string fname { get; set; } = "";
        public string lname { get; set; } = "";
        public string shoot_round { get; set; } = "";
        public int Missed { get; set; }
        public int ring1 { get; set; }
        public int ring2 { get; set; }
        public int ring3 { get; set; }
        public int ring4 { get; set; }
        public int NumRounds { get; set; }
        public decimal summary { get; set; } = 0.0M;
        public decimal AvgRound { get; set; } = 0.0M;
        public decimal MaxRound { get; set; } = 0.0M;
    }
    public class TotalStatsSummary
    {
        public string filter { get; set; } = "";
        public int toteventcount { get; set; }
        /// <summary>
        /// Each percentage sits beside its raw count, and nothing here keeps the two consistent, so
        /// both must be set together.
        /// </summary>
        public decimal pct_missing { get; set; }=0.0M;
        public int missing { get; set; }
        public decimal pct_black { get; set; }= 0.0M;
        public int black { get; set; }
        public decimal pct_blue { get; set; } = 0.0M;
        public int blue { get; set; }
        public decimal pct_red { get; set; }= 0.0M;
        public int red { get; set; }
        public decimal pct_yellow { get; set; } = 0.0M;
        public int yellow { get; set; }
        public int totalshots { get; set; }

    }
    public class TotalStatsSummaryByDate
    {
        public string filter { get; set; } = "";
        public DateTime shoot_date { get; set; }
        public string eventName { get; set; } = "";
        public int missing { get; set; }
        public int black { get; set; }
        public decimal bestRound { get; set; } = 0.0M;
        public int blue { get; set; }
        public int red { get; set; }
        public int yellow { get; set; }
        public int worstRound { get; set; }
        public decimal roundDiff { get; set; } = 0.0M;
        public decimal totalShot { get; set; } = 0.0M;
        public int EventScore { get; set; }

    }
}

namespace StraightShot.Models
{
    public class StatsDisplayOption
    {
        public int Id { get; set; }
        /// <summary>
        /// Unlike the string properties in the data classes, StatsName has no initializer and stays
        /// null until assigned.
        /// </summary>
        public string StatsName { get; set; }
    }

    public enum StatsMode
    {
        /// <summary>
        /// Explicit values keep Summary at 0 and Detail at 1 even if the members are reordered,
        /// which matters wherever the mode is stored or compared as an integer.
        /// </summary>
        Summary = 0,
        Detail = 1
    }
}
