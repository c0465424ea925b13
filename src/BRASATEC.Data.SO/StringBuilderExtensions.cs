/*
 * Adds an AppendLine overload that formats its arguments with string.Format in the current culture
 * and returns the same builder for chaining.
 */
using System.Text;

namespace BRASATEC.Data.SO
{
    public static class StringBuilderExtensions
    {
        /// <summary>
        /// Appends a formatted line.
        /// </summary>
        public static StringBuilder AppendLine(this StringBuilder sb, string strFormat, params object[] args)
        {
            return sb.AppendLine(string.Format(strFormat, args));
        }
    }
}
