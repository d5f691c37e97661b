// Replacement of the maker's Solrovia.Diagnostics library, written for this project.
using System.Diagnostics;

namespace Solrovia.Diagnostics
{
    /// <summary>
    /// Called from finalizers: an object that reaches its finalizer was never disposed. This is
    /// reported to an attached debugger only.
    /// </summary>
    public static class DebuggingAsserter<T>
    {
        public static void DisplayAlertIfDebuggee(T instance)
        {
            if (Debugger.IsAttached)
                Debugger.Log(0, "Dispose", string.Format("{0} was finalized without being disposed\n", typeof(T).FullName));
        }
    }
}
