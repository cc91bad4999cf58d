/*
 * Calls a function up to maxAttempts times, sleeping for a growing delay before each retry, and
 * keeps the first result that does not throw. Each failure is logged. If every attempt fails,
 * Value stays default(T).
 */
using System;
using System.Threading;

namespace Quest.Reactive
{
    public class RetryHelper<T>
    {
        public T Value { get; protected set; }

        public RetryHelper(Func<T> func, int maxAttempts = 5, int baseMillisecondsInterval = 500)
        {
            for (int i = 0; i < maxAttempts; i++)
            {
                try
                {
                    // The delay is 3^i times the base. With the 500 ms default, retries wait 1.5
                    // s, 4.5 s, 13.5 s and 40.5 s, so five failed attempts take about 60 s in all.
                    if (i > 0) { Thread.Sleep((int)Math.Pow(3, i) * baseMillisecondsInterval); }

                    if (log.DebugEnabled) { log.Debug($"Reactive.Telemetry.RetryHelper.RetryHelper(...) Retry {func.ToString()} for {(i + 1).ToString()} attempts."); }

                    Value = func.Invoke();

                    if (log.DebugEnabled) { log.Debug($"Reactive.Telemetry.RetryHelper.RetryHelper(...) Value returned from {func.ToString()} is {Value?.ToString()}"); }

                    // Stops at the first success, so later attempts never run.
                    break;
                }
                catch (Exception e)
                {
                    log.Error($"Reactive.Telemetry.RetryHelper.RetryHelper(...) {nameof(RetryHelper<T>)} failed.", e);
                }
            }
        }


        static Log log = Log.Get();
    }
}
