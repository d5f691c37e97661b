// Replacement of the maker's Solrovia.Threading library, written for this project.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Solrovia.Threading.Processor
{
    /// <summary>
    /// Runs actions one at a time on its own thread. Send waits for the action (and rethrows its
    /// exception); called on the processor's thread it runs the action at once. Post queues and
    /// returns. StopProcessing runs what is queued and ends the thread; later actions are dropped.
    /// </summary>
    public class SyncContextProcessor : IDisposable
    {
        private readonly string name;
        private readonly BlockingCollection<WorkItem> queue = new BlockingCollection<WorkItem>();
        private Thread thread;

        public SyncContextProcessor(string name)
        {
            this.name = name;
        }

        public void StartProcessing()
        {
            thread = new Thread(run) { Name = name, IsBackground = true };
            thread.Start();
        }

        public void StopProcessing()
        {
            queue.CompleteAdding();
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        public void Send(Action action)
        {
            if (Thread.CurrentThread == thread)
            {
                action();
                return;
            }
            var item = new WorkItem(action);
            if (!enqueue(item))
                return;
            item.Wait();
            if (item.Error != null)
                throw item.Error;
        }

        public void Post(Action action)
        {
            enqueue(new WorkItem(action));
        }

        public void Dispose()
        {
            StopProcessing();
            queue.Dispose();
        }

        private bool enqueue(WorkItem item)
        {
            try
            {
                queue.Add(item);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private void run()
        {
            foreach (WorkItem item in queue.GetConsumingEnumerable())
                item.Run();
        }
    }
}
