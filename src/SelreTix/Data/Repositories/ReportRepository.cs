/*
 * Reads per-participant scoring statistics and stored HTML report fragments from SQLite with
 * Dapper. Each method builds its SQL text, opens a connection from RepositoryBase, maps the rows
 * to result types and disposes the connection in a using block before returning. Every statistics
 * query scopes rows by a user id and a pid. Any appended condition must come before the GROUP BY
 * or ORDER BY text added after it.
 */
using Dapper;
using StraightShot.Data;
using StraightShot.Services;
using SelreTix.Data.Models;

namespace SelreTix.Data.Repositories
{
    public class ReportRepository : RepositoryBase
    {
        public ReportRepository()
        {
        }

        /// <summary>
        /// Returns one row per recorded round, ordered by event name then round, with ring1
        /// reported as missed and ring2 to ring5 as ring1 to ring4, as in the summary.
        /// </summary>
        public async Task<IReadOnlyList<EventStatRowData>> GetParticipantEventsDetailAsync(
            string userId,
            string pid,
            string filter = "")
        {
            const string sqlAll = @"
	            SELECT ee.event_name
		            ,ep.participant_fname as fname
		            ,ep.participant_lname as lname    
		            ,eed.shoot_round
		            ,ring1 AS missed
		            ,ring2 AS ring1
		            ,ring3 AS ring2
		            ,ring4 AS ring3
		            ,ring5 AS ring4
		            ,format('%.2f', round_summary) as summary
	            FROM events_detail eed
	            INNER JOIN participants ep ON ep.pid = eed.pid
	            INNER JOIN events ee ON ee.eid = eed.eid
	            WHERE ep.user_id = @UserId
		            AND ep.pid = @Pid 
            ";

            // The constant is copied into a mutable string because its text ends inside the WHERE
            // clause, so each extra condition has to begin with AND.
            string sql = sqlAll;

            // Optional filtering on event name
            if (!string.IsNullOrWhiteSpace(filter))
            {
                // A blank or whitespace-only filter adds nothing. Otherwise SQLite concatenation
                // builds a substring pattern, e.g. "Fall" becomes '%Fall%' and matches "Big Fall
                // Shoot", while the value stays a bound parameter.
                sql += " AND  ee.event_name LIKE '%' || @Filter || '%'";
            }

            // ORDER BY must come after the optional filter; rows sort by event name, then by
            // round.
            sql += @"
                ORDER BY ee.event_name, eed.shoot_round;
            ";

            using (var Connection = CreateConnection())
            {
                await Connection.OpenAsync();

                var result = (await Connection.QueryAsync<EventStatRowData>(
                    sql,
                    new { UserId = userId, Pid = pid, Filter = filter ?? string.Empty })).ToList();

                return result;
            }
        }

        /// <summary>
        /// Aggregates the detail rows into one row per event name: summed counts, the round_summary
        /// total and average as two-decimal text, the highest round, and the count of non-null
        /// rounds. For example, rounds of 27 and 30 give summary "57.00", AvgRound "28.50" and
        /// NumRounds 2.
        /// </summary>
        public async Task<IReadOnlyList<EventStatRowData>> GetParticipantEventsSummaryAsync(
            string userId,
            string pid,
            string filter = "")
        {
            // As in the detail query, ring1 is reported as missed and ring2 to ring5 as ring1 to
            // ring4.
            const string sqlAll = @"
	            SELECT evn.event_name
		            ,max(par.participant_fname) as fname
		            ,max(par.participant_lname) as lname 
		            ,sum(envd.ring1) AS missed
		            ,sum(envd.ring2) AS ring1
		            ,sum(envd.ring3) AS ring2
		            ,sum(envd.ring4) AS ring3
		            ,sum(envd.ring5) AS ring4
		            ,format('%.2f', sum(envd.round_summary)) as summary
                    ,format('%.2f', avg(envd.round_summary)) as AvgRound
                    ,format(max(envd.round_summary),1) as MaxRound        
                    ,count(envd.shoot_round) as NumRounds
	            FROM events_detail envd
	            inner join events evn on evn.eid = envd.eid
	            inner join participants par on par.pid = envd.pid
	            where par.user_id = @UserId and par.pid = @Pid 
            ";

            string sql = sqlAll;

            // Optional filtering on event name
            if (!string.IsNullOrWhiteSpace(filter))
            {
                sql += " AND evn.event_name LIKE '%' || @Filter || '%'";
            }

            // The filter lands before GROUP BY, so it removes detail rows before they are
            // aggregated; the groups are then sorted by create_date descending.
            sql += @"
                GROUP BY evn.event_name
                ORDER BY evn.create_date DESC;
            ";

            using (var Connection = CreateConnection())
            {
                await Connection.OpenAsync();

                var result = (await Connection.QueryAsync<EventStatRowData>(
                    sql,
                    new { UserId = userId, Pid = pid, Filter = filter ?? string.Empty })).ToList();

                return result;
            }
        }

        public async Task<TotalStatsSummary?> GetParticipantTotalStatsSummaryAsync(
            string userId,
            string pid,
            string filter = "")
        {
            // The CTE adds each round's five ring columns into totalShot, and the outer query,
            // having no GROUP BY, sums them into one row with each colour as a percentage of all
            // shots. The 100.0 keeps the division real: 4 missing of 60 gives about 6.67, not 6.
            // The filter column echoes the pattern without wildcards. With no matching rounds the
            // row still returns, with count 0 and NULL sums.
            const string sqlAll = @"
                WITH cte_event_details AS (
                    SELECT
                        evn.event_name,
                        envd.ring1 AS missing,
                        envd.ring2 AS black,
                        envd.ring3 AS blue,
                        envd.ring4 AS red,
                        envd.ring5 AS yellow,
                        (envd.ring1 + envd.ring2 + envd.ring3 + envd.ring4 + envd.ring5) AS totalShot
                    FROM events_detail envd
                    INNER JOIN events evn ON evn.eid = envd.eid
                    INNER JOIN participants par ON par.pid = envd.pid
                    WHERE par.user_id = @UserId
                      AND par.pid = @Pid
                      AND evn.event_name LIKE @Filter
                )
                SELECT
                    replace(@Filter,'%','') AS filter,
                    COUNT(*) AS toteventcount,
                    SUM(missing) AS missing,
                    SUM(black) AS black,
                    SUM(blue) AS blue,
                    SUM(red) AS red,
                    SUM(yellow) AS yellow,
                    SUM(totalShot) AS totalshots,
                    CAST(SUM(missing) * 100.0 / SUM(totalShot) AS REAL) AS pct_missing,
                    CAST(SUM(black)   * 100.0 / SUM(totalShot) AS REAL) AS pct_black,
                    CAST(SUM(blue)    * 100.0 / SUM(totalShot) AS REAL) AS pct_blue,
                    CAST(SUM(red)     * 100.0 / SUM(totalShot) AS REAL) AS pct_red,
                    CAST(SUM(yellow)  * 100.0 / SUM(totalShot) AS REAL) AS pct_yellow
                FROM cte_event_details;
            ";

            // Normalize filter pattern
            string filterIn = string.IsNullOrEmpty(filter) ? "%" : "%" + filter + "%";

            using (var Connection = CreateConnection())
            {
                await Connection.OpenAsync();

                // This SQL always applies the filter, so it is bound already wrapped in wildcards,
                // and an empty filter becomes '%', which matches every event name.
                var result = await Connection.QueryFirstOrDefaultAsync<TotalStatsSummary>(
                    sqlAll,
                    new { UserId = userId, Pid = pid, Filter = filterIn }
                );

                return result;
            }
        }

        /// <summary>
        /// Groups a pid's rounds by their event's calendar day. pid is an int here, unlike the
        /// string in the other methods, and is echoed back as the pid column.
        /// </summary>
        public async Task<IReadOnlyList<TotalStatsSummaryByDate>> GetParticipantTotalStatsByEventDateAsync(
            string userId,
            int pid,
            string filter = "")
        {
            // COALESCE counts a NULL ring as 0, so one missing value does not null the round's
            // total, e.g. rings 2, NULL, 5, 10 and 8 add to 25. The join also requires the event
            // and the detail row to share a user_id.
            const string sqlBase = @"
                SELECT
                    DATE(e.create_date)             AS event_date,
                    @Pid                            AS pid,
                    COUNT(*)                        AS total_ends,
                    SUM(
                        COALESCE(d.ring1,0) +
                        COALESCE(d.ring2,0) +
                        COALESCE(d.ring3,0) +
                        COALESCE(d.ring4,0) +
                        COALESCE(d.ring5,0)
                    )                               AS total_score,
                    AVG(d.round_summary)            AS avg_round_score
                FROM events_detail d
                INNER JOIN events e
                    ON e.eid = d.eid
                   AND e.user_id = d.user_id
                WHERE d.user_id = @UserId
                  AND d.pid = @Pid
            ";

            var sql = sqlBase;

            if (!string.IsNullOrWhiteSpace(filter))
            {
                sql += " AND e.event_name LIKE '%' || @Filter || '%'";
            }

            // DATE() drops the time part, so events created on the same day share one group, and
            // the newest day comes first.
            sql += @"
                GROUP BY DATE(e.create_date)
                ORDER BY DATE(e.create_date) DESC;
            ";

            using (var Connection = CreateConnection())
            {
                await Connection.OpenAsync();

                var result = (await Connection.QueryAsync<TotalStatsSummaryByDate>(
                    sql,
                    new { UserId = userId, Pid = pid, Filter = filter ?? string.Empty }
                )).ToList();

                return result;
            }
        }

        /// <summary>
        /// Loads every HTML fragment sorted by section, with column aliases that match the
        /// HtmlReportCode property names for mapping.
        /// </summary>
        public async Task<IReadOnlyList<HtmlReportCode>> GetAllHtmlCodeAsync()
        {
            const string sql = @"
                SELECT
                    html_section AS HtmlSection,
                    html_code    AS HtmlCode
                FROM htmlreportcode
                ORDER BY html_section;
            ";

            using (var Connection = CreateConnection())
            {
                await Connection.OpenAsync();

                var result = (await Connection.QueryAsync<HtmlReportCode>(sql))
                                    .ToList();

                return result;
            }
        }

    }
}
