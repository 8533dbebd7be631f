/*
 * Checks that AdRoulette keeps usable ads as the API changes, using a fake HTTP handler and a sink
 * that stores every log event. The fake first serves two offers, one with a past ValidTo and one
 * without. It then serves an empty list and finally fails, and the test checks the saved image
 * files and the returned ad at each step.
 */
using Peldafen.Alm.App.Models;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Peldafen.Alm.App.Tests
{
    public class AdRouletteTests
    {
        /// <summary>
        /// Answers GetOffersAlice with <see cref="Offers"/>, or fails while it is null.
        /// </summary>
        private class AdApi : HttpMessageHandler
        {
            public string Offers { get; set; }

            /// <summary>
            /// A request succeeds only when Offers is set and its URI is exactly this one. Anything
            /// else gets a 500, which drives the failure step.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                Task.FromResult(Offers != null && request.RequestUri == new Uri("http://ads.test/api/GetOffersAlice")
                    ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Offers) }
                    : new HttpResponseMessage(HttpStatusCode.InternalServerError));
        }

        private class EventList : List<LogEvent>, ILogEventSink
        {
            public void Emit(LogEvent logEvent) => Add(logEvent);
        }

        /// <summary>
        /// validTo is inserted unquoted, so callers pass either a quoted date or the literal null.
        /// </summary>
        private static string Offer(string imageBase64, string validTo) =>
            $"{{\"image1Base64\":\"data:image/png;base64,{imageBase64}\",\"url\":\"https://example.com/\",\"validFrom\":\"2020-01-01T00:00:00\",\"validTo\":{validTo}}}";

        [Fact]
        public async Task GetRandomAdAsync_KeepsAdsWhenTheApiAnswersNoneOrFails()
        {
            var adApi = new AdApi { Offers = $"[{Offer("AQID", "\"2020-06-01T00:00:00\"")},{Offer("BAUG", "null")}]" };
            var logged = new EventList();
            var client = new HttpClient(adApi) { BaseAddress = new Uri("http://ads.test/api/") };
            IAdRoulette adRoulette = new AdRoulette(new AdService(client), new LoggerConfiguration().WriteTo.Sink(logged).CreateLogger())
            {
                IsAutoUpdateEnabled = false,
            };

            // Every call fetches anew until the timer's first update, so this ends with the expired ad.
            Ad expired;
            // The ad is picked at random, so this loops until the offer whose ValidTo is set comes
            // back.
            do
            {
                expired = await adRoulette.GetRandomAdAsync();
            }
            while (expired.ValidTo == null);
            // AQID decodes to bytes 1, 2, 3. The image is stored with a .png extension, and no
            // .tmp file is left beside it.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(expired.ImagePath));
            Assert.Equal(".png", Path.GetExtension(expired.ImagePath));
            Assert.False(File.Exists(Path.ChangeExtension(expired.ImagePath, "tmp")));

            adApi.Offers = "[]";
            var kept = await adRoulette.GetRandomAdAsync();
            Assert.Null(kept.ValidTo);
            // With no offers, the ad without ValidTo is kept, while the ad that expired on
            // 2020-06-01 has its image file deleted.
            Assert.False(File.Exists(expired.ImagePath));
            Assert.Equal(new byte[] { 4, 5, 6 }, File.ReadAllBytes(kept.ImagePath));

            adApi.Offers = null;
            Assert.Same(kept, await adRoulette.GetRandomAdAsync());
            // Assert.Single also proves that the whole test logged nothing but the one error from
            // the failing call.
            Assert.Equal(LogEventLevel.Error, Assert.Single(logged).Level);
        }
    }
}
