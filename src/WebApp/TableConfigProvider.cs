/*
 * Lazily loads App_Data/TableConfig.json into a static cache and returns the same instance on
 * every later call until ResetCache clears it. The first load needs HttpContext.Current to map the
 * path, and it throws FileNotFoundException when the file is absent. A null Tables list is
 * replaced with an empty one so callers can iterate it directly.
 */
using Newtonsoft.Json;
using System.IO;
using System.Web;

namespace WebApp
{
    public static class TableConfigProvider
    {
        // Cache für performance
        private static TableConfigRoot _cache;

        public static TableConfigRoot LoadConfig()
        {
            if (_cache != null) return _cache;

            string path = HttpContext.Current.Server.MapPath("~/App_Data/TableConfig.json");
            if (!File.Exists(path))
                throw new FileNotFoundException("TableConfig.json nicht gefunden", path);

            string json = File.ReadAllText(path);
            TableConfigRoot config = JsonConvert.DeserializeObject<TableConfigRoot>(json);

            // Fallback falls Tables leer ist
            if (config.Tables == null)
                config.Tables = new System.Collections.Generic.List<TableConfig>();

            _cache = config;
            return config;
        }

        // Optional: Cache neu laden nach Änderungen
        public static void ResetCache()
        {
            // The next LoadConfig call reads the file again.
            _cache = null;
        }
    }
}
