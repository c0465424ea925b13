namespace BRASATEC.Data
{
    public enum RespondentFilterComparator
    {
        EqualTo,
        LessThan,
        LessThanOrEqualTo,
        GreaterThan,
        GreaterThanOrEqualTo,
        NotTo
    }

    /// <summary>
    /// A condition on one respondent variable.
    /// </summary>
    public class RespondentFilter
    {
        public int VariableIndex { get; private set; }
        public RespondentFilterComparator Comparator { get; private set; }
        public double Value { get; private set; }

        public RespondentFilter(int iVariableIndex, RespondentFilterComparator cmp, double dValue)
        {
            VariableIndex = iVariableIndex;
            Comparator = cmp;
            Value = dValue;
        }
    }

    /// <summary>
    /// Decides which respondents qualify, from their respondent variables.
    /// </summary>
    public interface IRespondentFilterInfo
    {
        bool Enabled { get; }
        bool IsQualified(double[] adDemographics);
    }
}
