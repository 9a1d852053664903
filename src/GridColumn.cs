/*
 * Holds public settings for one grid column, with no behavior of its own.
 */
using System.Windows.Forms;

namespace Matahari
{
    public class GridColumn
    {
        public string Key, Text;
        public int Width;
        public bool Stretch, RightAlign;
        public int ActualWidth;
        public string Extra;
    }
}
