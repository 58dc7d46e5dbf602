/*
 * Carries the fixed text that is logged for an application stop.
 */
namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public class ApplicationStopLogEntry
{
    public string Text => "Application stopped.";
}
