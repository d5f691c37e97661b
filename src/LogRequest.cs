/*
 * Identifies one log transfer by client host, seed time, request id and time span. Only these five
 * properties travel over WCF, while Deleted and LogTransferCallback stay with the local object.
 */
using System;
using System.Runtime.Serialization;
using Solrovia.Utilities;

namespace Solrovia.LogManagement
{
	[DataContract]
	public class LogRequest
	{
    public LogRequest(string clientHostName, DateTime seedTime, int requestId, DateTime start, DateTime end)
		{
      ClientHostName = clientHostName;
      SeedTime = seedTime;
      RequestId = requestId;
      Start = start;
			End = end;
		}

  	/// <summary>
  	/// Copies only the five data fields; Deleted and LogTransferCallback start at their defaults in
  	/// the copy.
  	/// </summary>
  	public LogRequest(LogRequest that)
  	{
  	  ClientHostName = that.ClientHostName;
  	  SeedTime = that.SeedTime;
  	  RequestId = that.RequestId;
  	  Start = that.Start;
  	  End = that.End;
  	}

    [DataMember]
    public string ClientHostName { get; private set; }

    /// <summary>
    /// Added to prevent inter-session conflict caused by a persitant cache
    /// where requestId is not unique throughout sessions.
    /// </summary>
    [DataMember]
    public DateTime SeedTime { get; private set; }

    [DataMember]
    public int RequestId { get; private set; }

    [DataMember]
    public DateTime Start { get; private set; }

    [DataMember]
    public DateTime End { get; private set; }

    /// <summary>
    /// Set by LogSender.CancelTransfer on a queued request so that the worker drops it instead of
    /// sending it.
    /// </summary>
    public bool Deleted { get; set; }

    public ILogTransferCallback LogTransferCallback { get; set; }

    public override string ToString()
    {
      string range = string.Format(" start={0} end={1}",
        Start.ToString(LogFile.DATE_TIME_FORMAT_FOR_LOGGING), End.ToString(LogFile.DATE_TIME_FORMAT_FOR_LOGGING));
      return string.Format("Client={0} requestId={1}{2}", ClientHostName, RequestId, range);
    }

    public override bool Equals(object obj) 
    {
      if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			LogRequest other = (LogRequest) obj;
      // All five fields must match, so a cancel request has to repeat the original Start and End
      // as well as the ids.
      return ClientHostName == other.ClientHostName && SeedTime == other.SeedTime && RequestId == other.RequestId && Start == other.Start && End == other.End;
		}

		public override int GetHashCode() 
		{
      // Hashes three of the five compared fields, which still gives equal objects equal hashes.
      return Solrovia.Utilities.Utilities.AggregateHashCodeFor(ClientHostName, SeedTime, RequestId);
		}
  }
}
