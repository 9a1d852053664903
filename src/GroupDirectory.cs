/*
 * Keeps one server's group list in memory and persists it as UTF-8 lines, one per group, with
 * tab-separated name, low, high, flag, new marker and description. Load replaces the list with
 * what the file holds, and Save writes the list back in the same field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Matahari
{
	/// <summary>
	/// Local group directory of a server, persisted as tab-separated lines in groups.lst.
	/// </summary>
	public class GroupDirectory
	{
		private readonly string path;
		public List<Entry> Groups = new List<Entry>();

		public GroupDirectory(ServerConfig s) => path = Path.Combine(Cfg.ServerDir(s), "groups.lst");

		public bool Exists => File.Exists(path);

		public void Load()
		{
			Groups.Clear();
			if (!File.Exists(path))
				return;
			foreach (var l in File.ReadLines(path, Encoding.UTF8))
			{
				var f = l.Split('\t');
				// Lines with fewer than five fields are skipped. The description is optional, an
				// unparsable number becomes 0, and an empty flag becomes 'y'.
				if (f.Length < 5)
					continue;
				Groups.Add(new Entry
				{
					Name = f[0],
					Low = long.TryParse(f[1], out var lo) ? lo : 0,
					High = long.TryParse(f[2], out var hi) ? hi : 0,
					Flag = f[3].Length > 0 ? f[3][0] : 'y',
					IsNew = f[4] == "1",
					Desc = f.Length > 5 ? f[5] : ""
				});
			}
		}

		public void Save()
		{
			var sb = new StringBuilder(Groups.Count * 64);
			// Tabs in a description become spaces, so Load splits each written line back into the
			// same six fields.
			foreach (var e in Groups)
				sb.Append(e.Name).Append('\t').Append(e.Low).Append('\t').Append(e.High).Append('\t').Append(e.Flag)
					.Append('\t').Append(e.IsNew ? "1" : "0").Append('\t').Append((e.Desc ?? "").Replace('\t', ' '))
					.Append('\n');
			Util.AtomicWrite(path, Encoding.UTF8.GetBytes(sb.ToString()));
		}

		public class Entry
		{
			public string Name, Desc = "";
			public long Low, High;
			public char Flag;
			public bool IsNew;
		}
	}
}
