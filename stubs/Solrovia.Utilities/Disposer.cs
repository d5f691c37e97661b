// Replacement of the maker's Solrovia.Utilities library, written for this project.
using System;

namespace Solrovia.Utilities
{
    public static class Disposer
    {
        public static void DisposeAndSetToNull<T>(ref T disposable) where T : class, IDisposable
        {
            if (disposable != null)
                disposable.Dispose();
            disposable = null;
        }
    }
}
