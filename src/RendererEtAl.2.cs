using System.Drawing;
using Matahari;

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

}
