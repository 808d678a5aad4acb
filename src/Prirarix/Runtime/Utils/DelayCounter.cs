/*
 * Runs a callback once after a delay. Each new start cancels the pending one, so only the latest
 * request fires.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Prirarix.Runtime.Utils.Extensions;

namespace Prirarix.Runtime.Utils
{
    public class DelayCounter
    {
        private CancellationTokenSource _cancellationTokenSource;

        public void StartDelayCounting(float delaySeconds, Action onDelayElapsed)
        {
            StartDelayCountingAsync(delaySeconds, onDelayElapsed).Except();
        }
        
        /// <summary>
        /// For example, start with 2 seconds, then start again 1 second later; the first delay is
        /// cancelled and the callback runs about 3 seconds after the first call. The delay is
        /// truncated to whole milliseconds, so 1.5 becomes 1500.
        /// </summary>
        private async Task StartDelayCountingAsync(float delaySeconds, Action onDelayElapsed)
        {
            lock (_lock)
            {
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource = new CancellationTokenSource();
            }

            // Cancellation ends the wait silently and skips the callback.
            try
            {
                await Task.Delay((int)(delaySeconds * 1000), _cancellationTokenSource.Token);
                onDelayElapsed?.Invoke();
            }
            catch (TaskCanceledException)
            {
            }
        }

        public void StopDelayCounting()
        {
            lock (_lock)
            {
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource = null;
            }
        }
        
        private readonly object _lock = new object();
    }
}
