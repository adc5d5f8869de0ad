// Stand-in for the two members of Microsoft.VisualBasic.CompilerServices that the sources call:
// Debian's Mono has no Visual Basic runtime.
using System.Globalization;

namespace Microsoft.VisualBasic.CompilerServices
{
    public static class Versioned
    {
        /// <summary>
        /// Rejects &amp;H hexadecimal strings, which Visual Basic's IsNumeric accepts.
        /// </summary>
        public static bool IsNumeric(object expression)
        {
            decimal value;
            return decimal.TryParse(System.Convert.ToString(expression), NumberStyles.Any, CultureInfo.CurrentCulture, out value);
        }
    }

    public static class Conversions
    {
        public static decimal ToDecimal(string value)
        {
            return decimal.Parse(value, NumberStyles.Any, CultureInfo.CurrentCulture);
        }
    }
}
