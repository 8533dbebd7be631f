using System.Threading.Tasks;

namespace Peldafen.Alm.App.Models
{
    /// <summary>
    /// Ad roulette which returns the data of an <see cref="Ad"/>,
    /// randomly selected from <see cref="IAdService.GetAdsAsync"/>.
    /// </summary>
    public interface IAdRoulette
    {
        /// <summary>
        /// Configures whether the <see cref="IAdRoulette"/> should request (true) an updated list from
        /// the <see cref="IAdService"/> during each call to <see cref="GetRandomAdAsync"/>
        /// or not (false).
        /// </summary>
        bool IsAutoUpdateEnabled { get; set; }

        /// <summary>
        /// Returns a random <see cref="Ad"/> (the corresponding
        /// JSON data is defined and supplied by the <see cref="IAdService"/>),
        /// or null if an exception has occured.
        /// </summary>
        Task<Ad> GetRandomAdAsync();
    }
}
