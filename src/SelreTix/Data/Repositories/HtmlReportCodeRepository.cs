/*
 * Stores and fetches HTML fragments keyed by a section name in the local htmlreportcode table.
 * InsertAsync writes a section and code pair through Dapper. GetBySectionAsync reads one back with
 * aliased columns, so that Map can find them by name.
 */
using SelreTix.Data.Models;
using System;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;

namespace SelreTix.Data.Repositories
{
    public class HtmlReportCodeRepository : RepositoryBase
    {
        public HtmlReportCodeRepository()
        {
        }
        /// <summary>
        /// Looks columns up by their alias names, so any query passed in must alias html_section
        /// and html_code as HtmlSection and HtmlCode; column order does not matter.
        /// </summary>
        private HtmlReportCode Map(SqliteDataReader reader)
        {
            var ordHtmlSection = reader.GetOrdinal("HtmlSection");
            var ordHtmlCode = reader.GetOrdinal("HtmlCode");

            return new HtmlReportCode
            {
                HtmlSection = reader.GetString(ordHtmlSection),
                HtmlCode = reader.GetString(ordHtmlCode),
            };
        }

        /// <summary>
        /// Returns 1 whatever the insert did; a failed insert throws instead.
        /// </summary>
        public async Task<int> InsertAsync(HtmlReportCode html)
        {
            using var Connection = CreateConnection();
            await Connection.OpenAsync();
            await Connection.ExecuteAsync(@"
            INSERT INTO htmlreportcode (
		            html_section
		            ,html_code
		            )
            VALUES (
		            @html_section
		            ,@html_code
		            );",
                new
                {
                    html_section = html.HtmlSection,
                    html_code = html.HtmlCode
                });

            return 1;
        }

        /// <summary>
        /// Returns null when no row has this section; if several rows share it, only the first one
        /// read is returned.
        /// </summary>
        public async Task<HtmlReportCode?> GetBySectionAsync(string htmlSection)
        {
            using var Connection = CreateConnection();
            await Connection.OpenAsync();
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = @"
                SELECT html_section AS HtmlSection
	                ,html_code AS HtmlCode
                FROM htmlreportcode
                WHERE html_section = $html_section;";
            cmd.Parameters.AddWithValue("$html_section", htmlSection);

            using var reader = await cmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync()) return null;

            return Map(reader);
        }
    }
}
