using System;

namespace Peldafen.Alm.App.Models
{
    /// <summary>
    /// A watchdog which supplies eventing and persisting windows states for Allplan instances.
    /// This service tracks Allplan windows but should not know any details about licences.
    /// </summary>
    public interface IAllplanWatchdog
    {
        /// <summary>
        /// Gets invoked when an Allplan instance has been closed.
        /// </summary>
        event EventHandler<AllplanClosedEventArgs> AllplanClosed;
    }
}
