using System;
using System.Drawing;

namespace Matahari {
public enum BinKind { Mime, UU, YEnc }
/// <summary>
/// Painter for one grid cell; r is the cell bounds and selected tells whether to use highlight
/// colours.
/// </summary>
public delegate void CellPainter(Graphics g, int row, GridColumn col, Rectangle r, bool selected);
public interface IThemed {
    void ApplyTheme();
}
/// <summary>
/// Uncertain means a send whose result could not be confirmed.
/// </summary>
public enum OutState { Draft, Queued, Sending, Uncertain, Failed }
public enum PostOutcome { Posted, Uncertain, Failed, Kept }
public enum Security { None, Tls, StartTls }
/// <summary>
/// Bit flags, so an article can hold several at once; each value is a separate bit and stored
/// values rely on it.
/// </summary>
[Flags] public enum AF : int {
    None = 0, Read = 1 << 0, Watch = 1 << 1, Ignore = 1 << 2, Keep = 1 << 3,
    Marked = 1 << 4, HasBody = 1 << 5, Mine = 1 << 6, Expanded = 1 << 7,
    Unavailable = 1 << 8, Cross = 1 << 9, Highlight = 1 << 10, Retrieving = 1 << 11,
}
/// <summary>
/// Assembling sits between Running and the end states Completed, Incomplete, Corrupt and Failed.
/// </summary>
public enum DlState { Queued, Running, Paused, Assembling, Completed,
                      Incomplete, Corrupt, Failed }
public enum SortKey { Status, Lines, Subject, Author, Date, Score }
public enum ShowFilter { All, Unread, UnreadOrWatched, Watched, Retrieved,
                         Kept, Ignored }
public enum RuleField { Author, Address, Subject, Group, AgeDays, Lines,
                        SizeKB, Body, MessageId, References }
public enum RuleOp { Contains, NotContains, Is, StartsWith, Regex,
                     Greater, Less }
public enum RuleAction { Ignore, MarkRead, Watch, Keep, MarkRetrieve,
                         Highlight, Score }

}
