/*
 * Sends an in-memory byte buffer as a downloadable file. The constructor stores the stream, the
 * request and the file name, and ExecuteAsync builds a 200 response from them.
 */
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.IO;
using System.Net;

namespace API_NetFramework.Controllers
{
    public class unterschriftResult : IHttpActionResult
    {
        MemoryStream Unterschrift;
        string Signfilename;
        HttpRequestMessage httpRequestMessage;
        HttpResponseMessage httpResponseMessage;

        public unterschriftResult(MemoryStream data, HttpRequestMessage request, string filename)
        {
            Unterschrift = data;
            httpRequestMessage = request;
            Signfilename = filename;
        }
        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            httpResponseMessage = httpRequestMessage.CreateResponse(HttpStatusCode.OK);
            // MemoryStream.ToArray copies the whole buffer regardless of the stream's current
            // Position, so callers do not need to rewind the stream.
            httpResponseMessage.Content = new ByteArrayContent(Unterschrift.ToArray());
            // An "attachment" disposition carrying Signfilename, together with
            // application/octet-stream, makes clients treat the body as a file download.
            httpResponseMessage.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");

            httpResponseMessage.Content.Headers.ContentDisposition.FileName = Signfilename;

            httpResponseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The response is built synchronously and wrapped in a completed task.
            return Task.FromResult(httpResponseMessage);
        }
    }
}
