using System;

namespace Windows.Shared.Pipe
{
    /// <summary>
    /// Work to run under the identity of the pipe's client.
    /// </summary>
    public class ImpersonateScope
    {
        private readonly Action _action;

        public ImpersonateScope(Action action)
        {
            _action = action;
        }

        public void Run() => _action();
    }
}
