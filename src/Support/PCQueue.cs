using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Lightweight, drop-in, Producer–Consumer queue for serializing work without blocking callers.
    /// - Enqueue(item): hands work off to a single background consumer.
    /// - Stop(): completes the queue and joins the thread (graceful).
    /// - Clear(): drops any pending items.
    /// 
    /// Example use:
    /// 
    ///         public SOLNOTECStopwatch() {
    ///             //...
    ///             workChirpQueue = new PCQueue<Action>("cncl " + jsonRecord.name,
    ///                                                 ThreadPriority.Normal);
    ///         }
    ///         public void chirp(string action) {
    ///             //...
    ///             workChirpQueue.Enqueue(() => _cncl.send(request));
    ///         }
    ///         //...
    ///         public void Dispose() { workChirpQueue.Dispose(); workChirpQueue = null;}
    /// 
    /// Crestron-safe PCQueue: BlockingCollection-backed Producer–Consumer.
    /// - Enqueue(item): hands off work to a single consumer thread (no blocking on caller).
    /// - Stop(): Stops consumption and releases the thread.
    ///           Types are responsible for calling Stop() when done.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        /// <summary>Invoked on the consumer thread for each dequeued item.</summary>
        public Action<T> onDequeued;

        /// <summary>Optional diagnostic logger.</summary>
        public Action<string> onConsole;

        /// <summary>Optional exception logger.</summary>
        public Action<string, Exception> onException;

        private string name;
        private Thread worker;
        private BlockingCollection<T> queue;

        /// <summary>
        /// Call to create and START new PCQ - default is NORMAL priority and MAX 100 hard queue stack
        /// Hard-code in driver if more priority is preferable; param 'max' is rarely needed
        /// </summary>
        /// <param name="name">Name of the queue for logging</param>
        /// <param name="priority">Priority of the consumer thread</param>
        /// <param name="max">Maximum number of queued items</param>
        public PCQueue(string name, ThreadPriority priority = ThreadPriority.Normal, int max = 100)
        {
            Name = name;
            // Bounded at max; Enqueue blocks the caller once full, while TryEnqueue returns false.
            Queue = new BlockingCollection<T>(max);

            // single-threaded consumer (dedicated for each PCQueue instance)
            Worker = new Thread(Consumer) { IsBackground = true, Priority = priority };
            Worker.Start();
        }

        private string Name { get { return name; } set { name = value; } }
        private Thread Worker { get { return worker; } set { worker = value; } }
        private BlockingCollection<T> Queue { get { return queue; } set { queue = value; } }


        public void Stop()
        {
            try
            {
                // Only the first call completes adding; later calls return at once.
                if (Queue.IsAddingCompleted) return;
                Queue.CompleteAdding();
                // Joining from the worker itself would deadlock, so the join is skipped inside
                // onDequeued.
                if (Thread.CurrentThread != Worker)
                    Worker?.Join(1000); // optional short grace
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Drains and discards any items that are currently queued (but not in-flight).
        /// Safe to call while the queue is running. 
        /// Does NOT cancel the item already dequeued and executing.
        /// </summary>
        public void Clear()
        {
            try
            {
                T dummy;
                // Timeout 0 never blocks; items added during the loop may be dropped too.
                while (Queue.TryTake(out dummy, 0)) { /* drop */ }
            }
            catch (Exception ex)
            {
                onException?.Invoke("(SOLNOTEC/pcQueue) - " + Name + " - Clear()", ex);
            }
        }


        /// <summary>
        /// Call by user to enqueue work. Ignored once the queue is stopped.
        /// </summary>
        /// <param name="item"></param>
        public void Enqueue(T item)
        {
            try
            {
                onConsole?.Invoke($"(SOLNOTEC/pcQueue) - {Name} - Enqueue( {item} )");
                // Blocks while the queue holds max items, unlike the summary's claim of no
                // blocking.
                Queue.Add(item);
            }
            catch (InvalidOperationException)
            {
                // Queue is already complete for adding; ignore.
            }
            catch (Exception ex)
            {
                onException?.Invoke("(SOLNOTEC/pcQueue) - " + Name + " - Enqueue()",ex);
            }
        }

        /// <summary>
        /// Returns TRUE if item was enqueued; FALSE if the queue is at capacity (not blocked) or stopped/canceled.
        /// </summary>
        public bool TryEnqueue(T item)
        {
            try
            {
                // Logged only on success, so a full queue produces no console line.
                if (!Queue.TryAdd(item, 0)) return false; // 0 = don’t block if full
                onConsole?.Invoke($"(SOLNOTEC/pcQueue) - {Name} - Enqueue( {item} )");
                return true;
            }
            catch (InvalidOperationException)
            {
                return false; // completed for adding
            }
            catch (Exception ex)
            {
                onException?.Invoke("(SOLNOTEC/pcQueue) - " + Name + " - TryEnqueue()", ex);
                return false;
            }
        }


        /// <summary>
        /// Consume all items until Stop() is invoked.
        /// </summary>
        private void Consumer()
        {
            onConsole?.Invoke("(SOLNOTEC/pcQueue) - " + Name + " - Consumer() - Thread Start");

            try
            {
                // Blocks between items and ends once adding is complete and remaining items are
                // drained.
                foreach (var item in Queue.GetConsumingEnumerable())
                {
                    try
                    {
                        // If onDequeued is null the item is taken and discarded.
                        onDequeued?.Invoke(item);
                    }
                    catch (Exception ex)
                    {
                        // Caught per item so one failing item does not stop the consumer thread.
                        onException?.Invoke("(SOLNOTEC/pcQueue) - " + Name + " - onDequeue()", ex);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // queue already disposed; exit
            }
            catch (Exception ex)
            {
                onException?.Invoke("(SOLNOTEC/pcQueue) - " + Name + " - Consumer()", ex);
            }

            onConsole?.Invoke("(SOLNOTEC/pcQueue) - " + Name + " - Consumer() - Thread Stop");
        }

        public void Dispose()
        {
            try
            {
                Stop();
                // Dispose can run while the worker still runs after the one-second join;
                // ObjectDisposedException in Consumer covers that case.
                Queue.Dispose();
            }
            catch (Exception) { }
        }
    } // end PCQueue
}
