/*
 * Writes choice data as a CSV design file with one row per concept. Create opens the output and
 * fixes the coding settings. AddRespondent filters each respondent, converts it to coded build
 * tasks and appends its rows. Close or Dispose flushes and releases the writer. The header row is
 * written lazily, by the first respondent that passes the filter and converts without error. Calls
 * run in order: Create, then AddRespondent any number of times, then Close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BRASATEC.Data;
using BRASATEC.Data.CBC;
using BRASATEC.Data.IO;
using BRASATEC.Data.Conjoint;
using System.Globalization;
using BRASATEC.Data.Utility;

namespace BRASATEC.Analysis.CBC
{
    /// <summary>
    /// Implements a class that exports build files.
    /// </summary>
    public class DesignExport : IDisposable
    {
        #region Fields

        /// <summary>
        /// Set to null by Close, which is how repeated Close calls become no-ops.
        /// </summary>
        private StreamWriter writer = null;
        private string strFileName = string.Empty;
        private IAttributeModel AttributeModel;
        private IChoiceTaskListInfo TaskFilterInfo;
        private ChoiceTaskNoneOption NoneOption;
        private BuildRespondentOptions BuildOptions;
        /// <summary>
        /// Replaced by the value passed to Create; the choice between dummy and effects coding also
        /// decides which header labels are written.
        /// </summary>
        private VariableCodingMethod VariableCoding = VariableCodingMethod.Effects;
        private ChoiceTaskResponseType ResponseType;
        private IRespondentFilterInfo RespondentFilterInfo;
        private double TotalTaskWeight = 1.0;
        private CultureInfo locale = CultureInfo.CurrentCulture;
        private int iNumVariables = 0;
        /// <summary>
        /// Counts only respondents whose rows were written; filtered, empty or failing respondents
        /// are not counted.
        /// </summary>
        private int iRespondentsWritten = 0;
        /// <summary>
        /// Ensures the header is written once per file, by the first respondent that passes the
        /// filter and converts without error.
        /// </summary>
        private bool bHeaderWritten = false;

        #endregion

        #region Constructor

        /// <summary>
        /// Private, so instances can only come from Create, which sets every field.
        /// </summary>
        private DesignExport() { }

        /// <summary>
        /// Closing from the finalizer flushes any buffered rows when the caller never called Close
        /// or Dispose.
        /// </summary>
        ~DesignExport()
        {
            Close();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Opens the file with a 128 MB buffer and copies the settings. The variable count includes
        /// the none-option column only when the options do not remove it and the none option is not
        /// None.
        /// </summary>
        public static DesignExport Create(string strFile, IAttributeModel model,
            IChoiceTaskListInfo taskfilters, ChoiceTaskNoneOption noneoption, BuildRespondentOptions options,
            VariableCodingMethod varcoding, ChoiceTaskResponseType responsetype, double dTotalTaskWeight, 
            IRespondentFilterInfo respfilters, CultureInfo locale)
        {
            // open the file
            DesignExport export = new DesignExport()
            {
                strFileName = strFile,
                writer = new StreamWriter(File.Create(strFile, 1024 * 1024 * 128, FileOptions.RandomAccess)),
                AttributeModel = model,
                TaskFilterInfo = taskfilters,
                iNumVariables = model.GetCodedParameterCount(varcoding, false, 
                    (options & BuildRespondentOptions.RemoveNoneOption) != BuildRespondentOptions.RemoveNoneOption 
                    && noneoption != ChoiceTaskNoneOption.None),
                NoneOption = noneoption,
                BuildOptions = options,
                VariableCoding = varcoding,
                ResponseType = responsetype,
                TotalTaskWeight = dTotalTaskWeight,
                RespondentFilterInfo = respfilters,
                locale = locale
            };
            // the finalizer closes the writer, so its file stream must not be finalized and closed before it
            GC.SuppressFinalize(export.writer.BaseStream);
            return export;
        }
        /// <summary>
        /// Returns true after writing the respondent's rows and leaves strResults unchanged in that
        /// case. Otherwise it returns false and stores the reason in strResults, including the
        /// message of any exception thrown while converting or writing.
        /// </summary>
        public bool AddRespondent(CBCRespondent resp, ref string strResults)
        {
            try
            {
                // check the respondent for eligibility
                if (RespondentFilterInfo != null)
                    if (RespondentFilterInfo.Enabled)
                        if (!RespondentFilterInfo.IsQualified(resp.Demographics))
                        {
                            strResults = string.Format("**Respondent '{0}' was excluded by the respondent filters.", resp.ID);
                            return false;
                        }

                // create a build respondent
                BuildRespondent buildresp = resp.ToBuildResp(AttributeModel, TaskFilterInfo, 
                    ResponseType, NoneOption, VariableCoding, BuildOptions);

                // for the first respondent, write the header
                if (!bHeaderWritten)
                {
                    List<string> labels = new List<string>();
                    labels.Add("Respondent");
                    labels.Add("Task");
                    labels.Add("Concept");
                    // Uses the same rule as Create: a none column exists unless the options remove
                    // it or no none option is set.
                    bool bNonePresent = (BuildOptions & BuildRespondentOptions.RemoveNoneOption) != BuildRespondentOptions.RemoveNoneOption 
                        && NoneOption != ChoiceTaskNoneOption.None;
                    // Full dummy coding gets expanded labels and any other coding gets effects
                    // labels, so the header matches the columns of the coded matrices.
                    labels.AddRange(VariableCoding == VariableCodingMethod.DummyFull
                        ? CBCEstimationHelpers.GetExpandedVariableLabels(AttributeModel, bNonePresent, false)
                        : CBCEstimationHelpers.GetEffectsVariableLabels(AttributeModel, bNonePresent, false));
                    labels.Add("Y");
                    writer.WriteLine(CSVFile.FormatLine(labels, locale, true));
                    bHeaderWritten = true;
                }

                // write the respondent to the file as (resprow,taskrow,conceptrow,Variables1..n,Y)
                if (buildresp.Tasks.Length != 0)
                {
                    for (int t = 0; t < buildresp.Tasks.Length; t++)
                    {
                        for (int x = 0; x < buildresp.Tasks[t].X.RowCount(); x++)
                        {
                            List<string> values = new List<string>();
                            values.Add(resp.ID);
                            // Task and concept numbers are 1-based: the first concept of the
                            // second task is written as task 2, concept 1.
                            values.Add(string.Format("{0}", t + 1));
                            values.Add(string.Format("{0}", x + 1));

                            for (int v = 0; v < buildresp.Tasks[t].X.ColumnCount(); v++)
                            {
                                // Coded values are formatted with the export locale, so decimal
                                // separators follow that culture, not the machine's.
                                values.Add(buildresp.Tasks[t].X[x, v].ToString(locale));
                            }

                            // Y holds one value per concept row, taken at the same index as the X
                            // row.
                            values.Add(buildresp.Tasks[t].Y[x].ToString(locale));
                            writer.WriteLine(CSVFile.FormatLine(values, locale, true));

                        }
                    }

                    // increment the respondent count
                    iRespondentsWritten++;
                }
                else
                {
                    // The header may already have been written for this respondent even though no
                    // rows follow.
                    strResults = string.Format("**Respondent '{0}' was skipped because there were no eligible tasks for estimation.", resp.ID);
                    return false;
                }
            }
            catch (Exception ex)
            {
                strResults = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Dispose and the finalizer both route here; closing the writer also flushes it and closes
        /// the underlying file stream.
        /// </summary>
        public void Close()
        {
            if (writer != null)
            {
                writer.Close();
                writer = null;
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Close();
        }

        #endregion
    }
}
