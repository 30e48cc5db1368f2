/*
 * Posts requests to CreateDok and CreateDoks that must be refused and checks the exact message
 * returned, plus requests that must get through the same checks. Bodies come from the Requests
 * helpers; Refused sends one, asserts status 400 and returns the message field of the JSON reply.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace OnDoc.Tests
{
    // The checks CreateDok and CreateDoks run before anything is built.
    [Collection("service")]
    public class ValidationTests
    {
        private readonly ServiceFixture svc;
        public ValidationTests(ServiceFixture svc) { this.svc = svc; }

        private string Refused(string url, object body)
        {
            using var c = svc.Client();
            var r = c.PostAsync(url, Requests.Json(body)).Result;
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            // GetProperty throws when the reply has no message property, which fails the test.
            return JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.GetProperty("message").GetString();
        }

        [Fact]
        public void CreateDok_refuses_unknown_partner_type_bad_flags_and_missing_mail_address()
        {
            // Each call passes one field pair to Requests.Dok and expects its own message, so
            // changed wording breaks only the matching line.
            Assert.Equal("Partnernr 999 ist ungültig", Refused("API/CreateDok", Requests.Dok(("PartnerNr", "999"))));
            Assert.Equal("Vorlagentyp 77 ist ungültig", Refused("API/CreateDok", Requests.Dok(("VorlagenTypID", "77"))));
            Assert.Equal("Parameter PrintLogo ja ist ungültig", Refused("API/CreateDok", Requests.Dok(("PrintLogo", "ja"))));
            // ConfirmationMail set to true without an address passed here is refused.
            Assert.Equal("E-Mailadresse für Confirmation fehlt", Refused("API/CreateDok", Requests.Dok(("ConfirmationMail", "true"))));
        }

        [Fact]
        public void CreateDok_refuses_the_dispatch_line_for_a_type_without_it()
        {
            // Type 2 is refused for the dispatch line even with a VersandOption given.
            Assert.Equal("Vorlagentyp 2 ist nicht für die Versandstrasse konfiguriert",
                Refused("API/CreateDok", Requests.Dok(("VorlagenTypID", "2"), ("Versandstrasse", "true"), ("VersandOption", "A_POST"))));
        }

        [Fact]
        public void CreateDoks_takes_a_dispatch_line_document_without_signers()
        {
            using var c = svc.Client();
            // A dispatch-line package with both signature flags false and ResultSender false is
            // accepted with 200, so signers are not demanded in this case.
            var paket = Requests.Paket(new object[] { Requests.PaketDok(("UnterschriftLinksGeprueft", "false"), ("UnterschriftRechtsGeprueft", "false")) },
                ("ResultSender", "false"), ("Versandstrasse", "true"), ("VersandOption", "A_POST"));
            Assert.Equal(HttpStatusCode.OK, c.PostAsync("API/CreateDoks", Requests.Json(paket)).Result.StatusCode);
        }

        [Fact]
        public void CreateDoks_refuses_an_attachment_as_first_document()
        {
            // Per the expected message, this document is an attachment; placing it before a
            // regular document is refused.
            var att = Requests.PaketDok(("VorlagenTypID", "0"), ("PDFDoc", "JVBERi0="), ("DokumentID", "ATT1"));
            Assert.Equal("Ein Anhang (PDF-Dokument) kann nicht als erstes Dokument bereit gestellt werden.",
                Refused("API/CreateDoks", Requests.Paket(new object[] { att, Requests.PaketDok() })));
        }

        [Fact]
        public void A_responsible_without_team_is_given_the_standard_team()
        {
            using var c = svc.Client();
            // u1003 must not trigger the team error, while u1004 is refused with the message
            // below.
            var r = c.PostAsync("API/CreateDok", Requests.Json(Requests.Dok(("TGNrVerantwortlich", "u1003")))).Result;
            Assert.DoesNotContain("hat kein Team", r.Content.ReadAsStringAsync().Result);
            Assert.Equal("Profil u1004 hat kein Team im Standardprofil oder kein Standardprofil",
                Refused("API/CreateDok", Requests.Dok(("TGNrVerantwortlich", "u1004"))));
        }
    }
}
