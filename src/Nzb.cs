/*
 * Reads and writes NZB XML, an index listing files with their newsgroups and the message ids of
 * their segments. Parse streams the document with XmlReader, holds one current file to which later
 * group and segment elements attach, and drops files that end up without segments. Write emits the
 * NZB 1.1 doctype and namespace with one file element per entry, and FromSet builds a single entry
 * from a BinarySet's numbered segments for a given group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Matahari
{
    // NZB 1.1: <file subject poster date><groups/><segments/>
    public static class Nzb
    {
        /// <summary>
        /// FileName is derived from Subject on each access and Bytes sums the segment sizes, so
        /// both follow later edits to the fields.
        /// </summary>
        public class NzbFile
        {
            public string Subject = "", Poster = "";
            public DateTime Date;
            public List<string> Groups = new List<string>();
            public List<NzbSegment> Segments = new List<NzbSegment>();
            public string FileName { get { return SubjectInfo.Parse(Subject).FileName; } }
            public long Bytes { get { long s = 0; foreach (var q in Segments) s += q.Bytes; return s; } }
        }
        public class NzbSegment
        {
            public int Number;
            public long Bytes;
            public string MsgId = "";
        }

        public static List<NzbFile> Parse(Stream input)
        {
            // DTDs are ignored and no resolver is set, so the NZB doctype is never fetched; entity
            // expansion is limited to 1024 characters and the whole document to 256M characters.
            var set = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreWhitespace = true,
                MaxCharactersInDocument = 256L * 1024 * 1024,
                MaxCharactersFromEntities = 1024
            };
            var files = new List<NzbFile>();
            NzbFile cur = null;
            using (var r = XmlReader.Create(input, set))
            {
                // ReadElementContentAsString leaves the reader on the node after the element, so
                // skipRead makes the loop examine that node without another Read, which would
                // otherwise skip a segment that directly follows another.
                bool skipRead = false;
                while (skipRead || r.Read())
                {
                    skipRead = false;
                    if (r.NodeType != XmlNodeType.Element) continue;
                    switch (r.LocalName)
                    {
                        case "file":
                            cur = new NzbFile
                            {
                                Subject = r.GetAttribute("subject") ?? "",
                                Poster = r.GetAttribute("poster") ?? ""
                            };
                            // date is Unix seconds in UTC; when it is missing or unparsable, Date
                            // keeps its default value.
                            if (long.TryParse(r.GetAttribute("date"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long d))
                                cur.Date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(d);
                            files.Add(cur);
                            break;
                        case "group":
                            // group and segment elements that appear before any file element are
                            // ignored.
                            if (cur == null) break;
                            string gr = r.ReadElementContentAsString().Trim();
                            skipRead = true;
                            if (gr.Length > 0) cur.Groups.Add(gr);
                            break;
                        case "segment":
                            if (cur == null) break;
                            var s = new NzbSegment();
                            // A missing or unparsable number or bytes attribute leaves 0.
                            int.TryParse(r.GetAttribute("number"), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Number);
                            long.TryParse(r.GetAttribute("bytes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Bytes);
                            s.MsgId = r.ReadElementContentAsString().Trim();
                            skipRead = true;
                            // Ids that are empty, 1000 or more characters long or contain a space
                            // are dropped; angle brackets are kept as written.
                            if (s.MsgId.Length > 0 && s.MsgId.Length < 1000 && !s.MsgId.Contains(" "))
                                cur.Segments.Add(s);
                            break;
                    }
                }
            }
            // Files with no accepted segment are removed, so every returned file has at least one
            // segment.
            files.RemoveAll(f => f.Segments.Count == 0);
            return files;
        }

        public static List<NzbFile> Parse(string path)
        {
            using (var f = File.OpenRead(path)) return Parse(f);
        }

        public static void Write(Stream output, IEnumerable<NzbFile> files)
        {
            var set = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = true
            };
            using (var w = XmlWriter.Create(output, set))
            {
                w.WriteStartDocument();
                w.WriteDocType("nzb", "-//newzBin//DTD NZB 1.1//EN", "http://www.newzbin.com/DTD/nzb/nzb-1.1.dtd", null);
                w.WriteStartElement("nzb", "http://www.newzbin.com/DTD/2003/nzb");
                foreach (var f in files)
                {
                    w.WriteStartElement("file");
                    w.WriteAttributeString("poster", f.Poster);
                    // Date is converted to UTC and written as whole Unix seconds; ToUniversalTime
                    // treats a value of unspecified kind as local time.
                    w.WriteAttributeString("date", ((long)(f.Date.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("subject", f.Subject);
                    w.WriteStartElement("groups");
                    foreach (var g in f.Groups) w.WriteElementString("group", g);
                    w.WriteEndElement();
                    w.WriteStartElement("segments");
                    foreach (var s in f.Segments)
                    {
                        w.WriteStartElement("segment");
                        w.WriteAttributeString("bytes", s.Bytes.ToString(CultureInfo.InvariantCulture));
                        w.WriteAttributeString("number", s.Number.ToString(CultureInfo.InvariantCulture));
                        // Surrounding angle brackets are trimmed, so <a@b> is written as a@b.
                        w.WriteString(s.MsgId.Trim('<', '>'));
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
        }

        public static NzbFile FromSet(BinarySet set, string group)
        {
            // Each pair from Segments() is a segment number and its segment object; the first pair
            // supplies subject and poster. With no segments, Item2 is null and the set's file name
            // and an empty poster are used instead.
            var first = set.Segments().FirstOrDefault().Item2;
            var f = new NzbFile();
            f.Subject = first?.Subject ?? set.FileName;
            f.Poster = first?.From ?? "";
            f.Date = set.Date;
            f.Groups.Add(group);
            foreach (var p in set.Segments())
                f.Segments.Add(new NzbSegment { Number = p.Item1, Bytes = p.Item2.Bytes, MsgId = p.Item2.MsgId });
            return f;
        }
    }
}
