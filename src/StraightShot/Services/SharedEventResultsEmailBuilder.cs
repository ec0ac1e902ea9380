/*
 * Builds the final-results email for a shared event, in HTML and in plain text. BuildHtmlAsync
 * loads an HTML template, fills the scalar event tokens, then inserts the winner line, leaderboard
 * rows and per-participant round tables built by the other methods. The totals list is treated as
 * already ranked: its order alone decides the winner and each rank, and nothing here sorts it.
 * Names pass through EmailTemplate.Safe before they become markup.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelreTix.Data.Models;

namespace StraightShot.Services;

public static class SharedEventResultsEmailBuilder
{
    public static string BuildWinnerText(List<SharedEventSummaryTotal> totals)
    {
        if (totals == null || totals.Count == 0)
            return "No results were recorded.";

        // The first entry is taken as the leader without comparing scores, so the list must
        // already be sorted best first.
        var top = totals[0];
        var topScore = top.EventTotal;

        // Every entry whose total equals the leader's counts as tied. For totals 50, 50 and 42,
        // the result is "Tie — A B, C D (50)".
        var ties = totals.Where(t => t.EventTotal == topScore).ToList();
        if (ties.Count > 1)
        {
            var names = string.Join(", ", ties.Select(t => $"{t.ParticipantFirstName} {t.ParticipantLastName}".Trim()));
            return $"Tie — {names} ({topScore})";
        }

        // Trim only strips the ends of the whole string. A missing first name loses its leading
        // space, but a missing last name leaves a double space before the score.
        return $"{top.ParticipantFirstName} {top.ParticipantLastName} ({topScore})".Trim();
    }

    public static string BuildLeaderboardRows(List<SharedEventSummaryTotal> totals)
    {
        if (totals == null || totals.Count == 0)
        {
            // The empty-state cell spans three columns to match the rank, name and total columns
            // of normal rows.
            return @"<tr><td colspan=""3"" style=""padding:12px; font-size:13px; color:#6b7280;"">
                        No totals found.
                     </td></tr>";
        }

        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < totals.Count; i++)
        {
            var t = totals[i];
            // Rank comes from list position, so tied totals still get distinct ranks 1, 2 and 3,
            // and only the first row gets the highlight and the bold total.
            var rank = i + 1;
            var isWinner = rank == 1;

            var rowBg = isWinner ? "background:#ecfdf5;" : "background:#ffffff;";
            // The name is escaped because these rows are later placed into the template without
            // further escaping. EventTotal is inserted as is.
            var name = EmailTemplate.Safe($"{t.ParticipantFirstName} {t.ParticipantLastName}".Trim());

            sb.AppendLine($@"
                    <tr style=""{rowBg}"">
                      <td style=""padding:10px 12px; font-size:13px; color:#111827;"">{rank}</td>
                      <td style=""padding:10px 12px; font-size:13px; color:#111827;"">{name}</td>
                      <td align=""right"" style=""padding:10px 12px; font-size:13px; color:#111827; font-weight:{(isWinner ? "700" : "400")};"">{t.EventTotal}</td>
                    </tr>");
        }

        return sb.ToString();
    }

    public static string BuildParticipantSections(List<SharedEventDetailRow> details)
    {
        if (details == null || details.Count == 0)
        {
            return @"<div style=""padding:12px 14px; border:1px solid #e5e7eb; border-radius:12px; color:#6b7280; font-size:13px;"">
                        No round details found.
                     </div>";
        }

        // Rows are grouped by trimmed full name, so two participants with the same name merge into
        // one section. Sections are then ordered alphabetically by that name.
        var grouped = details.GroupBy(d => $"{d.ParticipantFname} {d.ParticipantLname}".Trim()).OrderBy(g => g.Key);
        var sb = new System.Text.StringBuilder();

        foreach (var g in grouped)
        {
            var playerName = EmailTemplate.Safe(g.Key);

            sb.AppendLine($@"
                <div style=""margin-bottom:16px; border:1px solid #e5e7eb; border-radius:12px; overflow:hidden;"">
                  <div style=""background:#f3f4f6; padding:10px 12px; font-weight:bold; font-size:13px; color:#111827;"">
                    {playerName}
                  </div>

                  <table role=""presentation"" width=""100%"" cellspacing=""0"" cellpadding=""0"" border=""0"" style=""border-collapse:collapse;"">
                    <thead>
                      <tr style=""background:#ffffff;"">
                        <th align=""left"" style=""padding:10px 12px; font-size:12px; color:#374151; border-top:1px solid #e5e7eb;"">Round</th>
                        <th align=""right"" style=""padding:10px 12px; font-size:12px; color:#374151; border-top:1px solid #e5e7eb;"">Miss</th>
                        <th align=""right"" style=""padding:10px 12px; font-size:12px; color:#374151; border-top:1px solid #e5e7eb;"">Black</th>
                        <th align=""right"" style=""padding:10px 12px; font-size:12px; color:#374151; border-top:1px solid #e5e7eb;"">Blue</th>
                        <th align=""right"" style=""padding:10px 12px; font-size:12px; color:#374151; border-top:1px solid #e5e7eb;"">Red</th>
                        <th align=""right"" style=""padding:10px 12px; font-size:12px; color:#374151; border-top:1px solid #e5e7eb;"">Yellow</th>
                        <th align=""right"" style=""padding:10px 12px; font-size:12px; color:#374151; border-top:1px solid #e5e7eb;"">Total</th>
                      </tr>
                    </thead>
                    <tbody>");

            // Rounds sort numerically, so "10" comes after "2". A label that isn't an integer gets
            // int.MaxValue and sorts after all numbered rounds, giving for example "2", "10", "x".
            foreach (var r in g.OrderBy(x => int.TryParse(x.SharedShootRound, out var n) ? n : int.MaxValue))
            {
                sb.AppendLine($@"
                      <tr>
                        <td style=""padding:10px 12px; font-size:13px; color:#111827; border-top:1px solid #e5e7eb;"">{EmailTemplate.Safe(r.SharedShootRound)}</td>
                        <td align=""right"" style=""padding:10px 12px; font-size:13px; color:#111827; border-top:1px solid #e5e7eb;"">{r.Missed}</td>
                        <td align=""right"" style=""padding:10px 12px; font-size:13px; color:#111827; border-top:1px solid #e5e7eb;"">{r.Black}</td>
                        <td align=""right"" style=""padding:10px 12px; font-size:13px; color:#111827; border-top:1px solid #e5e7eb;"">{r.Blue}</td>
                        <td align=""right"" style=""padding:10px 12px; font-size:13px; color:#111827; border-top:1px solid #e5e7eb;"">{r.Red}</td>
                        <td align=""right"" style=""padding:10px 12px; font-size:13px; color:#111827; border-top:1px solid #e5e7eb;"">{r.Yellow}</td>
                        <td align=""right"" style=""padding:10px 12px; font-size:13px; color:#111827; border-top:1px solid #e5e7eb; font-weight:700;"">{r.SharedRoundSummary}</td>
                      </tr>");
            }

            // The participant total is recomputed here from the detail rows rather than read from
            // the totals list.
            var sectionTotal = g.Sum(x => x.SharedRoundSummary);

            // The label cell spans the six columns before Total so the sum lines up under the
            // Total column. This block also closes the table and section opened above.
            sb.AppendLine($@"
                  <tr style=""background:#f9fafb;"">
                    <td colspan=""6"" align=""right"" style=""padding:10px 12px; font-size:13px; color:#374151; border-top:1px solid #e5e7eb;"">
                      Participant Total
                    </td>
                    <td align=""right"" style=""padding:10px 12px; font-size:13px; color:#111827; border-top:1px solid #e5e7eb; font-weight:800;"">
                      {sectionTotal}
                    </td>
                  </tr>
                </tbody>
              </table>
            </div>");
        }

        return sb.ToString();
    }

    public static async Task<string> BuildHtmlAsync(FinalSharedEventResults results, string recipientName)
    {
        var template = await EmailTemplate.LoadFromRawAsync("final_results_template.html");

        var e = results.Event;
        var winnerText = BuildWinnerText(results.Totals);
        var leaderboardRows = BuildLeaderboardRows(results.Totals);
        var participantSections = BuildParticipantSections(results.Details);

        var html = template;
        html = EmailTemplate.ReplaceToken(html, "{{RecipientName}}", recipientName);
        // When results.Event is null, the name falls back to "Shared Event". The other tokens
        // become empty, because the null-conditional on value-type members yields null, which ??
        // then replaces.
        html = EmailTemplate.ReplaceToken(html, "{{EventName}}", e?.SharedEventName ?? "Shared Event");
        html = EmailTemplate.ReplaceToken(html, "{{EventType}}", e?.EventTypeName ?? "");
        html = EmailTemplate.ReplaceToken(html, "{{Distance}}", e?.SharedEventDistance.ToString() ?? "");
        html = EmailTemplate.ReplaceToken(html, "{{DistanceUnit}}", e?.SharedEventDistanceUnit ?? "");
        html = EmailTemplate.ReplaceToken(html, "{{ArrowsPerRound}}", e?.SharedEventNumArrows.ToString() ?? "");
        html = EmailTemplate.ReplaceToken(html, "{{Rounds}}", e?.SharedRoundsToCompleted.ToString() ?? "");
        html = EmailTemplate.ReplaceToken(html, "{{Status}}", e?.SharedEventStatus ?? "");

        // The winner text is escaped here because ReplaceRaw inserts it unchanged and
        // BuildWinnerText does not escape names.
        html = EmailTemplate.ReplaceRaw(html, "{{WinnerText}}", EmailTemplate.Safe(winnerText));

        // Raw HTML blocks (no escaping)
        html = EmailTemplate.ReplaceRaw(html, "{{LeaderboardRows}}", leaderboardRows);
        // The generated blocks are inserted after all token replacements, so placeholder-like text
        // inside names or round labels is never picked up by the calls above.
        html = EmailTemplate.ReplaceRaw(html, "{{ParticipantSections}}", participantSections);

        return html;
    }

    /// <summary>
    /// Plain-text version of the same results. Names are written unescaped, and the winner line
    /// takes the first totals entry as is, without the tie wording used in the HTML.
    /// </summary>
    public static string BuildText(FinalSharedEventResults results, string recipientName)
    {
        var e = results.Event;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Hi {recipientName},");
        sb.AppendLine();
        sb.AppendLine($"The shared event \"{e?.SharedEventName}\" is complete. Final results:");
        sb.AppendLine();
        sb.AppendLine($"Event Type: {e?.EventTypeName}");
        sb.AppendLine($"Distance: {e?.SharedEventDistance} {e?.SharedEventDistanceUnit}");
        sb.AppendLine($"Arrows per Round: {e?.SharedEventNumArrows}");
        sb.AppendLine($"Rounds: {e?.SharedRoundsToCompleted}");
        sb.AppendLine($"Status: {e?.SharedEventStatus}");
        sb.AppendLine();

        // results.Totals is read without a null check. An empty list prints "No totals found." in
        // place of the winner and leaderboard.
        if (results.Totals.Count > 0)
        {
            var winner = results.Totals[0];
            sb.AppendLine($"Winner: {winner.ParticipantFirstName} {winner.ParticipantLastName} ({winner.EventTotal})");
            sb.AppendLine();
            sb.AppendLine("Leaderboard:");
            // As in the HTML leaderboard, ranks follow list position, numbered from 1.
            for (int i = 0; i < results.Totals.Count; i++)
            {
                var t = results.Totals[i];
                sb.AppendLine($"{i + 1}. {t.ParticipantFirstName} {t.ParticipantLastName} - {t.EventTotal}");
            }
        }
        else
        {
            sb.AppendLine("No totals found.");
        }

        sb.AppendLine();
        sb.AppendLine("— Straight Shot");

        return sb.ToString();
    }
}
