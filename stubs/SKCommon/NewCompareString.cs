// Stand-in for NewCompareString of SKCommon, the maker's common library, which is not published:
// the conditions, read from a text of one name=value a line.
using System.Collections.Generic;

namespace SKCommon
{
    public class NewCompareString
    {
        private readonly Dictionary<string, string> items = new Dictionary<string, string>();

        public NewCompareString(string text)
        {
            foreach (string line in text.Split('\n'))
            {
                int separator = line.IndexOf('=');
                if (separator > 0) items[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).TrimEnd('\r');
            }
        }

        public string GetItem(string name, string defaultValue)
        {
            string value;
            return items.TryGetValue(name, out value) ? value : defaultValue;
        }
    }
}
