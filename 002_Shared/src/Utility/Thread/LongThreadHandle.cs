namespace Shared.Utility.Thread
{
    /// <summary>
    /// The thread LongThread started; Wait blocks until it ends.
    /// </summary>
    public class LongThreadHandle
    {
        private readonly System.Threading.Thread _thread;

        public LongThreadHandle(System.Threading.Thread thread)
        {
            _thread = thread;
        }

        public void Wait()
        {
            _thread.Join();
        }
    }
}
