/*
 * Computes run times for a ScheduleDto. NextAfter returns the first run strictly after a given
 * moment, never earlier than StartAt and always at StartAt's time of day. Preview chains NextAfter
 * calls to list upcoming runs, and Describe builds a one-line summary. NextAfter returns null for
 * a Once schedule already past, for an unknown recurrence, or when a bounded weekly or monthly
 * search finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoDeployKit.Shared;

/// <summary>Next-run calculation and a readable description for a schedule.</summary>
public static class ScheduleMath
{
    public static DateTime? NextAfter(ScheduleDto s, DateTime after)
    {
        DateTime start = s.StartAt;
        TimeSpan timeOfDay = start.TimeOfDay;
        switch (s.Recurrence)
        {
            case ScheduleRecurrence.Once:
                return start > after ? start : null;

            case ScheduleRecurrence.Daily:
            {
                // The search starts from the later of StartAt's date and after's date. For
                // example, with a start of Mar 1 09:00 and after set to Mar 5 10:00, the first
                // candidate is Mar 5 09:00, which is not after the given moment, so the loop moves
                // it to Mar 6 09:00.
                DateTime next = (after < start ? start.Date : after.Date) + timeOfDay;
                if (next < start)
                {
                    next = start;
                }

                while (next <= after)
                {
                    next = next.AddDays(1);
                }

                return next;
            }

            case ScheduleRecurrence.Weekly:
            {
                // With no weekdays chosen, the schedule repeats on StartAt's weekday.
                HashSet<DayOfWeek> days = s.DaysOfWeek.Count > 0
                    ? s.DaysOfWeek.ToHashSet()
                    : new HashSet<DayOfWeek> { start.DayOfWeek };
                DateTime candidate = (after < start ? start.Date : after.Date) + timeOfDay;
                // Fifteen consecutive days span more than two weeks, so every weekday in the set
                // is reached.
                for (int i = 0; i < 15; i++)
                {
                    // A candidate on after's own date but at an earlier time fails the "> after"
                    // check and moves on to the next day.
                    if (candidate >= start && candidate > after && days.Contains(candidate.DayOfWeek))
                    {
                        return candidate;
                    }

                    candidate = candidate.AddDays(1);
                }

                return null;
            }

            case ScheduleRecurrence.Monthly:
            {
                // A DayOfMonth outside 1–31 falls back to StartAt's day.
                int day = s.DayOfMonth >= 1 && s.DayOfMonth <= 31 ? s.DayOfMonth : start.Day;
                DateTime from = after < start ? start : after;
                DateTime month = new DateTime(from.Year, from.Month, 1);
                // The search covers up to 26 months, starting with the month of the later of
                // StartAt and after.
                for (int i = 0; i < 26; i++)
                {
                    // The day is clamped to the month's length, so day 31 in February 2024 becomes
                    // Feb 29.
                    int dayInMonth = Math.Min(day, DateTime.DaysInMonth(month.Year, month.Month));
                    DateTime candidate = new DateTime(month.Year, month.Month, dayInMonth) + timeOfDay;
                    if (candidate >= start && candidate > after)
                    {
                        return candidate;
                    }

                    month = month.AddMonths(1);
                }

                return null;
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// Each call starts strictly after the previous run, so the list is increasing. It stops early
    /// when NextAfter returns null, which gives a Once schedule at most one entry; a count of zero
    /// or less yields an empty list.
    /// </summary>
    public static List<DateTime> Preview(ScheduleDto s, DateTime from, int count)
    {
        List<DateTime> runs = new();
        DateTime cursor = from;
        for (int i = 0; i < count; i++)
        {
            DateTime? next = NextAfter(s, cursor);
            if (!next.HasValue)
            {
                break;
            }

            runs.Add(next.Value);
            cursor = next.Value;
        }

        return runs;
    }

    public static string Describe(ScheduleDto s)
    {
        // Uses the current culture's AM/PM designator.
        string time = s.StartAt.ToString("h:mm tt");
        switch (s.Recurrence)
        {
            case ScheduleRecurrence.Once:
                return $"Once on {s.StartAt:ddd MMM d, yyyy} at {time}";

            case ScheduleRecurrence.Daily:
                return "Daily at " + time;

            case ScheduleRecurrence.Weekly:
            {
                List<DayOfWeek> days = s.DaysOfWeek.Count > 0
                    ? s.DaysOfWeek
                    : new List<DayOfWeek> { s.StartAt.DayOfWeek };
                // ((int)d + 6) % 7 maps Monday to 0 and Sunday to 6, so days are listed Monday
                // first as three-letter enum names such as "Mon".
                return "Weekly on "
                    + string.Join(", ", days.OrderBy(d => ((int)d + 6) % 7).Select(d => d.ToString().Substring(0, 3)))
                    + " at " + time;
            }

            case ScheduleRecurrence.Monthly:
            {
                // Uses the same fallback as NextAfter, so the description and the computed runs
                // agree on the day.
                int day = s.DayOfMonth < 1 || s.DayOfMonth > 31 ? s.StartAt.Day : s.DayOfMonth;
                return $"Monthly on day {day} at {time}";
            }

            default:
                // An unrecognised recurrence is described by its enum name.
                return s.Recurrence.ToString();
        }
    }
}
