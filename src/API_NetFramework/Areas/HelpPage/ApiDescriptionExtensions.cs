/*
 * Builds a readable identifier for a Web API action description out of its HTTP method, route path
 * and query-string keys. GetFriendlyId keeps the part before '?' as the path and turns the rest
 * into a key list.
 */
using System.Text;
using System.Web;
using System.Web.Http.Description;

namespace API_NetFramework.Areas.HelpPage
{
    public static class ApiDescriptionExtensions
    {
        /// <summary>
        /// Generates an URI-friendly ID for the <see cref="ApiDescription"/>. E.g. "Get-Values-id_name" instead of "GetValues/{id}?name={name}"
        /// </summary>
        /// <param name="description">The <see cref="ApiDescription"/>.</param>
        /// <returns>The ID as a string.</returns>
        public static string GetFriendlyId(this ApiDescription description)
        {
            // Example: GET with RelativePath "api/Values/{id}?name={name}" gives
            // "GET-api-Values-id_name". The path becomes "api-Values-id", and the query
            // contributes the single key "name".
            string path = description.RelativePath;
            string[] urlParts = path.Split('?');
            string localPath = urlParts[0];
            string queryKeyString = null;
            if (urlParts.Length > 1)
            {
                string query = urlParts[1];
                // Only the query keys are kept; values such as "{name}" are dropped. Several keys
                // are joined with '_', so "a=1&b=2" yields "a_b".
                string[] queryKeys = HttpUtility.ParseQueryString(query).AllKeys;
                queryKeyString = string.Join("_", queryKeys);
            }

            StringBuilder friendlyPath = new StringBuilder();
            friendlyPath.AppendFormat("{0}-{1}", 
                description.HttpMethod.Method, 
                localPath.Replace("/", "-").Replace("{", string.Empty).Replace("}", string.Empty));
            if (queryKeyString != null)
            {
                // Dots are replaced only in the query-key part; dots in the path are left as they
                // are.
                friendlyPath.AppendFormat("_{0}", queryKeyString.Replace('.', '-'));
            }
            return friendlyPath.ToString();
        }
    }
}
