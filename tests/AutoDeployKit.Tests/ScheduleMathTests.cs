/*
 * Checks ScheduleMath. NextAfter finds a schedule's next run strictly after a given time, Preview
 * lists the runs that follow, and Describe writes a schedule as text. The Schedule helper starts
 * every schedule on a Saturday at 09:00 and turns a comma-separated list of DayOfWeek names into
 * the schedule's days.
 */
using System.Globalization;
using AutoDeployKit.Shared;

namespace AutoDeployKit.Tests;

public class ScheduleMathTests
{
    static DateTime At(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture);

    static ScheduleDto Schedule(ScheduleRecurrence r, string days = "", int dayOfMonth = 1) => new()
    {
        Recurrence = r,
        StartAt = At("2026-01-10 09:00"),   // a Saturday
        DaysOfWeek = days.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<DayOfWeek>).ToList(),
        DayOfMonth = dayOfMonth,
    };

    /// <summary>
    /// A run exactly at the given time does not count, so 09:00 moves on to the next day. A time
    /// before the start yields the start itself. A weekly schedule with no days falls back to the
    /// start's weekday. A one-time run that has already come gives null.
    /// </summary>
    [Theory]
    [InlineData(ScheduleRecurrence.Daily, "", "2026-03-05 08:00", "2026-03-05 09:00")]
    [InlineData(ScheduleRecurrence.Daily, "", "2026-03-05 09:00", "2026-03-06 09:00")]
    [InlineData(ScheduleRecurrence.Daily, "", "2025-12-01 12:00", "2026-01-10 09:00")]
    [InlineData(ScheduleRecurrence.Weekly, "Monday,Wednesday", "2026-01-14 09:30", "2026-01-19 09:00")]
    [InlineData(ScheduleRecurrence.Weekly, "", "2026-01-10 10:00", "2026-01-17 09:00")]
    [InlineData(ScheduleRecurrence.Once, "", "2026-01-09 00:00", "2026-01-10 09:00")]
    [InlineData(ScheduleRecurrence.Once, "", "2026-01-10 09:00", null)]
    public void NextAfter_FindsTheNextRun(ScheduleRecurrence r, string days, string after, string? expected)
    {
        Assert.Equal(expected is null ? null : At(expected), ScheduleMath.NextAfter(Schedule(r, days), At(after)));
    }

    [Fact]
    public void Monthly_OnThe31st_UsesTheLastDayOfShortMonthsOnly()
    {
        // Day 31 clamps to the last day of a shorter month and goes back to the 31st in any month
        // that has one.
        var runs = ScheduleMath.Preview(Schedule(ScheduleRecurrence.Monthly, dayOfMonth: 31), At("2026-01-20 00:00"), 3);

        Assert.Equal([At("2026-01-31 09:00"), At("2026-02-28 09:00"), At("2026-03-31 09:00")], runs);
    }

    [Theory]
    [InlineData(ScheduleRecurrence.Once, "", 1, "Once on Sat Jan 10, 2026 at 9:00 AM")]
    [InlineData(ScheduleRecurrence.Daily, "", 1, "Daily at 9:00 AM")]
    [InlineData(ScheduleRecurrence.Weekly, "Sunday,Wednesday,Monday", 1, "Weekly on Mon, Wed, Sun at 9:00 AM")]
    [InlineData(ScheduleRecurrence.Weekly, "", 1, "Weekly on Sat at 9:00 AM")]
    [InlineData(ScheduleRecurrence.Monthly, "", 0, "Monthly on day 10 at 9:00 AM")]
    public void Describe_ReadsAsPlainText(ScheduleRecurrence r, string days, int dayOfMonth, string expected)
    {
        var saved = CultureInfo.CurrentCulture;
        // The invariant culture fixes the day names, month names and AM/PM style that the expected
        // text uses. The old culture is restored even when the assertion fails. A day of month of
        // 0 falls back to the start's day.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { Assert.Equal(expected, ScheduleMath.Describe(Schedule(r, days, dayOfMonth))); }
        finally { CultureInfo.CurrentCulture = saved; }
    }
}
