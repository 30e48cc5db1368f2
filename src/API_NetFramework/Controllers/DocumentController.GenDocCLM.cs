/*
 * Generates a document of a configured document type from the item values in clmdocitemlist,
 * converts it to PDF and records the result. Settings are read from the dokumenttyp,
 * physischesarchiv and office_vorlage tables into a clsDocData, together with partner and
 * signature values taken from app settings. Create_EDOKA_Doc then creates the document record,
 * DocGenerator_from_EDOKA renders it, and DocGet converts it to PDF. The PDF is then either stored
 * and registered in ondoc_clm_dokumente, or removed again through ondoc_delete_apidoc. Every query
 * reuses dbo, whose dsdaten is refilled by each Get_Tabledata call, so each result has to be read
 * before the next query runs.
 */
using DOCGEN.Generator;
using Logging;
using Model;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using API_NetFramework.Models;
using CSVNET;
using System.Web;
using System.Net.NetworkInformation;
using System.Web.Http;
using System.Net.Http;
using System.Text.Json;
using System.Net.Http.Headers;

namespace API_NetFramework.Controllers
{
    public partial class DocumentController : System.Web.Http.ApiController
    {
        /// <summary>
        /// Returns its result through dok, which receives the generated document. dataj must
        /// provide Dokumenttyp, Bp.Partnernummer and Id, and may provide KontoInhaber. archivstatus
        /// is what gets recorded with the saved document, and json and guid are stored with it.
        /// clmdocitemlist is emptied before the method returns.
        /// </summary>
        private void gendocCLM(ref List<CLMDocItem> clmdocitemlist, ref dynamic dataj, ref clsdok dok, string key, string clmdokumentid,  string archivstatus = "Aktiv",string json = "")
        {
            // Each setting is read with ToString, so a missing key makes this throw before any
            // database work starts.
            string strOwnHost = ConfigurationManager.AppSettings["OwnHost"].ToString();
            string strVSImagePath = ConfigurationManager.AppSettings["VSImagePath"].ToString();
            clsDocData d = new clsDocData();
            string DokumentID = clmdokumentid;
            d.Dokumentid = clmdokumentid;
            string dt = "";

            Database.DB dbo = new Database.DB(connectionstring);
            // SSIP decides later whether the partner number comes from the first account holder
            // instead of the business partner. It becomes true only when the second column of the
            // first matching row converts to 2.
            bool SSIP = false;
            dbo.Get_Tabledata("Select * from dokumenttyp_BP_Person_Erstellung where dokumenttypnr='" + Convert.ToString(dataj.Dokumenttyp).Replace("'", "''") + "'", false, true);

            // A missing row, a missing table or a value that cannot be converted all end here and
            // leave SSIP false.
            try
            {
                if (dbo.dsdaten.Tables[0].Rows.Count > 0)
                {
                    if (Convert.ToInt32(dbo.dsdaten.Tables[0].Rows[0].ItemArray[1]) == 2)
                    {
                        SSIP = true;
                    }
                }
            }
            catch
            {

            }
            // The document type must exist, because Rows[0] is read below without a count check.
            // Single quotes in the type value are doubled before it goes into the SQL text.
            dbo.Get_Tabledata("Select * from dokumenttyp where dokumenttypnr='" + Convert.ToString(dataj.Dokumenttyp).Replace("'", "''") + "'", false, true);

            // dr keeps the type row for the later lookups of physisches_archiv and
            // office_vorlagenr, which happen after dsdaten has been reused.
            DataRow dr = dbo.dsdaten.Tables[0].Rows[0];
            dt = dbo.dsdaten.Tables[0].Rows[0]["Bezeichnung"].ToString();
            // The Vertrag column is read through d.Barcode only to choose the archive status. A
            // document type that is not a contract replaces the caller's archivstatus with "In
            // Aufbewahrung".
            d.Barcode = Convert.ToBoolean(dr["Vertrag"]);
            //hier muss nach Dokumenttyp geschaut werden und evtl ein Zusatz für das Archiv reingeschrieben werden
            if (d.Barcode == false)
            {
                archivstatus = "In Aufbewahrung";
            }
            d.Barcode = false;


            // The archive description is prefixed with a space when it is not empty, so "Keller"
            // becomes " Keller", while an empty description stays empty.
            dbo.Get_Tabledata("Select beschreibung from physischesarchiv where physischesarchivnr = " + dr["physisches_archiv"].ToString(), false, true);
            d.barcode_zusatz = dbo.dsdaten.Tables[0].Rows[0][0].ToString();
            if (d.barcode_zusatz != "")
            {
                d.barcode_zusatz = " " + d.barcode_zusatz;
            }


            // The office_vorlage row is read below by column position (index 1 for
            // kopfzeile_generieren) and by column name for the barcode values.
            dbo.Get_Tabledata("Select office_vorlagenr,kopfzeile_generieren, bcpt,bcpl, bcw, bch, bchorizontal, barcodetype, datamatrixcontent  from office_vorlage where office_vorlagenr=" + dr["office_vorlagenr"].ToString(), false, true);
            d.VorlageNr = Convert.ToInt32(dr["office_vorlagenr"]).ToString();
            // Kopfzeile_generieren starts as false and stays false when the column is null or
            // cannot be converted to a boolean.
            try
            {
                d.Kopfzeile_generieren = false;
                if (Convert.ToBoolean(dbo.dsdaten.Tables[0].Rows[0][1]) == true)
                {
                    d.Kopfzeile_generieren = true;
                }
            }
            catch
            {
            }
            // With the barcode flag set, the position and size come from the template first. A
            // matching row in OnDocBarcodeMpping, keyed on those original four values, then
            // replaces them.
            if (d.Barcode == true)
            {

                d.barcode_left = Convert.ToInt32(dbo.dsdaten.Tables[0].Rows[0]["bcpl"]);
                d.barcode_top = Convert.ToInt32(dbo.dsdaten.Tables[0].Rows[0]["bcpt"]);
                d.barcode_width = Convert.ToInt32(dbo.dsdaten.Tables[0].Rows[0]["bcw"]);
                d.barcode_height = Convert.ToInt32(dbo.dsdaten.Tables[0].Rows[0]["bch"]);
                d.barcode_horizontal = Convert.ToInt32(dbo.dsdaten.Tables[0].Rows[0]["bchorizontal"]);
                d.barcode_type = dbo.dsdaten.Tables[0].Rows[0]["BarcodeType"].ToString();
                d.barcode_content = dbo.dsdaten.Tables[0].Rows[0]["DatamatrixContent"].ToString();

                string strSelect = "";
                strSelect = "select bcpt, bcpl, bcw, bch, bchorizontal from OnDocBarcodeMpping ";
                strSelect = strSelect + "where orig_bcpt = " + d.barcode_top.ToString() + " and orig_bcpl=" + d.barcode_left.ToString() + " ";
                strSelect = strSelect + "and orig_bcw=" + d.barcode_width.ToString() + " and orig_bch=" + d.barcode_height.ToString();
                dbo.Get_Tabledata(strSelect, false, true);

                // Only position and size are replaced here; bchorizontal keeps the template value.
                if (dbo.dsdaten.Tables[0].Rows.Count > 0)
                {
                    d.barcode_left = Convert.ToInt32(dbo.dsdaten.Tables[0].Rows[0]["bcpl"]);
                    d.barcode_top = Convert.ToInt32(dbo.dsdaten.Tables[0].Rows[0]["bcpt"]);
                    d.barcode_width = Convert.ToInt32(dbo.dsdaten.Tables[0].Rows[0]["bcw"]);
                    d.barcode_height = Convert.ToInt32(dbo.dsdaten.Tables[0].Rows[0]["bch"]);
                }
                // For barcode type "1", the stored procedure supplies content, format, text, edge
                // length, font and size by column position. Because width and height may change,
                // the mapping table is queried again with the new size.
                if (d.barcode_type == "1")
                {
                    Database.DB dboz = new Database.DB(connectionstring);
                    dboz.clear_parameter();
                    dboz.add_parameter("@dokumentid", DokumentID);
                    dboz.add_parameter("@DokumentidBR", "");
                    dboz.add_parameter("@BARCODEFONTNAME", "Arial");
                    dboz.add_parameter("@BARCODEFONTSIZE", "11");
                    dboz.add_parameter("@BarcodeKantenlaenge", "2000");

                    dboz.Get_Tabledata("sp_get_OnDoc_barcodetype_and_value", true,false);

                    d.barcode_content = dboz.dsdaten.Tables[0].Rows[0][1].ToString();
                    d.barcode_formatn = dboz.dsdaten.Tables[0].Rows[0][3].ToString();
                    d.barcode_text = dboz.dsdaten.Tables[0].Rows[0][4].ToString();
                    d.barcode_kantenlaenge = dboz.dsdaten.Tables[0].Rows[0][5].ToString();
                    d.Zusatz_Font = dboz.dsdaten.Tables[0].Rows[0][6].ToString();
                    d.Zusatz_FontSize = Convert.ToInt32(dboz.dsdaten.Tables[0].Rows[0][7]);
                    d.barcode_width = Convert.ToInt32(dboz.dsdaten.Tables[0].Rows[0][8]);
                    d.barcode_height = Convert.ToInt32(dboz.dsdaten.Tables[0].Rows[0][9]);

                    strSelect = "select bcpt, bcpl, bcw, bch, bchorizontal from OnDocBarcodeMpping ";
                    strSelect = strSelect + "where orig_bcpt = " + d.barcode_top.ToString() + " and orig_bcpl=" + d.barcode_left.ToString() + " ";
                    strSelect = strSelect + "and orig_bcw=" + d.barcode_width.ToString() + " and orig_bch=" + d.barcode_height.ToString();
                    dboz.Get_Tabledata(strSelect, false, true);
                    if (dboz.dsdaten.Tables[0].Rows.Count > 0)
                    {
                        Logging.Logging.Debug("Barcode-Übersteuerung" + d.DokumenttypNr.ToString(), "Dokumenterstellung", "");
                        d.barcode_left = Convert.ToInt32(dboz.dsdaten.Tables[0].Rows[0]["bcpl"]);
                        d.barcode_top = Convert.ToInt32(dboz.dsdaten.Tables[0].Rows[0]["bcpt"]);
                        d.barcode_width = Convert.ToInt32(dboz.dsdaten.Tables[0].Rows[0]["bcw"]);
                        d.barcode_height = Convert.ToInt32(dboz.dsdaten.Tables[0].Rows[0]["bch"]);
                    }
                }



                // The application parameters set the barcode font and text position. They also
                // overwrite the Zusatz_Font and Zusatz_FontSize taken from the stored procedure
                // above.
                dbo.Get_Tabledata("Select * from ondoc_appparams", false, true);
                d.barcode_font = dbo.dsdaten.Tables[0].Rows[0]["barcodefont"].ToString();
                d.barcode_fontsize = Convert.ToInt32(dbo.dsdaten.Tables[0].Rows[0]["barcodefontsize"].ToString());
                d.Zusatz_Font = dbo.dsdaten.Tables[0].Rows[0]["Zusatzfont"].ToString();
                d.Zusatz_FontSize = Convert.ToInt32(dbo.dsdaten.Tables[0].Rows[0]["ZusatzfontSize"].ToString());
                d.barcode_textposition = dbo.dsdaten.Tables[0].Rows[0]["barcodetextposition"].ToString();
            }


            clsdocgendata lagerdocuments = new clsdocgendata();
            // Dots are stripped from the partner number, so "12.345.6" becomes "123456". With SSIP
            // set, the first account holder's Personennummer is used instead. If that fails, for
            // example because there is no holder, the business partner number stays.
            lagerdocuments.partnernr = dataj.Bp.Partnernummer.ToString().Replace(".", "");
            if (SSIP)
            {
                try {
                    lagerdocuments.partnernr = dataj.KontoInhaber[0].Personennummer.ToString().Replace(".", "");
                }
                catch
                {
                }
            }
            // An empty partner number is stored as "0".
            if (lagerdocuments.partnernr == "")
            {
                lagerdocuments.partnernr = "0";
            }
            lagerdocuments.inhaberadresse = "";
            lagerdocuments.zustelladresse = "";
            lagerdocuments.dokumenttypnr = dataj.Dokumenttyp.ToString();
            // Signatures, responsible person, creator, team and Kube all come from the CLM app
            // settings rather than from dataj.
            lagerdocuments.unterschriftLinks = System.Configuration.ConfigurationManager.AppSettings["CLMUnterschriftlinks"].ToString();
            lagerdocuments.unterschriftRehts = System.Configuration.ConfigurationManager.AppSettings["CLMUnterschriftrechts"].ToString();
            lagerdocuments.verantwortlich = System.Configuration.ConfigurationManager.AppSettings["CLMVerantwortung"].ToString();
            lagerdocuments.ersteller = System.Configuration.ConfigurationManager.AppSettings["CLMVerantwortung"].ToString();
            lagerdocuments.team = System.Configuration.ConfigurationManager.AppSettings["CLMTeam"].ToString();
            lagerdocuments.digitaleunterschrift = false;
            lagerdocuments.frormularOhneUnterschrift = false;
            lagerdocuments.zustaendigkube = ConfigurationManager.AppSettings["CLMKube"].ToString();
            lagerdocuments.status = "-1";
            lagerdocuments.dokumentdatum = DateTime.Now.ToString("dd.MM.yyyy");
            lagerdocuments.dokumentdatum = DateTime.Now.ToString();
            lagerdocuments.bezeichnung = dt;

            d.PartnerNr = lagerdocuments.partnernr;
            d.UseEDOKA_Values = "True";
            d.DokumenttypNr = lagerdocuments.dokumenttypnr;
            d.Unterschrift_Links = lagerdocuments.unterschriftLinks;
            // A signature value of "0" is turned into "-1". Further down, Form_ohne_Unterschrift
            // set to "True" forces both signatures to "-1".
            if (d.Unterschrift_Links == "0")
            {
                d.Unterschrift_Links = "-1";
            }

            d.Unterschrift_Rechts = lagerdocuments.unterschriftRehts;
            if (d.Unterschrift_Rechts == "0")
            {
                d.Unterschrift_Rechts = "-1";
            }
            d.Verantwortlich = lagerdocuments.verantwortlich;
            d.Team = lagerdocuments.team;
            d.Zustaendig = lagerdocuments.zustaendigkube;
            d.Zustaendig = lagerdocuments.zustaendigkube;
            d.Status = lagerdocuments.status;
            d.Ersteller = lagerdocuments.ersteller;
            d.DokumentDatum = OnDocAPI_NetFramework.Helper.Helper.NormalizeDateToSystemFormat(lagerdocuments.dokumentdatum);
            d.Termin = "01.01.1900";
            d.Bezeichnung = lagerdocuments.bezeichnung;
            d.dokumentwerte = lagerdocuments.dokumentwerte;
            // Only items with a non-empty type are passed on to generation; items whose type is
            // null or "" are dropped.
            List<CLMDocItem> CLMDocItems = new List<CLMDocItem>();
            foreach (var item in clmdocitemlist)
            {

                if (item.type == null || item.type == string.Empty || item.type == "")
                {

                }
                else
                {
                    CLMDocItems.Add(item);
                }
            }
            d.CLMDocItems = CLMDocItems;
            d.Form_ohne_Unterschrift = lagerdocuments.frormularOhneUnterschrift.ToString();
            d.approval1 = 0;
            d.approval2 = 0;
            d.approved = 0;
            if (d.Form_ohne_Unterschrift == "True")
            {
                d.Unterschrift_Links = "-1";
                d.Unterschrift_Rechts = "-1";
            }
            if (lagerdocuments.erstellungsart == Erstellungsart.PDF)
            {
                d.Result_as_PDF = "True";
            }
            else
            {
                d.Result_as_PDF = "False";
            }
            if (lagerdocuments.digitaleunterschrift)
            {
                d.As_Faksimile = "True";
            }
            else
            {
                d.As_Faksimile = "False";
            }

            // Create_EDOKA_Doc returns the document ID, which replaces DokumentID and is used for
            // every later step, including the file name, conversion, save and logging.
            DokumentID = dbo.Create_EDOKA_Doc(d, false, clmdokumentid);

            d.Dokumentid = DokumentID;

            Logging.APIDocLog.Debug("DocGenerator", "CreateCLM", guid);

            d.Erstellung_in_Office = false;
            DocGenerator_from_EDOKA dg = new DocGenerator_from_EDOKA(connectionstring, strOwnHost,key.ToString());
            // dok.dokument holds the generated file as a Base64 string, as the decoding below
            // shows.
            dok = dg.Generate_Doc_EDOKA(DokumentID, ref d, false, 0, false, false, null);
            DOCGEN.DocGet DocGet = new DOCGEN.DocGet(connectionstring);
            // When clmwordsave is set, a copy of the Word file is written to the setting's value
            // followed by the ID and ".docx". For example, a prefix of "C:\\out\\" with ID "X1"
            // gives "C:\\out\\X1.docx", so the prefix needs its own trailing separator.
            if (ConfigurationManager.AppSettings["clmwordsave"].ToString() != "")
            {
                File.WriteAllBytes(ConfigurationManager.AppSettings["clmwordsave"].ToString() + DokumentID + ".docx", Convert.FromBase64String(dok.dokument));
            }




            #region mit der verbindung zu PDFCreator ga

            // Conversion runs only when the generator did not already return a PDF. When no
            // OnDoc_CLM_Update_PDF_Document_Fields rows exist for the type, the converter gets an
            // extra true argument. Afterwards the stored document name is extended with ".pdf".
            if (dok.extension.ToUpper() != "PDF")
            {
                dbo.Get_Tabledata("select count(*) from OnDoc_CLM_Update_PDF_Document_Fields where dokumenttypnr='" + Convert.ToString(dataj.Dokumenttyp).Replace("'", "''") + "'", false, true);
                if (Convert.ToInt32(dbo.dsdaten.Tables[0].Rows[0][0]) > 0)
                {
                    dok.dokument = DocGet.Convert_Word_To_PDF(dok.dokument, null, false);
                }
                else {
                    dok.dokument = DocGet.Convert_Word_To_PDF(dok.dokument, null, false,true);
                }

                dbo.Exec_SQL("update dokument set dokumentname = dokumentname + '.pdf' where dokumentid = '" + Convert.ToString(DokumentID).Replace("'", "''") + "'");

            }

            #endregion
            // From here on the result is always labelled as a PDF, whichever branch ran above.
            dok.extension = "pdf";
                dok.doktype = "P";

            
            // The document is kept when CLMSaveOnDoc is "True" or when the caller passed a
            // clmdokumentid. Earlier entries for the same dataj.Id are set inactive first, so the
            // row added here is the active one.
            if (ConfigurationManager.AppSettings["CLMSaveOnDoc"].ToString() == "True" || clmdokumentid != "")
            {
                dbo.Save_To_DB(DokumentID, "", dok.dokument, 0);
                dbo.Exec_SQL("Update ondoc_clm_dokumente set aktiv=0 where clmdokumentid = '" + Convert.ToString(dataj.Id).Replace("'", "''") + "'");
                // The id=-1 query fills a table with the schema of ondoc_clm_dokumente so that
                // NewRow can be used. Columns are then set by position from index 1 onward.
                dbo.Get_Tabledata_for_Update("Select top 1 * from ondoc_clm_dokumente where id=-1", false, true);
                DataRow clmrow = dbo.daten.Tables[0].NewRow();
                clmrow[1] = DokumentID;
                clmrow[2] = dataj.Id;
                clmrow[3] = System.DateTime.Now.ToString();
                clmrow[4] = true;
                clmrow[5] = archivstatus;
                clmrow[6] = 0;
                clmrow[7] = json;
                clmrow[8] = guid;


                dbo.daten.Tables[0].Rows.Add(clmrow);
                dbo.Update_Data();
                clmrow = null;

            }
            else
            {

                // When the document is not kept, the procedure removes the record created above
                // for this ID.
                dbo.clear_parameter();
                dbo.add_parameter("@dokumentid", DokumentID);
                dbo.Get_Tabledata("ondoc_delete_apidoc", true,false);
            }
            // Items of type "19" are written through OnDoc_Update_CLM_Werte after saving, with
            // item.field passed as the function and item.itemvalue as the value.
            foreach (var item in clmdocitemlist)
            {
                if (item.type == "19")
                {
                    dbo.clear_parameter();
                    dbo.add_parameter("@dokumentid", DokumentID);
                    dbo.add_parameter("@funktion", item.field);
                    dbo.add_parameter("@value", item.itemvalue);
                    dbo.Get_Tabledata("OnDoc_Update_CLM_Werte", true, false);
                }
            }


            // Both item lists are cleared, so the caller's list is empty once this method returns.
            CLMDocItems.Clear();
            DocGet = null;
            dg = null;
            clmdocitemlist.Clear();
            API_NetFramework.Models.APILogging.Log(Request, "Ende GenDoc DokumentID:" + DokumentID, API_NetFramework.Models.LogLevelType.Debug);
            // The document log records the final partner number and document ID, which link the
            // log entry to the generated document.
            API_NetFramework.Models.APILogging.DocLog(Request, Convert.ToString(lagerdocuments.partnernr), "Dokument über API erstellt", DokumentID, API_NetFramework.Models.LogLevelType.Info);
            dbo = null;

        }
    }
}
