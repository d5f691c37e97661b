// Replacement of the maker's Solrovia.Utilities library, written for this project.
using System;

namespace Solrovia.Utilities
{
    /// <summary>
    /// A progress display shown to the operator; handed in by the caller.
    /// </summary>
    public interface IProgressMessage
    {
        /// <summary>True once the operator has asked to cancel.</summary>
        bool Canceled { get; }

        /// <summary>Shows progress; currentPosition is asked when the display is redrawn.</summary>
        void Pulse(Func<int> currentPosition);

        void CloseProgress();
    }
}
