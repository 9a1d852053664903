/*
 * Describes a queued download as plain data: the job with its server, groups and state, and a list
 * of segments, each one article to fetch. A segment State of 0 means waiting, and any other value
 * counts as finished for the progress figures. The derived properties are recomputed from the
 * segments on every read. Each job's files live in their own folder, named by Id, under
 * Downloads.Root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Matahari
{
	/// <summary>
	/// One segment of a download: a single article of a multi-part binary.
	/// State 0 = waiting, 2 = missing, 3 = damaged.
	/// </summary>
	public class DlSegment
	{
		public int Number;
		public string MsgId = "";
		public long Bytes;
		public long Begin = -1, End = -1;
		public int State;
		public long Decoded;
		public bool Busy;
	}

	public class DownloadJob
	{
		public string Id = "";
		public string Name = "";
		public string ServerId = "";
		public string Groups = "";
		public long Size = -1;
		public DlState State;
		public DateTime Created = DateTime.Now;
		public string Error = "";
		public string OutPath = "";
		public uint? FileCrc;
		public bool Force;
		public List<DlSegment> Segments = new List<DlSegment>();

		public string WorkDir { get { return Path.Combine(Downloads.Root, Id); } }
		/// <summary>
		/// The number is zero-padded to five digits, so segment 7 is "00007.seg" and the file names
		/// sort in segment order.
		/// </summary>
		public string SegPath(DlSegment s) { return Path.Combine(WorkDir, s.Number.ToString("00000", CultureInfo.InvariantCulture) + ".seg"); }
		/// <summary>
		/// A Size above zero wins; otherwise, as with -1, the segment sizes are summed.
		/// </summary>
		public long TotalBytes { get { return Size > 0 ? Size : Segments.Sum(s => s.Bytes); } }
		/// <summary>
		/// Only finished segments count, each by its decoded size when known, else by Bytes. Two
		/// finished segments with Decoded 0 and 500 and Bytes 600 and 700 give 1100.
		/// </summary>
		public long DoneBytes { get { return Segments.Where(s => s.State != 0).Sum(s => s.Decoded > 0 ? s.Decoded : s.Bytes); } }
		public int Pending { get { return Segments.Count(s => s.State == 0); } }
		public int Missing { get { return Segments.Count(s => s.State == 2); } }
		public int Damaged { get { return Segments.Count(s => s.State == 3); } }
		/// <summary>
		/// Three of four segments finished gives 0.75; no segments at all gives 0.
		/// </summary>
		public double Progress { get { return Segments.Count > 0 ? (double)Segments.Count(s => s.State != 0) / Segments.Count : 0; } }
		public bool Active { get { return State == DlState.Queued || State == DlState.Running; } }
	}
}
