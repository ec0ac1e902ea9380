/*
 * Defines data-only shapes for shared events: a listing row, snake_case records for a shared
 * event, its invitees and its participants, Pascal-case variants with nullable fields, a per-round
 * score, and FinalSharedEventResults. FinalSharedEventResults bundles event info, participant
 * names, per-participant totals and per-round detail rows. No type has behaviour, so the initial
 * values decide what an unset field reads as.
 */
using Microsoft.Data.Sqlite;
using StraightShot.Services;
using System;
using System.Collections.Generic;

namespace SelreTix.Data.Models
{
    /// <summary>
    /// A listing row that is mostly text: HasRound and EventStatus are strings, and only the two
    /// counts are integers.
    /// </summary>
    public class SharedEventDisplay
    {
        public string CreatorName { get; set; }
        public string InviteeName { get; set; }
        public string EventName { get; set; }
        public int ParticipantsCount { get; set; }
        public int ParticipantsDtlCount { get; set; }
        public string HasRound { get; set; }
        public string EventStatus { get; set; }
        public string EventCreator { get; set; }
        public string LogonUser { get; set; }
        public string SharedEventId { get; set; }
        public string Player { get; set; }
    }

    /// <summary>
    /// Strings start null and counts start at 0, so an unset count reads the same as a real zero.
    /// The two DateTime fields are non-nullable and read DateTime.MinValue until assigned.
    /// </summary>
    public class SharedEvent
    {
        public string shared_eid { get; set; } = null;
        public string shared_user_id { get; set; } = null;
        public string shared_invitee_user { get; set; } = null;
        public string shared_event_eid { get; set; } = null;
        public string shared_event_name { get; set; } = null;
        public string shared_event_type { get; set; } = null;
        public int shared_event_distance { get; set; } = 0;
        public string shared_event_distance_unit { get; set; } = null;
        public int shared_event_num_arrows { get; set; } = 0;
        public int shared_rounds_completed { get; set; } = 0;
        public int shared_rounds_To_Completed { get; set; } = 0;
        public string shared_event_status { get; set; } = null;
        public DateTime shared_date_created { get; set; }
        public DateTime shared_date_updated { get; set; }
    }

    /// <summary>
    /// Links an invitee user to a shared event, with a free-text status.
    /// </summary>
    public class SharedInvitee
    {
        public string invitee_id { get; set; } = null;
        public string invitee_user_id { get; set; } = null;
        public string invitee_status { get; set; } = null;
        public string shared_event_id { get; set; } = null;
        public DateTime date_created { get; set; }
    }

    /// <summary>
    /// shared_is_remote_owner is a string rather than a bool, so its flag value is held as text.
    /// </summary>
    public class SharedEventsParticipant
    {
        public string shared_pid { get; set; } = null;
        public string shared_user_id { get; set; } = null;
        public string shared_user_pid { get; set; } = null;
        public string shared_is_remote_owner { get; set; } = null;
        public string shared_event_id { get; set; } = null;
        public DateTime shared_date_created { get; set; }
        public DateTime shared_date_updated { get; set; }

    }

    /// <summary>
    /// These Pascal-case shapes use nullable counts and dates, so unset fields read as null rather
    /// than 0 or DateTime.MinValue.
    /// </summary>
    public class SharedEvent_old
    {
        public string SharedEid { get; set; }
        public string SharedUserId { get; set; }
        public string SharedEventEid { get; set; }
        public int? SharedEventCreated { get; set; }
        public int? SharedRoundsCompleted { get; set; }
        public DateTime? SharedDateCreated { get; set; }
        public DateTime? SharedDateUpdated { get; set; }
    }

    public class SharedEventParticipant_old
    {
        public string SharedEid { get; set; }
        public string SharedUserId { get; set; }
        public string SharedEventPid { get; set; }
        public int? SharedEventsCreated { get; set; }
        public int? SharedRoundsComplete { get; set; }
        public DateTime? SharedDateCreated { get; set; }
        public DateTime? SharedDateUpdated { get; set; }
    }

    /// <summary>
    /// One round's score for a pid: a missing count, four ring counts and a double summary. pid and
    /// round start as empty strings, not null.
    /// </summary>
    public class roundScore
    {
        public string pid { get; set; } = "";
        public string round { get; set; } = "";
        public int missing { get; set; }
        public int ring1 { get; set; }
        public int ring2 { get; set; }
        public int ring3 { get; set; }
        public int ring4 { get; set; }
        public double summaryscore { get; set; }
    }

    /// <summary>
    /// The three lists start empty, so they can be iterated without null checks unless reassigned,
    /// while Event stays null until set.
    /// </summary>
    public sealed class FinalSharedEventResults
    {
        public SharedEventInfo Event { get; set; }
        public List<SharedEventParticipant> Participants { get; set; } = new();
        public List<SharedEventSummaryTotal> Totals { get; set; } = new();
        public List<SharedEventDetailRow> Details { get; set; } = new();
    }

    public sealed class SharedEventInfo
    {
        public string SharedEventName { get; set; } = "";
        public string EventTypeName { get; set; } = "";
        public int SharedEventDistance { get; set; }
        public string SharedEventDistanceUnit { get; set; } = "";
        public int SharedEventNumArrows { get; set; }
        public int SharedRoundsToCompleted { get; set; }
        public string SharedEventStatus { get; set; } = "";
    }

    public sealed class SharedEventParticipant
    {
        public string ParticipantFname { get; set; } = "";
        public string ParticipantLname { get; set; } = "";
    }

    public sealed class SharedEventSummaryTotal
    {
        public string ParticipantFirstName { get; set; } = "";
        public string ParticipantLastName { get; set; } = "";
        /// <summary>
        /// This is the only nullable member, so a total may carry no pid while its names default to
        /// empty.
        /// </summary>
        public string? SharedUserPid { get; set; }
        public int EventTotal { get; set; }
    }

    public sealed class SharedEventDetailRow
    {
        public string ParticipantFname { get; set; } = "";
        public string ParticipantLname { get; set; } = "";
        /// <summary>
        /// Unlike the name fields, this has no initializer and is null until set; the five counts
        /// and the integer round summary start at 0.
        /// </summary>
        public string SharedShootRound { get; set; }
        public int Missed { get; set; }
        public int Black { get; set; }
        public int Blue { get; set; }
        public int Red { get; set; }
        public int Yellow { get; set; }
        public int SharedRoundSummary { get; set; }
    }

    public class ResultsParticipants
    {
        public string ParticipantName { get; set; }
        public string LoginId { get; set; }
    }

}
