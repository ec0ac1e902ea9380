/*
 * Domain models for participants, events and per-round scores, plus app-wide static state about
 * the event being shot and a few small holder classes. EventData is built from strings and
 * converts the ring counts and round total to numbers in its constructor. StaticHelper keeps the
 * current event's settings and selected participants in static members that live for the whole
 * process and are shared by every caller.
 */
using System;
using System.Collections.Generic;
using StraightShot.Models;

namespace StraightShot.Models
{
    /// <summary>
    /// Uses public fields rather than properties, so values are read and written directly with no
    /// change notification.
    /// </summary>
    public class Participants
    {
        public string user_id;
        public string login_id;
        public string pid;
        public string participant_fname;
        public string participant_lname;
        public double participant_highscore;
        public int? inactive;

        /// <summary>
        /// A null first or last name concatenates as an empty string, so a missing last name yields
        /// "First " with a trailing space.
        /// </summary>
        public string fullname
        {
            get
            {
                return participant_fname + " " + participant_lname;
            }
        }
 
        public Participants () { }

        public Participants(string Pid, string Participant_fname, string Participant_lname, double Participant_highscore) 
        {
            pid = Pid;
            participant_fname = Participant_fname;
            participant_lname = Participant_lname;
            participant_highscore = Participant_highscore;
        }
    }

    public class Events
    {
        public string eid;
        public string event_name;
        public string event_type;
        public int event_distance;
        public string event_distance_unit;
        public int isShared;  // 0 = individual , 1 = shared event

        public Events() { }
        public Events(string Eid, string Event_name, string Event_type, int Event_distance, string Event_distance_unit,int IsShared)
        {
            eid = Eid;
            event_name = Event_name;
            event_type = Event_type;
            event_distance = Event_distance;
            event_distance_unit = Event_distance_unit;
            isShared = IsShared;
        }
    }


    public class EventData
    {
        public string eid;
        public string pid;
        public string shoot_round;
        public int ring1;
        public int ring2;
        public int ring3;
        public int ring4;
        public int ring5;
        public double round_summary;
        public int isShared;

        public EventData() { }
        /// <summary>
        /// Every numeric argument arrives as a string. Convert.ToInt32 turns null into 0 but throws
        /// on non-numeric text, including "", so one bad value aborts construction.
        /// </summary>
        public EventData(string Eid, string Pid, string Shoot_round, string Ring1, string Ring2, string Ring3, string Ring4, string Ring5, string Round_summary,string IsShared)
        {
            eid = Eid;
            pid = Pid;
            shoot_round = Shoot_round;
            ring2 =  Convert.ToInt32(Ring2);
            ring3 =  Convert.ToInt32(Ring3);
            ring4 =  Convert.ToInt32(Ring4);
            ring5 =  Convert.ToInt32(Ring5);
            ring1 =  Convert.ToInt32(Ring1);
            round_summary =  Convert.ToDouble(Round_summary);
            isShared = Convert.ToInt32(IsShared);
        }
    }
    public static class StaticHelper
    {
        /// <summary>
        /// This public mutable field can be read and written from anywhere. The properties below
        /// can only be set inside this assembly but are just as global.
        /// </summary>
        public static bool isSharedEvent = false;
 
        /// <summary>
        /// Holds the SelreTix participant type, not the Participants class above, and stays null
        /// until first assigned.
        /// </summary>
        public static List<SelreTix.Data.Models.Participant> SelectedParticipants { get; internal set; }

        public static string gameName { get; internal set; }
        public static int eventDistance { get; internal set; }
        public static string eventDistanceUnit { get; internal set; }
        public static int maxRounds { get; internal set; }
        public static int maxArrows { get; internal set; }
        public static string eid { get; internal set; }
        public static string shared_event_id { get; internal set; }

    }

    public class Participant_old
    {
        public int Id { get; set; }
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string DisplayName { get { return FirstName + " " + LastName; } }
    }


    public class Item
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
    }

    public class htmlCode
    {
        public string html_section { get; set; } = "";
        public string html_code { get; set; } = "";
    }
}
