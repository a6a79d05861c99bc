/*
 * Real clock for the scheduler: it gives the current UTC time and a semaphore wait whose task
 * yields false on timeout or is cancelled through the token.
 */
using System;
using System.Threading;
using Addin;

namespace App.Scheduling
{
    internal class SystemClock : TimeSourceBase
    {
        public DateTime GetUtcNow() { return DateTime.UtcNow; }

        public System.Threading.Tasks.Task<bool> WaitForSlotAsync(SemaphoreSlim semaphore, TimeSpan timeout, System.Threading.CancellationToken cancellationToken)
        {
            return semaphore.WaitAsync(timeout, cancellationToken);
        }
    }
}
