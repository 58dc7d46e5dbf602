using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One lock per key: holders of the same key run one at a time, other keys do not wait.
/// </summary>
public class AsyncLockWithKey(bool ignoreCase)
{
	readonly ConcurrentDictionary<string, SemaphoreSlim> _semaphores = new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

	/// <summary>
	/// Blocks until the key is free; disposing the result frees it again.
	/// </summary>
	public IDisposable AcquireLock(string key)
	{
		var semaphore = _semaphores.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
		semaphore.Wait();
		return new SemaphoreRelease(semaphore);
	}
}

sealed class SemaphoreRelease(SemaphoreSlim semaphore) : IDisposable
{
	public void Dispose() => semaphore.Release();
}
