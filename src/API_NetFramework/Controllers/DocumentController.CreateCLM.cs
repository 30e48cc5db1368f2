/*
 * Handles the POST route API/CreateCLM, which turns a JSON request into a CLM document. After the
 * API key check, the body is flattened into name/tag/value items, and the document type may be
 * remapped through a database lookup. The template fields for that type come from a stored
 * procedure, and each field row is filled with a value from the input items according to its field
 * class. The filled list is checked by CLM_Verify and then passed with the parsed body to
 * gendocCLM, which fills the result whose file is returned. The class-level guid is reset on each
 * call and tags every log entry of the request.
 */
using Database;
using Logging;
using Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SecuringWebApiUsingApiKey.Middleware;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.UI;
using System.Xml.Serialization;
using CLMDocItem = Model.CLMDocItem;
using NotImplementedException = System.NotImplementedException;
using Exception = System.Exception;
using File = System.IO.File;
using Path = System.IO.Path;

namespace API_NetFramework.Controllers
{
    public partial class DocumentController : ApiController
    {
        [HttpPost]
        [Route("API/CreateCLM")]
        public async Task<IHttpActionResult> CreateCLM()
        {
            // Both response objects are built up front so the early returns and the catch block
            // can fill and send them.
            APIErrorSimple APIError = new APIErrorSimple();
            APIOK APIOk = new APIOK();
            // Flat list of every input node (name, tag, value); the template fields below look up
            // their values in it by field name.
            var items = new List<CLMDocItem>();
            // Document key shared across all template rows. Only a type 17 row whose use field
            // passes sets it, and it is later handed to gendocCLM.
            var mydokument = "";
            
            try
            {
                // guid is a field, not a local, so each request overwrites it before any logging
                // happens.
                guid = Guid.NewGuid().ToString();
                APIDocLog.Info("Start CreateCLM", "CreateESS", guid, "");
                // Rejected keys get HTTP BadRequest, with code ONDOC-ERR-CreateCLM-01 and status
                // "401" in the body.
                if (!ApiKeyMiddleware.Authorized(this.Request, tokenfunction))
                {
                    APIError.code       = "ONDOC-ERR-CreateCLM-01";
                    APIError.status     = "401";
                    APIError.message    = "Invalid Token or API-Key";
                    APIError.traceid    = "";
                    APIError.field      = "";
                    try
                    {
                        return Content(HttpStatusCode.BadRequest, APIError);
                    
                    }
                    catch
                    {
                        return Content(HttpStatusCode.BadRequest, APIError);
                    }
                }

                var request = this.Request;



                var docfilepath = ConfigurationManager.AppSettings["OwnHost"].ToString();
                var uploadPath = ConfigurationManager.AppSettings["VSImagePath"].ToString();
                // A request without an Authorization header throws here, and the outer catch turns
                // that into a 400 response; the parameter is passed to gendocCLM unchanged.
                string authkey = request.Headers.Authorization.Parameter.ToString();

                // The body is read twice, once as a dynamic object whose properties (Produkt,
                // Dokumenttyp, Id) are used directly and once below as a JObject for node
                // flattening.
                var strjson = this.Request.Content.ReadAsStringAsync().Result;
                dynamic o = Newtonsoft.Json.JsonConvert.DeserializeObject(strjson);
                Logging.APIDocLog.Info("Input JSON", "CreateCLM", guid, strjson);



                JObject complexData = JObject.Parse(this.Request.Content.ReadAsStringAsync().Result);

                var val = o.Produkt;

                // GetNodes yields tuples; Item1, Item2 and Item3 become name, tag and value of
                // each input item.
                var listvalue = GetNodes(complexData).ToList();
                foreach (var itemx in listvalue)
                {
                    var itemdata = new CLMDocItem();
                    itemdata.itemname = itemx.Item1;
                    itemdata.itemtag = itemx.Item2;
                    itemdata.itemvalue = itemx.Item3;
                    itemdata.doclinkname = "";
                    items.Add(itemdata);

                    itemdata = null;
                }

                var mydb = new Database.DB(connectionstring);


                //---dokumenttyp ermitteln
                APIDocLog.Debug("Create CLMDocItem", "CreateCLM", guid, "");
                // Only a purely numeric Dokumenttyp is remapped. Because the parsed long, not the
                // raw string, is concatenated into the SQL, nothing but digits reaches the query.
                // For example, "42" is replaced by the first active dokumenttypneu mapped from 42,
                // and a missing mapping or a non-numeric value leaves the type unchanged.
                string dokumenttypalt = o.Dokumenttyp.ToString();
                long dokumenttypaltnr;
                if (long.TryParse(dokumenttypalt, out dokumenttypaltnr))
                {
                    mydb.Get_Tabledata("Select dokumenttypneu from ondoc_clm_dokumenttyp_mapping where aktiv=1 and dokumenttypalt=" + dokumenttypaltnr.ToString(), false, true);

                    if (mydb.dsdaten.Tables[0].Rows.Count > 0)
                    {
                        o.Dokumenttyp = mydb.dsdaten.Tables[0].Rows[0][0].ToString();
                    }
                }






                //----
                mydb.clear_parameter();
                // Parameters are cleared first so nothing from an earlier call on this DB object
                // is sent to the stored procedure; the remapped type selects the template fields.
                mydb.add_parameter("@dokumenttypnr", o.Dokumenttyp.ToString());

                //----
                mydb.Get_Tabledata("sp_get_ondoc_clm_vorlagenfeld", true,false);

                //----Normale Felder
                var messagetexte = new List<CLMDocItem>();
                // The list starts with one empty entry, so the template fields begin at the second
                // position when CLM_Verify and gendocCLM receive the list.
                var messagetext = new CLMDocItem();
                messagetext.itemname = "";
                messagetexte.Add(messagetext);

                // Document status passed to gendocCLM; it stays "Aktiv" unless a type 17 row
                // produces a non-empty value.
                string status_after      = "Aktiv";
                foreach (DataRow d in mydb.dsdaten.Tables[0].Rows)
                {
                    
                    // Each template row becomes one item carrying its bookmark range, target field
                    // name and image position and size as strings, with the value filled in by
                    // field class below.
                    var itemdata           = new CLMDocItem();

                    itemdata.itemname = "";
                    itemdata.itemtag = "";
                    itemdata.itemvalue = "";
                    itemdata.type      = d["ess_field_class_id"].ToString();
                    itemdata.doclinkname = "";
                    itemdata.done = true;
                    itemdata.bmstart   = d["beginntextmarke"].ToString();
                    itemdata.bmend     = d["endetextmarke"].ToString();
                   
                    itemdata.field     = d["feldname"].ToString();
                    itemdata.top       = d["ess_img_top"].ToString();
                    itemdata.left      = d["ess_img_left"].ToString();
                    itemdata.width     = d["ess_img_width"].ToString();
                    itemdata.height    = d["ess_img_height"].ToString();
                   
                    itemdata.itemvalue = "";
                    var type = itemdata.type.ToString();
                    // Field classes not listed here, and class 6, keep an empty value. Classes 1
                    // to 5 copy the matching input value unchanged. Classes 7 to 10 and 13 to 16
                    // pass the input value and the class number through Get_OnDoc_Value.
                    switch (type)
                    {
                        case "1":  // normal, direkte Werte
                            itemdata.itemvalue = get_item_value(d["ess_feldname"].ToString(),ref items);
                            break;
                        case "2":  //  OnDoc Funktion - ChildObjects / Feldname
                            itemdata.itemvalue = get_item_value(d["ess_feldname"].ToString(), ref items);
                            break;
                        case "3":  //  OnDoc Funktion - ChildObjects / Feldname
                            itemdata.itemvalue = get_item_value(d["ess_feldname"].ToString(), ref items);
                            break;
                        case "4":  // normal, direkte Werte  Ausnahme für Adressfelder von OnDoc
                            itemdata.itemvalue = get_item_value(d["ess_feldname"].ToString(), ref items);
                            break;
                        case "5":  // normal, direkte Werte  Ausnahme für Adressfelder von OnDoc
                            itemdata.itemvalue = get_item_value(d["ess_feldname"].ToString(), ref items);
                            break;
                        case "6":  // kalkulierte Werte == Footer, fertig kalkuliert - interner Typ fertige Werte bekommen - NICHT verwendenQRCODE Value

                            break;
                        case "7":  // kalkulierte Werte  Ausnahme für Adressfelder von OnDoc
                            itemdata.itemvalue = Get_OnDoc_Value(type, get_item_value(d["ess_feldname"].ToString(), ref items),"");
                            break;
                        case "8":  // kalkulierte Werte  Ausnahme für Adressfelder von OnDoc
                            itemdata.itemvalue = Get_OnDoc_Value(type, get_item_value(d["ess_feldname"].ToString(), ref items), "");
                            break;
                        case "9":  //OnDoc Spezial
                            itemdata.itemvalue = Get_OnDoc_Value(type, get_item_value(d["ess_feldname"].ToString(), ref items), "");
                            break;
                        case "10":  // OnDoc QRcode
                            itemdata.itemvalue = Get_OnDoc_Value(type, get_item_value(d["ess_feldname"].ToString(), ref items), "");
                            break;

                        case "11":  // OnDoc Logo
                            // The logo does not depend on any input item; its value comes only
                            // from GetImageAsBase64 with fixed arguments.
                            itemdata.itemvalue = GetImageAsBase64(4,-1,0);
                            break;
                        case "20":  // Table Feld
                            itemdata.itemvalue = get_item_table( d["ess_feldname"].ToString(), ref items);
                            break;
                        
                        case "13":  // OnDoc Tables - , Check von Einzel und Mehrsprachen in OnDoc
                            itemdata.itemvalue = Get_OnDoc_Value(type, get_item_value(d["ess_feldname"].ToString(), ref items), "");
                            break;
                        
                        case "14":  // Mehrsprachenfelder berechnen - Volltext
                            itemdata.itemvalue = Get_OnDoc_Value(type, get_item_value(d["ess_feldname"].ToString(), ref items), "");
                            break;

                        case "15":  // Mehrsprachenfelder berechnen -Bemerkung
                            itemdata.itemvalue = Get_OnDoc_Value(type, get_item_value(d["ess_feldname"].ToString(), ref items), "");
                            break;

                        case "16":  // DataMatrix
                            itemdata.itemvalue = Get_OnDoc_Value(type, get_item_value(d["ess_feldname"].ToString(), ref items), "");
                            break;
                        
                        
                        // A type 17 row with a use field fetches a new "Dokument" key into
                        // mydokument only when CheckUseField passes, and stays empty otherwise.
                        // Without a use field it uses whatever key is already in mydokument, which
                        // is still "" if no earlier row set one.
                        case "17":  // Verwendungswerte + Value
                            if (d["ess_feldname2"].ToString() != "")
                            {
                                var checkvalue = "";
                                if (CheckUseField(d["ess_feldname2"].ToString(), ref items, ref checkvalue))
                                {
                                    mydokument = mydb.get_dbkey("Dokument");
                                    itemdata.itemvalue = get_datamatrix_value(d["ess_feldname"].ToString(), mydokument, ref items);
                                   
                                }
                                else
                                {
                                    itemdata.itemvalue = "";
                                }
                            }
                            else
                            {
                                itemdata.itemvalue = get_datamatrix_value(d["ess_feldname"].ToString(), mydokument, ref items);
                               
                            }
                            // Any non-empty type 17 value switches the status to "Pendent", and no
                            // later row switches it back.
                            if (itemdata.itemvalue!="")
                            {
                                status_after      = "Pendent";
                            }
                            
                            break;
                        case "18":  // Prüfziffer
                            itemdata.itemvalue = pruefziffer(get_item_value(d["ess_feldname"].ToString(), ref items));
                            break;
                        case "19":  //Metatext
                            itemdata.itemvalue = get_item_value(d["ess_feldname"].ToString(), ref items);
                            // For metatext the target field name comes from ess_feldname2 instead
                            // of feldname, so the use field check below skips this type.
                            itemdata.field     = d["ess_feldname2"].ToString();
                            break;
                        
                    }
                    
                    
                    // For other field classes, ess_feldname2 names a condition. If CheckUseField
                    // fails, the value is blanked. If it passes with a non-empty condition value,
                    // that value replaces the one from the switch. If it passes with an empty one,
                    // the switch value stays.
                    if (d["ess_feldname2"].ToString() != "")
                    {
                        if (itemdata.type.ToString() != "17" && itemdata.type !="19")
                        {
                            var conditionvalue = "";
                            if (CheckUseField(d["ess_feldname2"].ToString(), ref items, ref conditionvalue))
                            {
                                if (conditionvalue != "")
                                {
                                    itemdata.itemvalue = conditionvalue;
                                }

                            }
                            else
                            {
                                itemdata.itemvalue = "";
                            }
                        }
                        
                        
                    }
                    
                    
                    // Table references override everything set above, including the condition
                    // result. The name is split at "$Format:", so "@T:x$Format:y" looks up "@T:x"
                    // with format "y". The shortened name is written back into the DataRow before
                    // get_tabledata reads it.
                    if (d["ess_feldname"].ToString().Contains("@T:"))
                    {
                        var format = d["ess_feldname"].ToString().Split(new string[] { "$Format:" }, StringSplitOptions.None);
                        d["ess_feldname"] = format[0];
                        var itemvalue = "";
                        var linkname = "";
                        get_tabledata(d["ess_feldname"].ToString(), ref items, out itemvalue, out linkname);
                        itemdata.itemname = linkname;
                        itemdata.itemvalue = itemvalue;
                        itemdata.itemname = linkname;
                        
                        // A name without "$Format:" splits into a single element, so format[1]
                        // throws and the format falls back to "".
                        try
                        {
                            itemdata.format = format[1];
                        }
                        catch
                        {
                            itemdata.format = "";
                        }

                    }
                    

                    
                    messagetexte.Add(itemdata);
                    
                }

                // All database work for this request is finished here; later steps use only the
                // in-memory lists.
                mydb = null;
                
                
                //---Felder löschen
                items.RemoveAll(y => string.IsNullOrEmpty(y.type));
                
                // CLM_Verify may change the item list and the JSON string through ref. Any
                // non-empty return is treated as an error text and sent back as the 400 message.
                var verifystatus = "";
                verifystatus     = CLM_Verify(ref messagetexte,ref strjson);
                if (verifystatus!="") //möglicher Fehler abfangen
                {
                    APIDocLog.Error("Error Verify ","CreateDoks",guid,verifystatus);
                    APIError.code = "ONDOC-ERR-CreateCLM";
                    APIError.status = "400";
                    APIError.message = verifystatus;
                    APIError.traceid = "";
                    APIError.field   = "";
                    return Content(HttpStatusCode.BadRequest, APIError);
                }

                // gendocCLM fills result by ref; its dokument value becomes the file in the
                // response, and the document id is taken from the input's Id property.
                var result = new clsdok("","","","");
                APIDocLog.Debug("Start GenDocCLM", "CreateCLM", guid, "");
                gendocCLM(ref messagetexte, ref o, ref result, authkey, mydokument, status_after, strjson);
                Logging.APIDocLog.Info("Dokument abgeschlossen", "CreateDok", guid, mydokument);
                APIOk.code             = "200";
                APIOk.status           = "200";
                APIOk.message          = "";
                APIOk.documentid       = o.Id.ToString();
                APIOk.file             = result.dokument;
                
                return Ok(APIOk);
            }
            catch (Exception e)
            {
                APIDocLog.Error("ONDOC-ERR-CreateCLM","CreateCLM",guid,e.Message);
                APIError.code       = "ONDOC-ERR-CreatePaketDoc";
                APIError.status     = "400";
                APIError.message    = e.Message;
                APIError.traceid    = "";
                APIError.field      = "";
                return Content(HttpStatusCode.BadRequest, APIError);
            }
           

        }
    }
}
