namespace Oblatix.ManicTime.Shared.Events;

/// <summary>
/// Handed to a user source that builds a new user's details; nothing here sends through it yet.
/// </summary>
public class NotificationSender
{
}
