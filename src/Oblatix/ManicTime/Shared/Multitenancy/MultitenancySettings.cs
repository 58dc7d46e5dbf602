/*
 * Reads the multitenancy flags and the tenant name from the global app settings, and looks tenant
 * scopes up in the database. Each settings property takes a fresh snapshot, so a changed setting
 * shows on the next read. Each scope lookup opens its own short-lived database context and returns
 * null when no row matches.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.EntityFramework;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
	bool IsMultitenancyEnabled { get; }

	/// <summary>
	/// This is a default interface member that aliases IsMultitenancyEnabled, so implementers need
	/// not write it.
	/// </summary>
	bool Enabled => IsMultitenancyEnabled;

	bool LicenseProvidedByPerpetual { get; }

	string TenantName { get; }
}

/// <summary>
/// Multitenancy as the global settings give it.
/// </summary>
public class MultitenancySettings(GlobalAppSettings globalAppSettings) : IMultitenancySettings
{
	public bool IsMultitenancyEnabled => globalAppSettings.GetSnapshot().MultitenancyEnabled();

	/// <summary>
	/// The setting key is the property's own name, so renaming the property changes which key is
	/// read.
	/// </summary>
	public bool LicenseProvidedByPerpetual => globalAppSettings.GetSnapshot().Get<bool>(nameof(LicenseProvidedByPerpetual));

	public string TenantName => globalAppSettings.GetSnapshot().Get<string>(nameof(TenantName));
}

public class MultitenancyScope
{
	[Key]
	public int Id { get; set; }

	/// <summary>
	/// A null value marks the vendor's own scope, which GetVendorScopeAsync looks for.
	/// </summary>
	public string? DbName { get; set; }

	public int VendorID { get; set; }
}

public interface IMultitenancyDatabase
{
	Task<MultitenancyScope> GetScopeByNameAsync(string name, CancellationToken cancellationToken);

	Task<MultitenancyScope> GetVendorScopeAsync(CancellationToken cancellationToken);
}

public class MultitenancyDatabase(Func<DatabaseContext> databaseContextFactory) : IMultitenancyDatabase
{
	public async Task<MultitenancyScope> GetScopeByNameAsync(string name, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// Under EF Core's default null semantics, a null name matches the scope without a
		// database, just as GetVendorScopeAsync does.
		return await context.MultitenancyScopes.FirstOrDefaultAsync(s => s.DbName == name, cancellationToken);
	}

	/// <summary>
	/// The vendor's own scope is the one without a tenant database.
	/// </summary>
	public async Task<MultitenancyScope> GetVendorScopeAsync(CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		return await context.MultitenancyScopes.FirstOrDefaultAsync(s => s.DbName == null, cancellationToken);
	}
}
