namespace Oblatix.ManicTime.Shared.Users;

/// <summary>Where a user comes from: the local store, a directory or a client.</summary>
public interface IUserSource
{
	string UserType { get; }
	string UserKey { get; }
	string Username { get; }
	DomainUserSourceType SourceType { get; }

	/// <summary>Null when the source has no details to give.</summary>
	Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult<UserDetails>(null);
}

public enum DomainUserSourceType
{
	Empty,
	Local,
	ExternalUserSource
}

public record UserDetails(string Name, string Email);
