/*
 * Describes one event owned by a user, with optional invitee and shared links, a type name,
 * distance with unit, arrows per round, rounds to complete and creation time.
 */
using System;

namespace SelreTix.Data.Models
{
    public class Event
    {
        public string Eid { get; set; }
        public string UserId { get; set; }
        public string Invitee_UserId { get; set; }
        public string SharedEid { get; set; }
        public string EventName { get; set; }
        public string EventType { get; set; }
        public int? EventDistance { get; set; }
        public string EventDistanceUnit { get; set; }
        public int? EventNumArrows { get; set; }
        public int? RoundsToComplete { get; set; }
        public DateTime? CreateDate { get; set; }
    }
}
