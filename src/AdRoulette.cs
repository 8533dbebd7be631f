/*
 * Holds a pool of ads fetched through IAdService and hands out one at random. A five-minute timer
 * refetches the list while auto-update is on. A non-empty result replaces the pool and deletes the
 * old image files, and an empty one only prunes expired ads. The list doubles as the lock for the
 * pool and the _isUpdating flag, because timer ticks run on a pool thread while callers read from
 * theirs. Fetch failures are logged and leave the pool as it was.
 */
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace Peldafen.Alm.App.Models
{
    public class Ad
    {
        public string ImagePath { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
        public Uri Url { get; set; }

        /// <summary>
        /// The lifted comparison is false when ValidTo is null, so an ad without an end date never
        /// counts as expired.
        /// </summary>
        public bool IsExpired => DateTime.Now > ValidTo;
    }

    public class AdRoulette : IAdRoulette
    {
        private readonly IAdService _adService;
        private readonly ILogger _logger;
        
        private readonly List<Ad> _ads = new List<Ad>();
        private readonly Timer _updateTimer = new Timer(TimeSpan.FromMinutes(5).TotalMilliseconds);
        private readonly Random _prng = new Random();
        private bool _isInitialized;
        private bool _isAutoUpdateEnabled;
        private bool _isUpdating;

        public AdRoulette(IAdService adService, ILogger logger)
        {
            _adService = adService;
            _logger = logger;
            _updateTimer.Elapsed += UpdateTimerElapsed;
            // Set through the property so the timer starts too; its first tick comes five minutes
            // after construction.
            IsAutoUpdateEnabled = true;
        }

        public bool IsAutoUpdateEnabled
        {
            get => _isAutoUpdateEnabled;
            set
            {
                _isAutoUpdateEnabled = value;
                _updateTimer.Enabled = value;
            }
        }

        public async Task<Ad> GetRandomAdAsync()
        {
            // Only a timer tick sets _isInitialized, so until the first tick each call fetches
            // first. If an update is already running, that fetch returns at once and the current
            // pool, possibly empty, is used.
            if (!_isInitialized)
            {
                await UpdateAdsAsync().ConfigureAwait(false);
            }
            // Next's upper bound is exclusive, so the index stays within the list. Returns null
            // when no ads are held. The lock keeps an update on the timer's thread from changing
            // the list meanwhile.
            lock (_ads)
            {
                return _ads.Any() ? _ads[_prng.Next(0, _ads.Count)] : null;
            }
        }

        private async void UpdateTimerElapsed(object sender, ElapsedEventArgs e)
        {
            await UpdateAdsAsync().ConfigureAwait(false);
            _isInitialized = true;
        }

        private async Task UpdateAdsAsync()
        {
            // Skips the call while an update is already running, on this or another thread.
            lock (_ads)
            {
                if (_isUpdating)
                {
                    return;
                }
                _isUpdating = true;
            }
            // Stopped during the fetch so further ticks can't overlap a slow request. The finally
            // block restores it from IsAutoUpdateEnabled, which also picks up a change made in the
            // meantime.
            _updateTimer.Enabled = false;
            try
            {
                var ads = await _adService.GetAdsAsync().ConfigureAwait(false);
                lock (_ads)
                {
                    // An empty answer keeps the current ads rather than emptying the roulette, and
                    // removes only those whose ValidTo has passed.
                    if (ads.Any())
                    {
                        foreach (var ad in _ads)
                        {
                            // Altes Bild entfernen
                            RemoveTempImage(ad);
                        }
                        _ads.Clear();
                        _ads.AddRange(ads);
                    }
                    else
                    {
                        var removals = _ads.Where(ad => ad.IsExpired).ToList();
                        foreach (var removal in removals)
                        {
                            _ads.Remove(removal);
                            RemoveTempImage(removal);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Aktualisieren der Werbeblöcke fehlgeschlagen");
            }
            finally
            {
                lock (_ads)
                {
                    _isUpdating = false;
                }
                _updateTimer.Enabled = IsAutoUpdateEnabled;
            }
        }

        /// <summary>
        /// Errors are logged, not thrown, so one failed delete doesn't abort replacing or pruning
        /// the remaining ads.
        /// </summary>
        private void RemoveTempImage(Ad ad)
        {
            try
            {
                if (File.Exists(ad.ImagePath))
                {
                    File.Delete(ad.ImagePath);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Löschen der Werbegrafik fehlgeschlagen");
            }
        }
    }
}
