// Stand-in for the licence library that an Allplan install ships (Lic3Lib.dll). It holds only the
// members that LicenceService and FlipExtensions call. The borrowed licences are lines of
// clios.txt beside this library (ProductKey;BorrowType;UsagePeriodEndExpired;Workplace), and
// the startup product key is kept in startup-product-key.txt there. The licence server is not
// rebuilt: LicenseCentral refuses every ticket.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Lic3Lib
{
    public enum ClioBorrowType
    {
        Borrow,
        DisconnectTime,
    }

    /// <summary>
    /// A borrowed licence.
    /// </summary>
    public class Clio
    {
        public string ProductKey { get; set; }
        public ClioBorrowType BorrowType { get; set; }
        public DateTime UsagePeriodEndExpired { get; set; }
        public string Workplace { get; set; }
    }

    public class ClioReader
    {
        internal static readonly string StorePath = Path.Combine(Path.GetDirectoryName(typeof(ClioReader).Assembly.Location), "clios.txt");
        private Clio[] _lastRead;

        public static ClioReader Instance { get; } = new ClioReader();

        public IEnumerable<Clio> Get()
        {
            _lastRead = File.ReadAllLines(StorePath).Select(line => line.Split(';')).Select(fields => new Clio
            {
                ProductKey = fields[0],
                BorrowType = (ClioBorrowType)Enum.Parse(typeof(ClioBorrowType), fields[1]),
                UsagePeriodEndExpired = DateTime.Parse(fields[2], CultureInfo.InvariantCulture),
                Workplace = fields[3],
            }).ToArray();
            return _lastRead;
        }

        /// <summary>
        /// Hands out what the last <see cref="Get"/> read, once; afterwards null.
        /// </summary>
        public Clio[] FetchLastTimeOnce()
        {
            var lastRead = _lastRead;
            _lastRead = null;
            return lastRead;
        }
    }

    public class Flip
    {
        private readonly TicketOperationsForUi TicketOperations;

        private Flip(Clio clio)
        {
            model = clio;
            TicketOperations = new TicketOperationsForUi(clio);
        }

        public string Ticket => model.ProductKey;

        private Clio model { get; }

        public static Flip[] BuildFromClio(IEnumerable<Clio> clios) => clios.Select(clio => new Flip(clio)).ToArray();

        private void UpdateProperty_CanUpgrade_CanReturn(ITicket upgradeTicket, IEnumerable<Clio> allClios, List<string> containerForRemoval)
        {
        }
    }

    public class TicketOperationsForUi
    {
        private readonly Clio _clio;

        internal TicketOperationsForUi(Clio clio)
        {
            _clio = clio;
        }

        /// <summary>
        /// Returns the licence: its line (product key on that workplace) leaves the store.
        /// </summary>
        public void DoReturn()
        {
            var kept = File.ReadAllLines(ClioReader.StorePath).Where(line =>
            {
                var fields = line.Split(';');
                return fields[0] != _clio.ProductKey || fields[3] != _clio.Workplace;
            });
            File.WriteAllLines(ClioReader.StorePath, kept);
        }
    }

    public static class Support
    {
        public static string normalizeProductKey(string productKey) => productKey?.Trim().ToUpperInvariant();
    }

    public interface ITicket
    {
        string Id { get; }
        object LicenseInfo { get; }
    }

    /// <summary>
    /// Stands for the licence server, which is not here: it refuses every ticket.
    /// </summary>
    public class LicenseCentral
    {
        public static LicenseCentral Instance { get; } = new LicenseCentral();

        public ITicket GetTicket(string productKey) => null;
    }

    public class LicenseTracker
    {
        public static LicenseTracker Instance { get; } = new LicenseTracker();

        public void TrackContainerMismatch(Clio clio, object licenseInfo)
        {
        }
    }
}

namespace Lic3Conf
{
    public class IO
    {
        private static readonly string StartupProductKeyPath = Path.Combine(Path.GetDirectoryName(typeof(IO).Assembly.Location), "startup-product-key.txt");

        public static IO Instance { get; } = new IO();

        /// <summary>
        /// Kept in a file so that it outlives the AppDomain.
        /// </summary>
        public string StartupProductKey
        {
            get => File.Exists(StartupProductKeyPath) ? File.ReadAllText(StartupProductKeyPath) : string.Empty;
            set => File.WriteAllText(StartupProductKeyPath, value);
        }
    }
}
