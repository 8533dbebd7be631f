/*
 * Downloads the ad list as a JSON array and writes each ad's base64 data-URL image to a temporary
 * file. It returns Ad objects pointing at those files. AdRoulette deletes the files when it drops
 * the ads.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Peldafen.Alm.App.Models
{
    /// <summary>
    /// Lädt Werbeblöcke (Bild plus Link) von der Werbe-API.
    /// </summary>
    public class AdService : IAdService
    {
        private readonly HttpClient _client;

        public AdService(HttpClient client)
        {
            _client = client;
        }

        public async Task<List<Ad>> GetAdsAsync()
        {
            // The relative URI is resolved against the HttpClient's BaseAddress.
            var response = await _client.GetStringAsync("GetOffersAlice").ConfigureAwait(false);
            var ads = JArray.Parse(response).Children<JObject>();
            return ads.Select(ad => new { ad, imagePath = SaveTempImage((string) ad["image1Base64"]) })
                .Select(a => new Ad
                {
                    ImagePath = a.imagePath,
                    Url = new Uri((string) a.ad["url"]), 
                    ValidFrom = (DateTime) a.ad["validFrom"], 
                    ValidTo = (DateTime?) a.ad["validTo"]
                }).ToList();
        }

        private static string SaveTempImage(string dataUrl)
        {
            // For "data:image/png;base64,..." the groups yield type "png" and the base64 payload
            // after the comma.
            GroupCollection imageData = Regex.Match(dataUrl, @"^data:image\/((?<type>[\w\/]+))?;base64,(?<data>.+)$").Groups;
            byte[] image = Convert.FromBase64String(imageData["data"].Value);
            string extension = imageData["type"].Value;
            string tempFileName = Path.GetTempFileName();
            // GetTempFileName returns a full path, so Combine keeps it unchanged and only the
            // extension becomes the image type, e.g. "tmp1A2B.tmp" becomes "tmp1A2B.png".
            string fileName = Path.Combine(Path.GetTempPath(), Path.ChangeExtension(tempFileName, extension));
            // The empty file that GetTempFileName creates only lends its name to the image.
            File.Delete(tempFileName);
            File.WriteAllBytes(fileName, image);
            return fileName;
        }
    }
}
