/*
 * Checks AsyncLock through its Busy flag and the disposable holder that LockAsync yields. A second
 * LockAsync stays pending while the first holder lives and completes once that holder is disposed.
 * A cancelled wait throws OperationCanceledException and leaves the lock free to take again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zalmerix.Support;

namespace Zalmerix.Tests
{
    public class AsyncLockTests
    {
        [Fact]
        public async Task ASecondLockWaitsForTheFirstToBeReleased()
        {
            using var locker = new AsyncLock();
            Assert.False(locker.Busy);
            var first = await locker.LockAsync();
            Assert.True(locker.Busy);

            var second = locker.LockAsync();
            // The 50 ms pause gives a wrongly granted second lock time to complete before
            // IsCompleted is checked.
            await Task.Delay(50);
            Assert.False(second.IsCompleted);

            first.Dispose();
            (await second.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
            // Busy turns false only after the second holder is disposed as well.
            Assert.False(locker.Busy);
        }

        [Fact]
        public async Task ACancelledWaitTakesNoLock()
        {
            using var locker = new AsyncLock();
            var held = await locker.LockAsync();
            using var cts = new CancellationTokenSource();
            var waiting = locker.LockAsync(cts.Token);
            cts.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);

            held.Dispose();
            // The second Dispose of the same holder is deliberate; the checks after it expect no
            // exception, Busy false, and a lock that can still be taken.
            held.Dispose();
            Assert.False(locker.Busy);
            using (await locker.LockAsync())
                Assert.True(locker.Busy);
        }
    }
}
