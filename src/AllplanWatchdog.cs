/*
 * Watches for Allplan main windows of versions 2018 to 2023. When one goes away it raises
 * AllplanClosed with the version, executable path and process id. One WindowWatchdog per version
 * is started in the constructor, and all of them are polled by WindowWatchdog's shared worker
 * thread, so the event fires on that thread.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldafen.Alm.App.Models
{
    public class AllplanClosedEventArgs : EventArgs
    {
        public AllplanClosedEventArgs(int version, string path, int processId)
        {
            Version = version;
            Path = path;
            ProcessId = processId;
        }

        public int Version { get; private set; }
        public string Path { get; private set; }
        public int ProcessId { get; set; }
    }
    
    public class AllplanWatchdog : IAllplanWatchdog
    {
        /// <summary>
        /// All watchdogs share this class and prefix, so the shared worker lists the windows once
        /// for all of them.
        /// </summary>
        private const string AllplanWindowClass = "ALLPLOT_MainFrameClass";
        private const string AllplanWindowNamePrefix = "Allplan ";
        private const string AllplanProcessNamePrefix = "Allplan_";
        private readonly List<WindowWatchdog> _allplanWatchdogs = new List<WindowWatchdog>();

        private const int MinAllplanVersion = 2018;
        private const int MaxAllplanVersion = 2023;

        public event EventHandler<AllplanClosedEventArgs> AllplanClosed;

        public AllplanWatchdog(
            ILogger logger)
        {
            // Range(2018, 6) yields 2018 through 2023, one watchdog per version.
            foreach (var version in Enumerable.Range(MinAllplanVersion, (MaxAllplanVersion - MinAllplanVersion) + 1))
            {
                // Titles match by prefix, so any window whose title starts with "Allplan 2022"
                // counts; the 250 ms interval sets the pace of the shared worker.
                var watchdog = new WindowWatchdog($"{AllplanWindowNamePrefix}{version}", workerThreadSleepTime: 250, windowClassName: AllplanWindowClass, processNamePrefix: AllplanProcessNamePrefix);
                // Each iteration captures its own version.
                watchdog.OnProcessClosed += (processId, path) => { AllplanClosed?.Invoke(this, new AllplanClosedEventArgs(version, path, processId)); };
                // The list keeps each watchdog referenced; only close events are forwarded, open
                // events go unused.
                _allplanWatchdogs.Add(watchdog);
                watchdog.Start();
            }
        }
    }
}
