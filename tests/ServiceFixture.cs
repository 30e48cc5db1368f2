/*
 * Starts the program once through start.sh, waits until it answers, and stops it along with its
 * child processes when the collection finishes. Every test class in the service collection shares
 * this one instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Xunit;

namespace OnDoc.Tests
{
    // Starts the whole program with start.sh, as a user does, and stops it afterwards.
    public sealed class ServiceFixture : IDisposable
    {
        public const string Host = "http://127.0.0.1:8080/";
        public const string Key = "ondoc-own-key";
        public string Root { get; }
        public string WebRoot => Path.Combine(Root, "src", "OnDocAPI_NetFramework");
        private readonly Process process;

        public ServiceFixture()
        {
            // Walks up from the test binaries to the folder holding OnDoc.sln. If no such folder
            // exists, GetDirectoryName eventually returns null and Path.Combine throws.
            Root = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            while (!File.Exists(Path.Combine(Root, "OnDoc.sln"))) Root = Path.GetDirectoryName(Root);
            var psi = new ProcessStartInfo("bash", Path.Combine(Root, "start.sh")) { UseShellExecute = false, RedirectStandardOutput = true };
            process = Process.Start(psi);
            using var client = Client();
            var until = DateTime.Now.AddMinutes(3);
            while (true)
            {
                try
                {
                    // Any status below 500 counts as up, since an authorization or validation
                    // refusal still shows the service is answering. Refused connections surface as
                    // AggregateException from Result and are retried every second for up to three
                    // minutes.
                    if ((int)client.GetAsync("API/CheckSignature?TGNummer=1").Result.StatusCode < 500) break;
                }
                catch (AggregateException) { }
                if (DateTime.Now > until) throw new TimeoutException("the service did not start");
                Thread.Sleep(1000);
            }
        }

        public HttpClient Client(string key = Key)
        {
            var client = new HttpClient { BaseAddress = new Uri(Host), Timeout = TimeSpan.FromMinutes(3) };
            // A null key leaves requests without an authorization header.
            if (key != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
            return client;
        }

        // A POST as callers send it: the body as JSON, or an empty body.
        public HttpResponseMessage Post(string url, object body = null)
        {
            using var c = Client();
            // A null body still sends an empty string content rather than no content at all.
            return c.PostAsync(url, body == null ? new StringContent("") : Requests.Json(body)).Result;
        }

        // What the SQL Server stand-in stores, read from its SQLite file to check a job's effect.
        public object Scalar(string sql, params (string name, object value)[] args)
        {
            using var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=/tmp/ondoc-run/ondoc.db");
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
            // Returns the first column of the first row, or null when there is no row. SQLite
            // integers arrive as long.
            return cmd.ExecuteScalar();
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, not just bash.
            process.Kill(true);
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Binds the fixture to the collection name. xUnit creates it once for all classes in the
    /// collection and runs their tests one at a time.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
