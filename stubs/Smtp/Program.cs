// Stand-in for the mail server the code names (smtp.mail.example, port 25): an SMTP receiver that
// accepts each message and stores it as a file (.eml) in the folder given at start, with its
// envelope sender and recipients (Bcc included) in X-Envelope-From / X-Envelope-To lines on top.
// Usage: Smtp <port> <folder>
using System.Net;
using System.Net.Sockets;
using System.Text;

int port = int.Parse(args[0]);
string folder = Directory.CreateDirectory(args[1]).FullName;
int count = Directory.GetFiles(folder, "*.eml").Length;
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SMTP stand-in on 127.0.0.1:{port}, storing in {folder}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

void Serve(TcpClient client)
{
    using (client)
    using (var stream = client.GetStream())
    using (var reader = new StreamReader(stream, Encoding.UTF8))
    using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true })
    {
        string from = "";
        var to = new List<string>();
        writer.WriteLine("220 smtp.mail.example ESMTP");
        for (string line; (line = reader.ReadLine()) != null;)
        {
            string verb = line.Split(' ')[0].ToUpperInvariant();
            switch (verb)
            {
                // EHLO offers only 8BITMIME, with no AUTH or STARTTLS, so a client that requires
                // either one stops here.
                case "EHLO": writer.WriteLine("250-smtp.mail.example"); writer.WriteLine("250 8BITMIME"); break;
                case "HELO": writer.WriteLine("250 smtp.mail.example"); break;
                case "MAIL": from = Address(line); to.Clear(); writer.WriteLine("250 OK"); break;
                // RCPT is accepted even before MAIL or any greeting. An SMTP server that keeps to
                // RFC 5321 answers 503 for that bad sequence.
                case "RCPT": to.Add(Address(line)); writer.WriteLine("250 OK"); break;
                case "RSET": from = ""; to.Clear(); writer.WriteLine("250 OK"); break;
                case "NOOP": writer.WriteLine("250 OK"); break;
                case "QUIT": writer.WriteLine("221 Bye"); return;
                case "DATA":
                    if (to.Count == 0) { writer.WriteLine("554 no recipients"); break; }
                    writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                    var message = new StringBuilder();
                    for (string l; (l = reader.ReadLine()) != null && l != ".";)
                        message.Append(l.StartsWith("..") ? l.Substring(1) : l).Append("\r\n");
                    string name = Path.Combine(folder, Interlocked.Increment(ref count).ToString("D5") + ".eml");
                    File.WriteAllText(name + ".tmp", $"X-Envelope-From: {from}\r\nX-Envelope-To: {string.Join(", ", to)}\r\n{message}");
                    File.Move(name + ".tmp", name);
                    writer.WriteLine("250 OK stored");
                    break;
                default: writer.WriteLine("502 Command not implemented"); break;
            }
        }
    }
}

static string Address(string line)
{
    int a = line.IndexOf('<'), b = line.IndexOf('>');
    return a >= 0 && b > a ? line.Substring(a + 1, b - a - 1) : line.Substring(line.IndexOf(':') + 1).Trim();
}
