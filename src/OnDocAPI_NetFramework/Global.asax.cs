using System;
using System.Web.Http;

namespace OnDocAPI_NetFramework
{
    // The start: maps the attribute routes that the controllers carry.
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            GlobalConfiguration.Configure(config => config.MapHttpAttributeRoutes());
        }
    }
}
