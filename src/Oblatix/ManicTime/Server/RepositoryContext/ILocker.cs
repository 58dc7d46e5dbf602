using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Server.RepositoryContext;

public interface ILocker
{
	Task<IDisposable> LockAsync(CancellationToken cancellationToken);
}

/// <summary>
/// One lock over the store: holders run one at a time.
/// </summary>
public class Locker : ILocker
{
	readonly SemaphoreSlim _semaphore = new(1, 1);

	public async Task<IDisposable> LockAsync(CancellationToken cancellationToken)
	{
		await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
		return new SemaphoreRelease(_semaphore);
	}
}
