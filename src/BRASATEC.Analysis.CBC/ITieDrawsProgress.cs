namespace BRASATEC.Analysis.CBC
{
    using System;

    /// <summary>
    /// Cancellation is polled through CheckForCancel rather than signalled, so work stops only
    /// where the caller checks it.
    /// </summary>
    public interface ITieDrawsProgress
    {
        /// <summary>
        /// Shows the progress.
        /// </summary>
        void ShowProgress();

        /// <summary>
        /// Adds a progress message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="progress">The progress.</param>
        void AddMessage(String message, Double progress);

        /// <summary>
        /// Checks for cancel.
        /// </summary>
        /// <returns><c>true</c> if the user canceled the tie draws.</returns>
        Boolean CheckForCancel();

        /// <summary>
        /// Hides the progress.
        /// </summary>
        void HideProgress();
    }
}
