namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
	Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);
	/// <summary>Any stored user with this id, archived or deleted too; null when there is none.</summary>
	Task<ServerUser> GetAsync(int userId, CancellationToken cancellationToken);
	Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);
	/// <summary>Every stored user, archived and deleted ones too.</summary>
	Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);
	Task<IEnumerable<ServerUser>> GetAllAsync(CancellationToken cancellationToken);
	Task<ServerUser> GetByUsernameAsync(string username, CancellationToken cancellationToken);
	Task<ServerUser> GetByEmailAsync(string email, CancellationToken cancellationToken);
	Task<int?> GetUserIdByUsernameAsync(string username, CancellationToken cancellationToken);
	/// <summary>The users whose user name another user has too, case ignored.</summary>
	Task<IEnumerable<ServerUser>> GetDuplicateUsernamesAsync(CancellationToken cancellationToken);
	/// <summary>Adds a new user (Id 0) or overwrites the stored one; returns it with its Id.</summary>
	Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);
	Task<ServerUser> UpdateAsync(ServerUser user, CancellationToken cancellationToken);
	/// <summary>The modification (who and when) is not stored: no column keeps it.</summary>
	Task<ServerUser> UpdateAsync(ServerUser user, object modification, CancellationToken cancellationToken);
	Task RenameUsernameAsync(string oldUsername, string newUsername, CancellationToken cancellationToken);
	/// <summary>Removes the user's row.</summary>
	Task DeleteAsync(int userId, CancellationToken cancellationToken);
}
