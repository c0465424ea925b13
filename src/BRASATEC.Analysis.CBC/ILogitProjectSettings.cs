namespace BRASATEC.Analysis.CBC
{
    using System;

    using BRASATEC.Application;

    /// <summary>
    /// Editable logit settings for a project. Each settable value has a read-only default partner:
    /// a plain value for the report detail, the flags and the best/worst task type, and a
    /// SettingDefaults&lt;T&gt; for step value, maximum iterations and convergence limit.
    /// ILogitSettings exposes the same core values without setters, but it adds Constraints and
    /// lacks the best/worst task type, so neither interface can stand in for the other.
    /// </summary>
    public interface ILogitProjectSettings
    {
        /// <summary>
        /// Gets or sets the report detail.
        /// </summary>
        /// <value>The report detail.</value>
        LogitReportDetail ReportDetail { get; set; }

        /// <summary>
        /// Gets the default report detail.
        /// </summary>
        /// <value>The default report detail.</value>
        LogitReportDetail ReportDetailDefault { get; }

        /// <summary>
        /// Gets or sets the step value.
        /// </summary>
        /// <value>The step value.</value>
        Double StepValue { get; set; }

        /// <summary>
        /// Gets the step value defaults.
        /// </summary>
        /// <value>The step value defaults.</value>
        SettingDefaults<Double> StepValueDefaults { get; }

        /// <summary>
        /// Gets or sets the maximum iterations.
        /// </summary>
        /// <value>The maximum iterations.</value>
        Int32 MaxIterations { get; set; }

        /// <summary>
        /// Gets the maximum iterations defaults.
        /// </summary>
        /// <value>The maximum iterations defaults.</value>
        SettingDefaults<Int32> MaxIterationsDefaults { get; }

        /// <summary>
        /// Gets or sets the convergence limit.
        /// </summary>
        /// <value>The convergence limit.</value>
        Double ConvergenceLimit { get; set; }

        /// <summary>
        /// Gets the convergence limit defaults.
        /// </summary>
        /// <value>The convergence limit defaults.</value>
        SettingDefaults<Double> ConvergenceLimitDefaults { get; }

        /// <summary>
        /// Gets or sets a value indicating whether [use respondent weights].
        /// </summary>
        /// <value><c>true</c> if [use respondent weights]; otherwise, <c>false</c>.</value>
        bool UseRespondentWeights { get; set; }

        /// <summary>
        /// Gets the use respondent weights default.
        /// </summary>
        /// <value>The use respondent weights default.</value>
        bool UseRespondentWeightsDefault { get; }

        /// <summary>
        /// Gets or sets a value indicating whether [estimate none if present].
        /// </summary>
        /// <value><c>true</c> if [estimate none if present]; otherwise, <c>false</c>.</value>
        bool EstimateNoneIfPresent { get; set; }

        /// <summary>
        /// Gets the estimate none if present default.
        /// </summary>
        /// <value>The estimate none if present default.</value>
        bool EstimateNoneIfPresentDefault { get; }

        /// <summary>
        /// Gets or sets the type of the best/worst build option.
        /// </summary>
        /// <value>The type of the best/worst build option.</value>
        BestWorstBuildOptions BestWorstTaskType { get; set; }

        /// <summary>
        /// Gets the best/worst built task default.
        /// </summary>
        /// <value>The best/worst built tasks default.</value>
        BestWorstBuildOptions BestWorstTaskTypeDefault { get; }
    }
}
