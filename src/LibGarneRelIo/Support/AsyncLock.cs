using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalmerix.Support
{
	/// <summary>
	/// A lock that is awaited instead of blocking the thread. The holder releases it by disposing
	/// what LockAsync gives; it is not reentrant.
	/// </summary>
	public sealed class AsyncLock : IDisposable
	{
		readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

		public Task<IDisposable> LockAsync()
		{
			return LockAsync(CancellationToken.None);
		}

		/// <summary>
		/// A cancelled token ends the wait with OperationCanceledException, and the lock is not
		/// taken.
		/// </summary>
		public async Task<IDisposable> LockAsync(CancellationToken token)
		{
			await semaphore.WaitAsync(token).ConfigureAwait(false);
			return new Releaser(semaphore);
		}

		public bool Busy {
			get { return semaphore.CurrentCount == 0; }
		}

		public void Dispose()
		{
			semaphore.Dispose();
		}

		sealed class Releaser : IDisposable
		{
			SemaphoreSlim semaphore;

			public Releaser(SemaphoreSlim semaphore)
			{
				this.semaphore = semaphore;
			}

			// A second Dispose does nothing, so one holder releases the lock once.
			public void Dispose()
			{
				Interlocked.Exchange(ref semaphore, null)?.Release();
			}
		}
	}
}
