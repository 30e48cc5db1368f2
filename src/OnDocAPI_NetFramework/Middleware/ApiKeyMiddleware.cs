using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Hosting;
using Newtonsoft.Json;

namespace SecuringWebApiUsingApiKey.Middleware
{
    // Checks the API key of a request: "Authorization: Bearer <key>" with a key listed in
    // App_Data/apikeys.json whose functions include the one the action asks for.
    public static class ApiKeyMiddleware
    {
        private class ApiKey
        {
            public string Key { get; set; }
            public List<string> Funktionen { get; set; }
        }

        public static bool Authorized(HttpRequestMessage request, string function)
        {
            var auth = request?.Headers?.Authorization;
            if (auth == null || !string.Equals(auth.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(auth.Parameter))
                return false;
            string path = Path.Combine(HostingEnvironment.MapPath("~/App_Data") ?? "App_Data", "apikeys.json");
            var keys = JsonConvert.DeserializeObject<List<ApiKey>>(File.ReadAllText(path));
            return keys.Any(k => k.Key == auth.Parameter && k.Funktionen != null
                && k.Funktionen.Any(f => string.Equals(f, function, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
