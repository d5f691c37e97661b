/*
 * Publishes a supplied ILogTransferDirect implementation through a WcfHost bound to the address
 * and port read from WcfSection.Current.Server, and owns that host until disposal. Dispose(true)
 * releases the host, while the finalizer passes false and so leaves it alone.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Solrovia.Diagnostics;
using Solrovia.Server.Configuration;
using WcfLib;

namespace Solrovia.LogManagement
{
    internal class LogTransferHost : IDisposable
    {
        private readonly WcfHost<ILogTransferDirect> wcfHost;

        public LogTransferHost(ILogTransferDirect logTransferDirect)
        {
            wcfHost = new WcfHost<ILogTransferDirect>(WcfSection.Current.Server.Address, WcfSection.Current.Server.Port, logTransferDirect, false, true);
        }

        public void Dispose()
        {
            Dispose(true);
            // With finalization suppressed, the finalizer runs only for instances that were never
            // disposed.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;
            if (wcfHost != null)
                wcfHost.Dispose();
        }

        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
        ~LogTransferHost()
        {
            Dispose(false);
            DebuggingAsserter<LogTransferHost>.DisplayAlertIfDebuggee(this);
        }
    }
}
