/*
 * Records one scored round for a Pid within an event: five nullable ring counts, a double round
 * total, the round label as text, and a creation time.
 */
using System;

namespace SelreTix.Data.Models
{
    public class EventDetail
    {
        public string EidId { get; set; }
        public string UserId { get; set; }
        public string Eid { get; set; }
        public string Pid { get; set; } 
        public string ShootRound { get; set; }
        public int? Ring1 { get; set; }
        public int? Ring2 { get; set; }
        public int? Ring3 { get; set; }
        public int? Ring4 { get; set; }
        public int? Ring5 { get; set; }
        public double? RoundSummary { get; set; } 
        public DateTime? DateCreated { get; set; }

    }
}
