/*
 * Runs the NNTP jobs for one server and lane, one at a time, on a background thread. Enqueue
 * stamps each job with the current epoch and adds it to a blocking queue. Loop takes the jobs,
 * connects when needed, and calls Run with the connection and a JobContext holding the
 * cancellation token. It retries once on connection errors, then posts OnDone or OnError to the UI
 * through Tasks.Ui. CancelAll raises the epoch, empties the queue and replaces the token source,
 * while CancelCurrent only cancels the running job. Drop clears the connection field before
 * disposing it, so the loop reconnects for the next job.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace Matahari
{
	public class JobContext
	{
		public CancellationToken Token;
		public ServerWorker Worker;

		public void Progress(string text) => Tasks.SetStatus(Worker, text);
		public void Ui(Action a) => Tasks.Ui(a);
	}

	public class Job
	{
		public string Text;
		public Action<NntpConnection, JobContext> Run;
		public Action<Exception> OnError;
		public Action OnDone;
		public bool Interactive;
		public volatile bool Cancelled;
		/// <summary>The worker's CancelAll count when the job was queued.</summary>
		internal int Epoch;
	}

	/// <summary>
	/// One connection and one sequential worker thread per server and lane.
	/// Connections are opened lazily and closed after an idle timeout.
	/// </summary>
	public class ServerWorker
	{
		public readonly ServerConfig Server;
		public readonly string Lane;
		private readonly BlockingCollection<Job> queue = new BlockingCollection<Job>();
		private NntpConnection conn;
		private CancellationTokenSource cts = new CancellationTokenSource();
		private volatile int epoch;
		public volatile Job Current;
		public string StatusText = "";

		public int Pending => queue.Count(j => !j.Cancelled) + (Current != null ? 1 : 0);
		public Job[] Queued => queue.Where(j => !j.Cancelled).ToArray();

		public void CancelCurrent()
		{
			if (Current == null)
				return;
			// The new source is installed before the old one is cancelled, so the next job gets a
			// fresh token. Drop also breaks a job that is blocked in socket I/O.
			var old = cts;
			cts = new CancellationTokenSource();
			old.Cancel();
			Drop();
			Tasks.Changed();
		}

		public bool IsConnected => conn != null && conn.Connected;

		public ServerWorker(ServerConfig s, string lane)
		{
			Server = s;
			Lane = lane;
			new Thread(Loop) { IsBackground = true, Name = "nntp-" + s.Host + "-" + lane }.Start();
		}

		public void Enqueue(Job j)
		{
			// The epoch recorded here is compared in Loop; a CancelAll in between makes the job
			// stale.
			j.Epoch = epoch;
			queue.Add(j);
			Tasks.Changed();
		}

		public void CancelAll()
		{
			// Counted first, so a job the loop has taken but not yet started is seen as cancelled.
			epoch++;
			// TryTake without a timeout returns false as soon as the queue is empty, so this loop
			// only drains the queue.
			while (queue.TryTake(out _))
			{
			}
			var old = cts;
			cts = new CancellationTokenSource();
			old.Cancel();
			if (Current != null)
				Drop();
			Tasks.Changed();
		}

		/// <summary>
		/// Unlike CancelAll, this neither raises the epoch nor cancels anything, so a job already
		/// taken by the loop still runs.
		/// </summary>
		public void ClearQueue()
		{
			while (queue.TryTake(out _))
			{
			}
		}

		public void Drop()
		{
			// The field is cleared before Dispose, so no one picks up a closing connection. Errors
			// from Dispose are swallowed.
			var c = conn;
			conn = null;
			try { c?.Dispose(); } catch { }
		}

		private void Loop()
		{
			while (true)
			{
				// The two-second timeout makes the exit check and the idle check run about every
				// two seconds while nothing is queued.
				if (!queue.TryTake(out var job, 2000))
				{
					// A worker that Tasks.Reset has let go of ends its thread.
					if (!Tasks.All.Contains(this)) return;
					// The idle limit is at least 30 seconds; an IdleSeconds of 10 still waits 30.
					if (conn != null && (DateTime.Now - conn.LastUsed).TotalSeconds > Math.Max(30, Server.IdleSeconds))
					{
						Tasks.Log(Server.Host + ": idle, disconnecting");
						Drop();
						Tasks.Changed();
					}
					continue;
				}
				// The token is read before the job starts, so a CancelCurrent from this point on
				// cancels this job.
				var token = cts.Token;
				// Jobs flagged as cancelled while queued, or queued before a CancelAll, are
				// discarded here without running.
				if (job.Cancelled || job.Epoch != epoch)
				{
					Tasks.Changed();
					continue;
				}
				Current = job;
				StatusText = job.Text;
				Tasks.Changed();
				var ctx = new JobContext { Token = token, Worker = this };
				Exception err = null;
				// There are at most two attempts. IOException, SocketException,
				// ObjectDisposedException, InvalidOperationException and NNTP codes 400 and 503
				// drop the connection and retry, and the retry reconnects. A second failure ends
				// the loop with err set. A cancellation or any other exception stops at once, and
				// success clears err.
				for (int attempt = 0; attempt < 2; attempt++)
				{
					try
					{
						token.ThrowIfCancellationRequested();
						EnsureConnected(token);
						job.Run(conn, ctx);
						err = null;
					}
					catch (OperationCanceledException e)
					{
						err = e;
						Drop();
					}
					catch (NntpException e)
					{
						err = e;
						if (e.Code == 400 || e.Code == 503)
						{
							Drop();
							continue;
						}
					}
					catch (Exception e) when (e is System.IO.IOException
						|| e is System.Net.Sockets.SocketException
						|| e is ObjectDisposedException
						|| e is InvalidOperationException)
					{
						// An I/O error that follows a cancellation is reported as a cancellation,
						// so it is neither logged nor retried.
						err = token.IsCancellationRequested ? new OperationCanceledException() : e;
						Drop();
						if (token.IsCancellationRequested)
							break;
						Tasks.Log(Server.Host + ": " + e.Message + (attempt == 0 ? " (retrying)" : ""));
						continue;
					}
					catch (Exception e)
					{
						err = e;
					}
					break;
				}
				Current = null;
				StatusText = "";
				if (err == null)
				{
					if (job.OnDone != null)
						Tasks.Ui(job.OnDone);
				}
				else
				{
					// A cancellation is never logged. It still reaches OnError when the job has
					// one; without one, it raises nothing.
					if (!(err is OperationCanceledException))
						Tasks.Log("ERROR " + Server.Host + ": " + err.Message);
					if (job.OnError != null)
						Tasks.Ui(() => job.OnError(err));
					else if (!(err is OperationCanceledException))
						Tasks.Ui(() => Tasks.RaiseError(err));
				}
				Tasks.Changed();
			}
		}

		private void EnsureConnected(CancellationToken token)
		{
			if (conn != null && conn.Connected)
				return;
			Drop();
			var s = Server;
			var pw = s.Password;
			// When login is needed and no password is stored, the user is asked through
			// Tasks.AskPassword. A null answer, or no handler, cancels the job before anything is
			// sent to the server.
			if (s.Login && string.IsNullOrEmpty(pw))
			{
				pw = Tasks.AskPassword?.Invoke(s);
				if (pw == null)
					throw new OperationCanceledException();
			}
			Tasks.SetStatus(this, Lang.T("connecting") + " " + s.Host + "...");
			// A certificate problem goes to Tasks.AskTrust; with no handler, the certificate is
			// rejected.
			var c = new NntpConnection
			{
				Log = Tasks.Log,
				TrustCertificate = (cert, errs) => Tasks.AskTrust?.Invoke(s, cert, errs) ?? false
			};
			// The timeout is at least 10 seconds, given in milliseconds; a TimeoutSeconds of 5
			// gives 10000.
			c.Connect(s, pw, Math.Max(10, s.TimeoutSeconds) * 1000, token);
			// The field is set only after Connect succeeds, so a failed connect leaves conn null
			// and the next attempt connects again.
			conn = c;
			Tasks.Changed();
		}
	}
}
