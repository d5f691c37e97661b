/*
 * Declares the WCF contracts for remote log handling. ILogManager serves level and file queries
 * per address. ILogTransferDirect accepts transfer requests and cancellations as one-way calls, so
 * their results reach the client only as later calls on ILogTransferCallback.
 */
using System;
using System.ServiceModel;
using log4net.Core;
using Solrovia.Emcs.MessageBus;
using Solrovia.Utilities;

namespace Solrovia.LogManagement
{
    [ServiceContract(Namespace = "http://WcfCommon")]
    public interface ILogManager : IDisposable
    {
        [OperationContract(IsOneWay = false)]
        Level GetLevel(BaseLogicalAddress address);

        /// <summary>
        /// Being one-way, the caller gets no reply or fault confirming that the level was applied.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SetLevel(BaseLogicalAddress address, Level level);

        [OperationContract(IsOneWay = false)]
        LogFile[] GetLogFiles(BaseLogicalAddress address);
    }

    [ServiceContract(Namespace = "http://WcfCommon")]
    public interface ILogTransferCallback
    {
        /// <summary>
        /// Each call carries one compressed packet tagged with requestId and chunk; the last flag
        /// tells the client no further chunks follow.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void TransferLogChunk(BaseLogicalAddress baseLogicalAddress, DateTime seedTime, int requestId, int chunk, bool last, GZipCompressor.Packet packet);
    }

    /// <summary>
    /// CallbackContract makes this duplex, letting the service call TransferLogChunk back on the
    /// requesting client's channel.
    /// </summary>
    [ServiceContract(Namespace = "http://WcfCommon", CallbackContract = typeof(ILogTransferCallback))]
    public interface ILogTransferDirect : IDisposable
    {
        [OperationContract(IsOneWay = true)]
        void RequestLog(LogRequest logRequest);

        [OperationContract(IsOneWay = true)]
        void CancelTransfer(LogRequest logRequest);

        [OperationContract(IsOneWay = false)]
        DateTime Sync();
    }
}
