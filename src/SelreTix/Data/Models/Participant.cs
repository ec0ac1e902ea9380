/*
 * Holds a user's participant row with an optional shared pid, high score, inactive flag and type;
 * StatsMode numbers Summary 0 and Detail 1.
 */
using System;

namespace SelreTix.Data.Models
{
    public class Participant
    {
        public enum StatsMode
        {
            Summary = 0,
            Detail = 1
        }

        public string Pid { get; set; }
        public string? SharedPid { get; set; }
        public string UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public double? HighScore { get; set; }
        public int? Inactive { get; set; }
        public DateTime? CreateDate { get; set; }
        public string? PType { get; set; }
        public string UserLoginId { get; set; }

        /// <summary>
        /// Both properties join the names with one space; a null part becomes empty, so a LastName
        /// of "B" alone yields " B".
        /// </summary>
        public string DisplayName => $"{FirstName} {LastName}";
        public string fullname => $"{FirstName} {LastName}";
    }
}
