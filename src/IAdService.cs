using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldafen.Alm.App.Models
{
    /// <summary>
    /// Ad service which requests <see cref="Ad"/>s from a HTTP endpoint.
    /// </summary>
    public interface IAdService
    {
        /// <summary>
        /// Get a (promise of a) <see href="List{Ad}"/> which corresponds to the JSON data
        /// provided by the HTTP endpoint.
        /// </summary>
        Task<List<Ad>> GetAdsAsync();
    }
}
