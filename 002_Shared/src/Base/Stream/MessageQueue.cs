using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Shared.Base.Stream
{
    /// <summary>
    /// Queue in which Dequeue blocks until an item has been enqueued.
    /// </summary>
    public class MessageQueue<T> : IDisposable
    {
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();
        private readonly AutoResetEvent _takeEvent = new AutoResetEvent(false);

        public int Count => _queue.Count;

        public void Enqueue(T item)
        {
            _queue.Enqueue(item);
            _takeEvent.Set();
        }

        public T Dequeue()
        {
            if (_queue.IsEmpty)
            {
                // The auto-reset event wakes only one waiter. After Release, or if another thread
                // took the item first, the method returns default(T).
                _takeEvent.WaitOne();
            }
            else
            {
                _takeEvent.Reset();
            }
            _queue.TryDequeue(out T item);
            return item;
        }

        public void Dispose()
        {
            Release();
        }

        /// <summary>
        /// Wakes one blocked Dequeue, which then returns default when the queue is empty.
        /// </summary>
        public void Release()
        {
            _takeEvent.Set();
        }
    }
}
