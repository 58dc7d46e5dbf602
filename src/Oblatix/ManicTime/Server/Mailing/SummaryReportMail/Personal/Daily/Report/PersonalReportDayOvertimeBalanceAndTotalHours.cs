using System;

namespace Oblatix.ManicTime.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

/// <summary>A day's overtime balances and total hours for the personal daily report.</summary>
public class PersonalReportDayOvertimeBalanceAndTotalHours
{
    public TimeSpan WeeklyOvertimeBalance { get; set; }
    public TimeSpan MonthlyOvertimeBalance { get; set; }
    public TimeSpan WeeklyTotalHours { get; set; }
    public TimeSpan MonthlyTotalHours { get; set; }
    public bool IsOverTimeDefined { get; set; }
}
