using Cyvovel.Infra.Log;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace PlayerLogic.WebPlayer
{
    /// <summary>
    /// Producer/consumer queue: items are enqueued from any thread and handed, in order, to the
    /// subscribers of EntityReceived on one background consumer (started by ConsumeAsync).
    /// </summary>
    public class WebEntityQueue<T>
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan FinishTimeout = TimeSpan.FromSeconds(5);

        private readonly BlockingCollection<T> _items = new BlockingCollection<T>();
        private Task _consumer;

        /// <summary>Raised on the consumer thread for every item.</summary>
        public event Action<T> EntityReceived;

        public void Enqueue(T item)
        {
            if (!_items.IsAddingCompleted)
            {
                _items.TryAdd(item);
            }
        }

        /// <summary>Starts the consumer (once) and returns it; it ends after CompleteAdding when the queue is drained.</summary>
        public Task ConsumeAsync()
        {
            lock (_items)
            {
                if (_consumer == null)
                {
                    _consumer = Task.Factory.StartNew(Consume, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                }
                return _consumer;
            }
        }

        public void CompleteAdding()
        {
            _items.CompleteAdding();
        }

        /// <summary>Waits a short while for the consumer to drain the queue; never blocks longer.</summary>
        public void WaitForThreadToFinish()
        {
            _consumer?.Wait(FinishTimeout);
        }

        private void Consume()
        {
            foreach (var item in _items.GetConsumingEnumerable())
            {
                try
                {
                    EntityReceived?.Invoke(item);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, LogCyvovelContext.Background, "Queue consumer failed on an item");
                }
            }
        }
    }
}
