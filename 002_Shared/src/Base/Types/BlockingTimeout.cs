using System;
using System.Threading;
using Shared.Debug;

namespace Shared.Base.Types
{
    /// <summary>
    /// Blocking wait whose length doubles after each uncancelled wait, starting at 1000 ms and
    /// capped at the maximum.
    /// </summary>
    internal class BlockingTimeout
    {
        private const int DefaultTimeout = 1000;
        private readonly int _maxTimeout;
        private int _currentTimeout = DefaultTimeout;
        private CancellationTokenSource _timeoutCancellationTokenSource = new CancellationTokenSource();

        public BlockingTimeout(int maxTimeout = 60000)
        {
            //1 minute
            _maxTimeout = maxTimeout;
        }

        public void Cancel()
        {
            _timeoutCancellationTokenSource.Cancel();
        }

        public void Timeout()
        {
            Log.Debug("Starting timeout");
            // WaitOne returns true only when Cancel was called during the wait.
            if (_timeoutCancellationTokenSource.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(_currentTimeout)))
            {
                Log.Debug("Timeout was cancelled!");
                // A cancelled source cannot be reused, so a new one is made before throwing; the
                // delay is not doubled on cancel.
                _timeoutCancellationTokenSource = new CancellationTokenSource();
                throw new OperationCanceledException();
            }
            // With the defaults the waits run 1000, 2000, 4000 and so on, up to 60000 ms.
            _currentTimeout *= 2;
            if (_currentTimeout > _maxTimeout)
            {
                _currentTimeout = _maxTimeout;
            }
            Log.Debug($"Timeout increased to '{_currentTimeout}'");
        }

        public void Reset()
        {
            // The logged value is the delay before it is reset.
            Log.Debug($"Timeout was reset to default value '{_currentTimeout}'");
            _currentTimeout = DefaultTimeout;
        }
    }
}
