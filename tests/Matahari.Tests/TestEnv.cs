/*
 * Shared setup for the tests. It makes a fresh data folder and settings for each test and connects
 * to a news server on the local machine.
 */
using System;
using System.IO;
using System.Threading;
using Matahari;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Matahari.Tests
{
    /// <summary>A fresh data folder and settings for one test, and the local news server.</summary>
    static class TestEnv
    {
        public const string Host = "127.0.0.1";
        public const string Group = "test.matahari";

        public static string NewDataDir()
        {
            // Eight hex characters from a new GUID give each test its own temporary folder.
            string d = Path.Combine(Path.GetTempPath(), "matahari-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            Cfg.DataDir = d;
            Cfg.IniPath = Path.Combine(d, "Matahari.ini");
            // DataDir and IniPath have to be set before Load, so the settings come from the new,
            // empty folder.
            Cfg.Load();
            Lang.Set("en");
            Tasks.Init(null);
            return d;
        }

        public static ServerConfig Server()
        {
            // Port 119 is the standard NNTP port, where the local test server is expected to
            // listen.
            var s = new ServerConfig { Id = Cfg.NewServerId(), Name = "local", Host = Host, Port = 119 };
            Cfg.Servers.Add(s);
            return s;
        }

        public static NntpConnection Connect(ServerConfig s)
        {
            var c = new NntpConnection();
            c.Connect(s, "", 10000, CancellationToken.None);
            return c;
        }

        /// <summary>Posts a plain article straight to the server and returns its Message-ID.</summary>
        public static string PostRaw(string group, string subject, string body, string refs = "")
        {
            string id = "<" + Guid.NewGuid().ToString("N") + "@test.invalid>";
            string msg = "From: Tester <tester@test.invalid>\r\nNewsgroups: " + group + "\r\nSubject: " + subject +
                         "\r\nMessage-ID: " + id + (refs.Length > 0 ? "\r\nReferences: " + refs : "") + "\r\n\r\n" + body + "\r\n";
            // A throwaway config with only Host set is enough for a direct post.
            using (var c = Connect(new ServerConfig { Host = Host }))
                Assert.True(c.Post(NntpConnection.Latin1.GetBytes(msg)));
            return id;
        }
    }
}
