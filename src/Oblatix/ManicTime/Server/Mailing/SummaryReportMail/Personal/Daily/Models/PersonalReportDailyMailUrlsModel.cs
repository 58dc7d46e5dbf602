/*
 * Carries the eight link strings of a daily personal report mail together as one immutable record.
 */
namespace Oblatix.ManicTime.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

public record PersonalReportDailyMailUrlsModel(string LeaveUrl, string StartEndUrl, string OvertimeUrl, string WorkplacesUrl, string ProductivityUrl, string ActiveTimeUrl, string CategoriesUrl, string TotalHoursUrl);
