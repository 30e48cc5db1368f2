/*
 * Code-behind of a page for editing and trying JSON payloads. The hidden field hfJson carries the
 * payload between the load, save and PDF actions. Load reads by txtKey from ProvDokuments, falling
 * back to _OnDoc_API_TestScripts. Save upserts hfJson into the test-script table. The PDF action
 * posts hfJson to the DokumentGenerator endpoint and shows the returned Base64 file in the
 * pdfFrame iframe as a data URI, or shows the error text there.
 */
using SecuringWebApiUsingApiKey.Middleware;
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Web;
using System.Web.Http;
using System.Web.UI;
using Newtonsoft.Json;

namespace OnDocAPI_NetFramework
{
    public partial class dt : Page
    {

        /// <summary>
        /// Decrypted once per page instance, the same way as in JsonController.
        /// </summary>
        string _connectionString = StringCipher.Decrypt(ConfigurationManager.ConnectionStrings["DocTesterconnectionstring"].ConnectionString, "ENCRYPTION_KEY_PLACEHOLDER");

        protected void Page_Load(object sender, EventArgs e)
        {

        }

        private void ResetPdf()
        {
            // about:blank empties the iframe.
            pdfFrame.Attributes["src"] = "about:blank";
        }

        protected void btnLoad_Click(object sender, EventArgs e)
        {
            // The previous PDF is cleared first, so it is not left showing next to newly loaded
            // JSON.
            ResetPdf();

            string json = "";

            using (SqlConnection conn = new SqlConnection(_connectionString))
            using (SqlCommand cmd = new SqlCommand(
                "SELECT JavaScriptObject FROM ProvDokuments WHERE ProvDokumentid = @key", conn))
            {
                // The key is used exactly as typed, untrimmed and unchecked; an empty box looks up
                // the id ''.
                cmd.Parameters.AddWithValue("@key", txtKey.Text);
                conn.Open();
                json = cmd.ExecuteScalar()?.ToString();
            }

            if (json == null)
            {
                using (SqlConnection conn = new SqlConnection(_connectionString))
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT JsonObjekt FROM _OnDoc_API_TestScripts WHERE id = @key", conn))
                {
                    cmd.Parameters.AddWithValue("@key", txtKey.Text);
                    conn.Open();
                    json = cmd.ExecuteScalar()?.ToString();
                }
            }

            // When neither table has the key, json is null, and reading the HiddenField back then
            // yields an empty string.
            hfJson.Value = json;
        }


        /// <summary>
        /// Uses the same upsert as JsonController.SaveJson, but with no key check, so an empty box
        /// saves under id ''.
        /// </summary>
        protected void btnSave_Click(object sender, EventArgs e)
        {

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
                cmd.Parameters.AddWithValue("@key", txtKey.Text);
                cmd.Parameters.AddWithValue("@json", hfJson.Value);

                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        protected void btnPdf_Click(object sender, EventArgs e)
        {
            try
            {
                Model.APIErrorSimple error = new Model.APIErrorSimple();
                Model.APIOK ok = new Model.APIOK();
                string payloadJson = hfJson.Value;
                // The payload is encoded to UTF-8 bytes up front, so ContentLength can equal
                // exactly what is written.
                byte[] payloadBytes = System.Text.Encoding.UTF8.GetBytes(payloadJson);

                // 1) Request erstellen
                string OwnHost = System.Configuration.ConfigurationManager.AppSettings["OwnHost"].ToString();
                string apiUrl = OwnHost + "/API/CreateCLM";
                // The second assignment wins, so the request goes to OwnHost +
                // "/API/DokumentGenerator".
                apiUrl = OwnHost + "/API/DokumentGenerator";
                System.Net.WebRequest request = System.Net.WebRequest.Create(apiUrl);
                // ContentLength has to be set before GetRequestStream and has to match the bytes
                // written.
                request.ContentLength = payloadBytes.Length;
                request.ContentType = "application/json";
                request.Method = "POST";
                request.Headers["Authorization"] = "Bearer " + System.Configuration.ConfigurationManager.AppSettings["OwnToken"].ToString();

                // 2) JSON senden
                using (System.IO.Stream stream = request.GetRequestStream())
                {
                    stream.Write(payloadBytes, 0, payloadBytes.Length);
                    // Closing the stream completes the request body before GetResponse is called.
                    stream.Close();

                    // 3) API-Antwort lesen
                    using (System.IO.Stream responseStream = request.GetResponse().GetResponseStream())
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(responseStream))
                    {
                        string returnvalue = reader.ReadToEnd();
                        try
                        {
                            // The file field goes straight into the data URI. If it is null, the
                            // iframe gets a data URI with no content.
                            var deserializedReturn = JsonConvert.DeserializeObject<Model.APIOK>(returnvalue);
                            // JObject.Parse throws when the reply is not a JSON object, which
                            // sends control to the inner catch.
                            var jobj = Newtonsoft.Json.Linq.JObject.Parse(returnvalue.ToString());

                            byte[] pdfBytes = null;
                            // 5) IFRAME setzen
                            pdfFrame.Attributes["src"] =
                                "data:application/pdf;base64," + deserializedReturn.file;
                        }
                        catch (Exception)
                        {
                            // An unexpected reply is parsed as APIErrorSimple here, and the iframe
                            // is left as it was.
                            var deserializedReturn1 = JsonConvert.DeserializeObject<Model.APIErrorSimple>(returnvalue);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // GetResponse throws WebException for error status codes, so HTTP failures also
                // land here. The message is escaped so it is valid inside a text data URI.
                pdfFrame.Attributes["src"] = "data:text/plain;charset=utf-8," + Uri.EscapeDataString(ex.Message);
            }
        }
    }
}
