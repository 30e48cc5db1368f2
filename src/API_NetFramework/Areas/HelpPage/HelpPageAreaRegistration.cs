/*
 * Registers the help area's MVC route "Help/{action}/{apiId}", which defaults to
 * HelpController.Index with an optional apiId, and applies HelpPageConfig to the global Web API
 * configuration.
 */
using System.Web.Http;
using System.Web.Mvc;

namespace API_NetFramework.Areas.HelpPage
{
    public class HelpPageAreaRegistration : AreaRegistration
    {
        public override string AreaName
        {
            get
            {
                return "HelpPage";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context)
        {
            context.MapRoute(
                "HelpPage_Default",
                "Help/{action}/{apiId}",
                new { controller = "Help", action = "Index", apiId = UrlParameter.Optional });

            // This runs after the route is mapped, so the BSON text sample is added to
            // GlobalConfiguration.Configuration during area registration.
            HelpPageConfig.Register(GlobalConfiguration.Configuration);
        }
    }
}
