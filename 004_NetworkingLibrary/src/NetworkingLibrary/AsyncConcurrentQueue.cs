/*
 * Lets async consumers await items from a FIFO queue: each queued item is matched by one semaphore
 * release, and DequeueAsync takes a slot from the semaphore before dequeuing, so waiters sleep
 * while the queue is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RalraDor.Network.CommonLibrary
{


public class AsyncConcurrentQueue<T>
{
    private readonly SemaphoreSlim _sem;
    private readonly ConcurrentQueue<T> _que;

    public int Count => _que.Count;

    public AsyncConcurrentQueue()
    {
        _sem = new SemaphoreSlim(0);
        _que = new ConcurrentQueue<T>();
    }

    public void Enqueue(T item)
    {
        _que.Enqueue(item);
        // Released only after the item is queued, so a woken waiter finds it.
        _sem.Release();
    }

    public void EnqueueRange(IEnumerable<T> source)
    {
        Int32 len = 0;
        foreach (T item in source)
        {
            _que.Enqueue(item);
            len++;
        }

        _sem.Release(len);
    }

    public async Task<T> DequeueAsync(CancellationToken cancellationToken = default)
    {
        while(!cancellationToken.IsCancellationRequested)
        {
            await _sem.WaitAsync(cancellationToken);
            if (_que.TryDequeue(out T item))
                return item;
        }

        // Reached when the token was already cancelled; cancellation during the wait instead comes
        // out of WaitAsync as OperationCanceledException.
        throw new Exception("Dequeue was Canceled by CancellationToken");

    }
}

}
