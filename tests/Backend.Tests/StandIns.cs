/*
 * Starts two Python services once for the test collection. services.py answers the token, back-end
 * and Graph URLs and records mail and back-end requests as files in Outbox. sqlserver.py serves
 * SQL on its own port from schema.sql and then seed.sql, with its data in Outbox.db. Program
 * points each host's configuration at these ports, and Sent reads back what was recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Starts the stand-ins of stubs/ on free ports for the tests, and the programs in-process against them.</summary>
    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// Found by walking up from the test binaries to the folder that holds Backend.slnx.
        /// </summary>
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        /// <summary>
        /// A fresh temporary folder each time the fixture is built, so recorded files from earlier
        /// runs are never matched.
        /// </summary>
        public readonly string Outbox = Directory.CreateTempSubdirectory("outbox").FullName;
        /// <summary>
        /// Each port is chosen before its service starts and is passed to it on the command line.
        /// </summary>
        public readonly int ServicesPort = FreePort();
        public readonly int SqlPort = FreePort();
        private readonly List<Process> _processes = new List<Process>();

        public StandIns()
        {
            Start("stubs/services.py", ServicesPort, Outbox);
            Start("stubs/sqlserver.py", SqlPort, Outbox + ".db",
                "src/sendActionablemessages/Database/schema.sql", "stubs/seed.sql");
        }

        public string ConnectionString => $"Server=127.0.0.1,{SqlPort};Database=cards;User Id=sa;Password=stand-in;Encrypt=False";

        public WebApplicationFactory<TProgram> Program<TProgram>(params (string Key, string Value)[] settings) where TProgram : class
        {
            // These values are added after the app's own configuration sources, so they win.
            // Per-test settings then overwrite them by key at the next step.
            var values = new Dictionary<string, string>
            {
                ["Rvw:BaseAddress"] = $"http://127.0.0.1:{ServicesPort}/",
                ["Rvw:connectionString"] = ConnectionString,
                ["OamConnector:loginUrl"] = $"http://127.0.0.1:{ServicesPort}",
                ["OamConnector:graphUrl"] = $"http://127.0.0.1:{ServicesPort}/v1.0",
                ["AdditionalInfo:filePath"] = Path.Combine(Root, "src", "sendActionablemessages", "Cards"),
                ["AdditionalInfo:logfilePath"] = Path.Combine(Outbox, "logs"),
            };
            foreach (var (key, value) in settings) values[key] = value;
            return new WebApplicationFactory<TProgram>().WithWebHostBuilder(builder =>
                builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(values)));
        }

        /// <summary>The one outbox file of the given kind (mail, rvw) that holds the marker.</summary>
        public JObject Sent(string kind, string marker) =>
            Directory.GetFiles(Outbox, $"*-{kind}.json").Select(File.ReadAllText).Where(text => text.Contains(marker))
                .Select(JObject.Parse).Single();

        /// <summary>An action token as Outlook sends it, for the given audience (unsigned: the validator stand-in reads no signature).</summary>
        public static string Token(string audience)
        {
            // Encodes each part as base64url without padding, as JWT requires.
            string Encode(object part) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(part))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The header says alg none and the payload holds only aud and an exp one hour ahead;
            // the signature after the final dot is empty.
            return Encode(new { alg = "none", typ = "JWT" }) + "." + Encode(new { aud = audience, exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() }) + ".";
        }

        private void Start(string script, int port, params string[] args)
        {
            // Runs from Root, so the script and SQL paths are relative to it.
            var info = new ProcessStartInfo("python3") { WorkingDirectory = Root };
            foreach (var arg in new[] { script, port.ToString() }.Concat(args)) info.ArgumentList.Add(arg);
            _processes.Add(Process.Start(info));
            // Polls the port every 100 ms. After 101 failed attempts, about ten seconds, the
            // filter lets the SocketException escape and fixture setup fails.
            for (var tries = 0; ; tries++)
            {
                try { using var client = new TcpClient("127.0.0.1", port); return; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick a free port; stopping the listener releases it for the
            // service.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// If no ancestor holds the file, GetDirectoryName returns null at the filesystem root and
        /// Path.Combine throws.
        /// </summary>
        private static string FindRoot(string dir) =>
            File.Exists(Path.Combine(dir, "Backend.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir));

        public void Dispose()
        {
            // Kills every started service when the collection finishes.
            foreach (var process in _processes) process.Kill();
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }
}
