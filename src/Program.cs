/*
 * Runs a console watcher that wires a Serilog console logger, an ad roulette over an HTTP client
 * and an Allplan watchdog, then blocks until Enter is pressed. Each AllplanClosed event logs the
 * closing and fetches and logs a random ad. It then tries to return that Allplan's licence and
 * logs the resulting state.
 */
using Peldafen.Alm.App.Models;
using Serilog;
using System;
using System.Configuration;
using System.Net.Http;

namespace Peldafen.Alm.App
{
    /// <summary>
    /// Watches Allplan 2018-2023, shows an ad and returns the licence of each Allplan that closes,
    /// until Enter is pressed.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            ILogger logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            var client = new HttpClient { BaseAddress = new Uri(ConfigurationManager.AppSettings["AdApiBaseAddress"]) };
            IAdRoulette adRoulette = new AdRoulette(new AdService(client), logger);
            IAllplanWatchdog allplanWatchdog = new AllplanWatchdog(logger);
            allplanWatchdog.AllplanClosed += async (sender, e) =>
            {
                var state = LicenceState.CanBeReleased;
                logger.Information("Allplan {Version} (process {ProcessId}) closed: {State}", e.Version, e.ProcessId, state);
                // The ad is awaited before the licence is returned, so a slow ad API delays the
                // return.
                var ad = await adRoulette.GetRandomAdAsync();
                if (ad == null)
                {
                    logger.Information("No ad");
                }
                else
                {
                    logger.Information("Ad {Url}: {ImagePath}", ad.Url, ad.ImagePath);
                }

                try
                {
                    // The context is opened on the closed process's executable path and disposed
                    // before the state becomes IsReleased. Any exception, such as the
                    // FileNotFoundException the tests show for a missing licence library, is
                    // logged as ReleaseFailed and not rethrown.
                    using (var context = new AllplanContext(e.Path))
                    {
                        ILicenceService licenceService = context.Create<LicenceService>();
                        licenceService.ReturnLicence();
                    }
                    state = LicenceState.IsReleased;
                }
                catch (Exception exception)
                {
                    state = LicenceState.ReleaseFailed;
                    logger.Error(exception, "Returning the licence of Allplan {Version} failed", e.Version);
                }
                logger.Information("Allplan {Version}: {State}", e.Version, state);
            };

            Console.WriteLine("Watching Allplan 2018-2023. Press Enter to end.");
            // Main stays here while the watchdog raises its events.
            Console.ReadLine();
        }
    }
}
