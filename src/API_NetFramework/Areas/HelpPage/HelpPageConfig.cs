using System.Web.Http;
using System.Net.Http.Headers;

namespace API_NetFramework.Areas.HelpPage
{
    /// <summary>
    /// Use this class to customize the Help Page.
    /// For example you can set a custom <see cref="System.Web.Http.Description.IDocumentationProvider"/> to supply the documentation
    /// or you can provide the samples for the requests/responses.
    /// </summary>
    public static class HelpPageConfig
    {
        /// <summary>
        /// Called from HelpPageAreaRegistration.RegisterArea. Every action that supports
        /// application/bson shows this fixed text as its sample, so the help page never renders
        /// binary output.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            // Use a preset object directly as the sample for all actions that support a media
            // type, regardless of the body parameter or return type. This avoids display of binary content.
            config.SetSampleForMediaType(new TextSample("Binary JSON content. See http://bsonspec.org for details."), new MediaTypeHeaderValue("application/bson"));
        }
    }
}
