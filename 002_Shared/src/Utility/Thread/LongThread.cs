using System;

namespace Shared.Utility.Thread
{
    /// <summary>
    /// Runs a long-lived body on its own named thread instead of the thread pool.
    /// </summary>
    public static class LongThread
    {
        public static LongThreadHandle Run(Action body, string name)
        {
            var thread = new System.Threading.Thread(() => body()) { Name = name, IsBackground = true };
            thread.Start();
            return new LongThreadHandle(thread);
        }
    }
}
