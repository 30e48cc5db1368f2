// Stand-in for the archive's upload service behind the IL* URLs (fast, slow, docupload,
// revision): takes each upload, checks that it carries a document and its attributes, stores the
// decoded document and its JSON in the folder given at start, and answers the document's handle.
// A revision answers the handle it revised. Usage: OnBaseIL <port> <folder>
using System.Net;
using System.Text;
using System.Text.Json;

int port = int.Parse(args[0]);
string folder = Directory.CreateDirectory(args[1]).FullName;
long next = 100000 + Directory.GetFiles(folder, "*.json").Length;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"archive upload stand-in on 127.0.0.1:{port}, storing in {folder}");
while (true)
{
    var ctx = listener.GetContext();
    int status = 200;
    string answer;
    try
    {
        if (ctx.Request.HttpMethod != "POST") throw new InvalidDataException("POST erwartet");
        string kind = ctx.Request.Url.AbsolutePath.TrimEnd('/').Split('/').Last().ToLowerInvariant();
        if (kind is not ("fast" or "slow" or "docupload" or "revision")) { status = 404; throw new InvalidDataException("unbekannter Upload " + kind); }
        string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
        var json = JsonDocument.Parse(body).RootElement;
        if (!json.TryGetProperty("dokumentDatei", out var file) || file.ValueKind != JsonValueKind.String || file.GetString() == "")
            throw new InvalidDataException("dokumentDatei fehlt");
        byte[] document = Convert.FromBase64String(file.GetString());
        if (!json.TryGetProperty("attributes", out var attributes) || attributes.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("attributes fehlen");
        string handle;
        if (kind == "revision")
        {
            handle = json.TryGetProperty("dokumentHandle", out var h) ? h.GetString() : "";
            if (string.IsNullOrEmpty(handle) || !File.Exists(Path.Combine(folder, handle + ".json"))) { status = 404; throw new InvalidDataException("Handle " + handle + " unbekannt"); }
            File.WriteAllText(Path.Combine(folder, $"{handle}.rev{Directory.GetFiles(folder, handle + ".rev*.json").Length + 1}.json"), body);
        }
        else
        {
            handle = (next++).ToString();
            File.WriteAllText(Path.Combine(folder, handle + ".json"), body);
        }
        string type = json.TryGetProperty("dateiTyp", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() != "" ? t.GetString().ToLowerInvariant() : "bin";
        File.WriteAllBytes(Path.Combine(folder, $"{handle}-{DateTime.Now:yyyyMMddHHmmssfff}.{type}"), document);
        answer = handle;
    }
    catch (Exception e) when (e is JsonException or FormatException or InvalidDataException or InvalidOperationException)
    {
        if (status == 200) status = 400;
        answer = e.Message;
    }
    var bytes = Encoding.UTF8.GetBytes(answer);
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "text/plain; charset=utf-8";
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}
