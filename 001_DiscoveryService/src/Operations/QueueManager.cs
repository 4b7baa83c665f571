/*
 * A blocking FIFO queue: Enqueue adds under a lock and then releases one semaphore count, and
 * Dequeue waits on that semaphore, so it blocks until an item is there.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DiscoveryService.Operations
{
    class QueueManager<T>
    {
        private Queue<T> _queue = new Queue<T>();
        private Semaphore _sem = new Semaphore(0, Int32.MaxValue);

        public void Enqueue(T item)
        {
            lock (_queue)
            {
                _queue.Enqueue(item);
            }
            _sem.Release();
        }

        public T Dequeue()
        {
            _sem.WaitOne();
            lock (_queue)
            {
                return _queue.Dequeue();
            }
        }


    }
}
