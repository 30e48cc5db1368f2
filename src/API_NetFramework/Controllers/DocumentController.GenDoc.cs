/*
 * Builds a document from an API create request and stores it. Tag values sent with the request are
 * first reshaped with the active formats from ondoc_api_tagformat. Document type, archive, Office
 * template, barcode and logo settings are then read into dokdata, and staff numbers, date and
 * output type into docgendata, before most of these are copied across into dokdata.
 * Create_EDOKA_Doc registers the document, an optional reference row is written,
 * DocGenerator_from_EDOKA renders it and Save_To_DB stores the result. One myDB object serves most
 * queries, so each read of myDB.dsdaten must come straight after the query that filled it.
 */
using API_NetFramework.Models;
using System.Web.Http;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Data;
using Database;
using System.Configuration;
using System.Net.Configuration;
using Model;
using OnDocAPI_NetFramework.Helper;
using System.Web.Http.Results;
using System.Web;

namespace API_NetFramework.Controllers
{
    public partial class DocumentController : ApiController
    {
        /// <summary>
        /// The generated id and the settings gathered here reach the caller through the ref
        /// parameters; key goes only to the generator's constructor.
        /// </summary>
        private string gendoc(ref DocCreate doccreate, ref clsDocData dokdata, ref clsdocgendata docgendata, string key)
        {
            // A missing OwnHost or VSImagePath app setting makes ToString throw before any
            // database work starts.
            string OwnHost = ConfigurationManager.AppSettings["OwnHost"].ToString();
            string path = ConfigurationManager.AppSettings["VSImagePath"].ToString();

            DataRow dr;
            DataTable dt;
            DOCGEN.Generator.DocGenerator_from_EDOKA myClass;
            clsdok dok;
            // Stays empty unless barcode type "1" draws an id early; Create_EDOKA_Doc receives
            // whichever value it holds.
            string gendokid = "";
            Database.DB myDB = new DB(connectionstring);
            string sql;



            try
            {
                // Any failure in this whole formatting block is swallowed, and generation then
                // continues with the API values as they arrived.
                myDB.Get_Tabledata("Select * from ondoc_api_tagformat " +
                          $"where dokumenttypnr={Convert.ToInt32(doccreate.VorlagenTypID)}" +
                          $"and aktiv=1");

                if (myDB.dsdaten.Tables[0].Rows.Count > 0)
                {

                    // Each attribute is compared with every format row, so two rows with the same
                    // APITag apply one after the other, the second wrapping the already formatted
                    // value. Example: Format "CHF &value&" turns Value "100" into "CHF 100".
                    foreach (attribute c in doccreate.APIValues)
                    {
                        foreach (DataRow tagformat in myDB.dsdaten.Tables[0].Rows)
                        {

                            if (tagformat["APITag"].ToString() == c.Tag)
                            {
                                c.Value = tagformat["Format"].ToString().Replace("&value&", c.Value);

                                // Only a format holding the two literal characters backslash and n
                                // triggers this. Literal \r\n pairs are replaced first, so their
                                // \n part is not turned into a lone carriage return; e.g. "A\nB"
                                // becomes "A", a '\r' character, then "B".
                                if (tagformat["Format"].ToString().Contains(@"\n"))
                                {
                                    c.Value = c.Value.Replace(@"\r\n", Environment.NewLine);
                                    c.Value = c.Value.Replace(@"\n", '\r'.ToString());
                                }

                            }

                        }

                    }
                }

            }
            catch { }


            // A request with an empty Bezeichnung takes the name of the document type; a null
            // Bezeichnung is left as it is.
            myDB.Get_Tabledata("Select * from dokumenttyp where dokumenttypnr=" + Convert.ToInt32(doccreate.VorlagenTypID), false, true);
            try
            {
                if (doccreate.Bezeichnung == "")
                {
                    doccreate.Bezeichnung = myDB.dsdaten.Tables[0].Rows[0]["Bezeichnung"].ToString();
                }
            }
            catch { }

            // The Rows[0] read here is not inside a try, so an unknown type number throws at this
            // point. dr keeps the type row so that physisches_archiv and office_vorlagenr can
            // still be read after myDB runs further queries.
            dr = myDB.dsdaten.Tables[0].Rows[0];

            // The type's Vertrag flag decides whether any barcode settings are loaded below.
            dokdata.Barcode = Convert.ToBoolean(dr["Vertrag"]);


            myDB.Get_Tabledata("Select beschreibung from physischesarchiv where physischesarchivnr = " + dr["physisches_archiv"].ToString(), false, true);

            // A space is put in front so the text can be appended as is: "Ordner A" becomes "
            // Ordner A", while an empty value stays empty.
            dokdata.barcode_zusatz = myDB.dsdaten.Tables[0].Rows[0][0].ToString();

            if (dokdata.barcode_zusatz != "")
            {
                dokdata.barcode_zusatz = " " + dokdata.barcode_zusatz;
            }

            // kopfzeile_generieren is read by position [1] below, so the column order of this
            // select must stay as it is.
            myDB.Get_Tabledata("Select office_vorlagenr,kopfzeile_generieren, bcpt,bcpl, bcw, bch, bchorizontal, barcodetype, datamatrixcontent " +
                               " from office_vorlage where office_vorlagenr=" + dr["office_vorlagenr"].ToString(), false, true);

            // The template number comes from the type row in dr, not from this template query.
            dokdata.VorlageNr = Convert.ToInt32(dr["office_vorlagenr"]).ToString();

            // A null, DBNull or missing template row leaves header generation off.
            try
            {
                dokdata.Kopfzeile_generieren = false;
                if (Convert.ToBoolean(myDB.dsdaten.Tables[0].Rows[0][1]))
                {
                    dokdata.Kopfzeile_generieren = true;
                }

            }
            catch { dokdata.Kopfzeile_generieren = false; }
            // Without Vertrag none of the barcode, barcode font or appparams fields are set here.
            if (dokdata.Barcode)
            {
                dokdata.barcode_left = Convert.ToInt32(myDB.dsdaten.Tables[0].Rows[0]["bcpl"]);
                dokdata.barcode_top = Convert.ToInt32(myDB.dsdaten.Tables[0].Rows[0]["bcpt"]);
                dokdata.barcode_width = Convert.ToInt32(myDB.dsdaten.Tables[0].Rows[0]["bcw"]); ;
                dokdata.barcode_height = Convert.ToInt32(myDB.dsdaten.Tables[0].Rows[0]["bch"]);
                dokdata.barcode_horizontal = Convert.ToInt32(myDB.dsdaten.Tables[0].Rows[0]["bchorizontal"]);
                dokdata.barcode_type = myDB.dsdaten.Tables[0].Rows[0]["BarcodeType"].ToString();
                dokdata.barcode_content = myDB.dsdaten.Tables[0].Rows[0]["DatamatrixContent"].ToString();


                // A mapping row whose original top, left, width and height all equal the
                // template's values replaces position and size. bchorizontal is selected but not
                // applied. Example: template 10/20/100/50 with a matching row takes that row's
                // bcpt, bcpl, bcw and bch.
                sql = "select bcpt, bcpl, bcw, bch, bchorizontal from OnDocBarcodeMpping ";
                sql = sql + "where orig_bcpt = " + dokdata.barcode_top + " and orig_bcpl=" + dokdata.barcode_left +
                                               " " + "and orig_bcw=" + dokdata.barcode_width + " and orig_bch=" + dokdata.barcode_height;
                myDB.Get_Tabledata(sql, false, true);

                if (myDB.dsdaten.Tables[0].Rows.Count > 0)
                {
                    dokdata.barcode_left = Convert.ToInt32(myDB.dsdaten.Tables[0].Rows[0]["bcpl"]);
                    dokdata.barcode_top = Convert.ToInt32(myDB.dsdaten.Tables[0].Rows[0]["bcpt"]);
                    dokdata.barcode_width = Convert.ToInt32(myDB.dsdaten.Tables[0].Rows[0]["bcw"]);
                    dokdata.barcode_height = Convert.ToInt32(myDB.dsdaten.Tables[0].Rows[0]["bch"]);

                }



                // Barcode type "1" takes its content, format, text, edge length, font and size
                // from the stored procedure. The document id is drawn here, so that the barcode
                // refers to it, and the document is registered under it further down.
                if (dokdata.barcode_type == "1")
                {
                    // The document id is drawn from get_dbkey("Dokument") before the document
                    // exists and passed to the procedure. Its first row is read by position,
                    // columns 1 and 3 to 9, so the procedure's column order must not change. The
                    // width and height it returns replace the template size, which is why the
                    // mapping lookup is run again with the new size on the separate my_DB object.
                    gendokid = myDB.get_dbkey("Dokument");
                    Database.DB my_DB = new DB(connectionstring);
                    my_DB.clear_parameter();
                    my_DB.add_parameter("@dokumentid", gendokid);
                    my_DB.add_parameter("@DokumentidBR", "");
                    my_DB.add_parameter("@BARCODEFONTNAME", "");
                    my_DB.add_parameter("@BARCODEFONTSIZE", "");
                    my_DB.add_parameter("@BarcodeKantenlaenge", "");
                    my_DB.Get_Tabledata("sp_get_OnDoc_barcodetype_and_value", true, false);
                    dokdata.barcode_content = my_DB.dsdaten.Tables[0].Rows[0][1].ToString();
                    dokdata.barcode_formatn = my_DB.dsdaten.Tables[0].Rows[0][3].ToString();
                    dokdata.barcode_text = my_DB.dsdaten.Tables[0].Rows[0][4].ToString();
                    dokdata.barcode_kantenlaenge = my_DB.dsdaten.Tables[0].Rows[0][5].ToString();
                    dokdata.Zusatz_Font = my_DB.dsdaten.Tables[0].Rows[0][6].ToString();
                    dokdata.Zusatz_FontSize = Convert.ToInt32(my_DB.dsdaten.Tables[0].Rows[0][7]);
                    dokdata.barcode_width = Convert.ToInt32(my_DB.dsdaten.Tables[0].Rows[0][8]);
                    dokdata.barcode_height = Convert.ToInt32(my_DB.dsdaten.Tables[0].Rows[0][9]);


                    sql = "select bcpt, bcpl, bcw, bch, bchorizontal from OnDocBarcodeMpping ";
                    sql = sql + "where orig_bcpt = " + dokdata.barcode_top + " and orig_bcpl=" + dokdata.barcode_left +
                                                   " " + "and orig_bcw=" + dokdata.barcode_width + " and orig_bch=" + dokdata.barcode_height;
                    my_DB.Get_Tabledata(sql, false, true);
                    if (my_DB.dsdaten.Tables[0].Rows.Count > 0)
                    {
                        // The debug entry notes that the mapping table overrode the barcode
                        // geometry for this document type.
                        Logging.Logging.Debug("Barcode-Übersteuerung" + dokdata.DokumenttypNr.ToString(), "Dokumenterstellung");
                        dokdata.barcode_left = Convert.ToInt32(my_DB.dsdaten.Tables[0].Rows[0]["bcpl"]);
                        dokdata.barcode_top = Convert.ToInt32(my_DB.dsdaten.Tables[0].Rows[0]["bcpt"]);
                        dokdata.barcode_width = Convert.ToInt32(my_DB.dsdaten.Tables[0].Rows[0]["bcw"]);
                        dokdata.barcode_height = Convert.ToInt32(my_DB.dsdaten.Tables[0].Rows[0]["bch"]);


                    }

                }

                // Zusatz_Font and Zusatz_FontSize are set again here, so for barcode type "1" the
                // values from the procedure do not reach the generator.
                myDB.Get_Tabledata("Select * from ondoc_appparams", false, true);
                dokdata.barcode_font = myDB.dsdaten.Tables[0].Rows[0]["barcodefont"].ToString();
                dokdata.barcode_fontsize = Convert.ToInt32(myDB.dsdaten.Tables[0].Rows[0]["barcodefontsize"].ToString());
                dokdata.Zusatz_Font = myDB.dsdaten.Tables[0].Rows[0]["Zusatzfont"].ToString();
                dokdata.Zusatz_FontSize = Convert.ToInt32(myDB.dsdaten.Tables[0].Rows[0]["ZusatzfontSize"].ToString());
                dokdata.barcode_textposition = myDB.dsdaten.Tables[0].Rows[0]["barcodetextposition"].ToString();
            }




            dt = new DataTable();
            // The value list for the document type becomes docgendata.dokumentwerte and is later
            // copied to dokdata.
            dt = myDB.Get_DokumentWertList("", Convert.ToInt32(doccreate.VorlagenTypID), 1);


            docgendata.dokumentwerte = dt;

            docgendata.partnernr = doccreate.PartnerNr;


            docgendata.inhaberadresse = "";
            docgendata.zustelladresse = "";
            docgendata.dokumenttypnr = doccreate.VorlagenTypID;


            // Each TG number is turned into a staff number string; "0" is handled below as "none
            // found".
            docgendata.unterschriftLinks = myDB.Get_Mitarbeiternr(doccreate.TGNrUnterschriftLinks).ToString();
            docgendata.unterschriftRehts = myDB.Get_Mitarbeiternr(doccreate.TGNrUnterschriftRechts).ToString();



            docgendata.verantwortlich = myDB.Get_Mitarbeiternr(doccreate.TGNrVerantwortlich).ToString();

            docgendata.ersteller = myDB.Get_Mitarbeiternr(doccreate.TGNrErsteller).ToString();
            // The team is looked up from the creator's staff number, not from the TG number.
            docgendata.team = myDB.Get_Teamnr(docgendata.ersteller).ToString();
            docgendata.digitaleunterschrift = false;
            // Only the exact lowercase text "true" counts; "True" or null gives false.
            // FaksimileUnterschrift and PrintLogo are tested the same way.
            docgendata.frormularOhneUnterschrift = doccreate.OhneUnterschrift == "true";

            docgendata.zustaendigkube = myDB.Get_Mitarbeiternr(doccreate.TGNrVerantwortlich).ToString();
            docgendata.status = "-1";

            docgendata.dokumentdatum = DateTime.Now.ToString("dd.MM.yyyy");

            // The request's date, normalized, replaces the current date set just above.
            docgendata.dokumentdatum = Helper.NormalizeDateToSystemFormat(doccreate.Dokumentdatum);

            docgendata.frormularOhneUnterschrift = doccreate.OhneUnterschrift == "true";
            docgendata.bezeichnung = doccreate.Bezeichnung;
            // Only the exact text "WORD" gives a Word result; anything else, null included, gives
            // PDF.
            if (doccreate.ResultFileType == "WORD")
            {
                docgendata.erstellungsart = Erstellungsart.Word;
            }
            else
            {
                docgendata.erstellungsart = Erstellungsart.PDF;

            }



            // No staff number for the responsible person makes the creator responsible instead.
            if (docgendata.verantwortlich == "0")
            {
                docgendata.verantwortlich = docgendata.ersteller;
            }

            dokdata.PartnerNr = docgendata.partnernr;
            dokdata.UseEDOKA_Values = "True";




            dokdata.DokumenttypNr = docgendata.dokumenttypnr;
            dokdata.Unterschrift_Links = docgendata.unterschriftLinks;
            // "0" is turned into "-1", the marker the signature checks below test for.
            if (dokdata.Unterschrift_Links == "0")
            {
                dokdata.Unterschrift_Links = "-1";
            }

            dokdata.Unterschrift_Rechts = docgendata.unterschriftRehts;
            if (dokdata.Unterschrift_Rechts == "0")
            {
                dokdata.Unterschrift_Rechts = "-1";
            }



            dokdata.Verantwortlich = docgendata.verantwortlich;
            dokdata.Team = docgendata.team;


            dokdata.Zustaendig = docgendata.zustaendigkube;
            dokdata.Zustaendig = docgendata.zustaendigkube;

            dokdata.Status = docgendata.status;
            dokdata.Ersteller = docgendata.ersteller;
            // The date normalized earlier is passed through the normalizer a second time.
            dokdata.DokumentDatum = Helper.NormalizeDateToSystemFormat(docgendata.dokumentdatum);
            dokdata.Termin = "01.01.1900";
            dokdata.Bezeichnung = docgendata.bezeichnung;

            dokdata.dokumentwerte = docgendata.dokumentwerte;
            // bool.ToString yields "True" or "False", which is why the check below compares with
            // "True".
            dokdata.Form_ohne_Unterschrift = docgendata.frormularOhneUnterschrift.ToString();

            // Approvals start at zero and are raised only in the facsimile branch.
            dokdata.approval1 = 0;
            dokdata.approval2 = 0;
            dokdata.approved = 0;

            if (dokdata.Form_ohne_Unterschrift == "True")
            {
                dokdata.Unterschrift_Links = "-1";
                dokdata.Unterschrift_Rechts = "-1";
            }

            // Each side that still has a signer gets an approval and its signature image from
            // get_unterschrift. approved is set to 1 even when both sides hold "-1".
            if (doccreate.FaksimileUnterschrift == "true")
            {
                dokdata.As_Faksimile = "True";
                dokdata.sign = true;
                docgendata.digitaleunterschrift = true;
                if (dokdata.Unterschrift_Links != "-1")
                {
                    dokdata.approval1 = 1;
                    dokdata.img_unterschrift_links = get_unterschrift(dokdata.Unterschrift_Links);
                }
                if (dokdata.Unterschrift_Rechts != "-1")
                {
                    dokdata.approval2 = 1;
                    dokdata.img_unterschrift_rechts = get_unterschrift(dokdata.Unterschrift_Rechts);
                }


                dokdata.approved = 1;
            }


            dokdata.APIValues = doccreate.APIValues;
            dokdata.TextToReplace = doccreate.TextToReplace;



            if (doccreate.PrintLogo == "true")
            {
                dokdata.PrintLogo = true;
                // If reading the logo position fails, the exception is caught and the logo
                // position fields are not set here.
                dokdata.img_logo = GetImageAsBase64(4, -1, 0);
                
                Database.DB logodb = new DB(connectionstring);
                logodb.clear_parameter();
                logodb.add_parameter("@dokumenttypnr", dokdata.DokumenttypNr.ToString());
                logodb.Get_Tabledata("sp_ondoc_get_logoposition", true, false);
                try
                {


                    dokdata.logo_top = Convert.ToInt32(logodb.dsdaten.Tables[0].Rows[0][0]);
                    dokdata.logo_left = Convert.ToInt32(logodb.dsdaten.Tables[0].Rows[0][1]);
                    dokdata.logo_width= Convert.ToInt32(logodb.dsdaten.Tables[0].Rows[0][2]);
                    dokdata.logo_heigth= Convert.ToInt32(logodb.dsdaten.Tables[0].Rows[0][3]);



                }
                catch (Exception ex)
                {
                    string fshg = ex.Message;
                }


                logodb = null;

            }
            else
            {
                dokdata.PrintLogo = false;
            }


            // The generator receives these flags as the strings "True" and "False", not as
            // booleans.
            if (docgendata.erstellungsart == Erstellungsart.PDF)
            {
                dokdata.Result_as_PDF = "True";
            }
            else
            {
                dokdata.Result_as_PDF = "False";
            }

            // digitaleunterschrift is true only after the facsimile branch, so this repeats that
            // branch's "True" and otherwise sets "False".
            if (docgendata.digitaleunterschrift)
            {
                dokdata.As_Faksimile = "True";
            }
            else
            {
                dokdata.As_Faksimile = "False";
            }




            // The returned id is the one used from here on, whether gendokid was empty or already
            // drawn for barcode type "1".
            gendokid = myDB.Create_EDOKA_Doc(dokdata, false, gendokid);

            try
            {
                if (!string.IsNullOrEmpty(doccreate.Reference))
                {
                 

                    // Single quotes are doubled for the SQL literal, e.g. O'Neil becomes O''Neil.
                    // A failing insert is swallowed and the document is still generated.
                    myDB.Exec_SQL("Insert OnDoc_API_Dokumentreferenz (dokumentid, referenz, erstellt_am) values('" + gendokid.Trim()+ "','" + doccreate.Reference.Replace("'", "''") + "',getdate())");
                }
            }
            catch
            {

            }



            dokdata.Dokumentid = gendokid;


            // The generator gets the connection string, OwnHost and key.
            myClass = new DOCGEN.Generator.DocGenerator_from_EDOKA(connectionstring, OwnHost, key.ToString());


            dok = new clsdok("", "", "", "");


            // APICall is set before generation; dokdata goes by ref, so the generator can change
            // what the caller later sees.
            dokdata.APICall = true;
            dok = myClass.Generate_Doc_EDOKA(gendokid, ref dokdata, false, 0, false, false);

            // The rendered dok.dokument is stored under the new id, then the run is written to
            // both the API log and the document log.
            myDB.Save_To_DB(gendokid, "", dok.dokument);
            API_NetFramework.Models.APILogging.Log(this.Request, "Ende GenDoc DokumentID:" + gendokid, API_NetFramework.Models.LogLevelType.Debug);

            API_NetFramework.Models.APILogging.DocLog(this.Request, doccreate.PartnerNr, "Dokument über API erstellt", gendokid, API_NetFramework.Models.LogLevelType.Info);

            myClass = null;
            myDB = null;

            // The method returns an empty string when it finishes; the caller finds the id in
            // dokdata.Dokumentid.
            return "";
        }
    }
}
