namespace BRASATEC.Application
{
    /// <summary>
    /// Shows the progress of a long task: a position between a minimum and a maximum, with a text.
    /// </summary>
    public interface IProgressMeter
    {
        void Begin();

        void SetParameters(int iMin, int iMax, int iStep);

        void SetPosition(int iPosition, string strText);

        /// <summary>
        /// Moves the position on by one step and shows the text.
        /// </summary>
        void IncrementPosition(string strText);

        void End();
    }
}
