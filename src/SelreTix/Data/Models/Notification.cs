/*
 * Holds a notification's integer identifier, name and text.
 */
namespace SelreTix.Data.Models
{
    public class Notification
    {
        public int NotificationId { get; set; }
        public string NotificationName { get; set; }
        public string NotificationText { get; set; }

    }
}
