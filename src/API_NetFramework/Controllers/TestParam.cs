/*
 * Defines a plain data holder with two settable string properties and no behaviour.
 */
using Database;
using Model;
using Newtonsoft.Json;
using System.Web;
using System.Web.Http;

namespace API_NetFramework.Controllers
{
    public class TestParam
    {
        /// <summary>
        /// Both values stay null until a caller assigns them.
        /// </summary>
        public string param1 { get; set; }
        public string param2 { get; set; }
    }
}
