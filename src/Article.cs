using System;
using System.Collections.Generic;

namespace Matahari
{
    /// <summary>One header of a group: the stored fields, the flags and the thread links.</summary>
    public class Article
    {
        public long Num;
        public AF Flags;
        public DateTime Date;
        public int Lines, Bytes;
        public long BodyOff = -1;
        public int BodyLen;
        public string MsgId = "", Refs = "", From = "", Subject = "", Author = "";
        public int Score;
        public int XrefGroups;

        // thread links, rebuilt by GroupStore.Rethread
        public Article Parent;
        public List<Article> Children;
        public int Depth;
        public DateTime ThreadLast;

        public bool Is(AF f) => (Flags & f) != 0;
        public void Set(AF f, bool on) { if (on) Flags |= f; else Flags &= ~f; }

        public Article Root
        {
            get { var a = this; while (a.Parent != null) a = a.Parent; return a; }
        }

        /// <summary>This article first, then its replies in thread order.</summary>
        public IEnumerable<Article> Subtree()
        {
            yield return this;
            if (Children == null) yield break;
            foreach (var c in Children) foreach (var d in c.Subtree()) yield return d;
        }
    }
}
