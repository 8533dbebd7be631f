using Peldafen.Alm.App.Models;
using Serilog.Core;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Peldafen.Alm.App.Tests
{
    /// <summary>
    /// Needs an X server (the Makefile runs the tests under xvfb-run) and the stand-in Allplan.
    /// </summary>
    public class AllplanWatchdogTests
    {
        private static readonly string AllplanPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Allplan", "Allplan_2020"));

        /// <summary>
        /// Starts a stand-in Allplan for each (path, title), lets the watchdogs see their windows,
        /// then ends them all.
        /// </summary>
        private static Process[] OpenAndCloseAllplans(params (string path, string title)[] allplans)
        {
            // Each title is passed as one quoted argument. The two-second sleep gives the
            // watchdogs time to see the windows before every process is killed.
            var processes = allplans.Select(allplan => Process.Start(new ProcessStartInfo(allplan.path, $"\"{allplan.title}\"") { UseShellExecute = false })).ToArray();
            Thread.Sleep(2000);
            foreach (var process in processes)
            {
                process.Kill();
            }
            return processes;
        }

        [Fact]
        public void AllplanClosed_ComesForAllplan2018To2023Only()
        {
            // Events arrive while the test thread waits, so they are collected in a blocking
            // collection.
            var closed = new BlockingCollection<AllplanClosedEventArgs>();
            IAllplanWatchdog allplanWatchdog = new AllplanWatchdog(Logger.None);
            allplanWatchdog.AllplanClosed += (sender, args) => closed.Add(args);

            // Both processes run the same executable and differ only in title, so only the title
            // can tell 2017 from 2022. Index 1 is the 2022 process.
            var allplan2022 = OpenAndCloseAllplans((AllplanPath, "Allplan 2017"), (AllplanPath, "Allplan 2022"))[1];

            Assert.True(closed.TryTake(out var e, TimeSpan.FromSeconds(5)));
            Assert.Equal(2022, e.Version);
            Assert.Equal(AllplanPath, e.Path);
            Assert.Equal(allplan2022.Id, e.ProcessId);
            // A second event within one second would mean the 2017 window was reported too.
            Assert.False(closed.TryTake(out _, TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void WindowWatchdogs_KeepTheirOwnProcessPrefixAndMayStopInAHandler()
        {
            // A copy named Other_2020 in a random temp folder makes a process whose name starts
            // with Other_ rather than Allplan_.
            var otherPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Other_2020");
            Directory.CreateDirectory(Path.GetDirectoryName(otherPath));
            File.Copy(AllplanPath, otherPath);
            var closed = new BlockingCollection<string>();
            var stopping = new WindowWatchdog("Other Test", 250, "ALLPLOT_MainFrameClass", "Other_");
            // This watchdog calls Stop from inside its own OnProcessOpened handler. The closed
            // events below must still arrive from the other two watchdogs.
            stopping.OnProcessOpened += (processId, processPath) => stopping.Stop();
            stopping.Start();
            foreach (var prefix in new[] { "Allplan_", "Other_" })
            {
                var watchdog = new WindowWatchdog($"{prefix.TrimEnd('_')} Test", 250, "ALLPLOT_MainFrameClass", prefix);
                watchdog.OnProcessClosed += (processId, processPath) => closed.Add(processPath);
                watchdog.Start();
            }

            OpenAndCloseAllplans((AllplanPath, "Allplan Test"), (otherPath, "Other Test"));

            Assert.True(closed.TryTake(out var first, TimeSpan.FromSeconds(5)));
            Assert.True(closed.TryTake(out var second, TimeSpan.FromSeconds(5)));
            // Arrival order is not fixed. Ordering by path != AllplanPath sorts false first, so
            // the Allplan path comes before the Other_ path.
            Assert.Equal(new[] { AllplanPath, otherPath }, new[] { first, second }.OrderBy(path => path != AllplanPath));
        }
    }
}
