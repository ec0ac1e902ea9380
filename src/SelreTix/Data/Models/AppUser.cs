/*
 * Holds one account row: first and last name, login identifier, password as a string, an integer
 * Inactive flag, optional device identifier, and access and creation times.
 */
using System;

namespace SelreTix.Data.Models
{
    public class AppUser
    {
        public string UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string LoginId { get; set; }
        public string Password { get; set; }
        public int? Inactive { get; set; }
        public string? DeviceGuid { get; set; }
        public DateTime? DateLastAccessed { get; set; }
        public DateTime? DateCreated { get; set; }
    }
}
