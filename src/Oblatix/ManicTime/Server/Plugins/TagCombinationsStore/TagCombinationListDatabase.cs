using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.EntityFramework;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public class TagCombinationList
{
	[Key]
	public int Id { get; set; }
}

public class TagCombinationListDatabase(Func<DatabaseContext> databaseContextFactory)
{
	/// <summary>
	/// One database serves the tenant, so all its tag combination lists go.
	/// </summary>
	public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		await context.TagCombinationLists.ExecuteDeleteAsync(cancellationToken);
	}
}
