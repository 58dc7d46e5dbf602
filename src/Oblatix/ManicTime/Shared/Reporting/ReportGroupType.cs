namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>
/// Kind of report group; callers only pass it on as a number.
/// </summary>
public enum ReportGroupType
{
}
