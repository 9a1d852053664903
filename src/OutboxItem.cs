/*
 * Holds one post for sending or as a draft, with its target, text and attachments. Attachments are
 * stored as "path|size|ticks" strings built by AttachSpec, and AttachPaths reads back the path
 * part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Matahari {
  // A message in the sending queue.
  public class OutboxItem {
    public string File;
    public string ServerId = "";
    public string Groups = "";
    public string Subject = "";
    public string References = "";
    public string Followup = "";
    public string Body = "";
    public bool Draft {                       // compat.: false = queued
      // Setting false gives Queued from any state, not only from Draft.
      get { return State == OutState.Draft; }
      set { State = value ? OutState.Draft : OutState.Queued; }
    }
    public OutState State = OutState.Queued;
    public string MsgId = "";
    public string IdentityId = "";
    public string Error = "";
    // attachments "path|size|ticks"
    public List<string> Attach = new List<string>();
    // attachments -> path
    public IEnumerable<string> AttachPaths {
      // Keeps the text before the first '|'.
      get { return Attach.Select(a => a.Split('|')[0]); }
    }
    public static string AttachSpec(string path) {
      // FileInfo.Length throws when the file is missing. Size and UTC ticks are written as
      // invariant-culture digits.
      FileInfo fi = new FileInfo(path);
      return fi.FullName + "|"
        + fi.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|"
        + fi.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    public HashSet<string> Done = new HashSet<string>();
    public DateTime Saved = DateTime.Now;
  }
}
