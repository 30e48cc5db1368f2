/*
 * Checks the reply-address and document-ID endpoints of the running service with plain HTTP calls
 * through the shared service fixture. The tests cover the sorting and lookup of reply addresses,
 * the filtering of staff addresses to active rows, the procedure-backed staff and standard list,
 * the function check tied to the API key, and whether a document ID exists. List replies are read
 * as the elements of a top-level JSON array.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using Xunit;

namespace OnDoc.Tests
{
    [Collection("service")]
    public class AddressAndDocIdTests
    {
        private readonly ServiceFixture svc;
        public AddressAndDocIdTests(ServiceFixture svc) { this.svc = svc; }

        /// <summary>
        /// Fetches the URL synchronously with the default client. A non-success status makes
        /// GetStringAsync throw, and a reply that is not an array makes EnumerateArray throw, so
        /// either one fails the calling test.
        /// </summary>
        private JsonElement[] Rows(string url)
        {
            using var c = svc.Client();
            return JsonDocument.Parse(c.GetStringAsync(url).Result).RootElement.EnumerateArray().ToArray();
        }

        [Fact]
        public void Reply_addresses_are_sorted_and_looked_up_by_id()
        {
            var all = Rows("API/Antwortadresse/GetAll").Select(r => r.GetProperty("bezeichnung").GetString()).ToArray();
            Assert.Equal(all.OrderBy(x => x).ToArray(), all);
            Assert.True(all.Length >= 2);
            Assert.Equal("Filiale Zug", Rows("API/Antwortadresse/GetByID?ID=2").Single().GetProperty("bezeichnung").GetString());
            using var c = svc.Client();
            // An unknown ID still answers 200, but with an empty body rather than a 404 or an
            // empty array.
            var none = c.GetAsync("API/Antwortadresse/GetByID?ID=999").Result;
            Assert.Equal(HttpStatusCode.OK, none.StatusCode);
            Assert.Equal("", none.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Staff_reply_addresses_list_only_active_rows()
        {
            var byTg = Rows("API/AntwortAdresse/GetAllMitarbeiterByTGNummer?tgnummer=u1001");
            Assert.All(byTg, r => Assert.True(r.GetProperty("aktiv").GetBoolean()));
            // Exactly one active staff address is expected for u1001, and the lookup by staff
            // number 1001 must return that same row by id.
            Assert.Single(byTg);
            var byNr = Rows("API/AntwortAdresse/GetAllMitarbeiterByMitarbeiterNr?Mitarbeiternr=1001");
            Assert.Equal(byTg[0].GetProperty("id").GetInt32(), byNr.Single().GetProperty("id").GetInt32());
            Assert.Equal("u1001", Rows("API/AntwortAdresse/GetMitarbeiterByID?ID=1").Single().GetProperty("tgnummer").GetString());
        }

        [Fact]
        public void Staff_and_standard_addresses_come_from_the_procedure_and_unknown_staff_is_404()
        {
            var rows = Rows("API/AntwortAdresse/GetMitarbeiterUndStandard?TGNummer=u1001");
            Assert.Contains(rows, r => r.GetProperty("gas").GetString() == "Zentrale, Postfach 100, 8001 Zürich");
            Assert.Contains(rows, r => r.GetProperty("bezeichnung").GetString() == "Andrea Muster, Kundendienst");
            using var c = svc.Client();
            Assert.Equal(HttpStatusCode.NotFound, c.GetAsync("API/AntwortAdresse/GetMitarbeiterUndStandard?TGNummer=u999").Result.StatusCode);
        }

        [Fact]
        public void Address_calls_need_the_Adresse_function()
        {
            // A client built with the key named signatur-key gets 401 on an address call, while
            // the default client gets through, so the check depends on the key's functions.
            using var c = svc.Client("signatur-key");
            Assert.Equal(HttpStatusCode.Unauthorized, c.GetAsync("API/Antwortadresse/GetAll").Result.StatusCode);
        }

        [Fact]
        public void CheckDocID_knows_documents_and_barcode_labels()
        {
            using var c = svc.Client();
            Assert.Equal(HttpStatusCode.OK, c.GetAsync("API/CheckDocID?DokumentID=OFFEDK00800000000999").Result.StatusCode);
            Assert.Equal(HttpStatusCode.OK, c.GetAsync("API/CheckDocID?DokumentID=EDK-ETIKETTE-1").Result.StatusCode);
            // An ID of the same shape that is not stored gives 404.
            Assert.Equal(HttpStatusCode.NotFound, c.GetAsync("API/CheckDocID?DokumentID=OFFEDK00899999999999").Result.StatusCode);
        }
    }
}
