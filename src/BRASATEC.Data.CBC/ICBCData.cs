namespace BRASATEC.Data.CBC
{
    /// <summary>
    /// The respondents of a CBC study, read one after the other between OpenDataFile and CloseDataFile.
    /// </summary>
    public interface ICBCData
    {
        ChoiceTaskResponseType GetResponseType();
        ChoiceTaskNoneOption GetNoneOption();
        void OpenDataFile();
        void CloseDataFile();

        /// <summary>
        /// Reads the next respondent; returns false when there is none left.
        /// </summary>
        bool ReadNextRespondent(out CBCRespondent resp);
    }
}
