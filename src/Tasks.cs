using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Matahari
{
    /// <summary>
    /// One ServerWorker per server and lane executes Jobs. The GUI e.g. just Run()s a job and forgets it;
    /// status, log lines and errors go back via events on the UI thread.
    /// </summary>
    public static class Tasks
    {
        public static event Action StatusChanged;
        public static event Action<Exception> Error;
        public static event Action<string> LogAdded;

        /// <summary>
        /// Stays null until Init runs; until then Ui() calls the action inline on the calling
        /// thread.
        /// </summary>
        private static SynchronizationContext ui;
        public static void Init(SynchronizationContext ctx) => ui = ctx;

        public static bool Offline;

        /// <summary>
        /// Executes an action on the UI thread.
        /// </summary>
        public static void Ui(Action a)
        {
            // Without a context the action runs synchronously, so its exceptions reach the caller
            // instead of the Error event.
            if (ui == null) { a(); return; }
            // Posted actions run later on the UI thread; any exception is routed to Error rather
            // than escaping the message loop.
            ui.Post(_ => { try { a(); } catch (Exception e) { RaiseError(e); } }, null);
        }
        public static void RaiseError(Exception e) => Error?.Invoke(e);

        public static readonly List<string> LogLines = new List<string>();
        public static void Log(string s)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + s;
            // Keeps memory bounded: once the list passes 3000 lines the oldest 1000 are dropped,
            // leaving 2001.
            lock (LogLines) { LogLines.Add(line); if (LogLines.Count > 3000) LogLines.RemoveRange(0, 1000); }
            // The null check skips posting when nobody listens; the handler is read again on the
            // UI thread because it may have been removed meanwhile.
            if (LogAdded != null) Ui(() => LogAdded?.Invoke(line));
        }

        public static void Changed() { if (StatusChanged != null) Ui(() => StatusChanged?.Invoke()); }
        public static void SetStatus(ServerWorker w, string text)
        {
            w.StatusText = text;
            Changed();
        }

        public static Func<ServerConfig, string> AskPassword;

        public static Func<ServerConfig, X509Certificate2, System.Net.Security.SslPolicyErrors, bool> AskTrust;

        /// <summary>
        /// One worker per server per kind of work: interactive jobs go to the 'body' lane, everything else to the 'bulk' lane.
        /// </summary>
        public static ServerWorker Worker(ServerConfig s, bool interactive) => Worker(s, interactive ? "body" : "bulk");

        public static ServerWorker Worker(ServerConfig s, string lane)
        {
            // Key is server id plus lane, e.g. "7/bulk", so each server gets at most one worker
            // per lane.
            string key = s.Id + "/" + lane;
            ServerWorker w;
            // Lookup and insert share one lock so two threads can't create two workers for the
            // same key.
            lock (workers) if (!workers.TryGetValue(key, out w)) workers[key] = w = new ServerWorker(s, lane);
            return w;
        }

        /// <summary>
        /// Queues a job on an explicitly named lane.
        /// </summary>
        public static void Run(ServerConfig s, string lane, Job j) { Offline = false; Worker(s, lane).Enqueue(j); }
        public static void Run(ServerConfig s, Job j)
        {
            // We turn Offline off as soon as somebody attempts to connect.
            Offline = false;
            Worker(s, j.Interactive).Enqueue(j);
        }
        /// <summary>
        /// Returns a snapshot copy so callers can iterate without holding the lock while workers
        /// are added or removed.
        /// </summary>
        public static IEnumerable<ServerWorker> All { get { lock (workers) return workers.Values.ToList(); } }
        public static void CancelAll() { foreach (var w in All) w.CancelAll(); }

        /// <summary>
        /// Logs out everywhere.
        /// </summary>
        public static void DisconnectAll() { foreach (var w in All) { w.CancelAll(); w.Drop(); } Changed(); }

        // Tears down and forgets every worker of the given server.
        public static void Reset(ServerConfig s)
        {
            // The prefix includes the slash so server "1" does not also match workers of server
            // "12".
            lock (workers)
                foreach (var k in workers.Keys.Where(k => k.StartsWith(s.Id + "/")).ToList())
                {
                    var w = workers[k];
                    w.CancelAll(); w.Drop();
                    workers.Remove(k);
                }
        }

        // The caption under the progress bar. If the bulk lane is working, that gets priority over the other one.
        public static string CurrentText
        {
            get
            {
                // Each All call takes a fresh snapshot, so this list and the sum below may come
                // from slightly different states.
                var cur = All.Where(w => w.Current != null).ToList();
                if (cur.Count == 0) return "";
                var w = cur.FirstOrDefault(x => x.Lane == "bulk") ?? cur[0];
                // Subtracts one for the job whose text is shown, e.g. 3 pending across workers
                // gives "(+2)".
                int queued = All.Sum(x => x.Pending) - 1;
                return w.StatusText + (queued > 0 ? "  (+" + queued + ")" : "");
            }
        }
        public static bool Busy => All.Any(w => w.Current != null || w.Pending > 0);
        public static bool AnyConnected => All.Any(w => w.IsConnected);

        private static readonly Dictionary<string, ServerWorker> workers = new Dictionary<string, ServerWorker>();
    }
}
