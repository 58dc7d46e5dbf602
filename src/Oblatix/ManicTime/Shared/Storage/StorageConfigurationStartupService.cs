using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.EntityFramework;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.Storage;

/// <summary>
/// Makes the database ready at start: its folder and, when the file is new, its schema.
/// </summary>
public class StorageConfigurationStartupService(Func<DatabaseContext> databaseContextFactory) : IStartupService
{
	/// <summary>The storage provider; SQLite is the one this server has.</summary>
	public static string DefaultProviderName { get; set; } = "SQLite";

	public async Task StartAsync(CancellationToken cancellationToken)
	{
		await using var databaseContext = databaseContextFactory();
		Directory.CreateDirectory(Path.GetDirectoryName(databaseContext.Database.GetDbConnection().DataSource)!);
		await databaseContext.Database.EnsureCreatedAsync(cancellationToken);
	}

	public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
