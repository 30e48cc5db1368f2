using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Model;

namespace Database
{
    // The service's data layer: runs SQL text and stored procedures through SqlClient and keeps
    // what the last read returned in dsdaten (and what Get_Tabledata_for_Update loaded in daten).
    public class DB
    {
        private readonly string connectionstring;
        private readonly List<SqlParameter> parameters = new List<SqlParameter>();
        private SqlDataAdapter updateAdapter;

        public DataSet dsdaten = new DataSet();
        public DataSet daten = new DataSet();

        public DB(string connectionstring)
        {
            this.connectionstring = connectionstring;
        }

        public void clear_parameter()
        {
            parameters.Clear();
        }

        public void add_parameter(string name, object value)
        {
            parameters.Add(new SqlParameter(name, value ?? DBNull.Value));
        }

        // StoredProc runs sql as a procedure with the parameter list; is_SQL runs it as text.
        // Called with neither, a lone name is a procedure and anything else is SQL text.
        public DataSet Get_Tabledata(string sql, bool StoredProc = false, bool is_SQL = false, object connection = null)
        {
            bool proc = StoredProc || (!is_SQL && sql.Trim().IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) < 0);
            return Read(sql, proc ? CommandType.StoredProcedure : CommandType.Text);
        }

        public DataSet Get_Tabledata_Addvar(string sql)
        {
            return Read(sql, CommandType.Text);
        }

        private DataSet Read(string sql, CommandType type)
        {
            using (var conn = new SqlConnection(connectionstring))
            using (var cmd = Command(sql, type, conn))
            using (var da = new SqlDataAdapter(cmd))
            {
                dsdaten = new DataSet();
                da.Fill(dsdaten);
                if (dsdaten.Tables.Count == 0) dsdaten.Tables.Add(new DataTable());
                return dsdaten;
            }
        }

        private SqlCommand Command(string sql, CommandType type, SqlConnection conn)
        {
            var cmd = new SqlCommand(sql, conn) { CommandType = type };
            foreach (var p in parameters)
                cmd.Parameters.Add(((ICloneable)p).Clone());
            return cmd;
        }

        public int Exec_SQL(string sql)
        {
            using (var conn = new SqlConnection(connectionstring))
            using (var cmd = Command(sql, CommandType.Text, conn))
            {
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        // Loads a table through a DataAdapter with a command builder, so that Update_Data can
        // write back the rows the caller adds or changes.
        public DataSet Get_Tabledata_for_Update(string sql, bool StoredProc = false, bool is_SQL = true)
        {
            updateAdapter = new SqlDataAdapter(new SqlCommand(sql, new SqlConnection(connectionstring)));
            new SqlCommandBuilder(updateAdapter);
            daten = new DataSet();
            updateAdapter.Fill(daten);
            return daten;
        }

        public void Update_Data()
        {
            updateAdapter.Update(daten.Tables[0]);
        }

        public int Get_Mitarbeiternr(string tgnummer)
        {
            clear_parameter();
            add_parameter("@tgnummer", tgnummer ?? "");
            Get_Tabledata_Addvar("SELECT mitarbeiternr FROM mitarbeiter WHERE tgnummer = @tgnummer");
            return dsdaten.Tables[0].Rows.Count == 0 ? 0 : Convert.ToInt32(dsdaten.Tables[0].Rows[0][0]);
        }

        // The team of the staff member's standard profile, 0 when there is none.
        public int Get_Teamnr(string mitarbeiternr)
        {
            clear_parameter();
            add_parameter("@mitarbeiternr", mitarbeiternr ?? "");
            Get_Tabledata_Addvar("SELECT isnull(team, 0) FROM profil WHERE mitarbeiternr = @mitarbeiternr AND standard = 1");
            return dsdaten.Tables[0].Rows.Count == 0 ? 0 : Convert.ToInt32(dsdaten.Tables[0].Rows[0][0]);
        }

        // The fields that the template of the document type fills, with the source of each value.
        public DataTable Get_DokumentWertList(string dokumentid, int dokumenttypnr, int aktiv)
        {
            clear_parameter();
            add_parameter("@dokumenttypnr", dokumenttypnr);
            add_parameter("@aktiv", aktiv);
            Get_Tabledata_Addvar("SELECT feldname, quelle FROM dokumenttyp_feld WHERE dokumenttypnr = @dokumenttypnr AND aktiv = @aktiv ORDER BY feldname");
            return dsdaten.Tables[0];
        }

        // A new key for the table; documents get ids that begin with OFFEDK008.
        public string get_dbkey(string tabelle)
        {
            clear_parameter();
            add_parameter("@tabelle", tabelle);
            Exec_SQL("UPDATE key_tabelle SET wert = wert + 1 WHERE tabelle = @tabelle");
            Get_Tabledata_Addvar("SELECT wert FROM key_tabelle WHERE tabelle = @tabelle");
            long key = Convert.ToInt64(dsdaten.Tables[0].Rows[0][0]);
            return tabelle.Equals("Dokument", StringComparison.OrdinalIgnoreCase) ? "OFFEDK008" + key.ToString("D11") : key.ToString();
        }

        // Registers a document row from the data and returns its id; a given id is used as it is.
        public string Create_EDOKA_Doc(clsDocData d, bool neu, string dokumentid)
        {
            if (string.IsNullOrEmpty(dokumentid)) dokumentid = get_dbkey("Dokument");
            clear_parameter();
            add_parameter("@dokumentid", dokumentid);
            add_parameter("@dokumenttypnr", d.DokumenttypNr);
            add_parameter("@office_vorlagenr", d.VorlageNr);
            add_parameter("@nrpar00", d.PartnerNr);
            add_parameter("@bezeichnung", d.Bezeichnung);
            add_parameter("@dokumentdatum", d.DokumentDatum);
            add_parameter("@ersteller", d.Ersteller);
            add_parameter("@verantwortlich", d.Verantwortlich);
            add_parameter("@zustaendig", d.Zustaendig);
            add_parameter("@team", d.Team);
            add_parameter("@unterschrift_links", d.Unterschrift_Links);
            add_parameter("@unterschrift_rechts", d.Unterschrift_Rechts);
            add_parameter("@dokumentname", dokumentid + (d.Result_as_PDF == "True" ? ".pdf" : ".docx"));
            Exec_SQL("INSERT INTO dokument (dokumentid, dokumenttypnr, office_vorlagenr, nrpar00, bezeichnung, dokumentdatum, ersteller, verantwortlich, zustaendig, team, unterschriftlinks, unterschriftrechts, dokumentname, status, toapprove, approved, approval1, approval2, signiert, abgeschlossen, aktiv, erstellt_am) " +
                "VALUES (@dokumentid, @dokumenttypnr, @office_vorlagenr, @nrpar00, @bezeichnung, @dokumentdatum, @ersteller, @verantwortlich, @zustaendig, @team, @unterschrift_links, @unterschrift_rechts, @dokumentname, 0, 0, 0, 0, 0, 0, 0, 1, getdate())");
            return dokumentid;
        }

        // Stores the document's content (Base64) in Doks.
        public void Save_To_DB(string dokumentid, string dateiname, string base64, int version = 0)
        {
            clear_parameter();
            add_parameter("@dokumentid", dokumentid);
            parameters.Add(new SqlParameter("@dokument", SqlDbType.VarBinary, -1) { Value = Convert.FromBase64String(base64 ?? "") });
            Exec_SQL("DELETE FROM Doks WHERE DokumentID = @dokumentid");
            Exec_SQL("INSERT INTO Doks (DokumentID, dokument, erstellt_am) VALUES (@dokumentid, @dokument, getdate())");
        }

        public void dokument_abschliessen(string dokumentid)
        {
            clear_parameter();
            add_parameter("@dokumentid", dokumentid);
            Exec_SQL("UPDATE dokument SET abgeschlossen = 1, abgeschlossen_am = getdate(), status = 2 WHERE dokumentid = @dokumentid");
        }
    }
}
