/*
 * Holds one parsed article: an ordered header list, the raw header text, the body text and
 * attachment names. Header returns the first header matching a name, ignoring case, or an empty
 * string.
 */
using System.Collections.Generic;
using System.Linq;

namespace Matahari
{
    public class ParsedArticle
    {
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public string RawHeaders = "";
        public string Text = "";
        public List<string> Attachments = new List<string>();

        public string Header(string name)
        {
            return Headers.FirstOrDefault(h => h.Key.Equals(name, System.StringComparison.OrdinalIgnoreCase)).Value ?? "";
        }
    }
}
