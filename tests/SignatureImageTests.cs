/*
 * Exercises the signature and image endpoints of a running service over HTTP, checking status
 * codes, error codes and image dimensions. Each test gets a client from the shared ServiceFixture
 * and blocks on every call through .Result. Returned images are compared with files under the
 * fixture's web root by the sizes read from their JPEG or PNG headers, not byte for byte. The save
 * test writes into the signature folder and removes that file in a finally block so other tests do
 * not see it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Xunit;

namespace OnDoc.Tests
{
    /// <summary>
    /// xUnit does not run tests of the same collection in parallel with each other, so these tests
    /// never overlap on the shared service.
    /// </summary>
    [Collection("service")]
    public class SignatureImageTests
    {
        private readonly ServiceFixture svc;
        public SignatureImageTests(ServiceFixture svc) { this.svc = svc; }

        /// <summary>
        /// Walks JPEG segments starting just after the two-byte start marker. Each segment is FF, a
        /// marker byte, then a big-endian length that counts itself but not the marker, hence the
        /// step of 2 + len. The first frame header (markers C0 to C3) holds the height at offsets
        /// 5–6 and the width at 7–8, returned as (width, height), so bytes 00 F0 at 7–8 give a
        /// width of 240. Returns (0, 0) if no frame header is found.
        /// </summary>
        private static (int w, int h) JpegSize(byte[] b)
        {
            for (int i = 2; i < b.Length;)
            {
                int marker = b[i + 1], len = b[i + 2] << 8 | b[i + 3];
                if (marker >= 0xC0 && marker <= 0xC3) return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
                i += 2 + len;
            }
            return (0, 0);
        }

        [Fact]
        public void CheckSignature_finds_only_existing_images_and_refuses_wrong_key()
        {
            using var c = svc.Client();
            Assert.Equal(HttpStatusCode.OK, c.GetAsync("API/CheckSignature?TGNummer=u1001").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, c.GetAsync("API/CheckSignature?TGNummer=u4711").Result.StatusCode);
            using var wrong = svc.Client("falsch");
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.GetAsync("API/CheckSignature?TGNummer=u1001").Result.StatusCode);
        }

        [Fact]
        public void GetUnterschriftAsBase64_gives_the_signer_or_the_demo_signature()
        {
            using var c = svc.Client();
            // The endpoint answers with a JSON string, so it is deserialized before Base64
            // decoding.
            var own = Convert.FromBase64String(JsonSerializer.Deserialize<string>(c.GetStringAsync("API/GetUnterschriftAsBase64?TGNummer=u1001").Result));
            var demo = Convert.FromBase64String(JsonSerializer.Deserialize<string>(c.GetStringAsync("API/GetUnterschriftAsBase64?TGNummer=u4711").Result));
            // FF D8 is the JPEG start marker; comparing sizes with the stored files then shows
            // which file was served.
            Assert.Equal(0xFF, own[0]);
            Assert.Equal(0xD8, own[1]);
            Assert.Equal(JpegSize(File.ReadAllBytes(Path.Combine(svc.WebRoot, "App_Data/Unterschriften/u1001.jpg"))), JpegSize(own));
            Assert.Equal(JpegSize(File.ReadAllBytes(Path.Combine(svc.WebRoot, "App_Data/Unterschriften/1.jpg"))), JpegSize(demo));
            // Guards against the unknown number being served the signer's own image.
            Assert.NotEqual(Convert.ToBase64String(own), Convert.ToBase64String(demo));
        }

        [Fact]
        public void GetUnterschriftAsBase64IL_refuses_unknown_tg_number()
        {
            using var c = svc.Client();
            var r = c.GetAsync("API/GetUnterschriftAsBase64IL?TGNummer=u4711").Result;
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            // The body must carry this error code, not just the 400 status.
            Assert.Contains("ONDOC-ERR-GetUnterschrift-02", r.Content.ReadAsStringAsync().Result);
            var ok = JsonDocument.Parse(c.GetStringAsync("API/GetUnterschriftAsBase64IL?TGNummer=u1001").Result);
            Assert.Equal("200", ok.RootElement.GetProperty("code").GetString());
        }

        [Fact]
        public void SaveSignature_stores_the_image_and_refuses_paths_outside_the_folder()
        {
            using var c = svc.Client();
            var jpg = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(svc.WebRoot, "App_Data/Unterschriften/1.jpg")));
            string saved = Path.Combine(svc.WebRoot, "App_Data/Unterschriften/t0815.jpg");
            // The finally deletes the stored file even when an assertion fails; File.Delete does
            // nothing if the file was never written.
            try
            {
                var body = new StringContent(JsonSerializer.Serialize(new { tgnummer = "t0815", b64 = jpg }), Encoding.UTF8, "application/json");
                Assert.Equal(HttpStatusCode.OK, c.PostAsync("API/SaveSignature", body).Result.StatusCode);
                Assert.Equal(HttpStatusCode.OK, c.GetAsync("API/CheckSignature?TGNummer=t0815").Result.StatusCode);
                var evil = new StringContent(JsonSerializer.Serialize(new { tgnummer = "../t0815", b64 = jpg }), Encoding.UTF8, "application/json");
                Assert.Equal(HttpStatusCode.BadRequest, c.PostAsync("API/SaveSignature", evil).Result.StatusCode);
                // Confirms the refused relative path left no file one folder up.
                Assert.False(File.Exists(Path.Combine(svc.WebRoot, "App_Data/t0815.jpg")));
            }
            finally { File.Delete(saved); }
        }

        [Fact]
        public void GetImageAsBase64_gives_the_logo_in_its_listed_or_asked_size_and_404_for_unknown_ids()
        {
            using var c = svc.Client();
            (int, int) Size(string query)
            {
                var png = Convert.FromBase64String(JsonSerializer.Deserialize<string>(c.GetStringAsync("API/GetImageAsBase64?imageid=4" + query).Result));
                // A PNG starts with an 8-byte signature, a 4-byte chunk length and the IHDR type,
                // so width and height are big-endian at bytes 16–19 and 20–23.
                return (png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19], png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23]);
            }
            // The logo is 240×80. A width of 120 alone scales the height by the same factor to 40,
            // and an asked height of 80 in the third call does not change that.
            Assert.Equal((240, 80), Size(""));
            Assert.Equal((120, 40), Size("&ImageWidth=120"));
            Assert.Equal((120, 40), Size("&ImageWidth=120&ImageHeight=80"));
            Assert.Equal(HttpStatusCode.NotFound, c.GetAsync("API/GetImageAsBase64?imageid=99").Result.StatusCode);
        }
    }
}
