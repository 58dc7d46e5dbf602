namespace Oblatix.ManicTime.Server.Models;

/// <summary>
/// Who changes a stored record, and when.
/// </summary>
public class AuditData
{
	public AuditModification Modification { get; private init; }

	public static AuditData Create(int userId, DateTime timestamp) => new() { Modification = new AuditModification(userId, timestamp) };
}

public record AuditModification(int ModifiedByUserId, DateTime ModifiedAt);
