/*
 * Serves GET endpoints that read reply addresses from the Antwortadresse and
 * AntwortAdresse_Mitarbeiter tables and from sp_get_gas_einzeilig. Each action follows one
 * sequence: an API-key check against the "Adresse" function, a start debug log, a fresh
 * Database.DB on the decrypted connection string, a query, an end debug log, and then conversion
 * of the first result table into a JSON array of column-name objects. Any exception inside the try
 * block is logged at error level, and its message is returned with status 500. OutFormat does not
 * change the shape of the response.
 */
using Database;
using Newtonsoft.Json.Linq;
using SecuringWebApiUsingApiKey.Middleware;
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Web.Http;

namespace API_NetFramework.Controllers
{
    public class AntwortAdresseController : ApiController
    {
        /// <summary>
        /// Every action passes this function name to ApiKeyMiddleware.Authorized, so all endpoints
        /// here are checked against the same value.
        /// </summary>
        private string tokenfunction = "Adresse";

        // Erstellen DB Verbindung
        private string connectionstring = StringCipher.Decrypt(ConfigurationManager.ConnectionStrings["EDOKAConnectionstring"].ConnectionString,
          "<connectionstring-key>");

        /// <summary>
        /// gibt alle Antwortadressen zurück 
        /// </summary>
        /// <param name="OutFormat">Optional: String Format nach im Moment JSON oder XML (Default ist JSON) </param>
        [HttpGet]
        [Route("API/Antwortadresse/GetAll")]
        public IHttpActionResult GetGetAll(string OutFormat = "JSON")
        {
            IHttpActionResult retvalue = null;

            // Token Check
            if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
            {
                // The rejection happens before any APILogging call or database access, and the 401
                // carries a plain-text body.
                retvalue = Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
                return retvalue;
            }

            // Unlike the other actions, the start log sits inside the try block, so a logging
            // exception here also becomes a 500 response.
            try
            {
                // API-Logging StartAPI
                API_NetFramework.Models.APILogging.Log(Request, "Start Adresse GetAll", API_NetFramework.Models.LogLevelType.Debug);

                // A new DB object is created per request; query results are read back from its
                // dsdaten DataSet after the query call.
                Database.DB db = new Database.DB(connectionstring);

                string query = @"Select * from Antwortadresse order by bezeichnung";
                // This is a plain SELECT with no bound parameters. No row-count check follows, so
                // an empty table produces an empty JSON array "[]" rather than an empty 200 or a
                // 404.
                db.Get_Tabledata(query, false, true);

                API_NetFramework.Models.APILogging.Log(Request, "Ende Adresse GetAll", API_NetFramework.Models.LogLevelType.Debug);

                // Each DataRow becomes a dictionary keyed by column name; for example, a row with
                // id 7 and bezeichnung "Bern" becomes {"id":7,"bezeichnung":"Bern"}. The
                // projection is lazy and only runs when Serialize enumerates it.
                var dictRows = db.dsdaten.Tables[0]
                    .Rows
                    .OfType<System.Data.DataRow>()
                    .Select(row => db.dsdaten.Tables[0]
                    .Columns
                    .OfType<System.Data.DataColumn>()
                    .ToDictionary(col => col.ColumnName, c => row[c]));

                // The data is serialized with System.Text.Json and then parsed into a Newtonsoft
                // JToken, so Ok receives a ready JSON token instead of the raw dictionaries.
                return Ok(JToken.Parse(JsonSerializer.Serialize(dictRows)));
            }
            catch (Exception e)
            {
                //Fehler im Try Catch passiert
                API_NetFramework.Models.APILogging.Log(Request, e.Message, API_NetFramework.Models.LogLevelType.Error);
                // After logging, the exception message is returned verbatim as the 500 body.
                return Content(HttpStatusCode.InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// gibt alle Antwortadressen zur ID zurück 
        /// </summary>
        /// <param name="OutFormat">Optional: String Format nach im Moment JSON oder XML (Default ist JSON) </param>
        [HttpGet]
        [Route("API/Antwortadresse/GetByID")]
        public IHttpActionResult GetByID(string ID, string OutFormat = "JSON")
        {
            IHttpActionResult retvalue = null;

            // Token Check
            if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
            {
                retvalue = Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
                return retvalue;
            }
            // API-Logging StartAPI
            API_NetFramework.Models.APILogging.Log(Request, "Start Adresse GetByID ID:" + ID, API_NetFramework.Models.LogLevelType.Debug);

            // The start log above is outside this try block, so an exception thrown while logging
            // is not converted into a 500 by this handler.
            try
            {
                Database.DB db = new Database.DB(connectionstring);
                string query = "Select * from Antwortadresse where id=@ID";

                // Parameters are reset first, then @ID is bound by name; the ID arrives as a
                // string and is passed through unchanged.
                db.clear_parameter();
                db.add_parameter("@ID", ID);


                // The parameterized queries in this controller use Get_Tabledata_Addvar, while
                // GetGetAll uses Get_Tabledata.
                db.Get_Tabledata_Addvar(query);
                // When no row matches, the response is 200 with an empty body, not 404 and not
                // "[]". Callers must therefore handle both an empty body and a JSON array.
                if (db.dsdaten.Tables[0].Rows.Count == 0)
                {
                    API_NetFramework.Models.APILogging.Log(Request, "Ende Adresse GetByID ID:" + ID, API_NetFramework.Models.LogLevelType.Debug);
                    return Ok();
                }

                API_NetFramework.Models.APILogging.Log(Request, "Ende Adresse GetByID ID:" + ID, API_NetFramework.Models.LogLevelType.Debug);

                // Even a single matching row is returned inside an array.
                var dictRows = db.dsdaten.Tables[0]
                    .Rows
                    .OfType<System.Data.DataRow>()
                    .Select(row => db.dsdaten.Tables[0]
                    .Columns
                    .OfType<System.Data.DataColumn>()
                    .ToDictionary(col => col.ColumnName, c => row[c]));

                return Ok(JToken.Parse(JsonSerializer.Serialize(dictRows)));
            }
            catch (Exception e)
            {
                //Fehler im Try Catch passiert
                API_NetFramework.Models.APILogging.Log(Request, e.Message, API_NetFramework.Models.LogLevelType.Error);
                return Content(HttpStatusCode.InternalServerError, e.Message);
            }
        }


        /// <summary>
        /// gibt alle Antwortadressen für die TGNummer zurück 
        /// </summary>
        /// <param name="tgnummer">tgnummer</param>
        [HttpGet]
        [Route("API/AntwortAdresse/GetAllMitarbeiterByTGNummer")]
        public IHttpActionResult GetAllMitarbeiterByTGNummer(string tgnummer, string OutFormat = "JSON")
        {
            IHttpActionResult retvalue = null;

            // Token Check
            if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
            {
                retvalue = Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
                return retvalue;
            }
            // API-Logging StartAPI

            API_NetFramework.Models.APILogging.Log(Request, "Start Adresse GetAllMitarbeiterByTGNummer", API_NetFramework.Models.LogLevelType.Debug);

            try
            {
                Database.DB db = new Database.DB(connectionstring);

                // Only rows with aktiv=1 are returned, ordered by bezeichnung, and the string
                // tgnummer is bound to @TGNR.
                string query = "Select * from AntwortAdresse_Mitarbeiter where aktiv=1 and tgnummer=@TGNR order by bezeichnung ";
                db.clear_parameter();
                db.add_parameter("@TGNR", tgnummer);

                db.Get_Tabledata_Addvar(query);
                // As in GetByID, no active row for the TGNummer gives an empty 200 body.
                if (db.dsdaten.Tables[0].Rows.Count == 0)
                {
                    API_NetFramework.Models.APILogging.Log(Request, "Ende Adresse GetAllMitarbeiterByTGNummer", API_NetFramework.Models.LogLevelType.Debug);
                    return Ok();
                }

                API_NetFramework.Models.APILogging.Log(Request, "Ende Adresse GetAllMitarbeiterByTGNummer", API_NetFramework.Models.LogLevelType.Debug);

                var dictRows = db.dsdaten.Tables[0]
                    .Rows
                    .OfType<System.Data.DataRow>()
                    .Select(row => db.dsdaten.Tables[0]
                    .Columns
                    .OfType<System.Data.DataColumn>()
                    .ToDictionary(col => col.ColumnName, c => row[c]));

                return Ok(JToken.Parse(JsonSerializer.Serialize(dictRows)));
            }
            catch (Exception e)
            {
                //Fehler im Try Catch passiert
                API_NetFramework.Models.APILogging.Log(Request, e.Message, API_NetFramework.Models.LogLevelType.Error);
                return Content(HttpStatusCode.InternalServerError, e.Message);
            }
        }


        /// <summary>
        /// This follows the same flow as GetAllMitarbeiterByTGNummer but filters
        /// AntwortAdresse_Mitarbeiter by Mitarbeiternr, again returning only active rows sorted by
        /// bezeichnung.
        /// </summary>
        [HttpGet]
        [Route("API/AntwortAdresse/GetAllMitarbeiterByMitarbeiterNr")]
        public IHttpActionResult GetAllMitarbeiterByMitarbeiterNr(string Mitarbeiternr, string OutFormat = "JSON")
        {
            IHttpActionResult retvalue = null;

            // Token Check
            if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
            {
                retvalue = Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
                return retvalue;
            }
            // API-Logging StartAPI
            API_NetFramework.Models.APILogging.Log(Request, "Start Adresse GetAllMitarbeiterByMitarbeiterNr Ma-Nr:" + Mitarbeiternr, API_NetFramework.Models.LogLevelType.Debug);

            try
            {
                Database.DB db = new Database.DB(connectionstring);

                string query = "Select * from Antwortadresse_Mitarbeiter where aktiv=1 and Mitarbeiternr=@MANR order by bezeichnung ";
                db.clear_parameter();
                // The value is bound as @MANR; the Mitarbeiternr also appears in both debug log
                // messages, so start and end entries can be matched.
                db.add_parameter("@MANR", Mitarbeiternr);


                db.Get_Tabledata_Addvar(query);
                // An empty result returns 200 with no body, the same as the other ID and number
                // lookups.
                if (db.dsdaten.Tables[0].Rows.Count == 0)
                {
                    API_NetFramework.Models.APILogging.Log(Request, "Ende Adresse GetAllMitarbeiterByMitarbeiterNr Ma-Nr:" + Mitarbeiternr, API_NetFramework.Models.LogLevelType.Debug);
                    return Ok();
                }

                API_NetFramework.Models.APILogging.Log(Request, "Ende Adresse GetAllMitarbeiterByMitarbeiterNr Ma-Nr:" + Mitarbeiternr, API_NetFramework.Models.LogLevelType.Debug);

                var dictRows = db.dsdaten.Tables[0]
                    .Rows
                    .OfType<System.Data.DataRow>()
                    .Select(row => db.dsdaten.Tables[0]
                    .Columns
                    .OfType<System.Data.DataColumn>()
                    .ToDictionary(col => col.ColumnName, c => row[c]));

                return Ok(JToken.Parse(JsonSerializer.Serialize(dictRows)));
            }
            catch (Exception e)
            {
                //Fehler im Try Catch passiert
                API_NetFramework.Models.APILogging.Log(Request, e.Message, API_NetFramework.Models.LogLevelType.Error);
                return Content(HttpStatusCode.InternalServerError, e.Message);
            }
        }


        /// <summary>
        /// gibt alle Mitarbeiter für die Antwortanschrift zur ID zurück 
        /// </summary>
        /// <param name="ID">ID aus Tabelle AntwortAdresse_Mitarbeiter</param>
        [HttpGet]
        [Route("API/AntwortAdresse/GetMitarbeiterByID")]
        public IHttpActionResult GetMitarbeiterByID(string ID, string OutFormat = "JSON")
        {
            IHttpActionResult retvalue = null;

            // Token Check
            if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
            {
                retvalue = Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
                return retvalue;
            }
            // API-Logging StartAPI
            API_NetFramework.Models.APILogging.Log(Request, "Start GetMitarbeiterByID ID: " + ID, API_NetFramework.Models.LogLevelType.Debug);

            try
            {
                Database.DB db = new Database.DB(connectionstring);
                // This looks up by id in AntwortAdresse_Mitarbeiter, not in Antwortadresse as
                // GetByID does.
                string query = "Select * from AntwortAdresse_Mitarbeiter where id=@id";
                db.clear_parameter();
                db.add_parameter("@id", ID);
                // OutFormat is lowercased before binding as @format, so "JSON" becomes "json". A
                // null OutFormat throws inside the try block and yields 500.
                db.add_parameter("@format", OutFormat.ToLower());

                db.Get_Tabledata_Addvar(query);
                // No matching row gives an empty 200 body.
                if (db.dsdaten.Tables[0].Rows.Count == 0)
                {
                    API_NetFramework.Models.APILogging.Log(Request, "Ende GetMitarbeiterByID ID: " + ID, API_NetFramework.Models.LogLevelType.Debug);
                    return Ok();
                }

                API_NetFramework.Models.APILogging.Log(Request, "Ende GetMitarbeiterByID ID: " + ID, API_NetFramework.Models.LogLevelType.Debug);

                var dictRows = db.dsdaten.Tables[0]
                    .Rows
                    .OfType<System.Data.DataRow>()
                    .Select(row => db.dsdaten.Tables[0]
                    .Columns
                    .OfType<System.Data.DataColumn>()
                    .ToDictionary(col => col.ColumnName, c => row[c]));

                return Ok(JToken.Parse(JsonSerializer.Serialize(dictRows)));
            }
            catch (Exception e)
            {
                //Fehler im Try Catch passiert
                API_NetFramework.Models.APILogging.Log(Request, e.Message, API_NetFramework.Models.LogLevelType.Error);
                return Content(HttpStatusCode.InternalServerError, e.Message);
            }
        }


        /// <summary>
        /// gibt alle Mitarbeiter und die Standardanschrift zur TGNummer zurück 
        /// </summary>
        /// <param name="TGNummer">TGNummer von der Standardanschrift</param>
        /// <param name="OutFormat">Rückgabewert in welchem Format</param>
        [HttpGet]
        [Route("API/AntwortAdresse/GetMitarbeiterUndStandard")]
        public IHttpActionResult GetGASAdressen_Einzeilig(string TGNummer, string OutFormat = "JSON")
        {
            // The route is GetMitarbeiterUndStandard even though the method is named
            // GetGASAdressen_Einzeilig; clients reach it by the route.
            IHttpActionResult retvalue = null;

            // Token Check
            if (!ApiKeyMiddleware.Authorized(Request, tokenfunction))
            {
                retvalue = Content(HttpStatusCode.Unauthorized, "Invalid Token or API-Key");
                return retvalue;
            }

            // API-Logging StartAPI
            API_NetFramework.Models.APILogging.Log(Request, "Start GetGASAdressen_Einzeilig TGNummer: " + TGNummer, API_NetFramework.Models.LogLevelType.Debug);

            try
            {
                Database.DB db = new Database.DB(connectionstring);

                //Parameter setzen
                db.clear_parameter();
                // Two parameters are bound: @tgnummer and @format. Here OutFormat is passed as
                // given, without the lowercasing done in GetMitarbeiterByID.
                db.add_parameter("@tgnummer", TGNummer);
                db.add_parameter("@format", OutFormat);

                // The name sp_get_gas_einzeilig is passed with the flags true, false, whereas
                // GetGetAll uses false, true for its SELECT. The parameters bound above belong to
                // this call.
                db.Get_Tabledata("sp_get_gas_einzeilig", true, false);
                if (db.dsdaten.Tables[0].Rows.Count == 0)
                {
                    API_NetFramework.Models.APILogging.Log(Request, "Ende GetGASAdressen_Einzeilig TGNummer: " + TGNummer, API_NetFramework.Models.LogLevelType.Debug);
                    // Unlike the other filtered actions, an empty first table returns 404 with an
                    // empty string body rather than an empty 200.
                    return Content(HttpStatusCode.NotFound, "");
                }

                API_NetFramework.Models.APILogging.Log(Request, "Ende GetGASAdressen_Einzeilig TGNummer: " + TGNummer, API_NetFramework.Models.LogLevelType.Debug);

                // Only Tables[0] is converted; any further result tables in dsdaten are ignored.
                var dictRows = db.dsdaten.Tables[0]
                    .Rows
                    .OfType<System.Data.DataRow>()
                    .Select(row => db.dsdaten.Tables[0]
                    .Columns
                    .OfType<System.Data.DataColumn>()
                    .ToDictionary(col => col.ColumnName, c => row[c]));

                return Ok(JToken.Parse(JsonSerializer.Serialize(dictRows)));
            }
            catch (Exception e)
            {
                //Fehler im Try Catch passiert
                API_NetFramework.Models.APILogging.Log(Request, e.Message, API_NetFramework.Models.LogLevelType.Error);
                return Content(HttpStatusCode.InternalServerError, e.Message);
            }
        }


        /// <summary>
        /// Writes a DataTable as a JSON array text. Example: columns a and b with rows (1,x) and
        /// (2,y) give [{"a":"1","b":"x"},{"a":"2","b":"y"}].
        /// </summary>
        private String DataTableToJsonObj(System.Data.DataTable dt)
        {
            System.Data.DataSet ds = new System.Data.DataSet();
            // Merging copies the table into a new DataSet, so the loop below reads it as
            // ds.Tables[0].
            ds.Merge(dt);
            System.Text.StringBuilder JsonString = new System.Text.StringBuilder();
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                JsonString.Append("[");
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    JsonString.Append("{");
                    for (int j = 0; j < ds.Tables[0].Columns.Count; j++)
                    {
                        // Every column except the last is followed by a comma. Each value goes
                        // through ToString inside quotes, so numbers and dates come out as JSON
                        // strings.
                        if (j < ds.Tables[0].Columns.Count - 1)
                        {
                            JsonString.Append("\"" + ds.Tables[0].Columns[j].ColumnName.ToString() + "\":" + "\"" + ds.Tables[0].Rows[i][j].ToString() + "\",");
                        }
                        else if (j == ds.Tables[0].Columns.Count - 1)
                        {
                            JsonString.Append("\"" + ds.Tables[0].Columns[j].ColumnName.ToString() + "\":" + "\"" + ds.Tables[0].Rows[i][j].ToString() + "\"");
                        }
                    }
                    // Rows are separated the same way: "}," follows each row except the last,
                    // which gets a bare "}".
                    if (i == ds.Tables[0].Rows.Count - 1)
                    {
                        JsonString.Append("}");
                    }
                    else
                    {
                        JsonString.Append("},");
                    }
                }
                JsonString.Append("]");
                return JsonString.ToString();
            }
            else
            {
                // A table with no rows returns null rather than "[]".
                return null;
            }
        }
    }
}
