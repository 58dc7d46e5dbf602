/*
 * Wraps Identity's hasher without a user object. A hash reported as needing a rehash still
 * verifies; only Failed is rejected.
 */
using Microsoft.AspNetCore.Identity;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>Salted password hashes in ASP.NET Core Identity's format.</summary>
public class PasswordHasher
{
	private readonly PasswordHasher<object> _hasher = new();

	public string HashPassword(string password) => _hasher.HashPassword(null, password);

	public bool VerifyPassword(string hashedPassword, string password) =>
		_hasher.VerifyHashedPassword(null, hashedPassword, password) != PasswordVerificationResult.Failed;
}
