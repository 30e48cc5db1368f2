/*
 * Drives the WebForms pages as a browser would, keeping cookies and replaying each page's hidden
 * fields with every post. Browser holds the last page it received. Submit collects the hidden
 * inputs from that page and merges the test's fields over them. Login uses a fresh Browser each
 * time, so no session carries over between logins. The remaining tests cover the JSON viewer page,
 * the PDF viewer and the GeneratePDF endpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace OnDoc.Tests
{
    // The WebForms pages, posted as a browser posts them (view state, event validation, button).
    [Collection("service")]
    public class PageTests
    {
        private readonly ServiceFixture svc;
        public PageTests(ServiceFixture svc) { this.svc = svc; }

        private sealed class Browser : IDisposable
        {
            private readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(ServiceFixture.Host), Timeout = TimeSpan.FromMinutes(3) };
            /// <summary>
            /// Holds the last page received, which Submit reads for hidden fields. Open must come
            /// first, because a null page makes Regex throw.
            /// </summary>
            public string Page;

            public string Open(string url) => Page = client.GetStringAsync(url).Result;

            public string Submit(string url, Dictionary<string, string> fields)
            {
                var form = new Dictionary<string, string>();
                // Matches hidden inputs with name before id or id before name. Only one of the two
                // name groups takes part in a match, so joining them gives the name. A missing
                // value attribute yields an empty string.
                foreach (Match m in Regex.Matches(Page, "<input type=\"hidden\" (?:name=\"([^\"]+)\" id=\"[^\"]*\"|id=\"[^\"]*\" name=\"([^\"]+)\")(?: value=\"([^\"]*)\")?"))
                    form[m.Groups[1].Value + m.Groups[2].Value] = WebUtility.HtmlDecode(m.Groups[3].Value);
                // Test fields are written last, so they override any hidden field of the same
                // name.
                foreach (var f in fields) form[f.Key] = f.Value;
                var r = client.PostAsync(url, new FormUrlEncodedContent(form)).Result;
                Assert.Equal(HttpStatusCode.OK, r.StatusCode);
                return Page = r.Content.ReadAsStringAsync().Result;
            }

            public void Dispose() => client.Dispose();
        }

        private static string Login(string user, string password)
        {
            using var b = new Browser();
            // The version label confirms that the page rendered before the login post.
            Assert.Contains("id=\"lblVersion\">1.0.0.0<", b.Open("DemoSeite.aspx"));
            return b.Submit("DemoSeite.aspx", new() { ["txtUserID"] = user, ["txtPassword"] = password, ["btnLogin"] = "Anmelden" });
        }

        [Fact]
        public void DemoSeite_shows_the_buttons_the_users_functions_allow()
        {
            // The clm user sees only Button1, admin sees both buttons, and a wrong password shows
            // neither.
            var clm = Login("clm", "clm-pass");
            Assert.Contains("id=\"Button1\"", clm);
            Assert.DoesNotContain("id=\"Button2\"", clm);
            var admin = Login("admin", "admin-pass");
            Assert.Contains("id=\"Button1\"", admin);
            Assert.Contains("id=\"Button2\"", admin);
            var wrong = Login("admin", "falsch");
            Assert.DoesNotContain("id=\"Button1\"", wrong);
            Assert.DoesNotContain("id=\"Button2\"", wrong);
            // The value stored in users.json for admin must not work as a password, so the stored
            // form differs from what a user types.
            string stored = JsonDocument.Parse(File.ReadAllText(Path.Combine(svc.WebRoot, "App_Data/users.json"))).RootElement.EnumerateArray()
                .First(u => u.GetProperty("UserID").GetString() == "admin").GetProperty("Password").GetString();
            Assert.DoesNotContain("id=\"Button1\"", Login("admin", stored));
        }

        [Fact]
        public void JsonViewer_loads_saves_and_shows_the_pdf()
        {
            using var b = new Browser();
            b.Open("dt.aspx");
            b.Submit("dt.aspx", new() { ["txtKey"] = "demo", ["btnLoad"] = "Laden" });
            // The loaded JSON comes back in the hfJson hidden field, HTML-encoded inside the value
            // attribute.
            string json = WebUtility.HtmlDecode(Regex.Match(b.Page, "id=\"hfJson\" name=\"hfJson\" value=\"([^\"]*)\"").Groups[1].Value);
            Assert.Contains("CLM-DEMO-1", json);
            // Saving under a new key with an edited id and then loading it back shows that the
            // edit round-trips through the store.
            b.Submit("dt.aspx", new() { ["txtKey"] = "seite-1", ["hfJson"] = json.Replace("CLM-DEMO-1", "CLM-SEITE-1"), ["btnSave"] = "Speichern" });
            b.Submit("dt.aspx", new() { ["txtKey"] = "seite-1", ["btnLoad"] = "Laden" });
            Assert.Contains("CLM-SEITE-1", WebUtility.HtmlDecode(b.Page));
            b.Submit("dt.aspx", new() { ["txtKey"] = "seite-1", ["btnPdf"] = "PDF" });
            // The PDF is embedded in an iframe as a base64 data URI.
            string src = Regex.Match(b.Page, "<iframe[^>]*src=\"data:application/pdf;base64,([^\"]+)\"").Groups[1].Value;
            Assert.Contains("Hypothekarvertrag", DocumentTests.PdfText(src));
        }

        [Fact]
        public void PDFViewer_streams_the_file_or_says_it_is_missing()
        {
            // With no bearer key, the viewer page is requested without authorization.
            using var c = svc.Client(null);
            Assert.Contains("PDF nicht gefunden.", c.GetStringAsync("PDFViewer.aspx").Result);
            string file = Path.Combine(svc.WebRoot, "D:\\apps\\ondoc\\admintemp\\vp.pdf");
            using var k = svc.Client();
            // A default Dok request asks for a PDF. The test writes it to the path the viewer is
            // expected to serve and deletes it afterwards, even when an assertion fails.
            var pdf = JsonDocument.Parse(k.PostAsync("API/CreateDok", Requests.Json(Requests.Dok())).Result.Content.ReadAsStringAsync().Result).RootElement.GetProperty("file").GetString();
            File.WriteAllBytes(file, Convert.FromBase64String(pdf));
            try
            {
                var r = c.GetAsync("PDFViewer.aspx").Result;
                Assert.Equal("application/pdf", r.Content.Headers.ContentType.MediaType);
                Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(r.Content.ReadAsByteArrayAsync().Result, 0, 4));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void GeneratePDF_returns_the_clm_pdf_for_the_posted_json()
        {
            using var c = svc.Client();
            string json = JsonSerializer.Deserialize<string>(c.GetStringAsync("api/json/load/demo").Result).Replace("CLM-DEMO-1", "CLM-GP-1");
            var r = c.PostAsync("api/json/GeneratePDF", Requests.Json(new { Key = "gp", Json = json })).Result;
            Assert.Equal("application/pdf", r.Content.Headers.ContentType.MediaType);
            // The raw PDF bytes are re-encoded as base64 only so that PdfText can be reused.
            Assert.Contains("Hypothekarvertrag", DocumentTests.PdfText(Convert.ToBase64String(r.Content.ReadAsByteArrayAsync().Result)));
            var refused = c.PostAsync("api/json/GeneratePDF", Requests.Json(new { Key = "gp", Json = "{\"Id\":\"CLM-X\",\"Dokumenttyp\":\"77\"}" })).Result;
            // A body that the generator refuses comes back here as 502.
            Assert.Equal(HttpStatusCode.BadGateway, refused.StatusCode);
        }
    }
}
