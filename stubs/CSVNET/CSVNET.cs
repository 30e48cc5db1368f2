// Stand-in for the CSV library that ArchivController imports (CSVNET): only the members the code
// calls, with the parsing handed on to CsvHelper.
using System.Data;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace CSVNET
{
    public class CSVSettings
    {
        public char FieldDelimiter { get; set; } = ',';
        public char TextQualifier { get; set; } = '"';
        public bool ForceQualifiers { get; set; }
    }

    public static class CSVDataTable
    {
        // Reads the file into a table whose columns are named by the header line.
        public static DataTable FromFile(string filename, CSVSettings settings)
        {
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = settings.FieldDelimiter.ToString(),
                Quote = settings.TextQualifier,
            };
            using (var reader = new StreamReader(filename))
            using (var csv = new CsvReader(reader, config))
            using (var data = new CsvDataReader(csv))
            {
                var table = new DataTable();
                table.Load(data);
                return table;
            }
        }
    }
}
