// Replacement of the maker's Solrovia.Threading library, written for this project.
using System;
using System.Threading;

namespace Solrovia.Threading
{
    /// <summary>
    /// An action queued for another thread, which a sender can wait on and which carries the
    /// action's exception back to it.
    /// </summary>
    public class WorkItem
    {
        private readonly Action action;
        private readonly ManualResetEventSlim done = new ManualResetEventSlim(false);

        public WorkItem(Action action)
        {
            this.action = action;
        }

        public Exception Error { get; private set; }

        public void Run()
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Error = ex;
            }
            finally
            {
                done.Set();
            }
        }

        public void Wait()
        {
            done.Wait();
        }
    }
}
