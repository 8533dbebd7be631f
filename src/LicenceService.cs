/*
 * Returns a licence through a licensing library whose needed members aren't public, reaching them
 * by reflection. ReturnLicence reads the licence entries and refreshes each entry's upgrade and
 * return state from tickets fetched in parallel. It then returns the first entry and stores its
 * ticket as the startup product key. LicenceService derives from MarshalByRefObject so
 * AllplanContext.Create can build it in the separate domain and call it through a proxy.
 */
using Lic3Conf;
using Lic3Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading.Tasks;

namespace Peldafen.Alm.App.Models
{
    public static class FlipExtensions
    {
        /// <summary>
        /// The reflection lookups run once, in the static initializer, and are reused by every
        /// call.
        /// </summary>
        private static readonly FieldInfo TicketOperationsFieldInfo = typeof(Flip).GetField("TicketOperations", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly MethodInfo ModelGetterMethodInfo = typeof(Flip).GetProperty("model", BindingFlags.NonPublic | BindingFlags.Instance).GetMethod;
        private static readonly MethodInfo UpdatePropertyMethodInfo = typeof(Flip).GetMethod("UpdateProperty_CanUpgrade_CanReturn", BindingFlags.NonPublic | BindingFlags.Instance);

        public static TicketOperationsForUi GetTicketOperations_Public(this Flip self)
        {
            return TicketOperationsFieldInfo.GetValue(self) as TicketOperationsForUi;
        }

        public static Clio GetModel_Public(this Flip self)
        {
            return ModelGetterMethodInfo.Invoke(self, null) as Clio;
        }

        public static void UpdateProperty_CanUpgrade_CanReturn_Public(
            this Flip self,
            ITicket upgradeTicket,
            IEnumerable<Clio> allClios,
            ref List<string> containerForRemoval)
        {
            // Invoke takes its arguments in an object array, so the method receives the same list
            // instance it was given.
            UpdatePropertyMethodInfo.Invoke(self, new object[]
            {
                upgradeTicket,
                allClios,
                containerForRemoval
            });
        }
    }

    public class LicenceService : MarshalByRefObject, ILicenceService
    {
        public void ReturnLicence()
        {
            // With no eligible entries there is nothing to return.
            var flips = GetFlips();
            if (!flips.Any())
            {
                return;
            }

            // Falls back to a full read when the one-time cached fetch gives null.
            var clios = ClioReader.Instance.FetchLastTimeOnce() ?? ClioReader.Instance.Get().ToArray();
            // Starts one ticket request per distinct, normalized, non-empty product key, all in
            // parallel; entries sharing a key share one request.
            var ticketTasks = flips
                .Select(flip => flip.GetModel_Public().ProductKey)
                .Select(Support.normalizeProductKey)
                .Where(pk => !string.IsNullOrEmpty(pk)).Distinct()
                .Select(productKey => Task.Run(() => LicenseCentral.Instance.GetTicket(productKey)))
                .ToArray();

            var removalContainer = new List<string>();
            for (int i = 0; i < flips.Length; i++)
            {
                Flip flip = flips[i];

                // Reading Result waits on each task in turn until one matches; a failed request
                // rethrows here as an AggregateException.
                var ticketTask = ticketTasks.FirstOrDefault(ti => ti.Result != null && Support.normalizeProductKey(ti.Result.Id) == Support.normalizeProductKey(flip.GetModel_Public().ProductKey));
                if (ticketTask != null)
                {
                    flip.UpdateProperty_CanUpgrade_CanReturn_Public(ticketTask.Result, clios, ref removalContainer);
                    if (flip != null && ticketTask.Result != null)
                    {
                        LicenseTracker.Instance.TrackContainerMismatch(flip.GetModel_Public(), ticketTask.Result.LicenseInfo);
                    }
                }
            }

            // GetFlips sorts by UsagePeriodEndExpired first, and false sorts before true, so an
            // entry whose usage period hasn't expired is returned first.
            var flipToReturn = flips.First();
            flipToReturn.GetTicketOperations_Public().DoReturn();
            IO.Instance.StartupProductKey = string.Empty;
            IO.Instance.StartupProductKey = flipToReturn.Ticket;
        }

        /// <summary>
        /// Entries with BorrowType DisconnectTime are dropped before the Flips are built.
        /// </summary>
        private static Flip[] GetFlips() => Flip.BuildFromClio(
            (ClioReader.Instance.FetchLastTimeOnce() ?? ClioReader.Instance.Get().ToArray())
                .Where(x => x.BorrowType != ClioBorrowType.DisconnectTime)
                .OrderBy(a => a.UsagePeriodEndExpired)
                .ThenBy(a => a.Workplace));
    }
}
