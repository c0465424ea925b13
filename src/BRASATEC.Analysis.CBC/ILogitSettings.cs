namespace BRASATEC.Analysis.CBC
{
    using System;
    using System.Collections.Generic;

    using BRASATEC.Application;
    using BRASATEC.Data.CBC;

    /// <summary>
    /// Read-only view of the logit settings. With no setters, nothing that reads through this
    /// interface can change a value.
    /// </summary>
    public interface ILogitSettings
    {
        /// <summary>
        /// Gets the report detail.
        /// </summary>
        /// <value>The report detail.</value>
        LogitReportDetail ReportDetail { get; }

        /// <summary>
        /// Gets the step value.
        /// </summary>
        /// <value>The step value.</value>
        Double StepValue { get; }

        /// <summary>
        /// Gets the maximum iterations.
        /// </summary>
        /// <value>The maximum iterations.</value>
        Int32 MaxIterations { get; }

        /// <summary>
        /// Gets the convergence limit.
        /// </summary>
        /// <value>The convergence limit.</value>
        Double ConvergenceLimit { get; }

        /// <summary>
        /// Gets a value indicating whether [use respondent weights].
        /// </summary>
        /// <value><c>true</c> if [use respondent weights]; otherwise, <c>false</c>.</value>
        bool UseRespondentWeights { get; }

        /// <summary>
        /// Gets a value indicating whether [estimate none if present].
        /// </summary>
        /// <value><c>true</c> if [estimate none if present]; otherwise, <c>false</c>.</value>
        bool EstimateNoneIfPresent { get; }

        /// <summary>
        /// This is the only member with no counterpart in ILogitProjectSettings, so constraints are
        /// supplied apart from the editable settings. The sequence may be empty.
        /// </summary>
        IEnumerable<Constraint> Constraints { get; }
    }
}
