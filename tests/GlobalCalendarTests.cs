/*
 * Runs the example host on XML content files and checks the HTML it returns: which events a login
 * sees, how the list of excluded sites is matched, which view the CalendarPeriod query value
 * picks, and that a date that can't be parsed puts the exception text into the output.
 */
using System.IO;
using GlobalCalendarHost;
using Microsoft.SharePoint;
using Xunit;

public class GlobalCalendarTests
{
    [Fact]
    public void MemberSeesTheEventsOfTheSitesThatHoldThem()
    {
        int disposed = SPSite.Disposed;
        string html = Program.Run("site.xml", "anna", "", "");
        // SPSite.Disposed is static and shared by every run, so it is read before the run and one
        // run is expected to add exactly four.
        Assert.Equal(disposed + 4, SPSite.Disposed);
        Assert.Contains("<a href=\"/Lists/Calendar/DispForm.aspx?ID=1\">Staff meeting</a> | 2026-12-14T09:00:00 | 2026-12-14T10:00:00 (end date: True) | Room 1 | Weekly | all day: False | recurrence: True", html);
        Assert.Contains("<a href=\"/sales/Lists/Calendar/DispForm.aspx?ID=1\">Trade fair</a> | 2026-12-15T00:00:00 | 2026-12-15T23:59:00 (end date: True) | Barcelona | Stand 12 | all day: True | recurrence: False", html);
        Assert.DoesNotContain("Interviews", html);
        Assert.DoesNotContain("Budget", html);
        Assert.Contains("Trade fair", Program.Run("site.xml", "jordi", "", ""));
    }

    [Fact]
    public void ExcludedSitesAreMatchedByNameOrTitle()
    {
        // A blank entry, spaces around entries and different letter case are expected not to stop
        // the sales and human resources sites from being left out.
        string html = Program.Run("site.xml", "jordi", "", " , SALES,human resources ");
        Assert.Contains("Staff meeting", html);
        Assert.DoesNotContain("Interviews", html);
        // With only "hr," excluded, the sales site's events still show.
        Assert.Contains("Trade fair", Program.Run("site.xml", "anna", "", "hr,"));
    }

    [Theory]
    [InlineData("CalendarPeriod=Day", "day")]
    [InlineData("CalendarPeriod=WEEK", "week")]
    [InlineData("CalendarPeriod=timeline", "timeline")]
    [InlineData("CalendarPeriod=year", "month")]
    [InlineData("", "month")]
    public void PeriodPicksTheView(string query, string view)
    {
        Assert.StartsWith("<p>View: " + view + "</p>", Program.Run("site.xml", "anna", query, ""));
    }

    [Fact]
    public void AnEventDateThatIsNotADateShowsTheError()
    {
        // A copy of the content file is written with one event date replaced by text that is not a
        // date.
        File.WriteAllText("bad.xml", File.ReadAllText("site.xml").Replace("2026-12-15T00:00:00", "tomorrow"));
        Assert.StartsWith("<b>Error</b> System.FormatException", Program.Run("bad.xml", "anna", "", ""));
    }
}
