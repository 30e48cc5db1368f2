// The SQL side of the SQL Server stand-in: translates the T-SQL forms the service sends to SQLite,
// runs them (batches, sp_executesql, procedures from sql/procedures/*.sql) and writes the results
// as TDS tokens with SQL Server types taken from the declared column types.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class Session
{
    public bool FmtOnly, Browse;
}

public class Engine
{
    private enum Kind { I4, I8, Bit, Float, Date, Str, Bin }
    private readonly SqliteConnection db;
    private readonly string procedureDir;
    private static readonly RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private static readonly Regex Top = new(@"\bTOP\s*\(?\s*(\d+)\s*\)?\s", I);

    public Engine(string dbFile, string sqlDir)
    {
        // The database file is deleted and rebuilt from schema.sql and seed.sql at every start, so
        // no data survives a restart. SQL Server, by contrast, keeps its databases.
        File.Delete(dbFile);
        db = new SqliteConnection("Data Source=" + dbFile);
        db.Open();
        db.CreateFunction("BinaryToBase64", (byte[] b) => b == null ? null : Convert.ToBase64String(b));
        db.CreateFunction("ReadFile", (string f) => File.ReadAllBytes(Path.Combine(sqlDir, f)));
        procedureDir = Path.Combine(sqlDir, "procedures");
        // Text compares case-insensitively, as with SQL Server's default collation.
        string schema = Regex.Replace(File.ReadAllText(Path.Combine(sqlDir, "schema.sql")), @"\(\s*max\s*\)", "(2147483647)", I);
        // SQLite's NOCASE folds only the ASCII letters A to Z, so 'Ä' and 'ä' compare as different
        // here. SQL Server's case-insensitive default collation treats them as equal.
        schema = Regex.Replace(schema, @"\b(n?varchar\s*\(\s*\d+\s*\))", "$1 COLLATE NOCASE", I);
        schema = Regex.Replace(schema, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY\b", "INTEGER PRIMARY KEY AUTOINCREMENT", I);
        foreach (var st in Split(schema))
        {
            // CREATE TRIGGER t ON table AFTER INSERT AS statement, whose rows come from inserted
            string ddl = Regex.Replace(st, @"^CREATE\s+TRIGGER\s+(\w+)\s+ON\s+(\w+)\s+AFTER\s+INSERT\s+AS\s+(.*)$", "CREATE TRIGGER $1 AFTER INSERT ON $2 BEGIN $3; END", I);
            new SqliteCommand(Regex.Replace(ddl, @"\bSELECT\s+(\w+)\s+FROM\s+inserted\b", "SELECT new.$1", I), db).ExecuteNonQuery();
        }
        foreach (var st in Split(File.ReadAllText(Path.Combine(sqlDir, "seed.sql"))))
            new SqliteCommand(Translate(st), db).ExecuteNonQuery();
    }

    private static string StripComments(string sql) => Regex.Replace(sql, @"--[^\n]*", "");

    // Statements separated by ';' outside string literals.
    private static List<string> Split(string sql)
    {
        var list = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false;
        foreach (char ch in StripComments(sql))
        {
            if (ch == '\'') quoted = !quoted;
            if (ch == ';' && !quoted)
            {
                list.Add(cur.ToString());
                cur.Clear();
            }
            else cur.Append(ch);
        }
        list.Add(cur.ToString());
        // SqlClient appends "SET FMTONLY OFF" to a schema query without a separator.
        return list.SelectMany(s => Regex.Split(s, @"(?=\bSET\s+(?:FMTONLY|NO_BROWSETABLE)\b)", I))
            .Where(s => s.Trim() != "").Select(s => s.Trim()).ToList();
    }

    public static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"\bdbo\.", "", I);
        sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "datetime('now','localtime')", I);
        sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", I);
        sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", I);
        sql = Regex.Replace(sql, @"@@ROWCOUNT\b", "changes()", I);
        sql = Regex.Replace(sql, @"\bCONVERT\s*\(\s*n?varchar\s*\(\s*10\s*\)\s*,\s*(.+?)\s*,\s*104\s*\)", "strftime('%d.%m.%Y', $1)", I);
        sql = Regex.Replace(sql, @"\(\s*SELECT\s+BulkColumn\s+FROM\s+OPENROWSET\s*\(\s*BULK\s+('[^']*')\s*,\s*SINGLE_BLOB\s*\)\s*(?:AS\s+)?\w+\s*\)", "ReadFile($1)", I);
        sql = Regex.Replace(sql, @"\bINSERT\s+(?!INTO\b)", "INSERT INTO ", I);
        sql = Regex.Replace(sql, @"\b(\d+)(and|or)\b", "$1 $2", I);
        sql = Regex.Replace(sql, @"\+\s*'", "|| '");
        sql = Regex.Replace(sql, @"'\s*\+", "' ||");
        // TOP n becomes LIMIT n at the end of its SELECT: before the ')' that closes a subquery, else last.
        for (var top = Top.Match(sql); top.Success; top = Top.Match(sql))
        {
            int end = top.Index + top.Length, depth = 0;
            for (; end < sql.Length && !(sql[end] == ')' && depth == 0); end++)
                depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
            sql = sql.Insert(end, " LIMIT " + top.Groups[1].Value).Remove(top.Index, top.Length);
        }
        return sql;
    }

    public void Batch(Session s, string sql, TdsWriter w) => Execute(s, sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), w, inProc: false);

    public void Procedure(Session s, string name, Dictionary<string, object> pars, TdsWriter w)
    {
        string key = Regex.Replace(name.Replace("[", "").Replace("]", ""), @"^dbo\.", "", I);
        var file = Directory.GetFiles(procedureDir, "*.sql").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(key, StringComparison.OrdinalIgnoreCase));
        if (file == null) { w.Error($"Could not find stored procedure '{name}'."); w.Done(0xFF, 2, 0); return; }
        Execute(s, File.ReadAllText(file), pars, w, inProc: true);
    }

    public void Execute(Session s, string sql, Dictionary<string, object> pars, TdsWriter w, bool inProc)
    {
        int done = inProc ? 0xFF : 0xFD;
        // IF EXISTS (...) UPDATE ... ELSE INSERT ...
        var ifExists = Regex.Match(StripComments(sql).Trim(), @"^IF\s+EXISTS\s*\((.*?)\)\s*(UPDATE\b.*?)\s+ELSE\s+(INSERT\b.*)$", I);
        var statements = Split(sql);
        if (ifExists.Success)
        {
            bool exists = Convert.ToInt64(Command("SELECT EXISTS(" + ifExists.Groups[1].Value + ")", pars).ExecuteScalar()) != 0;
            statements = new List<string> { ifExists.Groups[exists ? 2 : 3].Value };
        }
        if (statements.Count == 0) { w.Done(done, 0, 0); return; }
        for (int i = 0; i < statements.Count; i++)
        {
            int more = i < statements.Count - 1 || inProc ? 1 : 0;
            try
            {
                long count = Statement(s, statements[i], pars, w, out bool counted);
                w.Done(done, more | (counted ? 0x10 : 0), count);
            }
            catch (Exception e)
            {
                // The first failing statement ends the whole batch here. In SQL Server many
                // errors, such as a constraint violation, end only that statement and the batch
                // goes on.
                Console.Error.WriteLine(e.Message + " in: " + statements[i]);
                w.Error(e.Message);
                w.Done(done, 2 | (inProc ? 1 : 0), 0);
                return;
            }
        }
    }

    private SqliteCommand Command(string sql, Dictionary<string, object> pars)
    {
        var cmd = new SqliteCommand(Translate(sql), db);
        foreach (Match m in Regex.Matches(cmd.CommandText, @"@\w+"))
        {
            if (cmd.Parameters.Contains(m.Value)) continue;
            pars.TryGetValue(m.Value, out var v);
            v = v switch { null => DBNull.Value, bool b => b ? 1L : 0L, DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss"), _ => v };
            cmd.Parameters.AddWithValue(m.Value, v);
        }
        return cmd;
    }

    private long Statement(Session s, string st, Dictionary<string, object> pars, TdsWriter w, out bool counted)
    {
        counted = false;
        var set = Regex.Match(st, @"^SET\s+(\w+)\s+(ON|OFF)$", I);
        if (set.Success)
        {
            bool on = set.Groups[2].Value.Equals("ON", StringComparison.OrdinalIgnoreCase);
            if (set.Groups[1].Value.Equals("FMTONLY", StringComparison.OrdinalIgnoreCase)) s.FmtOnly = on;
            if (set.Groups[1].Value.Equals("NO_BROWSETABLE", StringComparison.OrdinalIgnoreCase)) s.Browse = on;
            return 0;
        }
        if (Regex.IsMatch(st, @"^SET\s", I)) return 0;
        counted = true;
        if (!Regex.IsMatch(st, @"^(SELECT|WITH)\b", I))
            return s.FmtOnly ? 0 : Command(st, pars).ExecuteNonQuery();
        using var cmd = Command(st, pars);
        using var r = cmd.ExecuteReader();
        var rows = new List<object[]>();
        while (!s.FmtOnly && r.Read())
        {
            var row = new object[r.FieldCount];
            r.GetValues(row);
            rows.Add(row);
        }
        var schema = r.GetSchemaTable();
        var kinds = new Kind[r.FieldCount];
        var meta = new TdsWriter();
        meta.B(0x81); meta.U16(r.FieldCount);
        for (int c = 0; c < r.FieldCount; c++)
        {
            // A table column keeps its declared type; an expression's type follows its values.
            string decl = schema.Rows[c]["BaseColumnName"] is string b && b != "" ? r.GetDataTypeName(c).ToLowerInvariant() : "";
            kinds[c] = KindOf(decl, rows.Select(x => x[c]));
            bool identity = schema.Rows[c]["IsAutoIncrement"] is true;
            meta.I32(0); meta.U16(0x01 | (identity ? 0x10 : 0x08));
            switch (kinds[c])
            {
                case Kind.I4: meta.B(0x26); meta.B(4); break;
                case Kind.I8: meta.B(0x26); meta.B(8); break;
                case Kind.Bit: meta.B(0x68); meta.B(1); break;
                // decimal, numeric and money values go out as 8-byte float, whereas SQL Server
                // sends them with their own exact types.
                case Kind.Float: meta.B(0x6D); meta.B(8); break;
                case Kind.Date: meta.B(0x6F); meta.B(8); break;
                // Every text column goes out as nvarchar(max), varchar included, and every binary
                // column as varbinary(max), whatever length the schema declares. SQL Server
                // reports the declared type and length.
                case Kind.Str: meta.B(0xE7); meta.U16(0xFFFF); meta.Bytes(TdsServer.Collation); break;
                case Kind.Bin: meta.B(0xA5); meta.U16(0xFFFF); break;
            }
            meta.BVarChar(r.GetName(c));
        }
        w.Bytes(meta.ToArray());
        if (s.Browse) BrowseInfo(schema, r, w);
        foreach (var row in rows)
        {
            w.B(0xD1);
            for (int c = 0; c < row.Length; c++) Value(w, kinds[c], row[c]);
        }
        return rows.Count;
    }

    // TABNAME and COLINFO: the base table, base column and key of each column, as SqlCommandBuilder needs
    // (status 0x04 expression, 0x08 key, 0x20 different name, which the base name follows).
    private static void BrowseInfo(System.Data.DataTable schema, SqliteDataReader r, TdsWriter w)
    {
        var tables = schema.Rows.Cast<System.Data.DataRow>().Select(x => x["BaseTableName"] as string).Where(t => !string.IsNullOrEmpty(t)).Distinct().ToList();
        var tab = new TdsWriter();
        foreach (var t in tables) { tab.B(1); tab.UsVarChar(t); }
        w.B(0xA4); w.U16(tab.Length); w.Bytes(tab.ToArray());
        var info = new TdsWriter();
        for (int c = 0; c < r.FieldCount; c++)
        {
            var row = schema.Rows[c];
            string table = row["BaseTableName"] as string, column = row["BaseColumnName"] as string;
            info.B(c + 1);
            if (string.IsNullOrEmpty(table)) { info.B(0); info.B(0x04); continue; }
            info.B(tables.IndexOf(table) + 1);
            bool renamed = !string.Equals(column, r.GetName(c), StringComparison.Ordinal);
            info.B((row["IsKey"] is true ? 0x08 : 0) | (renamed ? 0x20 : 0));
            if (renamed) info.BVarChar(column);
        }
        w.B(0xA5); w.U16(info.Length); w.Bytes(info.ToArray());
    }

    private static Kind KindOf(string decl, IEnumerable<object> values)
    {
        if (decl.Contains("bigint")) return Kind.I8;
        if (decl.Contains("int")) return Kind.I4;
        if (decl.Contains("bit")) return Kind.Bit;
        if (decl.Contains("date") || decl.Contains("time")) return Kind.Date;
        if (Regex.IsMatch(decl, "float|real|double|decimal|numeric|money")) return Kind.Float;
        if (Regex.IsMatch(decl, "binary|blob|image")) return Kind.Bin;
        if (Regex.IsMatch(decl, "char|text|clob")) return Kind.Str;
        var v = values.Where(x => x != null && x != DBNull.Value).ToList();
        // An expression with no non-null value is typed nvarchar here, while SQL Server derives
        // the type from the expression itself.
        if (v.Count == 0) return Kind.Str;
        if (v.All(x => x is long)) return v.All(x => (long)x is >= int.MinValue and <= int.MaxValue) ? Kind.I4 : Kind.I8;
        if (v.All(x => x is long || x is double)) return Kind.Float;
        if (v.All(x => x is byte[])) return Kind.Bin;
        return Kind.Str;
    }

    private static void Value(TdsWriter w, Kind k, object v)
    {
        bool nul = v == null || v == DBNull.Value;
        switch (k)
        {
            case Kind.I4: if (nul) w.B(0); else { w.B(4); w.I32((int)Convert.ToInt64(v, CultureInfo.InvariantCulture)); } break;
            case Kind.I8: if (nul) w.B(0); else { w.B(8); w.I64(Convert.ToInt64(v, CultureInfo.InvariantCulture)); } break;
            case Kind.Bit:
                if (nul) w.B(0);
                else { w.B(1); w.B(v is string t ? (t.Equals("true", StringComparison.OrdinalIgnoreCase) || t == "1" ? 1 : 0) : Convert.ToDouble(v) != 0 ? 1 : 0); }
                break;
            case Kind.Float: if (nul) w.B(0); else { w.B(8); w.Bytes(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture))); } break;
            case Kind.Date:
                if (nul || !TryDate(v, out var d)) { w.B(0); break; }
                w.B(8); w.I32((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays); w.I32((int)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            case Kind.Str: Plp(w, nul ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture))); break;
            case Kind.Bin: Plp(w, nul ? null : v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture))); break;
        }
    }

    private static bool TryDate(object v, out DateTime d)
    {
        d = default;
        if (v is string s)
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) || DateTime.TryParse(s, new CultureInfo("de-CH"), DateTimeStyles.None, out d);
        if (v is double x) { d = new DateTime(1900, 1, 1).AddDays(x); return true; }
        return false;
    }

    private static void Plp(TdsWriter w, byte[] b)
    {
        if (b == null) { w.I64(-1); return; }
        w.I64(b.Length);
        if (b.Length > 0) { w.I32(b.Length); w.Bytes(b); }
        w.I32(0);
    }
}
