using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BRASATEC.Data.Utility;

namespace BRASATEC.Data.IO
{
    /// <summary>
    /// Writes a CSV file line by line, numbers in the file's culture.
    /// </summary>
    public class CSVFileWriter
    {
        private StreamWriter writer;
        private CultureInfo locale;

        private CSVFileWriter() { }

        public static CSVFileWriter Create(string strFile, CultureInfo locale)
        {
            return new CSVFileWriter() { writer = new StreamWriter(strFile), locale = locale };
        }

        public void AddLine(params object[] values)
        {
            writer.WriteLine(CSVFile.FormatLine(values.Select(v => Convert.ToString(v, locale)), locale, true));
        }

        public void Close()
        {
            writer.Close();
        }
    }

    /// <summary>
    /// Utility draws that come from a file.
    /// </summary>
    public interface IUtilityFileDataProvider
    {
        string DataFile { get; }
    }
}
