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
        private static Process StartAllplan(string path, string title) =>
            Process.Start(new ProcessStartInfo(path, $"\"{title}\"") { UseShellExecute = false });

        [Fact]
        public void AllplanClosed_ComesForAllplan2018To2023Only()
        {
            var closed = new BlockingCollection<AllplanClosedEventArgs>();
            IAllplanWatchdog allplanWatchdog = new AllplanWatchdog(Logger.None);
            allplanWatchdog.AllplanClosed += (sender, args) => closed.Add(args);
            var path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Allplan", "Allplan_2020"));

            var allplan2017 = StartAllplan(path, "Allplan 2017");
            var allplan2022 = StartAllplan(path, "Allplan 2022");
            Thread.Sleep(2000);
            allplan2017.Kill();
            allplan2022.Kill();

            Assert.True(closed.TryTake(out var e, TimeSpan.FromSeconds(5)));
            Assert.Equal(2022, e.Version);
            Assert.Equal(path, e.Path);
            Assert.Equal(allplan2022.Id, e.ProcessId);
            Assert.False(closed.TryTake(out _, TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void WindowWatchdogs_KeepTheirOwnProcessPrefixAndMayStopInAHandler()
        {
            var allplanPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Allplan", "Allplan_2020"));
            var otherPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Other_2020");
            Directory.CreateDirectory(Path.GetDirectoryName(otherPath));
            File.Copy(allplanPath, otherPath);
            var closed = new BlockingCollection<string>();
            var stopping = new WindowWatchdog("Other Test", 250, "ALLPLOT_MainFrameClass", "Other_");
            stopping.OnProcessOpened += (processId, processPath) => stopping.Stop();
            stopping.Start();
            foreach (var prefix in new[] { "Allplan_", "Other_" })
            {
                var watchdog = new WindowWatchdog($"{prefix.TrimEnd('_')} Test", 250, "ALLPLOT_MainFrameClass", prefix);
                watchdog.OnProcessClosed += (processId, processPath) => closed.Add(processPath);
                watchdog.Start();
            }

            var allplan = StartAllplan(allplanPath, "Allplan Test");
            var other = StartAllplan(otherPath, "Other Test");
            Thread.Sleep(2000);
            allplan.Kill();
            other.Kill();

            Assert.True(closed.TryTake(out var first, TimeSpan.FromSeconds(5)));
            Assert.True(closed.TryTake(out var second, TimeSpan.FromSeconds(5)));
            Assert.Equal(new[] { allplanPath, otherPath }, new[] { first, second }.OrderBy(path => path != allplanPath));
        }
    }
}
