using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;

namespace Peldafen.Alm.App.Models
{
    /// <summary>
    /// Provides functionality to monitor the openning and closing of a window in the OS.
    /// The state is bound to a thread that only creates one instance per application, but can contain many watchdog objects.
    /// One instance of this class corresponds to one window to monitor.
    /// </summary>
    public class WindowWatchdog
    {
        /// <summary>
        /// Guards the shared worker thread and the registered list, and is held while every
        /// watchdog updates and raises its events.
        /// </summary>
        private static readonly object RegisteredWatchdogsLock = new object();
        /// <summary>
        /// Milliseconds.
        /// </summary>
        private const int DefaultWorkerSleepTime = 1500;

        /// <summary>
        /// One worker thread serves every instance in the process.
        /// </summary>
        private static Thread _watchdogWorkerThread;
        private static List<WindowWatchdog> _registeredWatchdogs;

        private readonly string _windowTitle;
        private readonly string _windowClassName;
        private readonly string _processNamePrefix;

        private readonly int _workerThreadSleepTime;
        private bool _isWindowCurrentlyOpen;
        private int? _processId;
        private string _processPath;

        public WindowWatchdog(string windowName, int workerThreadSleepTime = DefaultWorkerSleepTime, string windowClassName = null, string processNamePrefix = null)
        {
            _windowTitle = windowName;
            _windowClassName = windowClassName;
            _processNamePrefix = processNamePrefix;
            _workerThreadSleepTime = workerThreadSleepTime;
            lock (RegisteredWatchdogsLock)
            {
                // The thread is created here but only started by Start().
                if (_watchdogWorkerThread == null)
                {
                    _watchdogWorkerThread = new Thread(WindowWatchdogWorker) { IsBackground = true };
                }
                if (_registeredWatchdogs == null)
                {
                    _registeredWatchdogs = new List<WindowWatchdog>();
                }
            }
        }

        public event WindowOpenedEventHandler OnProcessOpened;
        public event WindowClosedEventHandler OnProcessClosed;

        public void Start()
        {
            lock (RegisteredWatchdogsLock)
            {
                _registeredWatchdogs.Add(this);
                // A stopped thread cannot be restarted, so a fresh one replaces it once the last
                // Stop() let the loop end.
                if ((_watchdogWorkerThread.ThreadState & ThreadState.Stopped) != 0)
                {
                    _watchdogWorkerThread = new Thread(WindowWatchdogWorker) { IsBackground = true };
                }
                if ((_watchdogWorkerThread.ThreadState & ThreadState.Unstarted) != 0)
                {
                    _watchdogWorkerThread.Start();
                }
            }
        }

        public void Stop()
        {
            Thread workerToJoin = null;
            lock (RegisteredWatchdogsLock)
            {
                _registeredWatchdogs.Remove(this);
                // Joins only a running background worker, and not from its own handlers. Since the
                // list is empty, its loop exits after the current sleep.
                if (_registeredWatchdogs.Count == 0 && _watchdogWorkerThread.ThreadState == ThreadState.Background && _watchdogWorkerThread != Thread.CurrentThread)
                {
                    workerToJoin = _watchdogWorkerThread;
                }
            }
            // Joined outside the lock because the worker must take the lock to see that the list
            // is empty.
            workerToJoin?.Join();
        }

        /// <summary>
        /// Raises each event only on a state change: opened once when a matching title appears,
        /// closed once when it disappears.
        /// </summary>
        private void Update(IEnumerable<WindowInfo> openWindows)
        {
            // Prefix match, so "Allplan 2020" also matches longer titles that start with it. Only
            // the first match is tracked.
            WindowInfo openWindow = openWindows.FirstOrDefault(window => window.WindowTitle.StartsWith(_windowTitle));
            bool isWindowCurrentlyOpen = openWindow != null;
            if (isWindowCurrentlyOpen && !_isWindowCurrentlyOpen)
            {
                _isWindowCurrentlyOpen = true;
                _processId = openWindow.ProcessId;
                _processPath = openWindow.ProcessPath;
                OnProcessOpened?.Invoke(_processId.Value, _processPath);
            }
            else if (!isWindowCurrentlyOpen && _isWindowCurrentlyOpen)
            {
                _isWindowCurrentlyOpen = false;
                // The process id and path reported here are those captured when the window opened.
                OnProcessClosed?.Invoke(_processId.Value, _processPath);
                _processId = null;
                _processPath = null;
            }
        }

        private static int GetWatchdogsCountSafe()
        {
            lock (RegisteredWatchdogsLock)
            {
                return _registeredWatchdogs.Count;
            }
        }

        /// <summary>
        /// Serves every registered watchdog with the windows of its own window class and process
        /// prefix, listed once for all watchdogs that share them.
        /// </summary>
        private void WindowWatchdogWorker()
        {
            while (GetWatchdogsCountSafe() > 0)
            {
                int watchdogsMinimumUpdateTime;
                lock (RegisteredWatchdogsLock)
                {
                    // Events are raised on this background thread while the lock is held. A handler
                    // may stop a watchdog, so a copy of the list is walked.
                    foreach (var sameFilter in _registeredWatchdogs.ToList().GroupBy(watchdog => (watchdog._windowClassName, watchdog._processNamePrefix)))
                    {
                        List<WindowInfo> windows = sameFilter.First().GetWindows();
                        foreach (WindowWatchdog watchdog in sameFilter)
                        {
                            watchdog.Update(windows);
                        }
                    }
                    // The fastest interval wins: 1500 and 250 give a 250 ms sleep; none when the last
                    // watchdog stopped.
                    watchdogsMinimumUpdateTime = _registeredWatchdogs.Select(watchdog => watchdog._workerThreadSleepTime).DefaultIfEmpty(0).Min();
                }
                Thread.Sleep(watchdogsMinimumUpdateTime);
            }
        }

        private List<WindowInfo> GetWindows()
        {
            var windows = WindowManager.EnumWindows(_windowClassName);
            if (windows.Count == 0)
            {
                return new List<WindowInfo>();
            }

            var processes = GetProcesses();
            return windows.Select(w =>
            {
                SafeNativeMethods.GetWindowThreadProcessId(w.Item1, out IntPtr processId);
                // A window whose process was not found gets a default tuple, so its path is null.
                processes.TryGetValue(processId.ToInt32(), out var process);
                return new WindowInfo
                {
                    ProcessId = processId.ToInt32(),
                    WindowTitle = w.Item2,
                    ProcessPath = process.path,
                };
            }).ToList();
        }

        private Dictionary<int, (string name, string path)> GetProcesses()
        {
            // Escapes backslash and quote for the WQL string literal. An unset prefix leaves only
            // '%', which matches every process.
            var namePrefix = (_processNamePrefix ?? String.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            using (var searcher = new ManagementObjectSearcher($"SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE Name LIKE '{namePrefix}%'"))
            using (var collection = searcher.Get())
            {
                // Joins .NET processes with WMI rows on process id. Only WMI supplies
                // ExecutablePath, and rows without one are dropped.
                return System.Diagnostics.Process
                    .GetProcesses()
                    .Where(p =>
                    {
                        // Mono can't name a process that ended after GetProcesses listed it; it is
                        // left out.
                        try
                        {
                            return p.ProcessName.StartsWith(_processNamePrefix ?? String.Empty);
                        }
                        catch (InvalidOperationException)
                        {
                            return false;
                        }
                    })
                    .Join(collection.OfType<ManagementObject>(), p => p.Id, mo => (int)(uint)mo["ProcessId"], (p, mo) => new { p, mo })
                    .Select(a => new { a, path = (string)a.mo["ExecutablePath"] })
                    .Where(a => a.path != null)
                    .Select(a => (id: a.a.p.Id, name: a.a.p.ProcessName, path: a.path))
                    .ToDictionary(p => p.id, p => (name: p.name, path: p.path));
            }
        }
    }
}
