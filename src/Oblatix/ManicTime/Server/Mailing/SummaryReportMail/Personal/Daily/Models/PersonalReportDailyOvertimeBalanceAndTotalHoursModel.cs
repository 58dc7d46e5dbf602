/*
 * Turns daily overtime balances and total hours, held as time spans, into display strings for the
 * daily personal report mail.
 */
using System;
using Oblatix.ManicTime.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

namespace Oblatix.ManicTime.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

public record PersonalReportDailyOvertimeBalanceAndTotalHoursModel(
    string WeeklyOvertimeBalance,
    string MonthlyOvertimeBalance,
    string WeeklyTotalHours,
    string MonthlyTotalHours,
    bool IsOverTimeDefined)
{
    /// <summary>
    /// Rounds each span's TotalHours to two decimals and appends "h": 1h20m gives 1.333…, which
    /// becomes "1.33h". The decimal separator follows the current culture.
    /// </summary>
    public static PersonalReportDailyOvertimeBalanceAndTotalHoursModel Create(PersonalReportDayOvertimeBalanceAndTotalHours data)
        => new(
            Math.Round(data.WeeklyOvertimeBalance.TotalHours, 2) + "h",
            Math.Round(data.MonthlyOvertimeBalance.TotalHours, 2) + "h",
            Math.Round(data.WeeklyTotalHours.TotalHours, 2) + "h",
            Math.Round(data.MonthlyTotalHours.TotalHours, 2) + "h",
            data.IsOverTimeDefined
        );
}
