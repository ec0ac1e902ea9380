/*
 * Holds one shared event row's text fields and derives two display colors from Status and
 * IsSelectable. StatusColor compares Status case-sensitively, whereas RowBackgroundColor
 * lowercases it first, so "NEW" gets a transparent row but black status text.
 */
using Microsoft.Maui.Graphics;

namespace StraightShot.Views
{
    public class SharedEventItem
    {
        public bool IsSelectable { get; set; }
        public Color StatusColor
        {
            get
            {
                return Status switch
                {
                    "New" => Colors.DarkGreen,
                    "InGame" => Colors.DarkGoldenrod,
                    "Done" => Colors.DarkRed,
                    _ => Colors.Black
                };
            }
        }
        public Color RowBackgroundColor
        {
            get
            {
                // Selectability wins over status: an unselectable row is MistyRose whatever its
                // Status.
                if (!IsSelectable)
                    return Colors.MistyRose;
                return Status.ToLower() switch
                {
                    "new" => Colors.Transparent,
                    _ => Colors.LightYellow
                };
            }
        }
        public string EventName { get; set; } = string.Empty;
        public string Owner { get; set; } = string.Empty;
        public string Invitee { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "New", so a fresh item shows dark green status text and, when selectable, a
        /// transparent row.
        /// </summary>
        public string Status { get; set; } = "New";
        public string SharedEventId { get; set; } = string.Empty;
    }
}
