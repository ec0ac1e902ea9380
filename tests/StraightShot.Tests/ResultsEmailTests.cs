/*
 * Checks two static helpers of the results e-mail builder: the winner line, which reports an empty
 * list and a shared top total as a tie, and the leaderboard rows, where participant names come out
 * HTML-encoded and totals sit in bold cells.
 */
using SelreTix.Data.Models;
using StraightShot.Services;

namespace StraightShot.Tests;

/// <summary>The rules of the final results e-mail: the winner, ties, and names made safe for HTML.</summary>
public class ResultsEmailTests
{
    static SharedEventSummaryTotal Total(string first, string last, int total) =>
        new() { ParticipantFirstName = first, ParticipantLastName = last, EventTotal = total };

    [Fact]
    public void Winner_text_reports_ties_and_leaderboard_names_are_html_encoded()
    {
        Assert.Equal("No results were recorded.", SharedEventResultsEmailBuilder.BuildWinnerText(new()));
        // Al Bee and Cy Dee share the top total of 9, so both names join the tie line with that
        // total, and Ed Eff's 5 is left out.
        Assert.Equal("Tie — Al Bee, Cy Dee (9)", SharedEventResultsEmailBuilder.BuildWinnerText(
            new() { Total("Al", "Bee", 9), Total("Cy", "Dee", 9), Total("Ed", "Eff", 5) }));

        string rows = SharedEventResultsEmailBuilder.BuildLeaderboardRows(new() { Total("Al", "<Bee & Co>", 9) });
        Assert.Contains(">Al &lt;Bee &amp; Co&gt;</td>", rows);
        Assert.Contains("font-weight:700;\">9</td>", rows);
    }
}
