/*
 * Exercises the key-value store behind api/json. Save posts a key and a JSON text, and load
 * returns the stored text wrapped as a JSON string, so each read is deserialized to a string
 * before it is compared.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Xunit;

namespace OnDoc.Tests
{
    // api/json (load/save) runs its own SQL through SqlClient against the SQL Server stand-in.
    [Collection("service")]
    public class JsonStoreTests
    {
        private readonly ServiceFixture svc;
        public JsonStoreTests(ServiceFixture svc) { this.svc = svc; }

        /// <summary>
        /// Serialized as UTF-8 JSON, the same shape that Requests.Json builds.
        /// </summary>
        private static StringContent Body(object o) => new StringContent(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json");

        [Fact]
        public void Save_then_load_returns_the_json_and_saving_again_updates_it()
        {
            using var c = svc.Client();
            Assert.Equal(HttpStatusCode.OK, c.PostAsync("api/json/save", Body(new { Key = "t-json", Json = "{\"a\":1}" })).Result.StatusCode);
            Assert.Equal("{\"a\":1}", JsonSerializer.Deserialize<string>(c.GetStringAsync("api/json/load/t-json").Result));
            // Saving under the upper-case key replaces the value read back under the lower-case
            // key, so keys match regardless of case.
            Assert.Equal(HttpStatusCode.OK, c.PostAsync("api/json/save", Body(new { Key = "T-JSON", Json = "{\"a\":2}" })).Result.StatusCode);
            Assert.Equal("{\"a\":2}", JsonSerializer.Deserialize<string>(c.GetStringAsync("api/json/load/t-json").Result));
        }

        [Fact]
        public void Load_finds_seeded_scripts_and_answers_unknown_and_empty_keys()
        {
            using var c = svc.Client();
            Assert.Contains("CLM-DEMO-1", c.GetStringAsync("api/json/load/demo").Result);
            // An unknown key gives 404, while an empty key on save and a blank key on load both
            // give 400.
            Assert.Equal(HttpStatusCode.NotFound, c.GetAsync("api/json/load/gibtsnicht").Result.StatusCode);
            var empty = c.PostAsync("api/json/save", Body(new { Key = "", Json = "{}" })).Result;
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
            Assert.Contains("Key fehlt", empty.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.BadRequest, c.GetAsync("api/json/load/%20").Result.StatusCode);
        }
    }
}
