using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BRASATEC.Data.Utility
{
    public static class CSVFile
    {
        /// <summary>
        /// Joins the values with the culture's list separator. With bQuoteStrings, every value that is not a number
        /// in that culture is quoted.
        /// </summary>
        public static string FormatLine(IEnumerable<string> values, CultureInfo locale, bool bQuoteStrings)
        {
            return string.Join(locale.TextInfo.ListSeparator, values.Select(v => bQuoteStrings && !IsNumber(v, locale) ? Quote(v) : v));
        }

        private static bool IsNumber(string strValue, CultureInfo locale)
        {
            double dValue;
            return double.TryParse(strValue, NumberStyles.Float, locale, out dValue);
        }

        private static string Quote(string strValue)
        {
            return "\"" + strValue.Replace("\"", "\"\"") + "\"";
        }
    }
}
