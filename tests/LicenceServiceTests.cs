using Peldafen.Alm.App.Models;
using System;
using System.IO;
using Xunit;

namespace Peldafen.Alm.App.Tests
{
    public class LicenceServiceTests
    {
        /// <summary>
        /// A temp copy of the stand-in Allplan folder that the build writes beside the tests.
        /// </summary>
        private static string CopyAllplanFolder(params string[] fileNames)
        {
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Allplan");
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            foreach (var fileName in fileNames)
            {
                File.Copy(Path.Combine(source, fileName), Path.Combine(folder, fileName));
            }
            return folder;
        }

        [Fact]
        public void ReturnLicence_ReturnsFirstBorrowByExpiryThenWorkplace()
        {
            var folder = CopyAllplanFolder("Lic3Lib.dll", "clios.txt");
            using (var context = new AllplanContext(Path.Combine(folder, "Allplan_2020")))
            {
                context.Create<LicenceService>().ReturnLicence();
            }

            Assert.Equal(new[]
            {
                "AP20-1111-AAAA;Borrow;2027-03-01;WS-02",
                "AP20-2222-BBBB;DisconnectTime;2026-01-01;WS-01",
                "AP20-4444-DDDD;Borrow;2027-06-01;WS-00",
            }, File.ReadAllLines(Path.Combine(folder, "clios.txt")));
            Assert.Equal("AP20-3333-CCCC", File.ReadAllText(Path.Combine(folder, "startup-product-key.txt")));
        }

        /// <summary>
        /// Runs in a process of its own (see the Makefile): Mono would keep the missing library
        /// for every later AllplanContext of the process.
        /// </summary>
        [Fact]
        [Trait("Process", "Own")]
        public void ReturnLicence_FailsWithoutLicenceLibrary()
        {
            var folder = CopyAllplanFolder();
            using (var context = new AllplanContext(Path.Combine(folder, "Allplan_2020")))
            {
                var licenceService = context.Create<LicenceService>();
                Assert.Throws<FileNotFoundException>(() => licenceService.ReturnLicence());
            }
        }
    }
}
