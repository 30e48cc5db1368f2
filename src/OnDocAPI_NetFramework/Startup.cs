/*
 * Configuration receives the OWIN app builder and registers nothing on it.
 */
using Owin;
using System.Configuration;
using System.Web;
using System.Web.Http;

namespace OnDocAPI_NetFramework
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            int listenpost= 1;
        }
    }
}
