/*
 * Holds the estimation settings for one logit model (report detail, step size, iteration cap,
 * convergence limit, respondent weighting, estimation of a none option and the best-worst task
 * type) and tracks whether any of them has changed. Each setter writes only when the new value
 * differs from the stored one, then calls SetDirty, which raises DirtyChanged to the listeners.
 * Step size, maximum iterations and convergence limit are wrapped in setting objects that carry
 * their defaults and a validity flag, which QueryErrors reads to build per-model error messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BRASATEC.Application;

namespace BRASATEC.Analysis.CBC
{
	public class LogitProjectSettings : ILogitProjectSettings, ISupportDirtyEvents, ISupportErrorQueries
	{
		public LogitReportDetail ReportDetail
		{
			get { return enumDetail; }
			set
			{
				// Assigning the current value again leaves the dirty flag alone and raises no
				// event, so only real changes reach listeners.
				if (enumDetail != value)
				{
					enumDetail = value;
					SetDirty();
				}
			}
		}
		public LogitReportDetail ReportDetailDefault { get { return LogitReportDetail.Standard; } }

		public double StepValue
		{
			get { return dStepValue.Value; }
			set
			{
				if (dStepValue.Value != value)
				{
					dStepValue.Value = value;
					SetDirty();
				}
			}
		}
		public SettingDefaults<double> StepValueDefaults { get { return dStepValue.Defaults; } }

		public int MaxIterations
		{
			get { return iMaxIterations.Value; }
			set 
			{
				if (iMaxIterations.Value != value)
				{
					iMaxIterations.Value = value;
					SetDirty();
				}
			}
		}
		public SettingDefaults<int> MaxIterationsDefaults { get { return iMaxIterations.Defaults; } }

		public double ConvergenceLimit
		{
			get { return dConvergenceLimit.Value; }
			set
			{
				if (dConvergenceLimit.Value != value)
				{
					dConvergenceLimit.Value = value;
					SetDirty();
				}
			}
		}
		public SettingDefaults<double> ConvergenceLimitDefaults { get { return dConvergenceLimit.Defaults; } }

		public bool UseRespondentWeights
		{
			get { return bUseRespondentWeights;  }
			set
			{
				// The BooleanSetting is compared and returned as a bool, which relies on a
				// conversion from BooleanSetting to bool.
				if(bUseRespondentWeights != value)
				{
					bUseRespondentWeights.Value = value;
					SetDirty();
				}
			}
		}
		public bool UseRespondentWeightsDefault { get { return bUseRespondentWeights.Default; } }

		public bool EstimateNoneIfPresent
		{
			get { return bEstimateNone; }
			set
			{
				if (bEstimateNone != value)
				{
					bEstimateNone.Value = value;
					SetDirty();
				}
			}
		}
		public bool EstimateNoneIfPresentDefault { get { return bEstimateNone.Default; } }

		public BestWorstBuildOptions BestWorstTaskType
		{
			get { return enumBWTaskType; }
			set
			{
				if (enumBWTaskType != value)
				{
					enumBWTaskType = value;
					SetDirty();
				}
			}
		}
		public BestWorstBuildOptions BestWorstTaskTypeDefault { get { return BestWorstBuildOptions.BestAndWorst; } }


		#region ISupportDirtyEvents Members

		private event DirtyEventHandler eventDirtyChanged;
		public event DirtyEventHandler DirtyChanged
		{
			add
			{
				// A handler already in the invocation list is not added twice, so one subscriber
				// is notified once per change however often it subscribes.
				if (eventDirtyChanged == null || !eventDirtyChanged.GetInvocationList().Contains(value))
					eventDirtyChanged += value;
			}
			remove
			{
				eventDirtyChanged -= value;
			}
		}

		/// <summary>
		/// Returns the state of the event flag.
		/// </summary>
		public bool IsDirty
		{
			get { return bIsDirty; }
		}

		/// <summary>
		/// "Sets" the event flag.  This function will trigger the event notification.
		/// </summary>
		public void SetDirty()
		{
			// The event fires on every call, even if the flag was already true, so each distinct
			// setter change produces a notification.
			bIsDirty = true;

			if (eventDirtyChanged != null)
			{
				eventDirtyChanged(this, 
					bIsDirty ? DirtyEventArgs.Dirty : DirtyEventArgs.NotDirty);
			}
		}

		/// <summary>
		/// "Clears" the event flag.  This function will trigger the event notification.
		/// </summary>
		public void ClearDirty()
		{
			// Listeners always receive NotDirty here, because the flag is cleared before the event
			// is raised.
			bIsDirty = false;

			if (eventDirtyChanged != null)
			{
				eventDirtyChanged(this,
					bIsDirty ? DirtyEventArgs.Dirty : DirtyEventArgs.NotDirty);
			}
		}

		#endregion

		#region ISupportErrorQueries Members

		public IEnumerable<ErrorQueryInfo> QueryErrors(object obj)
		{
			// The argument must be a string naming the model block; any other type makes this cast
			// throw. The name is only used to label messages.
			string sBlockID = (string)obj;

			ErrorQueryList lstErrors = new ErrorQueryList();

			// Only the three numeric settings are checked; the enum and boolean settings produce
			// no errors. The returned list is empty when all three are valid.
			if (!dStepValue.IsValid)
			{
				lstErrors.Add("Model '{0}': The 'Step size' is invalid.", sBlockID);
			}

			if (!iMaxIterations.IsValid)
			{
				lstErrors.Add("Model '{0}': The 'Maximum number of iterations' is invalid.", sBlockID);
			}

			if (!dConvergenceLimit.IsValid)
			{
				lstErrors.Add("Model '{0}': The 'Convergence limit' is invalid.", sBlockID);
			}

			return lstErrors;
		}

		#endregion

		#region Fields

		private LogitReportDetail enumDetail = LogitReportDetail.Standard;

		private BestWorstBuildOptions enumBWTaskType;

		private DoubleSetting dStepValue =
			new DoubleSetting(1d, 0.01, 1d);

		private IntegerSetting iMaxIterations =
			new IntegerSetting(100, 1, 100);

		private DoubleSetting dConvergenceLimit =
			new DoubleSetting(0.00001, 0.00001, 10d);

		private BooleanSetting bUseRespondentWeights = new BooleanSetting(true);

		private BooleanSetting bEstimateNone = new BooleanSetting(true);

		/// <summary>
		/// Starts clean and becomes true only through SetDirty, so a fresh instance reports no
		/// changes.
		/// </summary>
		private bool bIsDirty = false;

		#endregion

	}
}
