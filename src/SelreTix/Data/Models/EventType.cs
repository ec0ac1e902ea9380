/*
 * Pairs an event type identifier with its display name.
 */
namespace SelreTix.Data.Models
{
    public class EventType
    {
        public string EventTypeId { get; set; }
        public string EventTypeName { get; set; }
    }
}
