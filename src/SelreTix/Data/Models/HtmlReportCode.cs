/*
 * Holds one HTML code fragment keyed by its section name.
 */
namespace SelreTix.Data.Models
{
    public class HtmlReportCode
    {
        public string HtmlSection { get; set; }
        public string HtmlCode { get; set; }

    }
}
