/*
 * Runs an action up to maxAttemptCount times, waiting retryInterval before every attempt after the
 * first, and returns on the first success. Each failure is collected. If every attempt fails, the
 * failures are thrown together in one AggregateException. With a count of zero or less, nothing
 * runs and an empty AggregateException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AoE3ImpModPatcher.Helpers
{
    public static class Retry
    {
        public static async Task<T> Do<T>(
            Func<T> action,
            TimeSpan retryInterval,
            int maxAttemptCount = 3)
        {
            var exceptions = new List<Exception>();

            for (var attempted = 0; attempted < maxAttemptCount; attempted++)
                try
                {
                    if (attempted > 0) await Task.Delay(retryInterval);
                    return action();
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }

            throw new AggregateException(exceptions);
        }

        public static Task Do(
            Action action,
            TimeSpan retryInterval,
            int maxAttemptCount = 3)
        {
            // Wraps the synchronous action as one that returns an already completed Task, so it
            // reuses an async retry loop.
            return Do(() =>
            {
                action();
                return Task.CompletedTask;
            }, retryInterval, maxAttemptCount);
        }

        public static async Task Do(
            Func<Task> action,
            TimeSpan retryInterval,
            int maxAttemptCount = 3)
        {
            var exceptions = new List<Exception>();

            for (var attempted = 0; attempted < maxAttemptCount; attempted++)
                try
                {
                    if (attempted > 0) await Task.Delay(retryInterval);
                    // Awaiting here means a fault in the returned task also counts as a failed
                    // attempt.
                    await action();
                    return;
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }

            throw new AggregateException(exceptions);
        }
    }
}
