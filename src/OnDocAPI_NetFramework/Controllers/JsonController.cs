/*
 * Web API controller under api/json that stores and fetches JSON payloads by key in SQL Server and
 * turns a payload into a PDF by posting it to the service's own document endpoints. Loading looks
 * first in ProvDokuments and then in _OnDoc_API_TestScripts. Saving upserts into
 * _OnDoc_API_TestScripts only. GeneratePdf hands the JSON to CallExternalPdfApi, whose Base64
 * result comes back as a binary PDF response; a null result turns into 502. Each action opens its
 * own connection from the connection string decrypted when the controller is constructed.
 */
using System;
using System.Web.Http;
using System.Data.SqlClient;
using System.Configuration;
using System.Net.Http;
using System.Net;
using System.Text;
using System.IO;
using SecuringWebApiUsingApiKey.Middleware;
using Newtonsoft.Json;
using Model;
using OnDocAPI_NetFramework.DocGenerators;

namespace OnDocAPI_NetFramework.Controllers
{
    /// <summary>
    /// Request body of a key and a JSON text. Inside JsonController the nested class of the same
    /// name hides this one, so the actions there never bind to it.
    /// </summary>
    public class JsonRequestDto
    {
        public string Key { get; set; }
        public string Json { get; set; }
    }

    /// <summary>
    /// Routes resolve to api/json/load/{key}, api/json/save and api/json/GeneratePDF.
    /// </summary>
    [RoutePrefix("api/json")]
    public class JsonController : ApiController
    {
        /// <summary>
        /// The DocTesterconnectionstring entry is stored encrypted and is decrypted with
        /// StringCipher every time a controller instance is created.
        /// </summary>
        private readonly string _connectionString =
            StringCipher.Decrypt(
                ConfigurationManager.ConnectionStrings["DocTesterconnectionstring"].ConnectionString,
                "ENCRYPTION_KEY_PLACEHOLDER");

        // ---------------------------------------------------------
        // LOAD
        // ---------------------------------------------------------
        [HttpGet]
        [Route("load/{key}")]
        public IHttpActionResult LoadJson(string key)
        {
            // A blank or whitespace key is rejected with 400 before any database access.
            if (string.IsNullOrWhiteSpace(key))
                return BadRequest("Key fehlt");

            // ExecuteScalar returns null when no row matches, which is what triggers the fallback
            // below. A matching row whose column is SQL NULL yields DBNull, and its ToString is an
            // empty string, so that row counts as found.
            string json = "";

            // Erst ProvDokuments prüfen
            using (SqlConnection conn = new SqlConnection(_connectionString))
            using (SqlCommand cmd = new SqlCommand(
                "SELECT JavaScriptObject FROM ProvDokuments WHERE ProvDokumentid = @key", conn))
            {
                // The key goes in as a parameter, so its text is never spliced into the SQL.
                cmd.Parameters.AddWithValue("@key", key);
                conn.Open();
                json = cmd.ExecuteScalar()?.ToString();
            }

            // Fallback: API-Testscripts-Tabelle
            if (json == null)
            {
                // The fallback opens a fresh connection because the first one was disposed when
                // its using block ended.
                using (SqlConnection conn = new SqlConnection(_connectionString))
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT JsonObjekt FROM _OnDoc_API_TestScripts WHERE id = @key", conn))
                {
                    cmd.Parameters.AddWithValue("@key", key);
                    conn.Open();
                    json = cmd.ExecuteScalar()?.ToString();
                }

                // Only a miss in both tables gives 404.
                if (json == null)
                    return NotFound();
            }

            // Ok(string) goes through content negotiation, so with the JSON formatter the stored
            // payload arrives as a quoted, escaped JSON string rather than as a raw object.
            return Ok(json);
        }

        // ---------------------------------------------------------
        // SAVE
        // ---------------------------------------------------------
        public class JsonRequestDto
        {
            /// <summary>
            /// Because this nested class hides the namespace-level one, SaveJson and GeneratePdf
            /// bind their request bodies to it.
            /// </summary>
            public string Key { get; set; }
            public string Json { get; set; }
        }

        [HttpPost]
        [Route("save")]
        public IHttpActionResult SaveJson(JsonRequestDto dto)
        {
            // An absent or unreadable body leaves dto null. Only Key is checked here, not Json.
            if (dto == null || string.IsNullOrWhiteSpace(dto.Key))
                return BadRequest("Key fehlt");

            // One batch either replaces JsonObjekt for an existing id or inserts a new row.
            // ProvDokuments is never written, so saving a key that was loaded from ProvDokuments
            // creates a test-script row under that key.
            using (SqlConnection conn = new SqlConnection(_connectionString))
            using (SqlCommand cmd = new SqlCommand(@"
IF EXISTS (SELECT 1 FROM _OnDoc_API_TestScripts WHERE id = @key)
    UPDATE _OnDoc_API_TestScripts SET JsonObjekt =@json
    WHERE id = @key
ELSE
    INSERT INTO _OnDoc_API_TestScripts (id,JsonObjekt)
    VALUES (@key, @json)
", conn))
            {
                cmd.Parameters.AddWithValue("@key", dto.Key);
                cmd.Parameters.AddWithValue("@json", dto.Json);

                conn.Open();
                cmd.ExecuteNonQuery();
            }

            // Success is a 200 with no body.
            return Ok();
        }

        
        public class PdfBase64Response
        {
            public string PdfBase64 { get; set; }
        }

        [HttpPost]
        [Route("GeneratePDF")]
        public HttpResponseMessage GeneratePdf(JsonRequestDto dto)
        {
            // Only Json is required. A null Key still passes and produces the file name ".pdf".
            if (dto == null || string.IsNullOrWhiteSpace(dto.Json))
                return new HttpResponseMessage(HttpStatusCode.BadRequest);

            // API-Call
            byte[] pdfBytes = CallExternalPdfApi(dto.Json);
            // Every failure inside CallExternalPdfApi surfaces as null, so a timeout, a network
            // error and an error reply all map to 502.
            if (pdfBytes == null)
                return new HttpResponseMessage(HttpStatusCode.BadGateway);

            // Binäre Antwort:
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(pdfBytes)
            };
            response.Content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");

            // The inline disposition lets a browser show the PDF in place; for example, Key "4711"
            // gives the file name "4711.pdf".
            response.Content.Headers.ContentDisposition =
                new System.Net.Http.Headers.ContentDispositionHeaderValue("inline")
                {
                    FileName = dto.Key + ".pdf"
                };

            // The length is taken from the decoded byte array, not from the Base64 text.
            response.Content.Headers.ContentLength = pdfBytes.Length;

            return response;
        }

        /// <summary>
        /// Posts the JSON to two endpoints in turn. Only the second, CreateCLM, can supply the
        /// result: its reply is read as APIOK, and a non-empty file field is Base64-decoded and
        /// returned. In every other case the method returns null.
        /// </summary>
        private byte[] CallExternalPdfApi(string json)
        {
            // OwnHost is the base address of this service, and the OwnToken setting holds the
            // bearer key sent to both endpoints.
            string OwnHost = System.Configuration.ConfigurationManager.AppSettings["OwnHost"];
            string OwnTokenKey = System.Configuration.ConfigurationManager.AppSettings["OwnToken"];

            string OwnToken = OwnHost + "API/DokumentGenerator";
            // This first call runs before CreateCLM. Its reply body is read but never becomes the
            // result, and any exception is written to debug output only, after which execution
            // moves on to the second call.
            try
            {
                // 1) Request erstellen
                var request = WebRequest.Create(OwnToken);
                if (request != null)
                {
                    request.Method = "POST";
                    // 20000 ms bounds both GetRequestStream and GetResponse.
                    request.Timeout = 20000;
                    request.ContentType = "application/json";
                    request.Headers["Authorization"] = "Bearer " + OwnTokenKey;

                    // 2) JSON senden
                    using (var stream = request.GetRequestStream())
                    using (var writer = new StreamWriter(stream))
                    {
                        // Disposing the writer flushes and closes the request stream, and that has
                        // to happen before GetResponse so the body is complete.
                        writer.Write(json);
                    }

                    // 3) API-Antwort lesen
                    using (var responseStream = request.GetResponse().GetResponseStream())
                    using (var reader = new StreamReader(responseStream))
                    {
                        var returnvalue = reader.ReadToEnd();
                    }
                }

            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.ToString());
            }

            // Here a slash is inserted between OwnHost and the path.
            OwnToken = OwnHost + "/API/CreateCLM";
            try
            {
                // A new HttpClient is created per call, and the .Result accesses below block the
                // request thread until the reply arrives.
                using (var client = new System.Net.Http.HttpClient())
                {
                    // Token rein
                    client.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", OwnTokenKey);

                    // Header für JSON
                    
                    client.DefaultRequestHeaders.Accept.Add(
                        new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json")
                    );

                    // JSON-Content
                    var content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json");

                    // POST-Request
                    var response = client.PostAsync(OwnToken, content).Result;

                    // Antwort lesen
                    var returnvalue = response.Content.ReadAsStringAsync().Result;

                    try
                    {
                        // PostAsync does not throw on an error status, so error replies also reach
                        // this parse.
                        var deserializedReturn = JsonConvert.DeserializeObject<APIOK>(returnvalue);

                        if (!string.IsNullOrEmpty(deserializedReturn?.file))
                        {
                            // A Base64 file field decodes straight to the PDF bytes. Text that is
                            // not valid Base64 throws FormatException, which lands in the inner
                            // catch.
                            return Convert.FromBase64String(deserializedReturn.file);
                        }
                    }
                    catch
                    {
                        // After a failed APIOK parse or decode, the body is read as APIErrorSimple
                        // and control falls through to return null.
                        var deserializedReturn1 = JsonConvert.DeserializeObject<APIErrorSimple>(returnvalue);
                    }
                }
            }
            catch (Exception ex)
            {
                // Connection, timeout and protocol failures are logged with the exception message
                // only.
                Logging.APIDocLog.Error("API-Call fehlgeschlagen",
                    ex.Message, "", "");
            }

            return null;
        }


    }
}
