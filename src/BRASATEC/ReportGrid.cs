/*
 * Collects report output as cells grouped into rows, and rows into named tabs, then renders it as
 * plain text. Each Write call adds a cell to a pending row that belongs to no tab until LineFeed
 * moves it into the last tab, creating an unnamed tab first if none exists. AddTab flushes a
 * non-empty pending row before the new tab is appended, so earlier cells stay on the earlier tab.
 * ToString ignores alignment, font and styles and prints only cell text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BRASATEC
{
    public enum ReportGridAlignment
    {
        Left,
        Right
    }

    public enum ReportGridFontStyle
    {
        Normal = 0,
        Regular = Normal,
        Bold = 1
    }

    /// <summary>
    /// Aliases share bits, so Underline is the same flag as LineBelow and EntireRow the same as
    /// SpanColumns; combine styles with bitwise OR.
    /// </summary>
    [Flags]
    public enum ReportGridCellStyles
    {
        None = 0x00,
        Bold = 0x01,
        Italic = 0x02,
        LineBelow = 0x04,
        Underline = LineBelow,
        SpanColumns = 0x08,
        EntireRow = SpanColumns,
        RowHead = 0x10,
        IndentOnePosition = 0x20
    }

    /// <summary>
    /// A report laid out as rows of cells, on one or more tabs.
    /// </summary>
    public interface IReportGrid
    {
        void BeginWriting(bool bClear, string strTab);
        void FinishedWriting();
        void AddTab(string strTab);
        void LineFeed(int iLines = 1);
        void Write(string strText, ReportGridAlignment align = ReportGridAlignment.Left, ReportGridFontStyle font = ReportGridFontStyle.Normal, ReportGridCellStyles styles = ReportGridCellStyles.None);
        void Write(int iValue, ReportGridAlignment align, ReportGridFontStyle font = ReportGridFontStyle.Normal, ReportGridCellStyles styles = ReportGridCellStyles.None);
        void Write(double dValue, ReportGridAlignment align, ReportGridFontStyle font = ReportGridFontStyle.Normal, ReportGridCellStyles styles = ReportGridCellStyles.None);
    }

    /// <summary>
    /// Records what is written to a report grid and renders it as text: one line per row, cells separated by tabs.
    /// </summary>
    public class ReportGridData : IReportGrid
    {
        public class Cell
        {
            public string Text { get; set; }
            public ReportGridAlignment Alignment { get; set; }
            public ReportGridFontStyle FontStyle { get; set; }
            public ReportGridCellStyles Styles { get; set; }
        }

        public class Tab
        {
            public string Name { get; set; }
            public List<List<Cell>> Rows { get; } = new List<List<Cell>>();
        }

        /// <summary>
        /// Holds the cells written since the last LineFeed; they do not appear in Tabs or in
        /// ToString until flushed.
        /// </summary>
        private List<Cell> lstCurrentRow = new List<Cell>();

        public List<Tab> Tabs { get; } = new List<Tab>();

        /// <summary>
        /// With bClear false and tabs already present, a null or empty name adds no tab and writing
        /// continues on the last one; otherwise a tab is added even with an empty name.
        /// </summary>
        public void BeginWriting(bool bClear, string strTab)
        {
            if (bClear)
            {
                Tabs.Clear();
                lstCurrentRow = new List<Cell>();
            }
            if (Tabs.Count == 0 || !string.IsNullOrEmpty(strTab))
            {
                AddTab(strTab);
            }
        }

        public void FinishedWriting()
        {
            if (lstCurrentRow.Count > 0)
            {
                // Guarded so repeated calls do not append blank rows.
                LineFeed(1);
            }
        }

        public void AddTab(string strTab)
        {
            if (Tabs.Count > 0)
            {
                // Flushes first, so the pending row lands on the previous tab before the new one
                // becomes last.
                FinishedWriting();
            }
            Tabs.Add(new Tab() { Name = strTab });
        }

        public void LineFeed(int iLines = 1)
        {
            if (Tabs.Count == 0)
            {
                AddTab(string.Empty);
            }
            // For example, iLines 3 with a two-cell pending row stores that row plus two empty
            // rows, which print as blank lines; zero or negative adds nothing.
            for (int i = 0; i < iLines; i++)
            {
                // The list itself is stored, so the fresh list on the next line keeps later writes
                // out of rows already added.
                Tabs[Tabs.Count - 1].Rows.Add(lstCurrentRow);
                lstCurrentRow = new List<Cell>();
            }
        }

        public void Write(string strText, ReportGridAlignment align = ReportGridAlignment.Left, ReportGridFontStyle font = ReportGridFontStyle.Normal, ReportGridCellStyles styles = ReportGridCellStyles.None)
        {
            lstCurrentRow.Add(new Cell() { Text = strText, Alignment = align, FontStyle = font, Styles = styles });
        }

        public void Write(int iValue, ReportGridAlignment align, ReportGridFontStyle font = ReportGridFontStyle.Normal, ReportGridCellStyles styles = ReportGridCellStyles.None)
        {
            Write(iValue.ToString(CultureInfo.CurrentCulture), align, font, styles);
        }

        public void Write(double dValue, ReportGridAlignment align, ReportGridFontStyle font = ReportGridFontStyle.Normal, ReportGridCellStyles styles = ReportGridCellStyles.None)
        {
            // Five decimals, so 1.5 becomes 1.50000, with the decimal separator taken from the
            // current culture.
            Write(dValue.ToString("F5", CultureInfo.CurrentCulture), align, font, styles);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Tab tab in Tabs)
            {
                // An empty or null name prints no header line.
                if (!string.IsNullOrEmpty(tab.Name))
                {
                    sb.AppendLine("[" + tab.Name + "]");
                }
                foreach (List<Cell> row in tab.Rows)
                {
                    // Null cell text is joined as empty, and a row with no cells yields an empty
                    // line.
                    sb.AppendLine(string.Join("\t", row.Select(c => c.Text)));
                }
            }
            return sb.ToString();
        }
    }
}
