/*
 * Builds the JSON bodies the tests post: a single document, a document inside a package, and a
 * package. Each body starts from fixed defaults and then applies the caller's changes, each of
 * which replaces a key or adds a new one.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace OnDoc.Tests
{
    // Request bodies as callers send them.
    public static class Requests
    {
        /// <summary>
        /// The defaults are template 1, partner 4711, a PDF result, no signers, and one APIValues
        /// entry setting Betrag to 100.00. Both signature-checked flags, ResultOnDoc and
        /// ResultSender are true, and the other flags are false. Later changes win, so passing
        /// ("PrintLogo", "ja") sends ja.
        /// </summary>
        public static Dictionary<string, object> Dok(params (string key, object value)[] changes)
        {
            var d = new Dictionary<string, object>
            {
                ["VorlagenTypID"] = "1", ["PartnerNr"] = "4711", ["Bezeichnung"] = "Testbrief", ["Dokumentdatum"] = "2026-12-13",
                ["TGNrErsteller"] = "u1001", ["TGNrVerantwortlich"] = "u1001", ["TGNrUnterschriftLinks"] = "", ["TGNrUnterschriftRechts"] = "",
                ["UnterschriftLinksGeprueft"] = "true", ["UnterschriftRechtsGeprueft"] = "true", ["FaksimileUnterschrift"] = "false",
                ["OhneUnterschrift"] = "false", ["PrintLogo"] = "false", ["ResultFileType"] = "PDF", ["ResultOnDoc"] = "true",
                ["ResultSender"] = "true", ["ConfirmationMail"] = "false", ["ConfirmationMailAddress"] = "", ["Herkunftsapplikation"] = "Test",
                ["Reference"] = "", ["Versandstrasse"] = "false", ["VersandDirekt"] = "false", ["VersandOption"] = "", ["GASAdresse"] = "",
                ["GASCouvert"] = "", ["OnDocSignCheck"] = "false",
                ["APIValues"] = new[] { new { Tag = "Betrag", Value = "100.00" } }, ["TextToReplace"] = new object[0],
            };
            foreach (var (k, v) in changes) d[k] = v;
            return d;
        }

        public static Dictionary<string, object> PaketDok(params (string key, object value)[] changes)
        {
            // Starts from Dok and drops the result and dispatch keys that Paket sets once at
            // package level, along with the values, the text replacements and the date.
            var d = Dok();
            foreach (var k in new[] { "ResultFileType", "ResultOnDoc", "ResultSender", "ConfirmationMail", "ConfirmationMailAddress", "Herkunftsapplikation", "Reference", "Versandstrasse", "VersandDirekt", "VersandOption", "GASAdresse", "GASCouvert", "OnDocSignCheck", "APIValues", "TextToReplace", "Dokumentdatum" })
                d.Remove(k);
            // Empty DokumentID and PDFDoc values are added to every package document.
            d["DokumentID"] = "";
            d["PDFDoc"] = "";
            foreach (var (k, v) in changes) d[k] = v;
            return d;
        }

        /// <summary>
        /// The array is sent as Dokumente, and changes apply to package-level keys only.
        /// </summary>
        public static Dictionary<string, object> Paket(object[] dokumente, params (string key, object value)[] changes)
        {
            var d = new Dictionary<string, object>
            {
                ["Paketbezeichnung"] = "Testpaket", ["VersandVerantwortlich"] = "u1001", ["ResultFileType"] = "PDF", ["ResultOnDoc"] = "true",
                ["ResultSender"] = "true", ["ConfirmationMail"] = "false", ["ConfirmationMailAddress"] = "", ["Herkunftsapplikation"] = "Test",
                ["Reference"] = "", ["Versandstrasse"] = "false", ["VersandDirekt"] = "false", ["VersandOption"] = "", ["GASAdresse"] = "",
                ["GASCouvert"] = "", ["OnDocSignCheck"] = "false", ["Dokumente"] = dokumente,
            };
            foreach (var (k, v) in changes) d[k] = v;
            return d;
        }

        public static StringContent Json(object o) => new StringContent(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json");
    }
}
