// Replacement of the maker's Solrovia.Diagnostics library, written for this project.
namespace Solrovia.Diagnostics
{
    /// <summary>
    /// Identifies a kind of log entry; SolroviaLogger writes it into the line.
    /// </summary>
    public enum EventId
    {
        StateSummaryInfo,
        StateDetailedInfo,
        Log4NetCantGetLevel,
        Log4NetNoMinLevelSpecifiedInFilter,
        Log4NetLogLevelsDifferInConfig,
        Log4NetUnknownLevelValue,
        LogCacheFileCreateError,
        LogCacheSessionInactive,
        LogCacheInvalidRequest,
        LogCacheRepeatedTransferComplete,
        ca662aa1580d4b45828e9c001074f9ec
    }
}
